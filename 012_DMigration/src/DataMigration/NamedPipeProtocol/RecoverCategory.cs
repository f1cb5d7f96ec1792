namespace DataMigration.NamedPipeProtocol
{
    /// <summary>
    /// Category_Done is 0, so an unset category reads as done.
    /// </summary>
    public enum RecoverCategory {
        Category_Done,
        PcToPc_migration,
        OldPcToCloud_migration,
        CloudToNewPc_migration,

        // The LAN transfer's own names for the sessions it keeps: PC to PC.
        SYSTEM_TRANSFER = PcToPc_migration,
        transferStepBackup = PcToPc_migration,
    }
}
