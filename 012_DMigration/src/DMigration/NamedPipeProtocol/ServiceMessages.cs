namespace DMigration.NamedPipeProtocol
{
    // The service's other names of its pushes to the client. They travel on the pipe as numbers
    // beside TransDataType, so each is the TransDataType message it stands for; one with no such
    // message takes a number above TransDataType's.

    /// <summary>
    /// Pushes of the new PC's scan, file-choice and Dropbox pages.
    /// </summary>
    public enum NamedPipeMessage
    {
        Server_ScanStatus = TransDataType.GetScanStatus_Response,
        Server_ScanResult = TransDataType.ScannFinish,
        Server_ScanFailed = TransDataType.ScannFailed,
        Server_ResponseFileList = TransDataType.ChooseFileList,
        Server_ResponseCheckSpace = TransDataType.CheckSpaceResponse,
        Server_TransferTime = TransDataType.TransferTime,
        Server_SelectedFilesTransferTime = TransDataType.FileSelectResponse,
        Server_SpeedTestResult = TransDataType.SpeedTestResponse,
        SP_TransferStarting = TransDataType.DropboxInstallStatus,
        Server_DropboxInstallFailed = TransDataType.DropboxInstallFailed,
        Server_ResponseRemoteSystemFileRoot = 1000,
    }

    /// <summary>
    /// Pushes of the new PC's transfer page.
    /// </summary>
    public enum NamedPipeMessages
    {
        Req_SetTransferItems = TransDataType.UpdateTransferViewCategory,
        Req_SettingTransferProcess = TransDataType.SettingsProgressBar,
        Req_ConnectionStatus = TransDataType.ConnectionStatus,
        RequestLoadBackupSessionResult = TransDataType.BackupSession_LoadError,
        RequestBackupSessionHeaderResult = TransDataType.BackupSession_SearchResult,
        ReconnectCountChanged = TransDataType.RetryConnectedCount,
        ReconnectionStarted = TransDataType.ReconnectionStarted,
        Req_MappedDrivers = TransDataType.ViewModel_MappedDriversFinish,
        Res_StartSettingsTransfer = TransDataType.ViewModelSystemSettings,
        Res_StartRecentFileTransfer = TransDataType.ViewModelRecentFiles,
        Res_StartSystemFolderFilesTransfer = TransDataType.ViewModelSysFolderFiles,
        Res_StartSelectedRecentFilesTransfer = TransDataType.ViewModelSelectedRecentFiles,
        Req_TransferInfo = TransDataType.FilesProgressBar,
        Req_SysFilesTransProcess = TransDataType.SysFolderFilesProgress,
        Req_RecentFilesTransProcess = TransDataType.RecentFilesProgress,
        Req_TransferCoreTransferingFilePath = TransDataType.TransferingFileName,
    }

    /// <summary>
    /// Pushes of the update, the old PC's pages and the Dropbox install.
    /// </summary>
    public enum eNamedMessage
    {
        CheckUpdateFromServerResponse = TransDataType.CheckUpdateFromServerResponse,
        CheckLocalUpdateResponse = TransDataType.CheckUpdateLocallyResponse,
        DisplayUpdatingStatus = TransDataType.LaunchUpdateFromServerResponse,
        DisplayUpdateResult = TransDataType.QueryUpdateStateInfo,
        ConnectStatusChanged = TransDataType.ConnectionStatus,
        NewPCInfoReceived = TransDataType.NewPCInfoData,
        UpdateDropboxInstallStatus = TransDataType.DropboxInstallStatus,
        DropboxInstallFailed = TransDataType.DropboxInstallFailed,
        InteractionRequestMessageReceived = 1100,
    }

    /// <summary>
    /// Pushes of the new PC's discovery page. A name space's number is the push about this PC;
    /// the number after it (name space + 1) is the answer from the old PC.
    /// </summary>
    public enum NDCommand
    {
        CMD_PageNewpc_ProtocolIncompatible = TransDataType.ProtocolIncompatible,
        CMD_PageDiscovery_CannotToFindOldPC = TransDataType.CannotFindOldPC,
        CMD_PageDiscovery_PinCodeError = TransDataType.PinCodeError,
        CMD_NameSpace_PCInfo = TransDataType.NewPCInfoData,
        CMD_NameSpace_ConnectStatus = TransDataType.ConnectionStatus,
        CMD_NameSpace_ValidateBackupSession = TransDataType.BackupSession_ValidateTargetMachine,
    }
}
