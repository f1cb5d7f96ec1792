/*
 * Always answers backup, so it never ends the mode-selection chain early.
 */
namespace DataMigration
{
    public class CStrategyDiskCapacity : IStrategyMigrateMode
    {
        public MIGRATE_MODE GetResult()
        {
            return MIGRATE_MODE.kMigrateModeBackup;
        }
    }
}
