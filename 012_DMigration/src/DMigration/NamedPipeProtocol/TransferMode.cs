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
        // The old PC's data carried to the new PC on a USB drive.
        PortableMigration = 5,
        BackupToUSB = Backup,
        RestoreFromUSB = Restore,
    }
}
