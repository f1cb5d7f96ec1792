using System;
using System.Threading;
using DMigration.NamedPipeProtocol;
using Evritra.DropboxAPI;
using DropboxInstallStatus = Evritra.DropboxAPI.DropboxAgent.DropboxInstallStatus;

namespace dmService.Model
{
    /// <summary>
    /// The Dropbox sign-in of this migration (token and uid) and the client install on this PC,
    /// together with the last install status the old PC reported.
    /// </summary>
    public class EvritraDropboxModel
    {
        public delegate void InstallFinishedHandler();
        public event InstallFinishedHandler InstallFinished;

        private static readonly EvritraDropboxModel instance = new EvritraDropboxModel();

        public static EvritraDropboxModel Instance { get { return instance; } }

        public string Token { get; set; }

        public string UID { get; set; }

        /// <summary>The old PC's DropboxInstallStatus name, as its GetDropboxInstallStatusResult sent it.</summary>
        public string OldPCStatus { get; set; }

        public DropboxInstallStatus GetDropboxInstallStatus()
        {
            return DropboxAgent.Instance.GetDropboxInstallStatus();
        }

        /// <summary>
        /// The old PC's state, then this PC's, each as NotInstall, Downloading, Installing,
        /// Installed or Running; Unknown until the old PC has reported.
        /// </summary>
        public InstallPhase Phase
        {
            get
            {
                DropboxInstallStatus oldStatus;
                if (!Enum.TryParse(OldPCStatus, out oldStatus))
                    return InstallPhase.Unknown;
                return (InstallPhase)Enum.Parse(typeof(InstallPhase), PhaseName(oldStatus, false) + "_" + PhaseName(GetDropboxInstallStatus(), true));
            }
        }

        private static string PhaseName(DropboxInstallStatus status, bool local)
        {
            switch (status)
            {
                case DropboxInstallStatus.Downloading:
                    return "Downloading";
                case DropboxInstallStatus.Installing:
                    return "Installing";
                case DropboxInstallStatus.InstallFinished:
                    return local && System.Diagnostics.Process.GetProcessesByName("Dropbox").Length > 0 ? "Running" : "Installed";
                default:
                    return "NotInstall";
            }
        }

        /// <summary>Installs on a worker thread; InstallFinished is raised when it has ended.</summary>
        public void DownloadAndInstallDropboxClient()
        {
            string token = Token;
            new Thread(() =>
            {
                DropboxAgent.Instance.DownloadAndInstall(token);
                InstallFinished?.Invoke();
            }) { IsBackground = true }.Start();
        }

        public static void LaunchDropboxClient()
        {
            DropboxAgent.Instance.LaunchClient();
        }

        /// <summary>Forgets the sign-in and the old PC's status, as when the user interface goes away.</summary>
        public void Reset()
        {
            Token = null;
            UID = null;
            OldPCStatus = null;
        }
    }
}
