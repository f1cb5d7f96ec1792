/*
 * Manages app updates for the service over the named pipe: it checks the update server, looks for
 * an already downloaded updater in the update folder under common application data, downloads
 * packages and launches a verified installer. Most requests run on thread-pool threads and answer
 * with a pipe message rather than a return value. A single lock-guarded instance keeps updateInfo,
 * whose state moves between Wait, Downloading and Succeeded through the download calls and the
 * success and failure handlers attached in Init. QueryUpdateStateInfo reports that state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;

using DataMigration.AutoUpdate;

using MigrationTool.Transfer.Core;

namespace dmService.Update
{
    class AppUpdate
    {
        private static readonly object locker = new object();
        private static AppUpdate appUpdate = null;

        /// <summary>
        /// Shared download state reported in UpdateDownloadStatus messages; Succeeded carries the
        /// package path, while Wait and Downloading carry null.
        /// </summary>
        DataMigration.AutoUpdate.UpdateStateInfo updateInfo = new UpdateStateInfo();
        private AppUpdate() { Init(); }

        public static AppUpdate Instance
        {
            get
            {
                lock (locker)
                {
                    if(appUpdate == null)
                        appUpdate = new AppUpdate();

                    return appUpdate;
                }
            }
        }

        /// <summary>
        /// Downloads a required package in the background and sends no pipe reply; when the file is
        /// already in the update folder, nothing is downloaded.
        /// </summary>
        public void CheckUpdateFromServerAndSave()
        {
            ThreadPool.QueueUserWorkItem(obj =>
            {
                UpdateCheckResult ret = UpdateChecker.Instance.IsUpdationRequired();
                if (ret == null || !ret.IsUpdationRequired)
                {
                    return;
                }

                Uri packageUri = new Uri(ret.UpdatePackageAddr);
                // The file name is the last segment of the URL path. For example, a URL ending in
                // /pkg/setup.exe gives setup.exe, while one ending in / gives an empty name and
                // the ArgumentNullException below.
                string updateName = Path.GetFileName(packageUri.LocalPath);

                string configFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Update");
                if (string.IsNullOrEmpty(configFileFolder) || string.IsNullOrEmpty(updateName))
                {
                    throw new ArgumentNullException();
                }

                string fileFullPath = Path.Combine(configFileFolder, updateName);

                if (!CoreLongPathHelper.Instance.FileExists(fileFullPath))
                {
                    DownloadUpdatePackage(ret.UpdatePackageAddr, fileFullPath);
                }
            });
        }

        public void CheckUpdateFromServer()
        {
            ThreadPool.QueueUserWorkItem(obj =>
            {
                UpdateCheckResult checkResult = UpdateChecker.Instance.IsUpdationRequired();
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.UpdateCheckFromServerResult, checkResult);
            });
        }

        public void CheckUpdateLocally()
        {
            ThreadPool.QueueUserWorkItem(obj =>
            {
                string localUpdaterPath = string.Empty;
                string configFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Update"); 

                var dirInfo = new DirectoryInfo(configFileFolder);
                if (dirInfo.Exists)
                {
                    // Only the first entry GetFiles returns is examined. It must have a .exe
                    // extension, compared case-insensitively, and CompareVersions must return a
                    // negative value for its product version.
                    FileInfo[] fileInfo = dirInfo.GetFiles();
                    if (fileInfo != null && fileInfo.Length > 0 && fileInfo[0].Extension.Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
                    {
                        FileVersionInfo ver = FileVersionInfo.GetVersionInfo(fileInfo[0].FullName);
                        if(null != ver &&  UpdateChecker.Instance.CompareVersions(ver.ProductVersion) < 0)
                        {
                            localUpdaterPath = fileInfo[0].FullName;
                        }
                    }
                }

                // An empty path tells the client that no usable local updater was found.
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.UpdateCheckLocalResult, localUpdaterPath);
            });
        }

        public void LaunchUpdateFromServer(string downloadUrl, string fileFullPath)
        {
            // Replies with an empty UpdateLaunchFromServerResult before launching, either here
            // when the file already exists or in OnPackageDownloadSuccess after the download.
            if (!CoreLongPathHelper.Instance.FileExists(fileFullPath))
            {
                // The handler removes itself once it has run, and any earlier subscription is
                // removed first, so at most one subscription is held.
                UpdateChecker.Instance.PackageDownloadSuccess -= OnPackageDownloadSuccess;
                UpdateChecker.Instance.PackageDownloadSuccess += OnPackageDownloadSuccess;
                DownloadUpdatePackage(downloadUrl, fileFullPath);
            }
            else
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.UpdateLaunchFromServerResult, string.Empty);
                LaunchInstaller(fileFullPath);
            }
        }

        void OnPackageDownloadSuccess(string fileFullPath)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.UpdateLaunchFromServerResult, string.Empty);
            UpdateChecker.Instance.PackageDownloadSuccess -= OnPackageDownloadSuccess;

            if (CoreLongPathHelper.Instance.FileExists(fileFullPath))
            {
                LaunchInstaller(fileFullPath);
            }
        }

        public  void LaunchInstaller(string fullName)
        {
            string fileFullName = fullName;

            ThreadPool.QueueUserWorkItem(Action =>
            {
                // The installer is copied to a new randomly named temp folder and the signature is
                // checked on that copy, so the file checked is the one started.
                string tempUpdaterPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                CoreLongPathHelper.Instance.CreateTheDirectory(tempUpdaterPath);

                // Takes the text after the last backslash, e.g. C:\Data\Update\setup.exe gives
                // setup.exe; with no backslash the index is -1 and the whole string is used.
                int indexOfSlash = fileFullName.LastIndexOf(@"\");
                string updaterName = fileFullName.Substring(indexOfSlash + 1);
                string tempUpdaterFullName = Path.Combine(tempUpdaterPath, updaterName);

                CoreLongPathHelper.Instance.CopyTheFile(fileFullName, tempUpdaterFullName);

                if (!ServiceMain.SignatureVerification.IsEvritraSignature(tempUpdaterFullName))
                {
                    DataMigration.Utilities.LogHelper.Logger.Error("Try to launch application without evritra sigature: {0}", tempUpdaterFullName);
                    return;
                }

                //   Start Installer
                Process updaterProcess = new Process();
                updaterProcess.StartInfo.FileName = tempUpdaterFullName;

                updaterProcess.StartInfo.Arguments = "/IMC=" + UpdateChecker.Instance.GetIfInstalledByIMC();
                updaterProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                updaterProcess.Start();
                // Dispose releases the Process object only; the started installer keeps running
                // and is not waited on.
                updaterProcess.Dispose();
            });
        }
        private void DownloadUpdatePackage(string downloadUrl, string fileFullPath)
        {
            // A true result moves the state to Downloading. False returns it to Wait and reports
            // that at once. Later outcomes come through the Init handlers.
            if (UpdateChecker.Instance.DownloadUpdatePackage(downloadUrl, fileFullPath))
            {
                updateInfo.SwitchToState(UpdateState.Downloading, null);
            }
            else
            {
                updateInfo.SwitchToState(UpdateState.Wait, null);
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.UpdateDownloadStatus, updateInfo);
            }
        }

        public void QueryUpdateStateInfo()
        {
            // While a download is running, the stored state is reported unchanged; otherwise it is
            // first rebuilt from the local updater check.
            if(UpdateState.Downloading != updateInfo.updateState)
            {
                SetUpdateDownloadInfo();
            }

            ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.UpdateDownloadStatus, updateInfo);
        }

        /// <summary>
        /// Called from the constructor, so the first Instance access may already send an
        /// UpdateDownloadStatus message. The event handlers added here stay for the instance's
        /// lifetime.
        /// </summary>
        private void Init()
        {
            SetUpdateDownloadInfo();
            UpdateChecker.Instance.PackageDownloadSuccess += (fullPath) =>
            {
                updateInfo.SwitchToState(UpdateState.Succeeded, fullPath);
            };

            UpdateChecker.Instance.PackageDownloadFailure += () =>
            {
                updateInfo.SwitchToState(UpdateState.Wait, null);
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.UpdateDownloadStatus, updateInfo);
            };
        }

        private void SetUpdateDownloadInfo()
        {
            string ret = UpdateChecker.Instance.CheckLocalUpdater();
            // No local updater gives Wait and sends the status; a found updater gives Succeeded
            // with its path and sends nothing here.
            if (string.IsNullOrEmpty(ret))
            {
                updateInfo.SwitchToState(UpdateState.Wait, null);
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.UpdateDownloadStatus, updateInfo);
                return;
            }

            updateInfo.SwitchToState(UpdateState.Succeeded, ret);
        }
    }
}
