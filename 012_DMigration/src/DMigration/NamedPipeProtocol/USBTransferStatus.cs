namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Init is 0 and is the default state.
    /// </summary>
    public enum USBTransferStatus
    {
        Init,
        Transfer,
        Pause,
        Disconnect,
        Cancel,
        Complete
    }
}
