/*
 * Chooses backup or restore mode by asking three strategies in turn: install date, disk capacity,
 * then prior migration. The first answer other than backup is returned. If every strategy answers
 * backup, or one throws, the mode reached so far is returned.
 */
using System;

namespace DataMigration
{
    class CMigrateMode
    {
        public static MIGRATE_MODE GetMigrateMode()
        {
            MIGRATE_MODE migrateMode = MIGRATE_MODE.kMigrateModeBackup;
            try
            {
                migrateMode = new CStrategyInstallDate().GetResult();
                if (migrateMode != MIGRATE_MODE.kMigrateModeBackup)
                {
                    return migrateMode;
                }

                migrateMode = new CStrategyDiskCapacity().GetResult();
                if (migrateMode != MIGRATE_MODE.kMigrateModeBackup)
                {
                    return migrateMode;
                }

                migrateMode = new CStrategyMigrated().GetResult();
            }
            catch (Exception)
            {
            }
            return migrateMode;
        }
    }
}
