/*
 * Backs the new-PC file-selection step and answers the pipe client's requests about it. Showing
 * the page clears the apply-file directory, registers Messenger handlers for file-list and
 * drive-space replies, hooks the view model's scan events, clears all selections and sends the
 * top-level file roots. Size replies from the view model fill the size and count properties. The
 * estimate manager's callbacks turn those into '|'-joined time estimates sent over the pipe, and a
 * selected-files reply also runs a free-space check on its JSON drive list. Hiding the page
 * removes the handlers and registrations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using DataMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using dmService.Model;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Helper;
using DataMigration.Model;
using DataMigration.Model.CmdParam;

namespace dmService.Pages.New
{
    public class Page_NewPCFileChoose : Page_Base
    {
        #region Property
        /// <summary>
        /// Bytes and file count to move. They are set by size responses or from the last backup
        /// session and read by both estimate callbacks.
        /// </summary>
        public long NeedTransferFilesTotalSize { get; set; }
        public long NeedTransferFilesCount { get; set; }

        /// <summary>
        /// Per-source sizes from a file-select response, sent back unchanged in the selected-files
        /// estimate.
        /// </summary>
        public long FileSelectSize { get; set; }
        public long QuickSelectSize { get; set; }
        public long SystemSettingsSize { get; set; }

        /// <summary>
        /// CheckSpaceInfo holds the JSON drive list from the last file-select response;
        /// CheckSpaceResult holds "yes" or "no" from checking it.
        /// </summary>
        public string CheckSpaceInfo { get; set; }
        public string CheckSpaceResult { get; set; }
        /// <summary>
        /// Old-PC battery time as parsed from pipe text, 0 when parsing fails, and passed through
        /// to the client in the estimate message.
        /// </summary>
        public int BatteryLifeTime { get; set; }
        #endregion

        #region singleton

        private static Page_NewPCFileChoose instance;
        public static Page_NewPCFileChoose Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCFileChoose();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion

        /// <summary>
        /// Estimate manager whose callbacks, wired in the constructor, produce the transfer-time
        /// messages.
        /// </summary>
        private EstimateTimeMgr m_EstimateTimeMgr;
        /// <summary>
        /// Besides wiring the estimate callbacks, this assigns the view model's single battery-time
        /// response handle, replacing any handler set before.
        /// </summary>
        public Page_NewPCFileChoose()
        {
            m_EstimateTimeMgr = new EstimateTimeMgr();
            m_EstimateTimeMgr.StartEstimateTime = StartEstimateTime;
            m_EstimateTimeMgr.CheckSpeedCompleted = CheckSpeedCompleted;
            m_EstimateTimeMgr.SelectedFilesSizeCompleted = SelectedFilesCompleted;
            ViewModelLocator.NewPCTransferEx.GetBatteryLeftTimeResponseHandle = OnGetOldPcBatteryTime;
        }

        /// <summary>
        /// Clears the check on an item and then, recursively, on all its descendants; a null
        /// Children list ends the recursion.
        /// </summary>
        private void UncheckFileListItem(FileList_Item item)
        {
            item.Checked = false;
            if (item.Children != null)
            {
                foreach (FileList_Item child in item.Children)
                {
                    UncheckFileListItem(child);
                }
            }
        }

        /// <summary>
        /// Each top-level item is cleared. For every category except system settings, a non-empty
        /// child list also gets the whole subtree cleared, while system-settings children keep
        /// their state.
        /// </summary>
        private void UnCheckAll()
        {
            foreach (FileList_Item item in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.FileListForSelection)
            {
                item.Checked = false;
                if (item.Category != CoreCategoryType.SystemSettings)
                {
                    if (item.Children != null)
                    {
                        foreach (FileList_Item child in item.Children)
                        {
                            UncheckFileListItem(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scanning counts as finished only when both the system settings and the file manager
        /// report Scanned; if either does not, it logs and returns false.
        /// </summary>
        private bool IsScanFinished()
        {
            if (!ViewModelLocator.NewPCTransferEx.SystemSettings.Scanned)
            {
                Logger.Debug("Page_newPCFileChoose::IsScanFinished system settings haven't finished scan");
                return false;
            }
            if (!ViewModelLocator.NewPCTransferEx.RecentFilesMgr.Scanned)
            {
                Logger.Debug("Page_newPCFileChoose::IsScanFinished files haven't finished scan");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends both scan flags as "settings|files", for example "True|False" when settings are
        /// done but files are not.
        /// </summary>
        public void OnGetScanStatus()
        {
            ServiceMain.namedPipeServerPort.SendMessage(
                NamedPipeMessage.Server_ScanStatus,
                ViewModelLocator.NewPCTransferEx.SystemSettings.Scanned.ToString()
                + "|" + ViewModelLocator.NewPCTransferEx.RecentFilesMgr.Scanned.ToString());
        }

        /// <summary>
        /// Runs on every Scanned change, so it fires once per finished part but continues only
        /// after both are done. It then resends the file roots and reports the session type.
        /// </summary>
        private void OnReceiveScanEvent()
        {
            if (!IsScanFinished())
            {
                Logger.Debug("received scan finished event but haven't finished scanning");
                return;
            }

            this.RemoteFileSystemRoot();
            LogHelper.LogInfo("Report scanning finish state");
            BackupSessionInfo info = PublicData.Instance.LastBackupSession;
            // A last backup session marked as recover yields "RecoverSession"; no session or a
            // normal one yields "NewSession".
            if (info != null && info.IsRecover)
            {
                Logger.Debug("Page_newPCFileChoose::OnReceiveScanEvent entered RecoverSession");
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_ScanResult, "RecoverSession");
            }
            else
            {
                Logger.Debug("Page_newPCFileChoose::OnReceiveScanEvent entered NewSession");
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_ScanResult, "NewSession");
            }
        }

        void transferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Logger.Debug("Page_NewPCFileChoose::transferViewModel_PropertyChanged property = {0}", e.PropertyName);
            if (e.PropertyName == "Scanned")
            {
                this.OnReceiveScanEvent();
            }
        }

        /// <summary>
        /// Sends "SystemSettings" as the failed part for every scan-failed event this page
        /// receives.
        /// </summary>
        void transferViewModel_SysSettingScanFailed()
        {
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_ScanFailed, "SystemSettings");
        }

        public override void ShowPage()
        {
            // Clearing the apply-file directory is best effort; a failure is logged and the page
            // still shows.
            try
            {
                MigrationTool.Transfer.Core.CoreLongPathHelper.Instance.ClearDirectory(PublicData.Instance.ApplyFilePath);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "Clear Settings directory failed: {0}", ex.Message);
            }
            NewPCTransferExViewModel transferViewModel = ViewModelLocator.NewPCTransferEx;
            m_EstimateTimeMgr.LocalIP = transferViewModel.LocalActiveIP;
            PublicData.Instance.IsCustomizeMigration = true;
            // Both registrations are keyed by this page and a token; ClosePage removes the same
            // two.
            MigrationTool.Transfer.Helper.MvvmLightHelper.RegisterUniqueMessageHandler<FileList_Item>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_FileList", NewFileList);
            MigrationTool.Transfer.Helper.MvvmLightHelper.RegisterUniqueMessageHandler<List<RootDrivesSelectedFilesInfo>>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo", NewRootDriveSelectedFilesInfo);
            // Removing before adding leaves exactly one subscription, even when the page is shown
            // again without a hide.
            transferViewModel.PropertyChanged -= transferViewModel_PropertyChanged;
            transferViewModel.PropertyChanged += transferViewModel_PropertyChanged;
            transferViewModel.ScanFailedHandle -= transferViewModel_SysSettingScanFailed;
            transferViewModel.ScanFailedHandle += transferViewModel_SysSettingScanFailed;

            // Selection is cleared in the view model and then in the local file tree before the
            // roots are sent, so each show starts with nothing chosen.
            transferViewModel.UnCheckAllCommand.Execute(null);
            UnCheckAll();
            this.RemoteFileSystemRoot();
            base.ShowPage();
        }

        /// <summary>
        /// Detaches the view-model events added in ShowPage; ClosePage then drops the Messenger
        /// handlers.
        /// </summary>
        public override void HidePage()
        {
            NewPCTransferExViewModel transferViewModel = ViewModelLocator.NewPCTransferEx;
            transferViewModel.ScanFailedHandle -= transferViewModel_SysSettingScanFailed;
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= transferViewModel_PropertyChanged;

            ClosePage();
            base.HidePage();
        }

        public override void ClosePage()
        {
            MigrationTool.Transfer.Helper.MvvmLightHelper.UnRegisterUniqueMessageHandler<FileList_Item>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_FileList", NewFileList);
            MigrationTool.Transfer.Helper.MvvmLightHelper.UnRegisterUniqueMessageHandler<List<RootDrivesSelectedFilesInfo>>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo", NewRootDriveSelectedFilesInfo);
            base.ClosePage();
        }

        public void ChooseFinish()
        {
            ViewModelLocator.NewPCTransferEx.GetRecentFilesInfoCommand.Execute(null);
        }

        /// <summary>
        /// Repackages the reply as the item's ID plus its children serialized to JSON, sent as
        /// Server_ResponseFileList.
        /// </summary>
        public void NewFileList(FileList_Item responseitem)
        {
            FileList_ItemEx item = new FileList_ItemEx();
            item.ID = responseitem.ID;
            item.Data_Children = JsonHelper.ToJson<IEnumerable<FileList_Item>>(responseitem.Children);
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_ResponseFileList, item);
        }

        /// <summary>
        /// Messenger reply to a space check. A Sufficient result is sent as "yes" and anything else
        /// as "no"; nothing is sent when no checker instance exists.
        /// </summary>
        private void NewRootDriveSelectedFilesInfo(List<RootDrivesSelectedFilesInfo> infoList)
        {
            LogHelper.LogInfo("Get check space response");
            SpaceChecker spaceCheker = SpaceChecker.Instance;
            if (spaceCheker != null)
            {
                string spaceResult = spaceCheker.PerformCheck(infoList) == SpaceCheckResult.Sufficient ? "yes" : "no";
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_ResponseCheckSpace, spaceResult);
            }  
        }

        /// <summary>
        /// Same check as above, but the answer is returned instead of sent, and it defaults to
        /// "yes" when no checker instance exists.
        /// </summary>
        private string SelectedFilesCheckSpace(List<RootDrivesSelectedFilesInfo> infoList)
        {
            LogHelper.LogInfo("Get check space response");
            SpaceChecker spaceCheker = SpaceChecker.Instance;
            if (spaceCheker != null)
            {
                return spaceCheker.PerformCheck(infoList) == SpaceCheckResult.Sufficient ? "yes" : "no";
            }
            return "yes";
        }

        public void SelectFile(FileList_Item item)
        {
            ViewModelLocator.NewPCTransferEx.SelectFileCommand.Execute(item);
        }

        public void GetFileList(FileList_Item item)
        {
            ViewModelLocator.NewPCTransferEx.GetFileListCommand.Execute(item);
        }

        public void CheckSpace()
        {
            NewPCTransferExViewModel transferViewModel = ViewModelLocator.NewPCTransferEx;
            if (transferViewModel == null)
                return;

            transferViewModel.GetRootDrivesSelectedFilesSizeCommand.Execute(null);
        }

        /// <summary>
        /// Flattens one level: the children of every top-level selection item. For example, two
        /// categories with three and four children give a seven-item list for the client.
        /// </summary>
        public void RemoteFileSystemRoot()
        {
            System.Collections.ObjectModel.ObservableCollection<FileList_Item> items = ViewModelLocator.NewPCTransferEx.RecentFilesMgr.FileListForSelection;
            System.Collections.ObjectModel.ObservableCollection<FileList_Item> itemEx = new System.Collections.ObjectModel.ObservableCollection<FileList_Item>();
            foreach (FileList_Item item in items)
            {
                foreach (FileList_Item item1 in item.Children)
                {
                    itemEx.Add(item1);
                }
            }
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_ResponseRemoteSystemFileRoot, itemEx);
        }

        public void Scan()
        {
            NewPCTransferExViewModel transferViewModel = ViewModelLocator.NewPCTransferEx;
            if (transferViewModel == null)
                return;

            transferViewModel.ScanCommand.Execute(null);
        }

        #region GetSelectFilesInfo
        private void StartEstimateTime()
        {
        }

        /// <summary>
        /// Seconds are bytes divided by transfer speed plus 0.02 s per file, with a floor of 60.
        /// Example: 600,000,000 bytes at 5,000,000 per second with 1,000 files gives 120 + 20 =
        /// 140. A speed of zero or less leaves 0, which is raised to 60. The message is
        /// "seconds|size|count|battery", with the seconds truncated to int.
        /// </summary>
        private void CheckSpeedCompleted(double downloadSpeed, double transferSpeed)
        {
            double estimateSec2 = 0;
            double estimateSec3 = 0;
            if (transferSpeed > 0)
            {
                estimateSec3 = NeedTransferFilesTotalSize / transferSpeed;
                estimateSec3 += NeedTransferFilesCount * 0.02;
            }

            estimateSec3 = estimateSec3 < 60.0 ? 60.0 : estimateSec3;

            string res = string.Format("{0}|{1}|{2}|{3}", (int)estimateSec3, NeedTransferFilesTotalSize, NeedTransferFilesCount, BatteryLifeTime);
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_TransferTime, res);
            Logger.Trace("EstimateTimeCompleted:{0},{1},{2},{3}", estimateSec2, estimateSec3, NeedTransferFilesCount, BatteryLifeTime);
        }

        /// <summary>
        /// Uses the same bytes-over-speed plus 0.02 s per file formula, but with no 60 s floor. It
        /// then adds up free space over the current drives and sends nine '|'-separated fields:
        /// seconds, size, count, speed, the three per-source sizes, free space and the space-check
        /// result.
        /// </summary>
        private void SelectedFilesCompleted(double downloadSpeed, double transferSpeed)
        {
            double estimateSec2 = 0;
            double estimateSec3 = 0;
            if (transferSpeed > 0)
            {
                estimateSec3 = NeedTransferFilesTotalSize / transferSpeed;
                estimateSec3 += NeedTransferFilesCount * 0.02;
            }

            long freeSpace = 0;
            foreach (RootDriveInfo root in SpaceChecker.Instance.GetCurrDrivesInfo())
            {
                freeSpace += root.TotalFreeSize;
            }

            string speed = transferSpeed.ToString();
            string res = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}", (int)estimateSec3, NeedTransferFilesTotalSize, NeedTransferFilesCount, speed, FileSelectSize, QuickSelectSize, SystemSettingsSize, freeSpace, CheckSpaceResult);
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_SelectedFilesTransferTime, res);
            Logger.Trace("SelectedFilesEstimateTimeCompleted:{0},{1},{2}", estimateSec2, estimateSec3, NeedTransferFilesCount);
        }

        private void CalculateTransferTime()
        {
            m_EstimateTimeMgr.EstimateTime();
        }

        /// <summary>
        /// Expects "size|count|battery", and any other field count throws. A field that fails to
        /// parse becomes 0, so "5000|abc|30" gives size 5000, count 0 and battery 30.
        /// </summary>
        private void TransferSizeResponseEvent(string obj)
        {
            LogHelper.LogInfo("Get check transfer size Response");

            string[] strArr = obj.Split(new char[] { '|' });
            if (strArr.Length != 3)
            {
                throw new Exception("param obj illegal");
            }
            long tempInt;
            long tempCount;
            int tempBat = 0;
            long.TryParse(strArr[0], out tempInt);
            long.TryParse(strArr[1], out tempCount);
            int.TryParse(strArr[2], out tempBat);
            NeedTransferFilesTotalSize = tempInt;
            NeedTransferFilesCount = tempCount;
            BatteryLifeTime = tempBat;
            // Files count as chosen only in a customized migration with a non-zero count; the
            // estimate then runs.
            PublicData.Instance.FilesChosenInCustomMigration = PublicData.Instance.IsCustomizeMigration && NeedTransferFilesCount != 0;
            CalculateTransferTime();
        }

        private void ShowSelectedFilesEstimatedTime()
        {
            m_EstimateTimeMgr.SelectedFilesEstimateTime();
        }

        private void FileSelectResponseEvent(string param)
        {
            LogHelper.LogInfo("File Select Response");

            FileSelectResponse res = FileSelectResponse.FromJson(param);
            // When FromJson gives null, every property stays unchanged and no estimate is sent.
            if (res != null)
            {
                NeedTransferFilesTotalSize = res.Size;
                NeedTransferFilesCount = res.Count;
                FileSelectSize = res.FileSelectSize;
                QuickSelectSize = res.QuickSelectSize;
                SystemSettingsSize = res.SystemSettingsSize;
                CheckSpaceInfo = res.CheckSpaceInfo;
                // The space result is computed before the estimate so the estimate message carries
                // it.
                CheckSpaceResult = ProcessSelectedFilesCheckSpace(CheckSpaceInfo);
                PublicData.Instance.FilesChosenInCustomMigration = PublicData.Instance.IsCustomizeMigration && NeedTransferFilesCount != 0;
                ShowSelectedFilesEstimatedTime();
            }
        }

        /// <summary>
        /// Turns the JSON array into drive-info entries and checks space. Entries without "id" are
        /// skipped, a missing size, type or category_path_len becomes 0, and a missing fullname
        /// becomes empty. Type names are parsed case-insensitively into CoreCategoryType. A null or
        /// non-array input, a bad number or an unknown type name is logged and yields "yes".
        /// </summary>
        private string ProcessSelectedFilesCheckSpace(string filesJson)
        {
            List<RootDrivesSelectedFilesInfo> list = new List<RootDrivesSelectedFilesInfo>();
            try
            {
                Newtonsoft.Json.Linq.JArray files = Newtonsoft.Json.Linq.JArray.Parse(filesJson);
                if (files.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                {
                    foreach (Newtonsoft.Json.Linq.JToken item in files.Children())
                    {
                        if (item != null)
                        {
                            Newtonsoft.Json.Linq.JToken idElement = item["id"];
                            if (idElement != null)
                            {
                                RootDrivesSelectedFilesInfo rootInfo = new RootDrivesSelectedFilesInfo();
                                if (rootInfo != null)
                                {
                                    if (item["id"] != null)
                                    {
                                        rootInfo.ID = item["id"].ToString();
                                    }
                                    else
                                    {
                                        Logger.Warn("file[id] is null");
                                    }
                                    rootInfo.Size = item["size"] != null ? long.Parse(item["size"].ToString()) : 0;
                                    rootInfo.CategoryType = item["type"] != null ? (CoreCategoryType)Enum.Parse(typeof(CoreCategoryType), item["type"].ToString(), true) : 0;
                                    rootInfo.CategoryPathLength = item["category_path_len"] != null ? int.Parse(item["category_path_len"].ToString()) : 0;
                                    rootInfo.FullName = item["fullname"] != null ? item["fullname"].ToString() : string.Empty;
                                    list.Add(rootInfo);
                                }
                            }
                        }
                    }
                    return SelectedFilesCheckSpace(list);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when processing root drives selected filesInfo :{0}", ex.Message);
            }
            return "yes";
        }

        //e.g, restore a backup session with 10GB data, after get 5GB, to estimate backup session restore, should do not use former report data.
        private void CalculateBackupSessionTransferTime()
        {
            // With a last backup session, its total size and file count replace the current
            // figures; without one, the earlier figures are reused.
            BackupSessionInfo sessionInfo = PublicData.Instance.LastBackupSession;
            if (sessionInfo != null)
            {
                this.NeedTransferFilesTotalSize = sessionInfo.TotalSize;
                this.NeedTransferFilesCount = sessionInfo.FileCount;
            }
            CalculateTransferTime();
        }

        /// <summary>
        /// Battery time from the old PC. Text that is not an integer logs an error and counts as 0,
        /// and the estimate then uses the backup-session figures.
        /// </summary>
        private void OnGetOldPcBatteryTime(string param)
        {
            int tmp = 0;
            try
            {
                tmp = int.Parse(param);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse battery time:{0}", ex.Message);
            }

            this.BatteryLifeTime = tmp;

            this.CalculateBackupSessionTransferTime();
        }
        #endregion

        #region command
        public void TransferTotalSizeRequest()
        {
            NewPCTransferExViewModel transferViewModel = ViewModelLocator.NewPCTransferEx;
            // The handler is set before the command runs, so the size reply reaches
            // TransferSizeResponseEvent.
            transferViewModel.TransferSizeResponseHandle = TransferSizeResponseEvent;
            transferViewModel.GetTransferTotalSizeCommand.Execute(null);
        }

        /// <summary>
        /// Only installs the reply handler; FileSelectResponseEvent runs when the view model
        /// delivers a file-select response.
        /// </summary>
        public void SelectedFilesSizeRequest()
        {
            NewPCTransferExViewModel transferViewModel = ViewModelLocator.NewPCTransferEx;
            transferViewModel.FileSelectResponseHandle = this.FileSelectResponseEvent;
        }

        public void SelectedSettingsSizeRequest()
        {
            NewPCTransferExViewModel transferViewModel = ViewModelLocator.NewPCTransferEx;
            transferViewModel.GetSelectedSettingsSizeCommand.Execute(null);
        }

        public void SpeedTestRequest()
        {
            // Starts the selected-files speed test, then sends Server_SpeedTestResult with no
            // payload.
            m_EstimateTimeMgr.SelectedFilesTestSpeed();
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_SpeedTestResult, null);
        }

        public void GetLoadInfoRequest()
        {
            NewPCTransferExViewModel transferVM = ViewModelLocator.NewPCTransferEx;
            transferVM.GetLoadInfoRequestCommand.Execute(null);
        }
        #endregion
    }
}
