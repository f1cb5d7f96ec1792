/*
 * Shared enums and the pipe name used by both ends of a named-pipe protocol. Most of the enums
 * list each distinct value once and then add alias members that reuse those values. Names from
 * different sources therefore parse to the same number, and an alias is equal to its target in
 * every comparison. Because aliases share values, converting a value back to a name may return any
 * of its names. A switch statement also cannot have case labels for two names with the same value.
 */
using System;

namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Succeed is 0, so a default value of this type reads as success. The codes run from 0 to 24
    /// in declaration order, and the trailing alias names add no new codes.
    /// </summary>
    public enum CoreTransferErrorType
    {
        Succeed,
        Unknown,
        Server_Response_NotFound,
        Server_Response_BadRequest,
        Server_Response_Error,
        Server_Response_Forbidden,
        Server_Response_WrongState,
        Timeout,
        Connection_Closed,
        Connect_Failure,
        DISK_FULL,
        Missing_Content_in_Compression,
        Transferring_Compression_package_fail,
        FileOccupied,
        UserSkipped,
        WriteSocketError,
        ReadSocketError,
        Decompress_OtherError,
        Decompress_file_Error,
        OutOfCompression,
        FailToDecompress,
        Other,
        AuthenticationFailed,
        OtherHttpError,
        InternalServerError,

        /// <summary>
        /// Each of these names equals the member it is set to. For example, TimeOut == Timeout is
        /// true, and both are 7.
        /// </summary>
        SUCCESSFUL = Succeed,
        NotFound = Server_Response_NotFound,
        BadRequest = Server_Response_BadRequest,
        Forbidden = Server_Response_Forbidden,
        TimeOut = Timeout,
        ConnectionClosed = Connection_Closed,
        ConnectFail = Connect_Failure,
        DiskFull = DISK_FULL,
    }
    /// <summary>
    /// Categories run from 0 to 22 (MachineSetting), followed by spellings used by other sources.
    /// For example, Enum.Parse of "Photos", "Pictures", "Picture" or "PICTURE" always yields
    /// MyPicture (5).
    /// </summary>
    public enum CoreCategoryType
    {
        Unknown,
        MyDesktop,
        MyDocument,
        MyDownloads,
        MyMusic,
        MyPicture,
        MyVideo,
        MySetting,
        MyApplication,
        SameCategory,
        ForEdit,
        MyComputer,
        MyCompression,
        CONTACT,
        RINGTONE,
        GAME,
        // The service's categories that no other name covers.
        LastModified,
        E_BOOK,
        PrivateData,
        Ruler,
        Shortcut,
        AppSetting,
        MachineSetting,

        /// <summary>
        /// Enum.Parse is case-sensitive by default, which is why upper-case and mixed-case
        /// spellings are both listed. Other and OTHER parse to Unknown (0). A name that is not
        /// listed at all makes Enum.Parse throw.
        /// </summary>
        UNKNOWN = Unknown,
        DOCUMENT = MyDocument,
        MUSIC = MyMusic,
        PICTURE = MyPicture,
        VIDEO = MyVideo,
        SETTINGS = MySetting,
        MYCOMPUTER = MyComputer,
        CompressionProfile = MyCompression,
        Desktop = MyDesktop,
        Documents = MyDocument,
        Document = MyDocument,
        Docunments = MyDocument,
        Downloads = MyDownloads,
        Music = MyMusic,
        AUDIO = MyMusic,
        Pictures = MyPicture,
        Picture = MyPicture,
        Photos = MyPicture,
        Videos = MyVideo,
        Video = MyVideo,
        SystemSettings = MySetting,
        Settings = MySetting,
        Setting = MySetting,
        INSTALLED_PROGRAM = MyApplication,
        Disk = MyComputer,
        FILE = MyComputer,
        RecentFiles = LastModified,
        RecentFile = LastModified,
        eBook = E_BOOK,
        Other = Unknown,
        OTHER = Unknown,
    }

    /// <summary>
    /// Connection states run from 0 to 23 (Capturing), followed by alias names. An alias adds no
    /// state, so a status set to Success cannot be told apart from Idle (0) or TransferCompleted.
    /// </summary>
    public enum CoreContextStatus
    {
        Idle,
        Linking,
        SecureConnecting,
        SecuredConnected,
        Connecting,
        Connected,
        LosingConnection,
        Disconnected,
        Rejected,
        Canceled,
        Failed,
        ManuallyDisconnected,
        // The transfer engine's states (021).
        InitiatingConnection,
        UnableToConnect,
        CancelingConnection,
        CommandChannelConnected,
        CommandChannelRefused,
        CommandChannelRequiredCompare,
        CommandChannelRequiredDisconnect,
        TransferChannelConnecting,
        TransferChannelConnectFailed,
        DataTransfering,
        CanceledTransferring,
        Capturing,

        // The engine's other names of the same states: the new PC is connected once the old PC
        // accepted it (Connection_Completed); the old PC, once it accepted (TransferringData).
        Connection_Completed = Connected,
        /// <summary>
        /// TransferringData and Connection_Completed both equal Connected (5). A single check of
        /// status == Connected therefore covers either PC.
        /// </summary>
        TransferringData = Connected,
        CONNECTED = Connected,
        CommandChannelDisconnected = LosingConnection,
        Disconnection_Integrated = Disconnected,
        DisconnectingConnection = ManuallyDisconnected,

        // The names the service's view models and pages wait for.
        Unknown = Idle,
        Undefined = Idle,
        NotStart = Idle,
        Waitting = InitiatingConnection,
        ConnectFinish = Connected,
        DiscoverySucceed = Connected,
        Reconnecting = LosingConnection,
        ReconnectFinish = CommandChannelConnected,
        /// <summary>
        /// Timeout, NetworkError and NETWORK_ERROR all equal CommandChannelRequiredCompare (17), so
        /// a switch statement can use only one of these three names. CoreContextStatus.Timeout has
        /// nothing to do with CoreTransferErrorType.Timeout.
        /// </summary>
        Timeout = CommandChannelRequiredCompare,
        NetworkError = CommandChannelRequiredCompare,
        NETWORK_ERROR = CommandChannelRequiredCompare,
        Disconnect = Disconnected,
        DISCONNECTED = Disconnected,
        CancelledBySender = Disconnected,
        ManuallyDisConnected = ManuallyDisconnected,
        CancelledByReceiver = ManuallyDisconnected,
        /// <summary>
        /// Cancelled and USER_CANCELED equal CanceledTransferring (22). This is a different value
        /// from Canceled (9).
        /// </summary>
        Cancelled = CanceledTransferring,
        USER_CANCELED = CanceledTransferring,
        APPDeny = Rejected,
        /// <summary>
        /// Fail, ConnectError, DiscoverFailed and HandshakeFailed all equal UnableToConnect (13).
        /// DownloadFailed and TransferError equal Failed (10).
        /// </summary>
        Fail = UnableToConnect,
        ConnectError = UnableToConnect,
        DiscoverFailed = UnableToConnect,
        HandshakeFailed = UnableToConnect,
        DownloadFailed = Failed,
        TransferError = Failed,
        /// <summary>
        /// SelectSources, Success and TransferCompleted all equal Idle (0), which is also the value
        /// of a default CoreContextStatus.
        /// </summary>
        SelectSources = Idle,
        Success = Idle,
        TransferCompleted = Idle,
    };

    /// <summary>
    /// Item kinds run from 0 to 4. FILE, FOLDER, Folder and Drive reuse those values.
    /// </summary>
    public enum CoreItemType
    {
        File,
        Directory,
        SpeedTest,
        Driver,
        MetaData,

        FILE = File,
        FOLDER = Directory,
        Folder = Directory,
        Drive = Driver,

        // A category node of the client's USB file tree; no item of the service has it.
        Catogory,
    };

    /// <summary>
    /// The lowercase names let a case-sensitive Enum.Parse accept "new_pc" or "old_pc", yielding
    /// NewPC (1) or OldPC (2). None (0) is the default value.
    /// </summary>
    public enum CurrentPCType
    {
        None,
        NewPC,
        OldPC,

        // The client's names.
        none = None,
        new_pc = NewPC,
        old_pc = OldPC,
    }

    /// <summary>
    /// The 25 base members encode the old and new PC states as 1 + 5 × old + new, counting
    /// NotInstall 0, Downloading 1, Installing 2, Installed 3 and Running 4. For example,
    /// Installed_Running is 1 + 15 + 4 = 20. Unknown (0) lies outside this grid.
    /// </summary>
    public enum InstallPhase
    {
        Unknown,
        NotInstall_NotInstall,
        NotInstall_Downloading,
        NotInstall_Installing,
        NotInstall_Installed,
        NotInstall_Running,
        Downloading_NotInstall,
        Downloading_Downloading,
        Downloading_Installing,
        Downloading_Installed,
        Downloading_Running,
        Installing_NotInstall,
        Installing_Downloading,
        Installing_Installing,
        Installing_Installed,
        Installing_Running,
        Installed_NotInstall,
        Installed_Downloading,
        Installed_Installing,
        Installed_Installed,
        Installed_Running,
        Running_NotInstall,
        Running_Downloading,
        Running_Installing,
        Running_Installed,
        Running_Running,

        // The client's names of the same states (the service sends the old PC's and the new PC's
        // states as one name, old_new). Each page's names cover every state once.
        // The new PC's peer page (NewPCPeerChoosePage), by the new PC's state: not installed.
        kPhaseDownload5ErrHash = NotInstall_NotInstall,
        kPhaseUnzip6ErrOpen = Downloading_NotInstall,
        kPhaseUnzip6ErrExtract = Installing_NotInstall,
        kPhaseInstallRunExe7ErrExitCode = Installed_NotInstall,
        kPhaseInstallRunExe7Err = Running_NotInstall,
        // Installing (downloading, then installing).
        kPhaseParaError1 = NotInstall_Downloading,
        kPahseWaitOnline2 = Downloading_Downloading,
        kPhaseDownload5 = Installing_Downloading,
        kPhaseUnzip6 = Installed_Downloading,
        kPhaseInstallRunExe7 = Running_Downloading,
        kPhaseInstallationComplete9WatchdogTimout = NotInstall_Installing,
        kPhaseRunDropbox8 = Downloading_Installing,
        kPhaseCreateAccount11 = Installing_Installing,
        kPhaseGetHostInfo12 = Installed_Installing,
        kPhaseExtendTokenTimeNotify14 = Running_Installing,
        // Installed.
        kPahseToken3 = NotInstall_Installed,
        kPhaseInstallationComplete9 = Downloading_Installed,
        kPhaseTransCommand10 = Installing_Installed,
        kPhaseCreateAccount11Err = Installed_Installed,
        kPhaseGetHostInfo12Err = Running_Installed,
        // Running.
        kPhaseWatchdogExists8 = NotInstall_Running,
        kPhaseDownload5Exists = Downloading_Running,
        kPhaseRestart13 = Installing_Running,
        kPhaseTransCommand10Err = Installed_Running,
        kPhaseExtendTokenTimeNotify14Err = Running_Running,
        // The new PC's cloud guide page (NewPCCloudGuidePage): both PCs installed or running.
        AllConfigureDone = Installed_Installed,
        SetDropboxHardLinkMarkFailed = Installed_Running,
        DropboxInstallInterruptedFromOldPC = Running_Installed,
        DropboxInstallInterruptedFromNewPC = Running_Running,
        // The new PC not yet started (the old PC's steps).
        OldPCDropboxUploadingLogInfoDone = NotInstall_NotInstall,
        OldPCDropboxUnzipDone = Downloading_NotInstall,
        OldPCDropboxSetupDone = Installing_NotInstall,
        OldPCDropboxRegConfigureDone = Installed_NotInstall,
        OldPCDropboxRunningShortCutDone = Running_NotInstall,
        OldPCDropboxAutoRUNDone = Running_Downloading,
        // The new PC's steps.
        NewPCDropboxUnzipDone = NotInstall_Downloading,
        NewPCDropboxSetupDone = NotInstall_Installing,
        NewPCDropboxRegConfigureDone = NotInstall_Installed,
        NewPCDropboxRunningShortCutDone = NotInstall_Running,
        NewPCDropboxAutoRUNDone = Downloading_Downloading,
        NewPCDropboxSetupOutTimeFailed = Downloading_Installing,
        NewPCDropboxRegConfigTimeoutFailed = Downloading_Installed,
        NewPCDropboxRunningShortCutFailed = Downloading_Running,
        NewPCDropboxAutoRUNFailed = Installing_Downloading,
        NewPCDropboxSetupFailed = Installing_Installing,
        NewPCDropboxUnzipFailed = Installing_Installed,
        NewPCDropboxRegConfigureFailed = Installing_Running,
        NewPCDropboxRunningShortCutTimeoutFailed = Installed_Downloading,
        NewPCDropboxAutoRUNTimeoutFailed = Installed_Installing,
        NewPCDropboxSetupTimeoutFailed = Running_Installing,
        // The new PC's cloud sign-in page (NewPCCloudSignInPage): an install under way on both PCs.
        BackupSettingRestoreSucceed = Downloading_Downloading,
        RegistryRestoreSucceed = Downloading_Installing,
        MenuSnapshootDeleteSucceed = Downloading_Installed,
        RestoreDisableSucceed = Downloading_Running,
        SelectMigrationSucceed = Installing_Downloading,
        SettingRestored = Installing_Installing,
        SettingSucceed = Installing_Installed,
        StartTransferFiles = Installing_Running,
        TransferDesktopFileDone = Installed_Downloading,
        TransferDesktopFileDoneV = Installed_Installing,
        TransferEasyToReadFileDone = Installed_Installed,
        TransferFilesSucceed = Installed_Running,
        TransferFirewallSettingSucceed = Running_Downloading,
        TransferScanThemesSucceed = Running_Installing,
        TransferStickyNotesSucceed = Running_Installed,
        TransferSucceed = Running_Running,
        // Not started on one of them.
        CreateTransferPackFailed = NotInstall_NotInstall,
        CreateTransferPackSucceed = NotInstall_Downloading,
        ReadPackFailed = NotInstall_Installing,
        RequestTokenReady = NotInstall_Installed,
        TransferCleanupFilesSucceed = NotInstall_Running,
        TransferFilesDone = Downloading_NotInstall,
        TransferProfileSucceedV = Installing_NotInstall,
        TransferSafeListSucceed = Installed_NotInstall,
        TransferWindowsThemesSucceed = Running_NotInstall,
    }

    /// <summary>
    /// Each folder has a full bit (Desktop is 0x1) and a Partial value that adds the next bit
    /// (DesktopPartial is 0x3 = 0x1 | 0x2). So (x &amp; Desktop) != 0 is true for both full and
    /// partial, while (x &amp; DesktopPartial) == DesktopPartial is true only for partial. All is
    /// 0x555, which is the full bits with no partial bits. Without a Flags attribute, a combination
    /// that is not a member, such as Desktop | Document (5), prints as its number.
    /// </summary>
    public enum QuickAccessType
    {
        None = 0,
        Desktop = 0x0001,
        DesktopPartial = 0x0003,
        Document = 0x0004,
        DocumentPartial = 0x000C,
        Pictures = 0x0010,
        PicturesPartial = 0x0030,
        Videos = 0x0040,
        VideosPartial = 0x00C0,
        Music = 0x0100,
        MusicPartial = 0x0300,
        Downloads = 0x0400,
        DownloadsPartial = 0x0C00,
        All = Desktop | Document | Pictures | Videos | Music | Downloads
    }

    /// <summary>
    /// One bit per setting, from 0x001 to 0x100 (Keyboard is written as 0x80). All is 0x1FF, and
    /// None and its aliases NonSet, NONE and Null are 0.
    /// </summary>
    public enum SettingsType
    {
        None = 0,
        Wallpaper = 0x001,
        Accessibility = 0x002,
        TimeZone = 0x004,
        MappedDrivers = 0x008,
        Mouse = 0x010,
        PowerPlan = 0x020,
        ScreenSaver = 0x040,
        Keyboard = 0x80,
        InternetSettings = 0x100,
        All = Wallpaper | Accessibility | TimeZone | MappedDrivers | Mouse | PowerPlan | ScreenSaver | Keyboard | InternetSettings,

        // The service's and the client's names of the same bits.
        NonSet = None,
        NONE = None,
        Null = None,
        /// <summary>
        /// Several spellings map to one bit. For example, SharedFavorites and Browser_Favorites are
        /// both InternetSettings (0x100), so HasFlag with either name tests the same bit.
        /// </summary>
        DesktopBackground = Wallpaper,
        WALLPAPER = Wallpaper,
        Accessibillity = Accessibility,
        TIMEZONE = TimeZone,
        MappedDrives = MappedDrivers,
        DRIVEMAP = MappedDrivers,
        MOUSE = Mouse,
        SCREENSAVE = ScreenSaver,
        KeyBoard = Keyboard,
        SharedFavorites = InternetSettings,
        Browser_Favorites = InternetSettings,
    }

    /// <summary>
    /// Page states run from 0 to 18, from None to BackupConflictFile. The aliases below reuse these
    /// values; for example, BackupSuccess and COMPLETED both equal Complete (14).
    /// </summary>
    public enum PageProgressStatus
    {
        None,
        Login,
        PeerTypeChoose,
        Pairing,
        Paired,
        Ready,
        Prepare,
        Scanning,
        FastMigration,
        CustomizeMigration,
        Scanned,
        Transferring,
        CanRemoved,
        Transfered,
        Complete,
        Report,
        Failed,
        LostConnection,
        BackupConflictFile,

        // The service's names: the old PC's states while it sends, and the new PC's result page.
        SOURCE_READY = Ready,
        SearchingSourcePCForConnection = Paired,
        TARGET_TRANSFER = Transferring,
        COMPLETED = Complete,
        Completed = Complete,
        BackupSuccess = Complete,
        FAILED = Failed,
        BackupFailed = Failed,

        // The client's names: the new PC chooses its peer, the old PC waits for it and is paired,
        // the cloud pages go on or do nothing.
        kMigrationAssistantMainWinDisplayed = None,
        DoNotingProcess = None,
        SelectNewPC = PeerTypeChoose,
        WaitingForConnection = Pairing,
        /// <summary>
        /// Connected here equals Paired (4) and is not CoreContextStatus.Connected. The two are
        /// separate enum types and cannot be compared without a cast.
        /// </summary>
        Connected = Paired,
        Continue = Prepare,
    }

    public class GlobalConstant
    {
        /// <summary>
        /// The name of the named pipe. The server and the client must use this same string to
        /// connect.
        /// </summary>
        public const string PipeName = "evritra.dmigration";
    }
}
