/*
 * Lists six connection and transfer stages, numbered 0 to 5 in order, and maps each client name
 * onto one of them, so several names share a value and compare equal.
 */
namespace DMigration.NamedPipeProtocol
{
    public enum TransferStatuses
    {
        NotConnected,
        Connecting,
        Connected,
        Transferring,
        NewPCTransferring,
        OldPCTransferComplete
        ,

        // The client's names (the main window's state and its close prompt).
        Idle = NotConnected,
        NotStart = NotConnected,
        Offline = NotConnected,
        EntityDisConnected = NotConnected,
        SearchingPC = Connecting,
        Pairing = Connecting,
        TransferStatus_NewWaitConnection = Connecting,
        TransferReady = Connected,
        Preparing = Connected,
        Scan = Connected,
        TransferCreatingSession = Connected,
        TransferringData = Transferring,
        Transfering = Transferring,
        Running = Transferring,
        PERFORMING = NewPCTransferring,
        TRANSFER_ONGOING = NewPCTransferring,
        TransferComplete = OldPCTransferComplete,
        Completed = OldPCTransferComplete,
        Finished = OldPCTransferComplete,
    }
}
