namespace DataMigration
{
    public enum App_Mode
    {
        Normal,
        Operation
    }

    /// <summary>
    /// Implementations decide whether the current run backs data up or restores it.
    /// </summary>
    public interface IStrategyMigrateMode
    {
        MIGRATE_MODE GetResult();
    }

    public enum MIGRATE_MODE
    {
        kMigrateModeBackup,
        kMigrateModeRestore
        ,

        // The client's state before the user chooses the old or the new PC.
        kMigrateModeFirstRun,
    }

    public enum MIGRATE_PEER_TYPE
    {
        kMigratePeerPC,
        kMigratePeerCloud,

        // The service's other names: a PC peer, as the old PC connects to; any other.
        PEER_OLD = kMigratePeerPC,
        kMigratePeerMobile = kMigratePeerCloud,

        // The client's state before a peer is chosen.
        Unknown,
    }
}
