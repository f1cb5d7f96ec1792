/*
 * Tracks the system-settings part of a transfer on the receiving machine, then applies the
 * received settings. SystemSettings items are collected as they arrive. Once all have succeeded,
 * settings.gz is unpacked into a Settings folder, a size is counted per selected settings type,
 * and a BackgroundWorker applies the folder through MigrationManagerCaller. Scan, progress and
 * finish states go to the new-PC view model as messenger messages under fixed tokens. Apply
 * progress comes back through events subscribed once.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using GalaSoft.MvvmLight.Messaging;

using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;


namespace DataMigration.ViewModel.Module
{
    public class LDMSystemSettings : LDMModule
    {
        /// <summary>
        /// Number of settings modules that have reported 100 percent while being applied.
        /// </summary>
        private int m_AppliedSettingsCount;
        /// <summary>
        /// Guards the one-time subscription to the MigrationManagerCaller events.
        /// </summary>
        private bool m_IsSetupEvent;
        private ObservableCollection<SettingsTransferItemEx> m_SystemSettings = new ObservableCollection<SettingsTransferItemEx>();
        private BackgroundWorker m_ApplyWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
        private ObservableCollection<CoreItemInfo> m_CoreItemInfos = new ObservableCollection<CoreItemInfo>();

        //For New PC Transfer EX
        private SystemSettingsItemEx m_AllSystemSettings = new SystemSettingsItemEx();
        /// <summary>
        /// Stays -1 until a count is known. It is set to 0 when nothing will be applied, or to the
        /// count reported by the apply events.
        /// </summary>
        private int m_SettingsCount = -1;

        public LDMSystemSettings(IMessenger messenger)
            : base(messenger)
        {
            m_ApplyWorker.DoWork += new DoWorkEventHandler(ApplyWorker_DoWork);
            Init();
        }

        /// <summary>
        /// Skips the first SettingsGroupType value, since GetValues returns values sorted by their
        /// numbers, and builds one entry for each remaining value. The icon name uses the value's
        /// number, so a value of 3 gives setting_icon_3.png.
        /// </summary>
        private void Init()
        {
            Array settingsTypes = Enum.GetValues(typeof(SettingsGroupType));
            for (int i = 1; i < settingsTypes.Length; i++)
            {
                SettingsGroupType settingsType = (SettingsGroupType)settingsTypes.GetValue(i);
				SettingsTransferItemEx transferItem = new SettingsTransferItemEx(settingsType);
                string s = string.Format("/PCMigrator;component/Views/Skins/newImg/setting_icon_{0}.png", (int)settingsType);
                transferItem.Icon = s;
                m_SystemSettings.Add(transferItem);
            }
        }

        public ObservableCollection<SettingsTransferItemEx> SystemSettings
        {
            get
            {
                return m_SystemSettings;
            }
            set
            {
                m_SystemSettings = value;
                RaisePropertyChanged("SystemSettings");
            }
        }

        #region For New PC ExpressTransfer
        public CoreItemStatus Status
        {
            get
            {
                return m_AllSystemSettings.Status;
            }
            set
            {
                m_AllSystemSettings.Status = value;
                RaisePropertyChanged("Status");
            }
        }

        public int SettingsCount
        {
            get { return m_SettingsCount; }
        }
        public int AppliedSettingsCount
        {
            get
            {
                return m_AppliedSettingsCount;
            }
        }

        /// <summary>
        /// Restores the state of a fresh transfer, then announces item count, scan state and
        /// progress so the view updates at once.
        /// </summary>
        public override void Reset()
        {
            m_CoreItemInfos.Clear();
            m_AppliedSettingsCount = 0;
            m_SettingsCount = -1;
            Status = CoreItemStatus.NONE;
            base.Reset();
            ItemCount = m_SystemSettings.Count;
            Scanned = false;
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_ItemCount");
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Progress");
        }

        /// <summary>
        /// Claims only items of the SystemSettings category.
        /// </summary>
        public override bool Matched(CoreItemInfo coreItem)
        {
            return coreItem.Category == DMigration.NamedPipeProtocol.CoreCategoryType.SystemSettings;
        }

        public override void OnItemListReceived(CoreContext context, CoreItemInfo coreItem)
        {
            m_CoreItemInfos.Add(coreItem);
            TransferFinished = false;
        }

        private void UpdateStatus(CoreItemInfo coreItem)
        {
            if (Status == CoreItemStatus.NONE && coreItem.Status == CoreItemStatus.TRANSFERING)
            {
                Status = CoreItemStatus.TRANSFERING;
            }

            // Any success kind, including those with skips, counts here. All is true on an empty
            // collection, so with no items received the status becomes SUCCESSFULL at once.
            if (m_CoreItemInfos.All(item => item.Status == CoreItemStatus.SUCCESSFULL || item.Status == CoreItemStatus.SUCCESSFULL_WITHSKIP || item.Status == CoreItemStatus.SUCCESSFULL_WITHSKIPEX))
            {
                Status = CoreItemStatus.SUCCESSFULL;
            }
        }

        /// <summary>
        /// Nothing here lowers the status from SUCCESSFULL until Reset, so every later status
        /// change runs the second branch again, including the unpack. The IsBusy check keeps a
        /// second apply from starting while one runs.
        /// </summary>
        public override void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
            UpdateStatus(coreItem);

            if (Status == CoreItemStatus.TRANSFERING)
            {
                m_Messenger.Send<TransferItemEx>(m_AllSystemSettings, "Token_NewPCTransferViewModel_TransferringItem");
            }
            else if (Status == CoreItemStatus.SUCCESSFULL)
            {
                TransferFinished = true;

                // The overall status also counts skipped items as success; this check catches an
                // item that finished with skips. In that case nothing is applied and the module
                // finishes with a count of 0.
                if (coreItem.Status != CoreItemStatus.SUCCESSFULL)
                {
                    LogHelper.LogError(LogHelper.Logger, "Transfer settings file failed: {0}", coreItem.Status);

                    m_SettingsCount = 0;
                    OnTransferFinish();
                    return;
                }

                if (PublicData.Instance.SystemSettings.Count == 0)
                {
                    LogHelper.LogInfo("Settings item count was 0");
                    m_SettingsCount = 0;
                    OnTransferFinish();
                    return;
                }

                // The old Settings folder is removed first so files from an earlier unpack are not
                // mixed in. A missing or empty package skips both the unpack and the size count.
                string sSettingPackPath = Path.Combine(PublicData.Instance.ApplyFilePath, "settings.gz");
                if (CoreLongPathHelper.Instance.FileExists(sSettingPackPath) && new CoreLongPathFileInfo(sSettingPackPath).Length > 0)
                {
                    CoreLongPathHelper.Instance.DelectDir(Path.Combine(PublicData.Instance.ApplyFilePath, "Settings\\"));
                    CompressFileModel.DecompressToDirectory(sSettingPackPath, Path.Combine(PublicData.Instance.ApplyFilePath, "Settings\\"), null);
                    NewPCTransferExViewModel viewModel = ViewModelLocator.NewPCTransferEx;
                    { // Count Settings size
                        viewModel.SettingsSize.Clear();
                        // Sizes are keyed by settings type. Each type's files and folders are
                        // looked up under ApplySettingsPath and summed recursively.
                        foreach (DMigration.NamedPipeProtocol.SettingsType settings in PublicData.Instance.SystemSettingsType)
                        {
                            long size = 0;
                            List<CoreItemInfo> files = new List<CoreItemInfo>();
                            this.GetSystemSettingsInfoForCountSize(ref files, settings);
                            foreach (CoreItemInfo item in files)
                            {
                                size += this.GetItemTotalSize(item);
                            }
                            viewModel.SettingsSize.Add(settings, size);
                        }
                    }
                }

                m_Messenger.Send<TransferItemEx>(m_AllSystemSettings, "Token_NewPCTransferViewModel_TransferringItem");
                // The worker starts only when every item reports full success. Finished is sent
                // below either way.
                if (m_CoreItemInfos.All(item => item.IsAllSuccessful()) && !m_ApplyWorker.IsBusy)
                {
                    m_ApplyWorker.RunWorkerAsync();
                }
                else
                {
                    LogHelper.LogError(LogHelper.Logger, "LDMSystemSettings:OnItemStatusChanged >>> Download the settings failed.");
                }

                m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Finished");
            }
        }

        /// <summary>
        /// Appends the items for one settings type to files, plain files before folders. files is
        /// passed by ref so a null list can be replaced with a new one. The first item is marked
        /// SystemSettings, and a null conversion result leaves files unchanged.
        /// </summary>
        private void GetSystemSettingsInfoForCountSize(ref List<CoreItemInfo> files, DMigration.NamedPipeProtocol.SettingsType Settings)
        {
            List<string> filesToApply = new List<string>();
            List<string> dirsToApply = new List<string>();

            MigrationManagerCaller.Instance().GetFilesAndDirsBySettingsType(Settings, PublicData.Instance.ApplySettingsPath,
                ref filesToApply, ref dirsToApply);

            filesToApply.AddRange(dirsToApply);
            IEnumerable<CoreItemInfo> itemList = StringConverterToCoreItemInfo.ConverterToCoreItemInfo(filesToApply.ToArray());
            if (null != itemList && itemList.Count() > 0)
            {
                itemList.First().Category = DMigration.NamedPipeProtocol.CoreCategoryType.SystemSettings;
            }
            else if (null == itemList)
            {
                return;
            }

            if (null == files)
            {
                files = itemList.ToList();
            }
            else
            {
                files.AddRange(itemList);
            }
        }

        /// <summary>
        /// Sums file lengths through nested folders; items that are neither folder nor file add 0.
        /// Example: a folder holding files of 10 and 20 bytes plus a subfolder with one 5-byte file
        /// gives 35.
        /// </summary>
        private long GetItemTotalSize(CoreItemInfo item)
        {
            long size = 0;
            CoreDirectoryInfo dir = item as CoreDirectoryInfo;
            if (null != dir)
            {
                foreach (CoreItemInfo iterItem in dir.Children)
                {
                    size += this.GetItemTotalSize(iterItem);
                }
            }
            else
            {
                CoreFileInfo file = item as CoreFileInfo;
                if (null != file)
                {
                    size = file.Length;
                }
            }
            return size;
        }

        public override void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
            m_Messenger.Send<TransferItemEx>(m_AllSystemSettings, "Token_NewPCTransferViewModel_TransferringItem");
        }

        /// <summary>
        /// Returns false for any command other than the two settings replies, so the caller knows
        /// it was not handled.
        /// </summary>
        public override bool OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            bool handled = true;
            switch ((DMigration.NamedPipeProtocol.TransferCmd)cmd)
            {
                case DMigration.NamedPipeProtocol.TransferCmd.SystemSettings_Response:
                    LDMModule.Logger.Debug("LDMSystemSettings:SystemSettings_Response >>>{0}", param);
                    // A param of 1 marks the scan as done; int.Parse throws on text that is not a
                    // number.
                    if (int.Parse(param) == 1)
                    {
                        ItemCount = m_SystemSettings.Count;
                        m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_ItemCount");

                        Scanned = true;
                        m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");

                        LogHelper.LogInfo("Receive scanning finish event from system settings response cmd");
                    }
                    break;
                case DMigration.NamedPipeProtocol.TransferCmd.SystemSettings_Failed:
                    LDMModule.Logger.Debug("LDMSystemSettings:SystemSettings_Failed");

                    m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_SysSettingScanFailed");
                    break;
                default:
                    handled = false;
                    break;
            }
            return handled;
        }
        #endregion
        /// <summary>
        /// Runs on the worker thread and finishes at once when settings.gz is missing or empty.
        /// Progress is set to the full item count after ApplySettings returns.
        /// </summary>
        private void ApplyWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            LDMModule.Logger.Debug("LDMSystemSettings:ApplyWorker_DoWork");
            string sSettingPackPath = Path.Combine(PublicData.Instance.ApplyFilePath, "settings.gz");
            if (!CoreLongPathHelper.Instance.FileExists(sSettingPackPath) || new CoreLongPathFileInfo(sSettingPackPath).Length <= 0)
            {
                LogHelper.LogInfo("LDMSystemSettings Error: setttings.gz not exist");
                OnTransferFinish();
                return;
            }

            ApplySettings(true);
            Progresss = ItemCount;

            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Progress");
        }

        private void ApplySettings(bool bEncrypt = false)
        {
            try
            {
                string unpackPath = Path.Combine(PublicData.Instance.ApplyFilePath, "Settings");
                // DecompressToDirectory deletes this folder after its last failed attempt, so a
                // missing folder is treated as a failed unpack.
                if (Directory.Exists(unpackPath))
                {
                    // The events are subscribed once per instance. Subscribing again on each apply
                    // would run every handler more than once per event and count each finished
                    // module more than once.
                    if (!m_IsSetupEvent)
                    {
                        m_IsSetupEvent = true;

                        MigrationManagerCaller.Instance().CountOfSystemSettingsToApplyObtained += new DataMigration.OSSettings.MigrationManager.CountOfSystemSettingsToApplyObtainedHandler((count) =>
                        {
                            m_SettingsCount = count;
                        });
                        MigrationManagerCaller.Instance().ProgressChanged += SystemSettingsApplyingProgress;
                        MigrationManagerCaller.Instance().StatusChanged += SystemSettingsStatusChanged;
                    }

                    MigrationManagerCaller.Instance().Apply(unpackPath, PublicData.Instance.SystemSettings, bEncrypt);
                }
                else
                {
                    LDMModule.Logger.Error("LDMSystemSettings Error: decompress setttings.gz failed");
                    OnTransferFinish();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when applying settings old pc ready page: {0}", ex.Message);
                OnTransferFinish();
            }
        }

        private void OnTransferFinish()
        {
            Finished = true;

            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Finished");
            LDMModule.Logger.Debug("LDMSystemSettings.Token_NewPCTransferViewModel_Finished");
        }

        /// <summary>
        /// Module "0" reaching Applied ends the whole apply. An Error from any module is only
        /// logged and does not end it.
        /// </summary>
        private void SystemSettingsStatusChanged(string moduleID, DataMigration.OSSettings.MigrationStatus status, int nErrorCode, string strMessage, int nUserData)
        {
            if (moduleID == "0" && status == DataMigration.OSSettings.MigrationStatus.Applied)
            {              
                OnTransferFinish();
            }
            else if (status == DataMigration.OSSettings.MigrationStatus.Error)
            {
                LDMModule.Logger.Error("LDMSystemSettings item failed: {0}", moduleID);
            }
        }

        private void SystemSettingsApplyingProgress(string moduleID, int nProgress)
        {
            // Only a 100 percent report counts, adding one to the applied count for each such
            // event.
            if (nProgress == 100)
            {
                m_AppliedSettingsCount++;
                m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_SysSettings_Progress");

                //for New PC Express Transfer
                if (moduleID == "MMappedDrivers")
                {
                    m_Messenger.Send<string>(string.Empty, "Token_NewPCTransferViewModel_MappedDrivers_Finish");
                }
            }
        }
    }
}
