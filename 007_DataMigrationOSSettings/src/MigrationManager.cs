/*
 * Loads settings modules from M*.dll files in a Modules folder beside the executing assembly into
 * a ModulesFactory, then runs their capture into a save folder and their apply from the XML files
 * found there. Callers subscribe to the four forwarded events before calling Initialize, because
 * LoadAllModules hands each module the handlers present at that moment. Capture, CaptureSync and
 * Apply all read the factory that Initialize builds. A list of MigrationType values picks modules
 * through GetModuleIDsByTypes, and an empty list means every loaded module. Progress goes out
 * through OnStatus for each module id, with a final call under id "0".
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;
using System.Threading;
using DataMigration.Utilities;
using NLog;

namespace DataMigration.OSSettings
{
    /// <summary>
    /// WARNING! DO NOT USE COM interface. 
    /// This is an adapter due resolve that COM interface requires a complex programming environment, 
    /// and callback from managed code could not be accepted.
    /// </summary>
    public class MigrationManager
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These four events are copied onto every loaded module when LoadAllModules runs, so the
        /// modules raise them straight to the manager's subscribers; handlers added after that are
        /// never forwarded.
        /// </summary>
        public event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;
        public event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        public event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;

        bool m_abort;
        /// <summary>
        /// Holds the threads started by Capture so Abort can stop them; only Abort empties it, so
        /// finished threads stay listed until then.
        /// </summary>
        List<Thread> m_listThreads;
        ModulesFactory modulefactory;

        public MigrationManager()
        {
            m_listThreads = new List<Thread>();
            m_abort = false;
        }

        /// <summary>
        /// Running capture and apply threads reference this instance through their lambdas, so the
        /// finalizer cannot run while any of them is still alive.
        /// </summary>
        ~MigrationManager()
        {
            Abort();
        }

        /**
         * \brief Load and initialize the migration manager
         */
        public void Initialize()
        {
            Logger.Info("CMigrationManagerAdapter::LoadMigrationManager enter.");
            // Initialize gives no result, and load failures show only in the log, since
            // LoadAllModules catches its own exceptions.
            try
            {
                LoadAllModules();
            }
            catch (Exception ex)
            {
                string message = "CMigrationManagerAdapter::LoadMigrationManager excepted. Exception message: {0}";
                LogHelper.LogError(LogHelper.Logger, message, ex.Message);
                return;
            }
            Logger.Info("CMigrationManagerAdapter::LoadMigrationManager succeed.");
            return;
        }

        /**
         * \brief Load all modules in the Modules directory
         * \return 0
         */
        int LoadAllModules()
        {
            Logger.Info("CMigrationManager::LoadAllModules enter.");
            try
            {
                // The factory is built once and later calls do nothing. Because it is assigned
                // before the folder is read, a failure in the scan or in a load leaves it set with
                // whatever loaded and no handlers wired, and no later call retries.
                if (modulefactory == null)
                {
                    modulefactory = new ModulesFactory();

                    // Only top-level files whose name starts with M and ends in .dll are loaded; a
                    // missing Modules folder makes GetFiles throw, which the catch below logs.
                    string[] filepaths = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location), "Modules"), @"M*.dll");
                    foreach (string filepath in filepaths)
                    {
                        Logger.Info("Loading " + filepath);
                        modulefactory.LoadSettings(filepath);
                    }

                    foreach (var setting in modulefactory.Settings)
                    {
                        // Each += adds the manager's current invocation list, not the event
                        // itself; a manager event with no subscriber yet adds nothing.
                        setting.Value.OnStatus += OnStatus;
                        setting.Value.OnProgress += OnProgress;
                        setting.Value.OnAESCBCEncrypt += OnAESCBCEncrypt;
                        setting.Value.OnAESCBCDecrypt += OnAESCBCDecrypt;
                    }
                }

            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "CMigrationManager::LoadAllModules exception:{0}",ex.Message);
            }
            Logger.Info("CMigrationManager::LoadAllModules exit.");
            return 0;
        }

        /// <summary>
        /// Leaves mids empty when settingTypes is null or empty, which callers read as "all
        /// modules", and also when no loaded module has a listed type, which means none.
        /// </summary>
        void GetModuleIDsByTypes(List<MigrationType> settingTypes, ref List<string> mids)
        {
            if (settingTypes != null && settingTypes.Count > 0)
            {
                foreach (var setting in modulefactory.Settings)
                {
                    // Order follows the factory's enumeration, not settingTypes; e.g. selecting
                    // types A and B when the loaded modules have types A, C and A yields the two
                    // type-A ids.
                    if (settingTypes.Contains(setting.Value.GetSettingType()))
                    {
                        mids.Add(setting.Value.GetModuleID());
                    }
                }
            }
        }

        /// <summary>
        /// Raised by Apply on the calling thread, before its worker starts, with the number of XML
        /// files that map to a loaded, selected module.
        /// </summary>
        public delegate void CountOfSystemSettingsToApplyObtainedHandler(int count);
        public event CountOfSystemSettingsToApplyObtainedHandler CountOfSystemSettingsToApplyObtained;
        /**
         * \brief Capture asynchrously, reporting through OnStatus. Each module reports running, and error if its capture fails.
         *        One callback when capture of all modules was done with module id "0", and with migration status:COMPLETE
         * \return true if the capture was started, false if the save path is missing
         */
        public bool Capture(string lpszSavePath, List<MigrationType> moduleTypes, int userData)
        {
            Logger.Info("CMigrationManager::Capture enter.");
            {
                // Only a null path is rejected; an empty string passes through to each module's
                // Capture.
                if (lpszSavePath == null)
                {
                    LogHelper.LogError(LogHelper.Logger, "CMigrationManager::Capture E_INVALIDARG.");
                    return false;
                }

                // Initialize must have run. With no factory, GetModuleIDsByTypes throws on the
                // caller for a non-empty type list, and for an empty one the worker's loop throws
                // into its outer catch.
                List<string> moduleIDs = new List<string>();
                    // Only a null or empty type list makes the worker thread capture every loaded
                    // module.
                    GetModuleIDsByTypes(moduleTypes, ref moduleIDs);

                    m_abort = false;
                    // A failing module is reported with STATUS_ERROR and the loop moves on.
                    // OnStatus is invoked without a null check, so with no subscriber the first
                    // call throws into the outer catch and nothing is captured.
                    Thread cpThread = new Thread(() =>
                    {
                        try
                        {
                            if (moduleTypes != null && moduleTypes.Count > 0)
                            {
                                // If the types match no loaded module, moduleIDs is empty and only
                                // the final COMPLETE status is sent.
                                foreach (var moduleID in moduleIDs)
                                {
                                    OnStatus(moduleID, MigrationStatus.STATUS_RUNNING, 0, null, 0);
                                    try
                                    {
                                        modulefactory.Settings[moduleID].Capture(lpszSavePath);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Settings capture error-1:{0}", e.Message);
                                        OnStatus(moduleID, MigrationStatus.STATUS_ERROR, 0, null, 0);
                                    }
                                }
                                // Only this branch passes userData with the final status; the
                                // all-modules branch below sends 0.
                                OnStatus("0", MigrationStatus.STATUS_COMPLETE, 0, null, userData);
                            }
                            else
                            {
                                foreach (var setting in modulefactory.Settings)
                                {
                                    OnStatus(setting.Key, MigrationStatus.STATUS_RUNNING, 0, null, 0);
                                    try
                                    {
                                        setting.Value.Capture(lpszSavePath);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Settings capture error-2:{0}", e.Message);
                                        OnStatus(setting.Key, MigrationStatus.STATUS_ERROR, 0, null, 0);
                                    }
                                }
                                OnStatus("0", MigrationStatus.STATUS_COMPLETE, 0, null, 0);
                            }

                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError("an error occured when capturing settings:{0}", new object[]{ex.Message});
                        }
                    });
                    // The thread is not marked as background, so it keeps the process alive until
                    // capture ends; it is tracked for Abort.
                    cpThread.Priority = ThreadPriority.Lowest;
                    m_listThreads.Add(cpThread);
                    cpThread.Start();
                Logger.Info("CMigrationManager::Capture succeed.");
                // True means the thread started, not that any module captured successfully.
                return true;
            }
        }

        /// <summary>
        /// Runs the same per-module capture as Capture, but on the calling thread and after passing
        /// the save folder to DelectDir. It returns false only for a null path, and module failures
        /// appear only as STATUS_ERROR statuses.
        /// </summary>
        public bool CaptureSync(string lpszSavePath, List<MigrationType> moduleTypes, int userData)
        {
            Logger.Info("CMigrationManager::Capture enter.");
            if (lpszSavePath == null)
            {
                LogHelper.LogError(LogHelper.Logger, "CMigrationManager::Capture E_INVALIDARG.");
                return false;
            }

            MigrationTool.Transfer.Core.CoreLongPathHelper.Instance.DelectDir(lpszSavePath);
            List<string> moduleIDs = new List<string>();
            GetModuleIDsByTypes(moduleTypes, ref moduleIDs);

            m_abort = false;
            try
            {
                if (moduleTypes != null && moduleTypes.Count > 0)
                {
                    foreach (var moduleID in moduleIDs)
                    {
                        OnStatus(moduleID, MigrationStatus.STATUS_RUNNING, 0, null, 0);
                        try
                        {
                            modulefactory.Settings[moduleID].Capture(lpszSavePath);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Settings capture error-1:{0}", e.Message);
                            OnStatus(moduleID, MigrationStatus.STATUS_ERROR, 0, null, 0);
                        }
                    }
                    OnStatus("0", MigrationStatus.STATUS_COMPLETE, 0, null, userData);
                }
                else
                {
                    foreach (var setting in modulefactory.Settings)
                    {
                        OnStatus(setting.Key, MigrationStatus.STATUS_RUNNING, 0, null, 0);
                        try
                        {
                            setting.Value.Capture(lpszSavePath);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Settings capture error-2:{0}", e.Message);
                            OnStatus(setting.Key, MigrationStatus.STATUS_ERROR, 0, null, 0);
                        }
                    }
                    OnStatus("0", MigrationStatus.STATUS_COMPLETE, 0, null, 0);
                }

            }
            catch (Exception ex)
            {
                LogHelper.LogError("an error occured when capturing settings:{0}", new object[] { ex.Message });
            }
            Logger.Info("CMigrationManager::Capture succeed.");
            return true;
        }

        /// <summary>
        /// Counts matching files synchronously, raises CountOfSystemSettingsToApplyObtained, then
        /// applies them on a new thread that is not added to m_listThreads. Returns false for a
        /// null path or a folder with no top-level .xml file, and true once the thread starts.
        /// </summary>
        public bool Apply(string savePath, List<MigrationType> moduleTypes)
        {
            Logger.Info("CMigrationManager::Apply enter.");
            if (savePath == null)
            {
                Logger.Error("CMigrationManager::Apply E_INVALIDARG.");
                return false;
            }
            List<string> moduleIDs = new List<string>();
                GetModuleIDsByTypes(moduleTypes, ref moduleIDs);

            int sysSettingsCount = 0;            
            // GetFiles throws if savePath does not exist, and that exception is not caught here.
            string[] xmlfiles = Directory.GetFiles(savePath, @"*.xml", SearchOption.TopDirectoryOnly);
            if (xmlfiles == null || xmlfiles.Length == 0)
            {
                return false;
            }
            
            // Selected types with no loaded module leave nothing to apply.
            if (moduleTypes != null && moduleTypes.Count > 0 && moduleIDs.Count == 0)
            {
                xmlfiles = new string[0];
            }
            // This counting pass already decrypts and re-encrypts every file through the
            // callbacks, and the apply pass does the same again.
            FoundModuleConfig(savePath, xmlfiles, ref moduleIDs, ref sysSettingsCount);
            CountOfSystemSettingsToApplyObtained?.Invoke(sysSettingsCount);

            // xmlfiles, moduleIDs and sysSettingsCount are captured by the closure, so the worker
            // sees the array as filtered above. STATUS_ALLCOMPLETE is sent even if the pass
            // throws.
            Thread thread = new Thread(() =>
            {
                try
                {
                    FoundModuleConfig(savePath, xmlfiles, ref moduleIDs, ref sysSettingsCount, true);

                }
                catch (Exception ex)
                {
                    Logger.Error("Settings error:{0}", ex.Message);
                }
                OnStatus("0", MigrationStatus.STATUS_ALLCOMPLETE, 0, null, 0);

            });
            thread.Start();
            Logger.Info("CMigrationManager::Apply succeed.");
            return true;
        }

        /// <summary>
        /// For each file, reads the id attribute of a root element named migration and counts the
        /// file when that id is a loaded module passing the moduleIDs filter; with apply set it
        /// also runs that module's Apply. For example, three files where one lacks the root and one
        /// names an unloaded id give settingsCount 1. Two files with the same id are both counted
        /// and both applied.
        /// </summary>
        private void FoundModuleConfig(string savePath, string[] filePaths, ref List<string> moduleIDs, ref int settingsCount, bool apply = false)
        {
            string moduleID;
            int count = 0;
            foreach (string filepath in filePaths)
            {
                moduleID = null;
                try
                {                    
                    XmlDocument doc = new XmlDocument();
                    // A null XmlResolver stops the loader from fetching external DTDs or entities
                    // referenced by the file.
                    doc.XmlResolver = null;
                    // The file is decrypted on disk only for the load and then encrypted again,
                    // even if Load throws.
                    OnAESCBCDecrypt(filepath);
                    try
                    {
                        doc.Load(filepath);
                    }
                    finally
                    {
                        OnAESCBCEncrypt(filepath);
                    }
                    // The XPath is relative to the document node, so it matches only a document
                    // element named migration, not one nested deeper.
                    XmlNode root = doc.SelectSingleNode("migration");
                    if (root == null)
                    {
                        continue;
                    }

                    XmlAttributeCollection attrs = root.Attributes;
                    if (attrs == null)
                    {
                        continue;
                    }
                    XmlAttribute attr_id = attrs["id"];
                    if (attr_id == null)
                    {
                        continue;
                    }
                    moduleID = attr_id.Value;
                    if (moduleID == null)
                    {
                        continue;
                    }
                    // An empty moduleIDs means no filter, which is why Apply empties the file list
                    // when the selected types match no module.
                    if (moduleIDs.Count > 0)
                    {
                        if (moduleIDs.Find((string id) => { return id == moduleID; }) == null)
                        {
                            continue;
                        }
                    }
                    if (!modulefactory.Settings.Keys.Contains(moduleID))
                    {
                        continue;
                    }
                    MTemplate setting = modulefactory.Settings[moduleID];
                    if (setting == null)
                    {
                        continue;
                    }

                    // The count is taken before Apply runs, so a file whose Apply throws is still
                    // counted.
                    count++;

                    if (apply)
                    {
                        OnStatus(moduleID, MigrationStatus.STATUS_RUNNING, 0, null, 0);
                        setting.Apply(savePath, filepath);
                        Thread.Sleep(200);
                    }

                }
                catch (Exception e)
                {
                    if (apply)
                    {
                        // Errors raised before the id is read are reported under the file path. In
                        // the counting pass, failures are only logged.
                        OnStatus(moduleID == null ? filepath : moduleID, MigrationStatus.STATUS_ERROR, 0, null, 0);
                    }
                    Logger.Error("Settings error:{0}", e.Message);
                }
            }

            // Every iteration catches its own exceptions, so settingsCount is always assigned once
            // the loop ends.
            settingsCount = count;
        }

        /// <summary>
        /// Also run from the finalizer. It aborts each thread Capture registered, empties the list
        /// and calls Abort on every loaded module; threads started by Apply are not in the list.
        /// Always returns true.
        /// </summary>
        public bool Abort()
        {
            foreach (Thread thr in m_listThreads)
            {
                thr.Abort();
            }
            m_listThreads.Clear();
            m_abort = true;

            // No factory exists before Initialize, so in that case only the thread list is
            // handled.
            if (modulefactory != null)
            {
                foreach (var setting in modulefactory.Settings)
                {
                    setting.Value.Abort();
                }
            }

            return true;
        }

    }
}
