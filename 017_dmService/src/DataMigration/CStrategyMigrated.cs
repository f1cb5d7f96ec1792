/*
 * Always answers backup, which is also the final default of the mode-selection chain.
 */
using DataMigration.Utilities;
using Microsoft.Win32;

namespace DataMigration
{
    public class CStrategyMigrated : IStrategyMigrateMode
    {        
        public MIGRATE_MODE GetResult()
        {
            return MIGRATE_MODE.kMigrateModeBackup;
        }
    }
}
