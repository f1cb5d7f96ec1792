/*
 * Session settings for a migration. BackupSessionInfo describes a backup session to restore.
 * ClientSession wraps an optional BackupSessionInfo and takes its IsCustomizeMigration value when
 * one is given.
 */
using System.Linq;

namespace DataMigration.NamedPipeProtocol
{
    /// <summary>
    /// Session info from restore backup.
    /// </summary>
    public class BackupSessionInfo
    {
        public string SessionId { get; set; }

        public string SessionOwnner { get; set; }

        public RecoverCategory RecoverCategory { get; set; }

        public string SessionExtraInfo { get; set; }

        /// <summary>
        /// true, user want to recover backup session.
        /// </summary>
        public bool IsRecover { get; set; }

        public long TotalSize { get; set; }

        public long FileCount { get; set; }

        public bool IsCustomizeMigration { get; set; }

        public bool SystemFolderFilesChosenInFastMigration { get; set; }

        public bool RecentFilesChosenInFastMigration { get; set; }
    }

    /// <summary>
    /// Session info from physically paired client.
    /// </summary>
    public class ClientSession
    {
        public bool IsCustomizeMigration { get; set; }

        /// <summary>
        /// These three flags start true for every new ClientSession. The constructor leaves them
        /// true, even when a BackupSessionInfo is passed in.
        /// </summary>
        public bool SystemSettings { get; set; } = true;

        public bool RecentFilesChosen { get; set; } = true;

        public bool SystemFolderFiles { get; set; } = true;

        public ClientSession(BackupSessionInfo backupSessionInfo = null)
        {
            this.BackupSessionInfo = backupSessionInfo;
            // With a null argument, IsCustomizeMigration stays false and BackupSessionInfo stays
            // null. Readers must check BackupSessionInfo for null before using it.
            if (backupSessionInfo != null)
            {
                this.IsCustomizeMigration = backupSessionInfo.IsCustomizeMigration;
            }
        }

        /// <summary>
        /// Set only by the constructor. Later changes to the passed object's fields are visible
        /// through this reference, but IsCustomizeMigration was copied only once, at construction.
        /// </summary>
        public BackupSessionInfo BackupSessionInfo { get; private set; }
    }
}
