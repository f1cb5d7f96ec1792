using DataMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Services;

namespace DataMigration.Utilities.Helper
{
    public static class BackupSessionHelper
    {
        /// <summary>
        /// Forgets an interrupted transfer: its records leave the session database, so it is not
        /// offered for recovery again. Nothing happens without a session.
        /// </summary>
        public static void DropSession(BackupSessionInfo session)
        {
            if (session == null)
            {
                return;
            }
            TransferSessionBackupService.Instance.CleanSessionAsync();
        }
    }
}
