/*
 * Adds an extension that discards the shared current session and starts a new one, optionally
 * seeded with backup info.
 */
using DataMigration.Model;
using DataMigration.NamedPipeProtocol;

namespace DataMigration.Helper
{
    public static class ClientSessionHelper
    {
        public static void Reset(this ClientSession clientSession, BackupSessionInfo backSessionInfo = null)
        {
            if (clientSession.BackupSessionInfo != null)
            {
                PublicData.Instance.namedPipeClient.SendMessage(57, "abort", null);
            }
            // Replaces the global session, not the receiver; backSessionInfo may stay null.
            PublicData.Instance.CurrentSession = new ClientSession(backSessionInfo);
        }

    }
}
