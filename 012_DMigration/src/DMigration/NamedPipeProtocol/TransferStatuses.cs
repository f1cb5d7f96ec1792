namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// No explicit values: the first member, NotConnected, is 0 and so is the default.
    /// </summary>
    public enum TransferStatuses
    {
        NotConnected,
        Connecting,
        Connected,
        Transferring,
        NewPCTransferring,
        OldPCTransferComplete
    }
}
