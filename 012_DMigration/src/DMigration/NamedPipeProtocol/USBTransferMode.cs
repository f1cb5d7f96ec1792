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

        PortableMigration = Transfer,
        PortableMigrationPCToUSB = TransferBackup,
        BackupFromOldPC = TransferBackup,
        PortableMigrationUSBToPC = TransferRestore,
        MigrateFromOldPC = TransferRestore,
    }
}
