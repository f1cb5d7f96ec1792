namespace DMigration.NamedPipeProtocol
{
    // The client's other names of pipe messages. Each member is the TransDataType message the
    // service handles under it, so it travels as that number.

    /// <summary>
    /// Commands of the new PC's scan page (NewPCScanPage).
    /// </summary>
    public enum TransDataToServiceType
    {
        VIEW = TransDataType.PageChange,
        DISCONNECT = TransDataType.DisconnectOldPC,
        FAST_MIGRATION = TransDataType.FastMigrationChosen,
        TRANSFER_START = TransDataType.ChooseFile_ChooseFinish,
        PREPARE_SCAN = TransDataType.ScanBegin,
    }

    /// <summary>
    /// What pipeMessageSessionOper asks of the service (its payload, not a message).
    /// </summary>
    public enum SessionOperType
    {
        CancelSession,
    }

    /// <summary>
    /// Which restore the USB mode change asks for: a whole backup, or the rest of an interrupted
    /// one (the USBTransferMode numbers the service parses).
    /// </summary>
    public enum TransferKind
    {
        WholeSession = USBTransferMode.Restore,
        Recover = USBTransferMode.RestoreRecover,
    }
}

namespace DataMigration.Model
{
    /// <summary>
    /// Messages of the USB restore folder page (RestoreFolderSelectPage).
    /// </summary>
    public enum PipeMsgType
    {
        SyncPageName = DMigration.NamedPipeProtocol.TransDataType.PageChange,
        USBTaskTransferType = DMigration.NamedPipeProtocol.TransDataType.USBRecoverInfoReady,
        MetricEvent = DMigration.NamedPipeProtocol.TransDataType.MetricCmd,
        StartDecrypt = DMigration.NamedPipeProtocol.TransDataType.USBEncryptKey,
    }

    /// <summary>
    /// Page names sent with PipeMsgType.SyncPageName.
    /// </summary>
    public enum PagesName
    {
        RestoreFolderSelectPage,
    }

    /// <summary>
    /// Metrics event names of user actions.
    /// </summary>
    public enum ActionType
    {
        Welcome,
    }
}

namespace CommonUI
{
    /// <summary>
    /// Log messages of the Dropbox sign-up page; it sends metrics events under it.
    /// </summary>
    public enum RecordCallBackLogMsgType
    {
        InfoLog = DMigration.NamedPipeProtocol.TransDataType.MetricCmd,
    }
}
