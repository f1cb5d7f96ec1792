namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Unknown is 0, the default. The Recover members sit right after their base mode.
    /// </summary>
    public enum USBTransferMode
    {
        Unknown,
        Backup,
        BackupRecover,
        Restore,
        RestoreRecover,
    }
}
