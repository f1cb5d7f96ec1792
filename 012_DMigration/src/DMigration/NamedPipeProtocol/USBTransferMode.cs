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
        // Portable migration: the old PC's data carried to the new PC on the USB drive.
        Transfer,
        TransferBackup,
        TransferRestore,

        // The task services' name of a backup to the drive, which begins a new task record on
        // the drive: the record a restore reads its files from.
        PortableMigration = Backup,
        BackupFromOldPC = Backup,
        PortableMigrationPCToUSB = TransferBackup,
        PortableMigrationUSBToPC = TransferRestore,
        MigrateFromOldPC = TransferRestore,
    }
}
