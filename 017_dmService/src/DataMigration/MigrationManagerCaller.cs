/*
 * Holds one lazily created migration manager behind a process-wide singleton. It relays the
 * manager's progress, status and setting-count events to subscribers, and handles its encrypt and
 * decrypt callbacks with a key built in Init. Capture runs on a tracked low-priority thread that
 * waits for Init to mark the key ready, while CaptureSync and Apply run on the caller's thread,
 * and Abort stops the tracked threads and the manager. For USB transfer, CaptureForUSB captures
 * all system settings and packs the selected ones into settings.gz, ApplySettingsForUsb unpacks
 * and applies that archive, and GetSingleSettingsSize reports per-setting sizes.
 */
using DataMigration.Model;
using DataMigration.OSSettings;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Security;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace DataMigration
{
    public class MigrationManagerCaller
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static MigrationManagerCaller m_uniqueInstance;
        private static readonly object locker = new object();

        public delegate void MigrationProgressChangedHandler(string moduleID, int nProgress);
        public event MigrationProgressChangedHandler ProgressChanged;

        public delegate void MigrationStatusChangedHandler(string moduleID, MigrationStatus status, int nErrorCode, string strMessage, int nUserData);
        public event MigrationStatusChangedHandler StatusChanged;
        /// <summary>
        /// Raised with the count that the manager reports while applying settings, relayed through
        /// OnCountOfSysSettingsObtained.
        /// </summary>
        public event MigrationManager.CountOfSystemSettingsToApplyObtainedHandler CountOfSystemSettingsToApplyObtained;

        //MigrationManager
        private MigrationManager _migrationMgr;
        /// <summary>
        /// The first access builds the manager, wires its callbacks and initializes it. If
        /// construction throws, the field stays null and later accesses try again. If Initialize
        /// throws, the error is logged and the assigned instance is still returned. Callers check
        /// this property for null and then use the field directly.
        /// </summary>
        private MigrationManager MigrationMgr
        {
            get
            {
                if(_migrationMgr == null)
                {
                    try
                    {
                        _migrationMgr = new MigrationManager();
                        _migrationMgr.OnProgress += OnProgress;
                        _migrationMgr.OnStatus += OnStatus;
                        _migrationMgr.OnAESCBCEncrypt += OnAESCBCEncrypt;
                        _migrationMgr.OnAESCBCDecrypt += OnAESCBCDecrypt;
                        _migrationMgr.Initialize();
                    }
                    catch (Exception e)
                    {
                        LogHelper.LogError(LogHelper.Logger, "An error ocurr when initializing migration manager: {0}", e.Message);
                    }
                }
                return _migrationMgr;
            }
        }

        private string appID;
        private SymmetricKey cryptoKey;

        /// <summary>
        /// Turns the shared secure key into a symmetric key bound to appid, or leaves cryptoKey
        /// null when the key is empty, and wipes the plain copy right away. Setting
        /// CryptoKeyUpdated releases any Capture thread that is waiting for the key.
        /// </summary>
        public void Init(string appid)
        {
            appID = appid;
            var secureString = SecureStringHelper.GetPlainStringFromSecureString(CoreManager.Instance.SecureShareKey);
            cryptoKey = string.IsNullOrEmpty(secureString) ? null : new SymmetricKey(secureString, appID);
            SecureStringHelper.DestroyPlainString(secureString);

            PublicData.Instance.CryptoKeyUpdated = true;
        }

        /// <summary>
        /// Capture threads are kept here so Abort can stop them; only Abort removes them.
        /// </summary>
        List<Thread> m_listThreads;

        #region ctor
        private MigrationManagerCaller()
        {
            m_listThreads = new List<Thread>();
        }
        #endregion

        #region Public Method
        /// <summary>
        /// A lazy singleton guarded by a lock; the private constructor keeps every caller on this
        /// one instance.
        /// </summary>
        public static MigrationManagerCaller Instance()
        {
            lock (locker)
            {
                if (m_uniqueInstance == null)
                {
                    m_uniqueInstance = new MigrationManagerCaller();
                }
                return m_uniqueInstance;
            }
        }

        /// <summary>
        /// Shared by all captures and applies, and each call overwrites it. The encrypt and decrypt
        /// callbacks read whatever value it holds when the manager raises them, not the value
        /// passed by the call that started the work.
        /// </summary>
        private bool NeedEncrypt = true;

        public void Capture(string captureSavePath, List<MigrationType> migrationItems, int lUserData = 0, bool bEncrypt = false)
        {
            try
            {
                NeedEncrypt = bEncrypt;
                if (MigrationMgr != null)
                {
                    // The worker polls every 50 ms until the key flag is set, so a capture started
                    // before Init waits instead of running without the key.
                    Thread t = new Thread(()=> {
                        while (!PublicData.Instance.CryptoKeyUpdated)
                        {
                            Thread.Sleep(50);
                        }
                        _migrationMgr.Capture(captureSavePath, migrationItems, lUserData);
                        });
                    t.Priority = ThreadPriority.Lowest;
                    m_listThreads.Add(t);
                    t.Start();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr during migration manager capture: {0}", ex.Message);
            }

        }

        /// <summary>
        /// Works like Capture but runs on the caller's thread and does not wait for the key flag.
        /// </summary>
        public void CaptureSync(string captureSavePath, List<MigrationType> migrationItems, int lUserData = 0, bool bEncrypt = false)
        {
            try
            {
                NeedEncrypt = bEncrypt;
                if (MigrationMgr != null)
                {
                    _migrationMgr.CaptureSync(captureSavePath, migrationItems, lUserData);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr during migration manager capture: {0}", ex.Message);
            }

        }

        public void Apply(string applyFilePath, List<MigrationType> migrationItems, bool bEncrypt = false)
        {
            try
            {
                NeedEncrypt = bEncrypt;
                if (MigrationMgr != null)
                {
                    _migrationMgr.CountOfSystemSettingsToApplyObtained -= OnCountOfSysSettingsObtained;
                    _migrationMgr.CountOfSystemSettingsToApplyObtained += OnCountOfSysSettingsObtained;
                    _migrationMgr.Apply(applyFilePath, migrationItems);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr during migration manager application: {0}", ex.Message);
            }          
            
        }
        
        public void Abort()
        {
            try
            {
                // Tracked threads are aborted and the list cleared before the manager is stopped.
                // Reading MigrationMgr here creates a manager if none exists yet.
                foreach (var t in m_listThreads)
                {
                    t.Abort();
                }
                m_listThreads.Clear();
             
                if (MigrationMgr != null)
                {
                    _migrationMgr.Abort();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when migration manager abort: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Relays manager progress to subscribers. An exception thrown by a subscriber is logged
        /// and not passed back to the manager.
        /// </summary>
        public void OnProgress(string moduleID, int nProgress)
        {
            try
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(moduleID, nProgress);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr in migration manager prograss: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Relays manager status the same way, and subscriber exceptions are logged.
        /// </summary>
        public void OnStatus(string moduleID, MigrationStatus status, int nErrorCode, string strMessage, int nUserData)
        {
            try
            {
                if (StatusChanged != null)
                {
                    StatusChanged(moduleID, status, nErrorCode, strMessage, nUserData);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr in migration manager status: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The manager calls this for each file path it wants encrypted. It does nothing unless the
        /// latest call asked for encryption; a failure is logged and thrown back to whoever raised it.
        /// </summary>
        public void OnAESCBCEncrypt(string strPath)
        {
            if (NeedEncrypt)
            {
                try
                {
                    CryptoHelper.Encrypt(strPath, cryptoKey);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(LogHelper.Logger, "An error ocurr in migration manager AESCBC encrypt: {0}", ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Decrypts with the same key and under the same NeedEncrypt rule as OnAESCBCEncrypt.
        /// </summary>
        public void OnAESCBCDecrypt(string strPath)
        {
            if (NeedEncrypt)
            {
                try
                {
                    CryptoHelper.Decrypt(strPath, cryptoKey);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(LogHelper.Logger, "An error ocurr in migration manager AESCBC decrypt: {0}", ex.Message);
                    throw;
                }
            }
        }

        private void OnCountOfSysSettingsObtained(int count)
        {
            CountOfSystemSettingsToApplyObtained?.Invoke(count);
        }

        #endregion
        //for usb

        public void GetFilesAndDirsBySettingsType(SettingsType settingsType, string CaptureFilePath, ref List<string> files, ref List<string> folders)
        {
            // Appends, never clears, the capture files and folders for each flag set in
            // settingsType, testing each flag with a nonzero bitwise AND. Example:
            // DesktopBackground plus Mouse adds wallpaper.xml and mouse.xml to files and the
            // wallpaper folder to folders.
            SettingsType tmpSettingsType = settingsType;
            if ((settingsType & SettingsType.DesktopBackground) > 0)
            {
                files.Add(CaptureFilePath + "\\wallpaper.xml");
                folders.Add(CaptureFilePath + "\\wallpaper");
            }
            if ((tmpSettingsType & SettingsType.Accessibillity) > 0)
            {
                files.Add(CaptureFilePath + "\\accessibility.xml");
            }
            if ((tmpSettingsType & SettingsType.TimeZone) > 0)
            {
                files.Add(CaptureFilePath + "\\TimeZone.xml");
            }
            if ((tmpSettingsType & SettingsType.MappedDrives) > 0)
            {
                files.Add(CaptureFilePath + "\\mappeddrivers.xml");
            }
            if ((tmpSettingsType & SettingsType.Mouse) > 0)
            {
                files.Add(CaptureFilePath + "\\mouse.xml");
            }
            if ((tmpSettingsType & SettingsType.PowerPlan) > 0)
            {
                files.Add(CaptureFilePath + "\\powerplan.xml");
            }
            if ((tmpSettingsType & SettingsType.ScreenSaver) > 0)
            {
                files.Add(CaptureFilePath + "\\screensaver.xml");
                folders.Add(CaptureFilePath + "\\screensaver");
            }
            if ((tmpSettingsType & SettingsType.SharedFavorites) > 0)
            {
                files.Add(CaptureFilePath + "\\InternetSettings.xml");
            }
            if ((tmpSettingsType & SettingsType.Keyboard) > 0)
            {
                files.Add(CaptureFilePath + "\\keyboard.xml");
            }
        }

        /// <summary>
        /// Captures every supported system setting, synchronously and unencrypted, into the capture
        /// settings folder. It then records Settings and packs only the files and folders for the
        /// selected flags. It returns the archive path, or an empty string after logging any
        /// failure.
        /// </summary>
        public string CaptureForUSB(SettingsType Settings)
        {
            try
            {
                Logger.Debug("start GetSystemSettings");
                List<MigrationType> migrationList = new List<MigrationType>();
                migrationList.Add(MigrationType.DesktopBackground);
                migrationList.Add(MigrationType.MappedDrives);
                migrationList.Add(MigrationType.Mouse);
                migrationList.Add(MigrationType.PowerPlan);
                migrationList.Add(MigrationType.Accessibility);
                migrationList.Add(MigrationType.Keyboard);
                migrationList.Add(MigrationType.ScreenSaver);
                migrationList.Add(MigrationType.FavoriteInternetSettings);
                migrationList.Add(MigrationType.TimeZone);
                migrationList.Add(MigrationType.ScreenSaver);

                NeedEncrypt = false;
                MigrationMgr.CaptureSync(PublicData.Instance.CaptureSettingsPath, migrationList, 0);
                // Must be stored before packing, because the file selection below reads
                // PublicData.Settings.
                PublicData.Settings = Settings;

                // Plain concatenation, so CaptureFilePath must end with a separator for
                // settings.gz to land inside it. ApplySettingsForUsb looks for the same file name.
                string Sourcezip = PublicData.Instance.CaptureFilePath + "settings.gz";
                List<string> arrfiles = new List<string>();
                List<string> arrFolders = new List<string>();

                GetFilesAndDirsBySettingsType(PublicData.Settings, PublicData.Instance.CaptureSettingsPath, ref arrfiles, ref arrFolders);
                CompressFileModel.CompressDirectoryEx(PublicData.Instance.CaptureSettingsPath, Sourcezip, null, arrfiles, arrFolders);
                return Sourcezip;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when capturing system settings: {0}", ex.Message);
                return "";
            }

        }

        /// <summary>
        /// Sums file lengths recursively through directory children; any other kind of item counts
        /// as zero.
        /// </summary>
        private long GetItemTotalSize(CoreItemInfo item)
        {
            long size = 0;
            if (item is CoreDirectoryInfo)
            {
                foreach (var child in ((CoreDirectoryInfo)item).Children)
                {
                    size += GetItemTotalSize(child);
                }
            }
            else if (item is CoreFileInfo)
            {
                size = item.Length;
            }
            return size;
        }

        /// <summary>
        /// Converts the paths to item infos and totals them, so a folder path counts everything
        /// under it.
        /// </summary>
        private long GetSize(List<string> filesForSize)
        {
            var paths = filesForSize.ToArray();

            long Size = 0;
            foreach (var item in StringConverterToCoreItemInfo.ConverterToCoreItemInfo(paths))
            {
                Size += GetItemTotalSize(item);
            }
            return Size;
        }
        /// <summary>
        /// Appends one total per set flag in a fixed order: desktop background, accessibility, time
        /// zone, mapped drives, mouse, power plan, screen saver, shared favorites, keyboard.
        /// Callers must match entries by this order. Example: Mouse plus Keyboard adds two entries,
        /// the size of mouse.xml and then the size of keyboard.xml.
        /// </summary>
        public void GetSingleSettingsSize(SettingsType settingsType, ref List<long> arraySize)
        {
            string CaptureFilePath = PublicData.Instance.CaptureSettingsPath;
            List<string> files = new List<string>();
            SettingsType tmpSettingsType = settingsType;
            if ((settingsType & SettingsType.DesktopBackground) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\wallpaper.xml");
                // The wallpaper folder goes into the same list as the files. GetSize descends into
                // it, so this entry covers the xml and everything in the folder.
                files.Add(CaptureFilePath + "\\wallpaper");
                arraySize.Add(GetSize(files));
            }
            if ((tmpSettingsType & SettingsType.Accessibillity) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\accessibility.xml");
                arraySize.Add(GetSize(files));
            }
            if ((tmpSettingsType & SettingsType.TimeZone) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\TimeZone.xml");
                arraySize.Add(GetSize(files));
            }
            if ((tmpSettingsType & SettingsType.MappedDrives) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\mappeddrivers.xml");
                arraySize.Add(GetSize(files));
            }
            if ((tmpSettingsType & SettingsType.Mouse) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\mouse.xml");
                arraySize.Add(GetSize(files));
            }
            if ((tmpSettingsType & SettingsType.PowerPlan) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\powerplan.xml");
                arraySize.Add(GetSize(files));
            }
            if ((tmpSettingsType & SettingsType.ScreenSaver) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\screensaver.xml");
                // As with the wallpaper, the folder's whole contents count toward the screen saver
                // entry.
                files.Add(CaptureFilePath + "\\screensaver");
                arraySize.Add(GetSize(files));
            }
            if ((tmpSettingsType & SettingsType.SharedFavorites) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\InternetSettings.xml");
                arraySize.Add(GetSize(files));
            }
            if ((tmpSettingsType & SettingsType.Keyboard) > 0)
            {
                files.Clear();
                files.Add(CaptureFilePath + "\\keyboard.xml");
                arraySize.Add(GetSize(files));
            }
        }

        /// <summary>
        /// Applies the unpacked Settings folder with the system-setting list from PublicData. If
        /// that folder is missing, decompression is assumed to have failed and only an error is
        /// logged.
        /// </summary>
        private void ApplySettings(bool bEncrypt = false)
        {
            try
            {
                string applySettingPath = Path.Combine(PublicData.Instance.ApplyFilePath, @"Settings");
                if (Directory.Exists(applySettingPath))
                {
                    Apply(applySettingPath, PublicData.Instance.SystemSettings, bEncrypt);
                }
                else
                {
                    Logger.Error("LDMSystemSettings Error: decompress setttings.gz failed");
                }

            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when applying settings old pc ready page: {0}", ex.Message);
            }
        }
        public void ApplySettingsForUsb()
        {
            Logger.Debug("LDMSystemSettings:ApplyWorker_DoWork");
            string path = Path.Combine(PublicData.Instance.ApplyFilePath, "settings.gz");
            // An empty archive is handled like a missing one: the condition is logged and nothing
            // is applied.
            if (CoreLongPathHelper.Instance.FileExists(path) &&
                new CoreLongPathFileInfo(path).Length > 0)
            {        

                // Deletes the previous extraction folder before unpacking, so only the archive's
                // contents are present.
                CoreLongPathHelper.Instance.DelectDir(Path.Combine(PublicData.Instance.ApplyFilePath, @"Settings\"));

                CompressFileModel.DecompressToDirectory(path, Path.Combine(PublicData.Instance.ApplyFilePath, @"Settings\"), null);
            }
            else
            {
                LogHelper.LogInfo("LDMSystemSettings Error: setttings.gz not exist");
                return;
            }
            // Runs with bEncrypt left false, so the decrypt callback skips every file.
            // ApplySettings finds the extracted folder under the name Settings because Windows
            // paths ignore case.
            ApplySettings();
        }
    }
}
