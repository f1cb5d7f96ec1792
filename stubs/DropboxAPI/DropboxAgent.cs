/*
 * Stand-in for the Dropbox client agent (Evritra.DropboxAPI.DropboxAgent), which downloads, installs
 * and starts the Dropbox desktop client for a signed-in account. Neither that Windows client nor
 * Dropbox's download service can be had here: the installer comes from a download server on this
 * machine, the address the setting "DropboxDownloadAddress" (RegisterHelper) names, such as the
 * update server stand-in started with a token (http://127.0.0.1:39993/dropbox/DropboxInstaller.exe);
 * with no such setting nothing is downloaded. The token goes along as the query's "token". The
 * installer is run with the install folder (the local application data's Dropbox\Client) as its
 * argument and installs the client there as Dropbox.exe, which LaunchClient starts.
 * A download that is refused or fails leaves the status NotStart, as the callers read a failed
 * install; an installer that cannot run or exits with an error leaves it Failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using DataMigration.Utilities.Helper;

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

        private static readonly string ClientFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dropbox", "Client");

        private DropboxInstallStatus status = DropboxInstallStatus.NotStart;

        public DropboxInstallStatus GetDropboxInstallStatus()
        {
            return status;
        }

        /// <summary>Returns when the install has ended; the status tells how.</summary>
        public void DownloadAndInstall(string token)
        {
            string address = RegisterHelper.Instance.ReadKey("DropboxDownloadAddress", "");
            if (string.IsNullOrEmpty(token) || address == "")
                return;
            string installer = Path.Combine(Path.GetTempPath(), "DropboxInstaller.exe");
            status = DropboxInstallStatus.Downloading;
            try
            {
                using (var web = new WebClient())
                {
                    web.DownloadFile(address + "?token=" + Uri.EscapeDataString(token), installer);
                }
            }
            catch (WebException)
            {
                status = DropboxInstallStatus.NotStart;
                return;
            }
            status = DropboxInstallStatus.Installing;
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(installer, "\"" + ClientFolder + "\"") { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    status = process.ExitCode == 0 ? DropboxInstallStatus.InstallFinished : DropboxInstallStatus.Failed;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                status = DropboxInstallStatus.Failed;
            }
        }

        public void LaunchClient()
        {
            string client = Path.Combine(ClientFolder, "Dropbox.exe");
            if (File.Exists(client))
                Process.Start(new ProcessStartInfo(client) { UseShellExecute = false });
        }
    }
}
