namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Numbers are explicit, so reordering members does not change their stored or sent values.
    /// </summary>
    public enum TransferMode
    {
        None = 0,
        Backup = 1,
        Restore = 2,
        Push = 3,
        Pull = 4,
        BackupToUSB = Backup,
        RestoreFromUSB = Restore,
    }
}
