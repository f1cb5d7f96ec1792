/*
 * Manages application updates for the service: it checks a server for a newer package, downloads
 * it into the Update folder under CommonApplicationData and starts an installer after a signature
 * check. Server and local checks run on thread-pool threads and reply to the client over the named
 * pipe. updateUrl, filled by CheckUpdateFromServer, feeds DownloadAndLaunchUpdate. updateInfo
 * holds the update state that DownloadUpdatePackage, the UpdateChecker download events and
 * QueryUpdateStateInfo read and report. The private constructor runs Init once, which reads any
 * local package and subscribes to the download events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DataMigration.AutoUpdate;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;

namespace dmService.Update
{
    class AppUpdate
    {
        private static readonly object locker = new object();
        private static AppUpdate appUpdate;
        /// <summary>
        /// Package address from the last server check that required an update; it stays empty until
        /// such a check.
        /// </summary>
        private string updateUrl = string.Empty;
        /// <summary>
        /// Current update state and package path, set through SwitchToState and sent whole in
        /// DisplayUpdateResult messages.
        /// </summary>
        private UpdateStateInfo updateInfo = new UpdateStateInfo();

        private AppUpdate()
        {
            Init();
        }
        
        public static AppUpdate Instance
        {
            get
            {
                // The lock is taken on every access, not only when the instance is first created.
                lock (locker)
                {
                    if (appUpdate == null)
                    {
                        appUpdate = new AppUpdate();
                    }
                    return appUpdate;
                }
            }
        }
        
        /// <summary>
        /// [Service] 
        /// Check update info from server and save the update payload
        /// </summary>
        public void CheckUpdateFromServerAndSave()
        {
            // The worker returns without sending any pipe message when the check result is null or
            // says no update is needed.
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                UpdateCheckResult result = UpdateChecker.Instance.IsUpdationRequired();
                if (result == null || !result.IsUpdationRequired)
                    return;
                Uri uri = new Uri(result.UpdatePackageAddr);
                // Example: a package address whose path ends in /pkg/Setup.exe gives Setup.exe,
                // which is saved as Update\Setup.exe under CommonApplicationData.
                string fileName = Path.GetFileName(uri.LocalPath);
                string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Update");

                if (!string.IsNullOrEmpty(folderPath) && !string.IsNullOrEmpty(fileName))
                {
                    string fileFullPath = Path.Combine(folderPath, fileName);
                    // An existing file with that name is taken as already downloaded, so no
                    // download is started.
                    if (!CoreLongPathHelper.Instance.FileExists(fileFullPath))
                    {
                        DownloadUpdatePackage(result.UpdatePackageAddr, fileFullPath);
                    }
                }
                else
                {
                    throw new ArgumentNullException();
                }
            });
        }

        /// <summary>
        /// [Service] 
        /// Called when anytime the client want to check update from server.
        /// </summary>
        public void CheckUpdateFromServer()
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                UpdateCheckResult result = UpdateChecker.Instance.IsUpdationRequired();
                // IsUpdationRequired always returns a result, so it is not checked for null here.
                LogHelper.LogDebug("CheckUpdateFromServer - IsUpdationRequired:" + result.IsUpdationRequired.ToString());
                if(result.IsUpdationRequired)
                {
                    // The address is set only when an update is required, so a later negative
                    // check leaves an earlier address in place.
                    updateUrl = result.UpdatePackageAddr;
                }
                LogHelper.LogDebug("CheckUpdateFromServer - CheckUpdateFromServerResponse");
                // The reply carries the whole result whether or not an update is required.
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.CheckUpdateFromServerResponse, result);
            });
        }
        
        /// <summary>
        /// [Service + Client] 
        /// Called when anytime the client want to check update from local file system
        /// </summary>
        public void CheckUpdateLocally()
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string filePath = string.Empty;
                DirectoryInfo di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Update"));
                if (di.Exists)
                {
                    FileInfo[] fi = di.GetFiles();
                    // Only the first file in the directory listing is examined. Its path is
                    // reported when it is an .exe and CompareVersions on its ProductVersion
                    // returns a negative value; otherwise an empty string is sent.
                    if (fi != null && fi.Length > 0 && fi[0].Extension.Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
                    {
                        FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(fi[0].FullName);
                        if (fileInfo != null && UpdateChecker.Instance.CompareVersions(fileInfo.ProductVersion) < 0)
                            filePath = fi[0].FullName;
                    }
                }
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.CheckLocalUpdateResponse, filePath);
            });
        }

        /// <summary>
        /// [Client]
        /// Called when anytime the client want to check update from server.
        /// </summary>
        public void LaunchUpdateFromServer(string downloadUrl, string fileFullPath)
        {
            // A missing file starts a download and attaches OnPackageDownloadSuccess to launch it
            // when the download succeeds; the handler is removed first, so it is attached only
            // once. An existing file is launched right away.
            if (!CoreLongPathHelper.Instance.FileExists(fileFullPath))
            {
                UpdateChecker.Instance.PackageDownloadSuccess -= OnPackageDownloadSuccess;
                UpdateChecker.Instance.PackageDownloadSuccess += OnPackageDownloadSuccess;
                DownloadUpdatePackage(downloadUrl, fileFullPath);
            }
            else
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.DisplayUpdatingStatus, string.Empty);
                LaunchInstaller(fileFullPath);
            }
       }

        /// <summary>
        /// [Service + Client] Download and Launch the update automatically whether it already download or not.
        /// </summary>
        public void DownloadAndLaunchUpdate()
        {
            // Unless an earlier CheckUpdateFromServer found an update, this does nothing.
            if (string.IsNullOrEmpty(updateUrl))
                return;
            string downloadUrl = updateUrl; 
            Uri uri = new Uri(downloadUrl);
            string fileName = Path.GetFileName(uri.LocalPath);
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\MigrationAssistant\Update");
            if (!string.IsNullOrEmpty(folderPath) && !string.IsNullOrEmpty(fileName))
            {
                string fileFullPath = Path.Combine(folderPath, fileName);
                // The call goes through the singleton, which is this same object because the
                // constructor is private.
                AppUpdate.Instance.LaunchUpdateFromServer(downloadUrl, fileFullPath);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// [Client]
        /// Called when anytime the client want to check update from local file system.
        /// </summary>
        public void LaunchUpdateLocally()
        {
            // updatePackagePath is filled by SetUpdateDownloadInfo or by the download-success
            // handler from Init. An empty path launches nothing.
            string filePath = updateInfo.updatePackagePath;

            if (!string.IsNullOrEmpty(filePath))
            {
                LaunchInstaller(filePath);
            }
        }
        
        /// <summary>
        /// One-shot handler: it unsubscribes itself, tells the client that updating has started,
        /// and then launches the file if it is present.
        /// </summary>
        private void OnPackageDownloadSuccess(string fileFullPath)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.DisplayUpdatingStatus, string.Empty);
            UpdateChecker.Instance.PackageDownloadSuccess -= OnPackageDownloadSuccess;
            if (CoreLongPathHelper.Instance.FileExists(fileFullPath))
            {
                LaunchInstaller(fileFullPath);
            }
        }

        public void LaunchInstaller(string fullName)
        {
			string fileFullName = fullName;

			// Verification and start run on a worker thread, so the caller returns before the
			// installer is checked or started. The Process handle is disposed at once, without
			// waiting for the installer to exit.
			ThreadPool.QueueUserWorkItem((Action) =>
			{
				// A file that fails the signature check is logged and never started.
				if (!ServiceMain.SignatureVerification.IsEvritraSignature(fileFullName))
				{
					LogHelper.Logger.Error("Try to launch application without evritra sigature: {0}", fileFullName);
					return;
				}

				ProcessStartInfo psi = new ProcessStartInfo();
				psi.FileName = fileFullName;
				psi.WindowStyle = ProcessWindowStyle.Hidden;
				using (Process.Start(psi)) { }
			});			
        }

        /// <summary>
        /// [Service] Download the update package from specified url.
        /// </summary>
        /// <param name="downloadUrl">[Service] Update link</param>
        /// <param name="fileFullPath">[Service] FullPath of the package which will be downloaded.</param>
        private void DownloadUpdatePackage(string downloadUrl, string fileFullPath)
        {
            // A download already running in the background blocks a second one. A failed start
            // reports UpdateFailed to the client at once; a failure later on arrives through
            // PackageDownloadFailure.
            if (updateInfo.updateState == UpdateState.UpdatingInBackground)
                return;
            else
            {
                bool result = UpdateChecker.Instance.DownloadUpdatePackage(downloadUrl, fileFullPath);
                if (result)
                {
                    updateInfo.SwitchToState(UpdateState.UpdatingInBackground, null);
                }
                else
                {
                    updateInfo.SwitchToState(UpdateState.UpdateFailed, null);
                    ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.DisplayUpdateResult, updateInfo);
                }
            }
        }
        
        /// <summary>
        /// [Client] Called when client is first loaded.
        /// </summary>
        public void QueryUpdateStateInfo()
        {
            // While a background download runs, the state is kept, so the local-package check
            // cannot overwrite it.
            if (updateInfo.updateState != UpdateState.UpdatingInBackground) //download may be in progress.
                SetUpdateDownloadInfo();
            ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.DisplayUpdateResult, updateInfo);
        }

        /// <summary>
        /// [Service]
        /// </summary>
        private void Init()
        {
            SetUpdateDownloadInfo();
            // This handler is subscribed in the constructor and stays attached for the singleton's
            // life. It runs before OnPackageDownloadSuccess on the same event and records the
            // downloaded path as ReadyForUpdateExisted.
            UpdateChecker.Instance.PackageDownloadSuccess += (fullPath) =>
                        {
                            updateInfo.SwitchToState(UpdateState.ReadyForUpdateExisted, fullPath);
                        };

            // [Service] Download failed behavior.
            UpdateChecker.Instance.PackageDownloadFailure += () =>
                        {
                            updateInfo.SwitchToState(UpdateState.UpdateFailed, null);
                            ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.DisplayUpdateResult, updateInfo);
                        };
        }
        
        /// <summary>
        /// [Service] It's timing to check whether local update is existing or not after client launched and quit.
        /// </summary>
        private void SetUpdateDownloadInfo()
        {
            // If no local package is found, the state becomes ReadyForUpdateNotExisted and a pipe
            // message is sent; a found package only updates the state silently. This also runs
            // from Init, so the message can be sent while the singleton is being built.
            string localUpdatePath = UpdateChecker.Instance.CheckLocalUpdater();
            if (string.IsNullOrEmpty(localUpdatePath))
            {
                updateInfo.SwitchToState(UpdateState.ReadyForUpdateNotExisted, null);
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.DisplayUpdateResult, updateInfo);
            }
            else
            {
                updateInfo.SwitchToState(UpdateState.ReadyForUpdateExisted, localUpdatePath);
            }
        }
    }
}
