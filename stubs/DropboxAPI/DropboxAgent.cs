/*
 * Stand-in for the Dropbox client agent (Evritra.DropboxAPI.DropboxAgent), which downloads, installs
 * and starts the Dropbox desktop client for a signed-in account. Neither that Windows client nor
 * Dropbox's service can be had here, so nothing is ever installed: the status stays NotStart, which
 * every caller reads as a failed install, and launching does nothing.
 */
using System;

namespace Evritra.DropboxAPI
{
    public class DropboxAgent
    {
        public enum DropboxInstallStatus
        {
            NotStart = 0,
            Downloading,
            Installing,
            InstallFinished,
            Failed,
            NotAvailable,
            Install_Successed = InstallFinished,
            Install_Failed = Failed,
        }

        private static readonly DropboxAgent instance = new DropboxAgent();

        public static DropboxAgent Instance { get { return instance; } }

        private DropboxInstallStatus status = DropboxInstallStatus.NotStart;

        public DropboxInstallStatus GetDropboxInstallStatus()
        {
            return status;
        }

        /// <summary>Returns when the install has ended; the status tells how.</summary>
        public void DownloadAndInstall(string token)
        {
        }

        public void LaunchClient()
        {
        }
    }
}
