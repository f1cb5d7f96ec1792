/*
 * Checks whether a newer build of the installed application is published, and downloads the update
 * package in the background. IsUpdationRequired reads a manifest address from an embedded
 * resource, fetches the manifest XML, checks its signature and compares its version with the
 * registry version through CompareVersions. DownloadUpdatePackage checks the package size against
 * free disk space with a HEAD request, starts an asynchronous download to a ".tmp" file, and arms
 * two timers: one cancels when the connection drops, the other when no progress arrives for 15
 * seconds. The completion handler renames the file, checks its trust status, raises
 * PackageDownloadSuccess or PackageDownloadFailure, and disposes the client and network timer.
 * UpdateChecker is one shared instance whose packageDownloader and networkConditionTimer fields
 * are replaced by each new download.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml;
using Evritra.CertificateValidation;
using Microsoft.Win32;
using static System.StringComparer;
using MigrationTool.Transfer.Core;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Linq;

namespace DataMigration.AutoUpdate
{
    /// <summary>
    /// The last four names are aliases with the same underlying values as the first four, so
    /// ReadyForUpdateExisted equals NewVersionDownloaded and a check against either name matches
    /// both.
    /// </summary>
    public enum UpdateState
    {
        NewVersionNotDownloaded,            //there is a new version on the server but not yet has beed downloaded.
        NewVersionDownloaded,               //there is a new version on the server and all the updated packages has beed downloaded.
        NewVersionDownloading,              //the app is downloading the updated packages.
        NewVersionDownloadError,            //catch some errors during downloading, e.g. network issues or server issues, etc..

        // The service's (AppUpdate) names of the same states.
        ReadyForUpdateNotExisted = NewVersionNotDownloaded,
        ReadyForUpdateExisted = NewVersionDownloaded,
        UpdatingInBackground = NewVersionDownloading,
        UpdateFailed = NewVersionDownloadError,
    }

    //the UpdateStateInfo class internally holds the current state and the path of the downloaded packages.
    public class UpdateStateInfo
    {
        public UpdateState updateState;
        public string updatePackagePath;

        /// <summary>
        /// Starts with nothing downloaded and no package path.
        /// </summary>
        public UpdateStateInfo()
        {
            updateState = UpdateState.NewVersionNotDownloaded;
            updatePackagePath = null;
        }

        /// <summary>
        /// State and path are always set together, so switching state with a null path clears any
        /// earlier path.
        /// </summary>
        public void SwitchToState(UpdateState state, string path)
        {
            updateState = state;
            updatePackagePath = path;
        }
    }

    //the detail update check result, it holds the result of the update check whether need to update and the package location.
    public class UpdateCheckResult
    {
        /// <summary>
        /// False whenever the manifest could not be fetched or parsed, was not trusted, or its
        /// version is not higher than the installed one.
        /// </summary>
        public bool IsUpdationRequired { get; set; }
        /// <summary>
        /// Read from the manifest's packageurl element before the trust check, so it can be filled
        /// even when IsUpdationRequired is false; empty when the manifest could not be read.
        /// </summary>
        public string UpdatePackageAddr { get; set; }
    }

    /// <summary>
    /// Receives the final package path, with the ".tmp" suffix removed, after the file passed the
    /// trust check.
    /// </summary>
    public delegate void PackageDownloadSuccessEventHandler(string fileFullPath);
    public delegate void PackageDownloadFailureEventHandler();

    public class UpdateChecker
    {
        /// <summary>
        /// The nested holder's static field initializer creates the single UpdateChecker, so every
        /// caller of Instance shares the same events and download fields.
        /// </summary>
        private static class UpdateCheckerContainer
        {
            public static UpdateChecker _instance = new UpdateChecker();
        }
        /// <summary>
        /// Private, so Instance is the only way to reach an UpdateChecker.
        /// </summary>
        private UpdateChecker()
        {
        }
        public static UpdateChecker Instance
        {
            get { return UpdateCheckerContainer._instance; }
        }


        /// <summary>
        /// Raised only from PackageDownloadCompletedEventHandler; a finished download raises at
        /// most one of these two events.
        /// </summary>
        public event PackageDownloadSuccessEventHandler PackageDownloadSuccess;
        public event PackageDownloadFailureEventHandler PackageDownloadFailure;


        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE for the installed version and under HKEY_CURRENT_USER
        /// for the InstallByIMC value.
        /// </summary>
        private const string AppKeyPath = @"SOFTWARE\Evritra\Evritra Migration Assistant";
        private const string VersionValueName = "DisplayVersion";
        private const string LatestVersionValueName = "LatestVersion";
        private const string LatestVersionPath = "UpdatePath";

        private const string InstalledByIMC = "InstallByIMC";
        /// <summary>
        /// Versions are split on dots only, e.g. "2.10.3" becomes "2", "10" and "3".
        /// </summary>
        private readonly string[] VersionSeparator = { "." };

        /// <summary>
        /// Client of the current asynchronous download, read later by both timers and by the
        /// completion handler.
        /// </summary>
        private UpdateChecker.MyWebClient packageDownloader = null;

        public UpdateCheckResult IsUpdationRequired()
        {
            bool isUpdationRequired = false;
            string packageAddr = string.Empty;
            string latestVersion = string.Empty;

            // An empty address skips every remaining step, so the result stays false.
            string updateAddr = GetServUpdateXmlInfoAddr();

            int isNetworkConnected = 0;
            // InternetGetConnectedState returns false when the machine has no connection; the
            // returned flags are not used.
            if (!string.IsNullOrEmpty(updateAddr)
                && InternetGetConnectedState(out isNetworkConnected, 0))
            {
                using (var webClient = new MyWebClient())
                {

                    string UpdateXmlContent = string.Empty;

                    Uri updateUri = null; 
                    if(Uri.TryCreate(updateAddr, UriKind.RelativeOrAbsolute, out updateUri))
                    {
                        try
                        {
                            webClient.Encoding = Encoding.UTF8;
                            UpdateXmlContent = webClient.DownloadString(updateUri);
                        }
                        catch (Exception)
                        {
                            UpdateXmlContent = string.Empty;
                        }
                    }
                    

                    if (!string.IsNullOrEmpty(UpdateXmlContent))
                    {
                        var trustStatus = TrustStatus.Unknown;
                        
                        try
                        {
                            // The manifest is re-encoded as UTF-8 bytes and rewound to position 0
                            // so Load reads the document from its start.
                            System.IO.MemoryStream vStrStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(UpdateXmlContent));
                            vStrStream.Flush();
                            vStrStream.Position = 0;

                            XmlDocument pathIndex = new XmlDocument();
                            // With no resolver, the document loads without fetching any external
                            // DTD or entity it references.
                            pathIndex.XmlResolver = null;
                            // Keeps whitespace exactly as received, so the document handed to the
                            // signature check matches the downloaded text; the values read below
                            // are trimmed because of this.
                            pathIndex.PreserveWhitespace = true;
                            pathIndex.Load(vStrStream);

                            XmlNode pathIndexNode = null;
                            if (pathIndex.DocumentElement != null)
                            {
                                // SelectSingleNode with a bare name matches only a direct child of
                                // the root element.
                                pathIndexNode = pathIndex.DocumentElement.SelectSingleNode("packageurl");
                                if (pathIndexNode != null && pathIndexNode.InnerText != null)
                                {
                                    packageAddr = pathIndexNode.InnerText.Trim();
                                }
                                pathIndexNode = pathIndex.DocumentElement.SelectSingleNode("version");
                                if (pathIndexNode != null && pathIndexNode.InnerText != null)
                                {
                                    latestVersion = pathIndexNode.InnerText.Trim();
                                }
                            }

                            // Values are read before validation but only used when the result is
                            // Trusted.
                            var sigValidator = new XMLFileValidator();
                            trustStatus = sigValidator.GetTrustStatus(pathIndex);
                        }
                        catch (Exception)
                        {
                            // Any parse or validation exception counts as untrusted, so no update
                            // is reported.
                            trustStatus = TrustStatus.Unknown;
                        }

                        if (trustStatus == TrustStatus.Trusted)
                        {
                            // CompareVersions returns -1 only for a higher manifest version, e.g.
                            // installed "1.2.0" and manifest "1.3.0" give -1 and true; equal
                            // versions or different part counts give 0 and false.
                            isUpdationRequired = (CompareVersions(latestVersion) < 0);
                        }
                    }
                }
            }

            return new UpdateCheckResult() { IsUpdationRequired = isUpdationRequired, UpdatePackageAddr = packageAddr };
        }

        #region  WebClient extension for download timeout
        /// <summary>
        /// WebClient with a fixed per-request timeout that also carries the stall timer of a
        /// package download.
        /// </summary>
        private class MyWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                var webRequest = base.GetWebRequest(uri);
                // Every request this client creates gets the 10-second limit, including the
                // manifest's DownloadString.
                webRequest.Timeout = 10000; //for connection only
                return webRequest;
            }

            /// <summary>
            /// Public so DownloadUpdatePackage can create it and DownloadProgressCallback can
            /// restart it.
            /// </summary>
            public System.Timers.Timer timeoutTimer = null;
        }
        #endregion

        /// <summary>
        /// Static lock shared by all clients, so concurrent progress events stop and restart the
        /// timer one at a time.
        /// </summary>
        static object lockerDownloadTimer = new object();
        /// <summary>
        /// Stopping and starting the timer restarts its 15-second count, so a download is cancelled
        /// only after 15 seconds with no progress event, however long it runs overall.
        /// </summary>
        private static void DownloadProgressCallback(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            var webClient = (sender as MyWebClient);

            lock (lockerDownloadTimer)
            {
                if (webClient != null)
                {
                    webClient.timeoutTimer?.Stop();
                }
                
                // A sender that is not a MyWebClient is ignored.
                if(webClient == null)                {
                    return;
                }
                webClient.timeoutTimer?.Start();
            }
        }

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);

        /// <summary>
        /// Returns the available bytes on the drive holding fullPath, or 0 when no drive matches,
        /// which makes DownloadUpdatePackage refuse the download.
        /// </summary>
        private long GetDriveFreeSpace(string fullPath)
        {
            long freeSpace = 0;
            DriveInfo[] allDrives = DriveInfo.GetDrives();

            int fIndex = fullPath.IndexOf(@":\");
            if (fIndex == -1)
            {
                // No drive letter (a Unix path): the free space of the mount that holds it.
                return allDrives.Where(d => fullPath.StartsWith(d.Name, StringComparison.Ordinal))
                    .OrderByDescending(d => d.Name.Length).Select(d => d.AvailableFreeSpace).FirstOrDefault();
            }
            // Keeps the text through ":\", e.g. "C:\Data\pkg.exe" gives "C:\", which is compared
            // case-insensitively with DriveInfo.Name.
            string volumn = fullPath.Substring(0, fIndex + 2);
            if (string.IsNullOrEmpty(volumn))
            {
                throw new ArgumentException();
            }

            foreach (DriveInfo d in allDrives)
            {
                if (d.Name.Equals(volumn, StringComparison.InvariantCultureIgnoreCase))
                {
                    freeSpace = d.AvailableFreeSpace;
                    break;
                }
            }

            return freeSpace;
        }

        /// <summary>
        /// Fires once after 15 seconds without progress; CancelAsync makes the completion handler
        /// see Cancelled and raise PackageDownloadFailure.
        /// </summary>
        private void DownloadTimeOut(Object source, System.Timers.ElapsedEventArgs e)
        {
            System.Timers.Timer tm = source as System.Timers.Timer;
            if (packageDownloader != null)
            {
                packageDownloader.CancelAsync();
                if (tm != null)
                {
                    tm.Enabled = false;
                    tm.Dispose();
                }
            }
        }

        private System.Timers.Timer networkConditionTimer;

        /// <summary>
        /// Runs every 2 seconds during a download; when the connection is gone it cancels the
        /// download, which then reports failure, and stops itself.
        /// </summary>
        private void CheckNetworkCondition(Object source, System.Timers.ElapsedEventArgs e)
        {
            int isNetworkConnected = 0;
            if (!InternetGetConnectedState(out isNetworkConnected, 0)
                && packageDownloader != null)
            {
                packageDownloader.CancelAsync();
                networkConditionTimer.Enabled = false;
                networkConditionTimer.Dispose();
            }
        }

        /// <summary>
        /// Returns true only when the asynchronous download has started; its outcome arrives later
        /// through PackageDownloadSuccess or PackageDownloadFailure.
        /// </summary>
        public bool DownloadUpdatePackage(string url, string fullPathWhereToSave)
        {
            string file = url;
            Uri fileUrl = null;

            var webRequest = System.Net.WebRequest.Create(url);
            if (webRequest != null)
            {
                try
                {
                    // A HEAD request reads the size without downloading the body; a response
                    // without Content-Length, or one that does not parse as Int32 (over about 2
                    // GB), is refused.
                    webRequest.Method = "HEAD";
                    using (System.Net.WebResponse webResponse = webRequest.GetResponse())
                    {
                        string fileSize = webResponse.Headers.Get("Content-Length");
                        if (string.IsNullOrEmpty(fileSize))
                        {
                            return false;
                        }
                        int fileSizeVal;
                        if (!Int32.TryParse(fileSize, out fileSizeVal))
                        {
                            return false;
                        }
                        // Free space is measured on the drive of the final path, e.g. a 50 MB
                        // package on a drive with 40 MB free returns false.
                        if (GetDriveFreeSpace(fullPathWhereToSave) < fileSizeVal)
                        {
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            //create a temp file for preserving the original file
            fullPathWhereToSave += ".tmp";

            // file still holds the original url, not the ".tmp" path.
            if (!Uri.TryCreate(file, UriKind.RelativeOrAbsolute, out fileUrl))
            {
                return false;
            }

            int isNetworkConnected = 0;
            if (!InternetGetConnectedState(out isNetworkConnected, 0))
            {
                return false;
            }

            try
            {
                string directoryToSaveFile = CoreLongPathHelper.Instance.GetDirectoryName(fullPathWhereToSave);
                // An existing folder is emptied entirely, not just of the old package, so the save
                // path must be in a folder reserved for updates.
                if (!CoreLongPathHelper.Instance.DirectoryExists(directoryToSaveFile))
                {
                    CoreLongPathHelper.Instance.CreateTheDirectory(directoryToSaveFile);
                }
                else
                {
                    //clean up the dir to avoid duplicate updates or removed files won't be cleaned.
                    CoreLongPathHelper.Instance.ClearDirectory(directoryToSaveFile);
                }

                packageDownloader = new UpdateChecker.MyWebClient();
                // Handlers are attached before the download starts so no completion or progress
                // event is missed.
                packageDownloader.DownloadFileCompleted += PackageDownloadCompletedEventHandler;
                packageDownloader.DownloadProgressChanged += DownloadProgressCallback;
                // The ".tmp" path passed as user state is how the completion handler finds the
                // downloaded file.
                packageDownloader.DownloadFileAsync(fileUrl, fullPathWhereToSave, fullPathWhereToSave);

                //moniter the network env when downloading
                networkConditionTimer = new System.Timers.Timer(2000); //2s for now
                networkConditionTimer.Elapsed += CheckNetworkCondition;
                // Repeats every 2 seconds until the completion handler or CheckNetworkCondition
                // disposes it.
                networkConditionTimer.AutoReset = true;
                networkConditionTimer.Enabled = true;

                //set timer for download action, if the server sends no progress for 15s, then cancel the downloading
                packageDownloader.timeoutTimer = new System.Timers.Timer(15 * 1000); //15s for now
                packageDownloader.timeoutTimer.Elapsed += DownloadTimeOut;
                // Fires once unless DownloadProgressCallback keeps restarting it.
                packageDownloader.timeoutTimer.AutoReset = false;
                packageDownloader.timeoutTimer.Enabled = true;
            }
            catch (Exception)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Turns a finished download into exactly one outcome event or none, e.g.
        /// "C:\Upd\setup.exe.tmp" is renamed to "C:\Upd\setup.exe", verified, and reported; an
        /// error or cancellation reports failure without touching files.
        /// </summary>
        private void PackageDownloadCompletedEventHandler(object sender, AsyncCompletedEventArgs e)
        {
            bool isDownloadFail = false;
            bool isValidationFail = false;

            if (e.Error != null)
            {
                isDownloadFail = true;
            }
            else
            {
                if (e.Cancelled == true)
                {
                    isDownloadFail = true;
                }
            }

            if(!isDownloadFail) {
                //then, check the validity for download package
                var correntTmpDownloadedFile = e.UserState as string;
                // If the file is missing, neither event is raised, but cleanup below still runs.
                if (correntTmpDownloadedFile != null && CoreLongPathHelper.Instance.FileExists(correntTmpDownloadedFile))
                {
                    int tempFileSuffix = correntTmpDownloadedFile.LastIndexOf(@".tmp");
                    //remove the .tmp suffix firstly
                    var originFilePath = correntTmpDownloadedFile.Substring(0, tempFileSuffix);
                    
                    // An older package at the final path is deleted first so the move can take its
                    // name.
                    if(CoreLongPathHelper.Instance.FileExists(originFilePath)) {
                        CoreLongPathHelper.Instance.DeleteTheFile(originFilePath);
                    }

                    //give "3 chances" for this move operation
                    for (int i = 0; i < 3; i++)
                    {
                        // Up to three attempts with a 2-second sleep after each failure, so the
                        // handler can block for about 6 seconds; the trust check runs whether or
                        // not a move succeeded.
                        if(CoreLongPathHelper.Instance.MoveTheFile(correntTmpDownloadedFile, originFilePath))
                        {
                            break;
                        }
                        Thread.Sleep(2000);
                    }

                    // Only a Trusted package reaches subscribers; anything else is deleted and
                    // reported as failure.
                    TrustStatus trustStatus = FileValidator.GetTrustStatus(originFilePath);
                    if (trustStatus == TrustStatus.Trusted)
                    {
                        //call call back
                        if (PackageDownloadSuccess != null)
                        {
                            this.PackageDownloadSuccess(originFilePath);
                        }
                    }
                    else
                    {
                        isValidationFail = true;
                        CoreLongPathHelper.Instance.DeleteTheFile(originFilePath);
                    }
                }
            }
            
            if (isDownloadFail || isValidationFail)
            {
                if (PackageDownloadFailure != null)
                {
                    this.PackageDownloadFailure();
                }
            }

            // Runs for every outcome, releasing this download's client and stopping the network
            // check.
            packageDownloader.DownloadFileCompleted -= PackageDownloadCompletedEventHandler;
            packageDownloader.Dispose();
            networkConditionTimer.Enabled = false;
            networkConditionTimer.Dispose();
        }

        /// <summary>
        /// Reads XMLInfoAddr under the root of the embedded Updater resource; a missing node or
        /// malformed resource yields an empty string.
        /// </summary>
        private string GetServUpdateXmlInfoAddr()
        {
            string infoAddr = string.Empty;

            XmlDocument UpdateSettings = new XmlDocument();
            try
            {
                UpdateSettings.LoadXml(Properties.Resources.Updater);
                if (UpdateSettings.DocumentElement != null)
                {
                    XmlNode updateInfoAddrNode = UpdateSettings.DocumentElement.SelectSingleNode("XMLInfoAddr");
                    if (updateInfoAddrNode != null)
                    {
                        infoAddr = updateInfoAddrNode.InnerText;
                    }
                }
            }
            catch (Exception)
            {
                infoAddr = string.Empty;
            }

            return infoAddr;
        }

        /// <summary>
        /// Returns DisplayVersion from the machine-wide key, or an empty string when the key or
        /// value is missing, which makes CompareVersions return 0.
        /// </summary>
        private string GetInstalledVersion()
        {
            string softwareVersion = string.Empty;
            using (RegistryKey installedKey = Registry.LocalMachine.OpenSubKey(UpdateChecker.AppKeyPath))
            {
                if (installedKey != null)
                {
                    var displayVersion = installedKey.GetValue(VersionValueName);
                    if (displayVersion != null)
                    {
                        softwareVersion = displayVersion.ToString();
                    }
                }
            }
            return softwareVersion;
        }

        /// <summary>
        /// The value is converted with ToString and parsed, e.g. a stored 1 returns 1; a missing
        /// key, missing value or non-numeric text returns 0.
        /// </summary>
        public int GetIfInstalledByIMC()
        {
            string isIMC = "0";
            using (RegistryKey installedKey = Registry.CurrentUser.OpenSubKey(UpdateChecker.AppKeyPath))
            {
                if (installedKey != null)
                {
                    var displayVersion = installedKey.GetValue(InstalledByIMC);
                    if (displayVersion != null)
                    {
                        isIMC = displayVersion.ToString();
                    }
                }
            }

            int retVal = 0;
            if (Int32.TryParse(isIMC, out retVal))
            {
                return retVal;
            }
            
            return 0;
        }

        //Result: 0, the new version is identical with the installed version, or something missing(version is missing or cannot be translate to int.).
        //      -1, the new version is higher than the installed version
        //       1, the new version is lower than the installed version
        public int CompareVersions(string newVer)
        {
            string curVer = GetInstalledVersion();
            string latestVersion = newVer;

            if (string.IsNullOrEmpty(curVer) || string.IsNullOrEmpty(latestVersion))
            {
                return 0;
            }

            string[] separatedCurVer = curVer.Split(VersionSeparator, StringSplitOptions.None);
            string[] separatedLatestVer = latestVersion.Split(VersionSeparator, StringSplitOptions.None);

            bool isLargerVer = false;
            bool isLowerVer = false;
            bool isSIDIdentical = true;
            if ((separatedCurVer != null) && (separatedLatestVer != null)
             && (separatedCurVer.Length > 0) && (separatedCurVer.Length == separatedLatestVer.Length))
            {
                for (int i = 0; i < separatedCurVer.Length; i++)
                {
                    // Can we translate the string to int?
                    int iCurVer, iLatestVer;
                    // Every part must parse even after the order is known, so "1.3.x" against
                    // "1.2.0" still gives 0.
                    if (Int32.TryParse(separatedCurVer[i], out iCurVer)
                     && Int32.TryParse(separatedLatestVer[i], out iLatestVer))
                    {
                        // Did we find a larger version number?
                        if ((isLargerVer == false) && (isLowerVer == false))
                        {
                            if (iCurVer < iLatestVer)
                            {
                                isLargerVer = true;
                            }
                            else if (iCurVer > iLatestVer)
                            {
                                isLowerVer = true;
                            }
                        }
                    }
                    else   //translation failed because of a missing value.
                    {
                        //cannot be updated if the this version cannot be compared.
                        isSIDIdentical = false;
                        break;
                    }
                }

                if (isLargerVer && isSIDIdentical)
                {
                    return -1;
                }

                if (isLowerVer && isSIDIdentical)
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the path of an executable already in the shared Update folder when its product
        /// version is higher than the installed one, otherwise an empty string.
        /// </summary>
        public string CheckLocalUpdater()
        {
            string localUpdaterPath = "";
            DirectoryInfo dInfo = new DirectoryInfo(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Evritra\MigrationAssistant\Update"));
            if (dInfo.Exists)
            {
				FileInfo[] fis = dInfo.GetFiles();
				// Only the first entry GetFiles returns is examined, and it must have an ".exe"
				// extension.
				if (fis != null && fis.Length > 0 && fis[0].Extension.Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
				{
					var versionNumber = System.Diagnostics.FileVersionInfo.GetVersionInfo(fis[0].FullName);
					// A null ProductVersion makes CompareVersions return 0, so such a file is not
					// returned.
					if (versionNumber != null && Instance.CompareVersions(versionNumber.ProductVersion) < 0)
					{
						localUpdaterPath = fis[0].FullName;
					}
				}
            }
            return localUpdaterPath;
        }
    }
}
