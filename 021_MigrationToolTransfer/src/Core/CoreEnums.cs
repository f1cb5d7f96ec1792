namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// State of a transfer item or session. The order matters: the code compares states, so
    /// Running and Transferring come before Transferred, and Paused, Canceled and Error after it.
    /// Stored as a number in the session database.
    /// </summary>
    public enum CoreItemStatus
    {
        Idle,
        NotTransfer,
        Pending,
        Running,
        Transferring,
        Transferred,
        Paused,
        Canceled,
        Error,

        // The service's and the client's names of the same states.
        NONE = Idle,
        NotStarted = Idle,
        Waiting = Pending,
        IN_PROGRESS = Transferring,
        TRANSFERING = Transferring,
        Skip = Transferred,
        Exists = Transferred,
        Ok = Transferred,
        Success = Transferred,
        SUCCESSFULL = Transferred,
        SUCCESSFULL_WITHSKIP = Transferred,
        SUCCESSFULL_WITHSKIPEX = Transferred,
        Complete = Transferred,
        TransferSuccessful = Transferred,
        CANCELED = Canceled,
        Fail = Error,
        DOWNLOAD_FAILED = Error,
    }

    /// <summary>
    /// The kind of a shared file; parsed without regard to case from the wire ("file", "photo").
    /// </summary>
    public enum CoreFileType
    {
        File,
        PPT,
        Photo,
    }

    public enum CoreDeviceStatus
    {
        Online,
        Offline,

        // The service's names of a peer that is there.
        Available = Online,
        Broadcast = Online,
    }

    /// <summary>
    /// Parsed by name, without regard to case, from the wire.
    /// </summary>
    public enum CoreDeviceType
    {
        Unknown,
        Iphone,
        Android,
        Winphone,
        AllinOne,
        Desktop,
        Notebook,
        Pad,
    }

    /// <summary>
    /// Whether this PC sends an item or receives it.
    /// </summary>
    public enum CoreShareType
    {
        Send,
        Receive,
    }

    public enum CoreNetworkType
    {
        Unknown,
        Wired,
        Wireless,
    }

    public enum CoreSecurityTransferMode
    {
        Unsecure,
        Secure,
    }

    /// <summary>
    /// How a peer proves it knows the pairing secret; sent by name.
    /// </summary>
    public enum VerificationMode
    {
        PinCode,
        Account,
    }

    /// <summary>
    /// How small files travel: packed by the sender into memory or disk packages, or unpacked by
    /// the receiver from one.
    /// </summary>
    public enum CompressionStrategy
    {
        None,
        InComming_CompressionProfile,
        Outgoing_CompressToMemory,
        Disk,

        Memory = Outgoing_CompressToMemory,
        COMPRESS_BY_MEMORY_STREAM = Outgoing_CompressToMemory,
    }

    /// <summary>
    /// SMBIOS system enclosure types, as WMI's Win32_SystemEnclosure reports them.
    /// </summary>
    public enum ChassisType
    {
        Other = 1,
        Unknown = 2,
        Desktop = 3,
        LowProfileDesktop = 4,
        PizzaBox = 5,
        MiniTower = 6,
        Tower = 7,
        Portable = 8,
        Laptop = 9,
        Notebook = 10,
        HandHeld = 11,
        DockingStation = 12,
        AllInOne = 13,
        SubNotebook = 14,
    }
}
