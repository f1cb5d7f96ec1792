namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Values are implicit and numbered by position after Unknown = 0, so a member added or removed
    /// anywhere but the end shifts every later command's number on the wire. Both sides must share
    /// the same ordering.
    /// </summary>
    public enum TransferCmd
    {
        Unknown = 0,
        GetAppList,
        GetRecentFilesInfo,
        GetRecentFilesCount,
        TransferTotalSize_Request,
        TransferTotalSize_Response,
        SelectedSettingsSize_Request,
        SelectedFilesSize_Response,
        /// <summary>
        /// Request and response members come in adjacent pairs, so keep each pair together when
        /// editing.
        /// </summary>
        StartTransfer,
        TransferFinished,
        CanRemoveOldPC,
        SystemSettings_Request,
        SystemSettings_Response,
        SystemSettings_Failed,
        FileList_Request,
        FileList_Response,
        File_Select_Request,
        File_Select_Response,
        GetRootDrivesSelectedFilesInfo,
        GetRootDrivesSelectedFilesInfoResponse,
        SelectedFilesCheckSpace,
        CreateRecoverSession,
        CreateRecoverSessionResponse,
        UnCheckAll,
        FastMigrationChosen,
        FastMigrationChosenResponse,
        PCInfo,
        GetBatteryLeftTime_Request,
        GetBatteryLeftTime_Response,
        CompressFileRequest,
        CompressFileRequestACK,
        CompressFileResponse,
        CompressFileResponseACK,
        CreateRetrySession,
        CreateRetrySessionResponse,
        RemoveSession,
        CurrentTransferSessions,
        OldPCDropboxInstallStatusRequest,
        OldPCDropboxInstallStatusResponse,
        InstallDropboxClient,
        CompressionItemRelease,
        LaunchDropboxClient,
        TransferPaused,
        TransferResumed,
        TransferCanceled,
        TransferMore,
        CheckFilesOccupiedStatus,    
        GetLoadInfo_Request,
        GetLoadInfo_Response,
    }
}
