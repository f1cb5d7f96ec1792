/*
 * Codes for why a USB transfer failed, with None at zero meaning no error; the names at the end
 * reuse existing codes.
 */
namespace DMigration.NamedPipeProtocol
{
    public enum USBTransferErrorType
    {
        None = 0,
        Unknown,
        StartError,
        InitError,
        FileOccupiedError,
        TransferError,
        Busy,
        InvalidArguments,
        DiskFull,
        USBDisconnect,
        NewUnknownUSBConnected,
        // 正常
        No_Error = None,
        // SD卡未检测到
        SDcard_Not_Found = NewUnknownUSBConnected + 1,
        /// <summary>
        /// Counting on from SDcard_Not_Found at 11 gives DriveOffline 12 and WHITELIST_CHANGED 13,
        /// which are new codes.
        /// </summary>
        DriveOffline,
        WHITELIST_CHANGED,

        // Other names of the same errors.
        FileOccupied = FileOccupiedError,
        NOT_ENOUGH_SPACE = DiskFull,
        USBFull = DiskFull,
        USBDisconnected = USBDisconnect,
        DriveRemoved = USBDisconnect,
        REMOVED = USBDisconnect,
        USBSwitched = NewUnknownUSBConnected,
        WrongUSB = NewUnknownUSBConnected,
    }
}
