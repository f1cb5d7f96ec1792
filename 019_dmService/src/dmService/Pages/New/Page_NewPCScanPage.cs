/*
 * Drives the new machine's scan step and reports its results over the service's named pipe.
 * ShowPage attaches a status handler to the shared transfer view model, registers two messenger
 * handlers and clears the apply-file folder; HidePage detaches them again. When both system
 * settings and recent files report scanned, the page announces whether a recovery or a new session
 * follows. Size replies from the other machine, or the last backup session's totals when battery
 * time arrives, feed the estimate manager. Its speed callback turns size, file count and battery
 * time into a time estimate sent over the pipe. A space check asks the view model for per-drive
 * sizes and answers yes or no.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using DataMigration;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using GalaSoft.MvvmLight;
using MigrationTool.Transfer.Pipe;
using DataMigration.ViewModel;
using dmService;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
namespace dmService.Pages.New
{
    public class Page_NewPCScanPage : Page_Base
    {
        /// <summary>
        /// Rebuilt by RefreshfilesListForUI so it holds only the checked recent files.
        /// </summary>
        ObservableCollection<RecentFileTransferItemEx> filesListForUI;

        public static Page_NewPCScanPage Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCScanPage();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Inputs to the time estimate, set from the other machine's size reply or from the last
        /// backup session. BatteryLifeTime comes from either reply and is passed unchanged into the
        /// pipe message.
        /// </summary>
        public long NeedTransferFilesTotalSize { get; set; }
        public long NeedTransferFilesCount { get; set; }
        public int BatteryLifeTime { get; set; }

        EstimateTimeMgr m_EstimateTimeMgr;
        private const long oneGB = 1024 * 1024 * 1024;

        private static Page_NewPCScanPage instance;

        /// <summary>
        /// Reset to false on each show and set to true when the user cancels.
        /// </summary>
        private bool m_bCanceledByUser;

        /// <summary>
        /// Wires the estimate manager's callbacks and the battery-time reply to this page.
        /// Assigning the handle replaces any earlier battery handler on the shared view model.
        /// </summary>
        public Page_NewPCScanPage()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
            m_EstimateTimeMgr = new EstimateTimeMgr();
            m_EstimateTimeMgr.StartEstimateTime = new EstimateTimeMgr.StartEstimateTimeDelegate(StartEstimateTime);
            m_EstimateTimeMgr.CheckSpeedCompleted = new EstimateTimeMgr.CheckSpeedCompletedDelegate(CheckSpeedCompleted);
            filesListForUI = new ObservableCollection<RecentFileTransferItemEx>();
            ViewModelLocator.NewPCTransferEx.GetBatteryLeftTimeResponseHandle = OnGetOldPcBatteryTime;
        }

        /// <summary>
        /// The estimate is size divided by transfer speed plus 0.02 per file, and it is never below
        /// 60. For example, a size of 6,000,000,000 at a speed of 50,000,000 gives 120, and 1,000
        /// files add 1,000 × 0.02 = 20, so the estimate is 140. A speed of zero or less skips the
        /// division, and the floor then makes the estimate 60.
        /// </summary>
        private void CheckSpeedCompleted(double downloadSpeed, double transferSpeed)
        {
            double tempEstimate1 = 0.0;
            double tempEstimate2 = 0.0;

            if (transferSpeed > 0.0)
            {
                tempEstimate2 = NeedTransferFilesTotalSize / transferSpeed;
                tempEstimate2 += NeedTransferFilesCount * 0.02;
            }

            if (tempEstimate2 < 60.0)
            {
                tempEstimate2 = 60;
            }

            // Pipe message "estimate|size|count|battery", for example "140|6000000000|1000|90";
            // the estimate is truncated to an int, so 140.9 becomes 140.
            String param = String.Format("{0}|{1}|{2}|{3}", (int)tempEstimate2, NeedTransferFilesTotalSize, NeedTransferFilesCount, BatteryLifeTime);
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_ConnectScanInfo_NewPc, param);

            Logger.Trace("EstimateTimeCompleted:{0},{1},{2},{3}", tempEstimate1, tempEstimate2, NeedTransferFilesCount, BatteryLifeTime);
            IsScanFinished();
        }

        void StartEstimateTime()
        {
        }

        /// <summary>
        /// If DataContext is not the transfer view model, the method returns after the base page is
        /// shown, so no handlers are registered and the folder is not cleared.
        /// </summary>
        public override void ShowPage()
        {
            m_bCanceledByUser = false;

            base.ShowPage();

            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
            {
                return;
            }

            // Detaching first keeps one subscription if ShowPage runs twice without HidePage in
            // between.
            viewModel.PropertyChanged -= this.transferViewModel_PropertyChanged;
            viewModel.PropertyChanged += this.transferViewModel_PropertyChanged;

            // Every item is unchecked at each show, so selections from an earlier visit do not
            // carry over.
            viewModel.UnCheckAllCommand.Execute(null);

            m_EstimateTimeMgr.LocalIP = viewModel.LocalActiveIP;

            // These token strings and handlers must match the ones HidePage unregisters, or the
            // handlers would stay registered after the page is hidden.
            MvvmLightHelper.RegisterUniqueMessageHandler<String>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_FastMigrationChosenResponse", OnFastMigrationChosenResponse);
            MvvmLightHelper.RegisterUniqueMessageHandler<List<RootDrivesSelectedFilesInfo>>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo", this.NewRootDriveSelectedFilesInfo);

            try
            {
                // A failed clear is only logged; the page still finishes showing.
                CoreLongPathHelper.Instance.ClearDirectory(PublicData.Instance.ApplyFilePath);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "Clear Settings directory failed: {0}", ex.Message);
            }
        }

        public void Scan()
        {
            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
            {
                return;
            }

            viewModel.ScanCommand.Execute(null);
        }

        /// <summary>
        /// base.HidePage sits in the same try block, so an exception while detaching or
        /// unregistering skips it and is only logged.
        /// </summary>
        public override void HidePage()
        {
            try
            {
                var viewModel = DataContext as NewPCTransferExViewModel;
                if (viewModel != null)
                {
                    viewModel.PropertyChanged -= this.transferViewModel_PropertyChanged;
                }
                MvvmLightHelper.UnRegisterUniqueMessageHandler<String>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_FastMigrationChosenResponse", OnFastMigrationChosenResponse);
                MvvmLightHelper.UnRegisterUniqueMessageHandler<List<RootDrivesSelectedFilesInfo>>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo", this.NewRootDriveSelectedFilesInfo);
                base.HidePage();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when hiding scanning page: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The base close runs first; if it throws, the disconnect is skipped and the error is only
        /// logged.
        /// </summary>
        public override void ClosePage()
        {
            try
            {
                base.ClosePage();
                var viewModel = DataContext as NewPCTransferExViewModel;
                if (viewModel != null)
                {
                    viewModel.DisconnectCommand.Execute(null);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when closing scan Page :{0}", ex.Message);
            }
        }

        /// <summary>
        /// The other side's answer comes back through the messenger token registered in ShowPage
        /// and lands in OnFastMigrationChosenResponse.
        /// </summary>
        public void SendFastMigrationChosen(String selection)
        {
            try
            {
                var viewModel = DataContext as NewPCTransferExViewModel;
                if (viewModel != null)
                {
                    viewModel.FastMigrationChosenCommand.Execute(selection);
                }

            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when sending fast migration chosen :{0}", ex.Message);
            }
        }

        /// <summary>
        /// Whatever the answer text, the pipe is told to start a recovery session.
        /// </summary>
        void OnFastMigrationChosenResponse(String param)
        {
            Logger.Debug("tempr ScanLogic OnFastMigrationChosenResponse entry");
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_StartRecoverSession, "RecoverSession");
        }

        /// <summary>
        /// A Scanned change checks for completion and returns. Of the ContextStatus values, only
        /// ManuallyDisconnected is forwarded to the pipe, and LosingConnection is just logged.
        /// </summary>
        void transferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
            {
                return;
            }

 
            if (e.PropertyName == "Scanned")
            {
                CheckScanIfFinished();
                return;
            }

            if (e.PropertyName == "ContextStatus")
            {
                Logger.Debug("ContextStatus changed:" + viewModel.ContextStatus);
                switch (viewModel.ContextStatus)
                {
                    case CoreContextStatus.LosingConnection:
                        Logger.Debug("LosingConnection");
                        break;
                    case CoreContextStatus.ManuallyDisconnected:
                        ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_ConnectStatus, "ManuallyDisconnected");
                        break;
                    default:
                        break;
                }
            }
        }
        public void SpeedTestRequest()
        {
            NewPCTransferExViewModel newpc = ViewModelLocator.NewPCTransferEx;
            newpc.SpeedTestCommand.Execute(null);
        }

        /// <summary>
        /// The reply callback is set before the request runs so the reply reaches
        /// TransferSizeResponseEvent.
        /// </summary>
        public void TransferTotalSizeRequest()
        {
            NewPCTransferExViewModel vm = ViewModelLocator.NewPCTransferEx;
            vm.TransferSizeResponseHandle = TransferSizeResponseEvent;
            vm.GetTransferTotalSizeCommand.Execute(null);
        }

        /// <summary>
        /// Expects exactly "size|count|battery", for example "6000000000|1000|90", and any other
        /// field count throws before any property changes. A field that fails to parse becomes 0,
        /// so "abc|1000|90" gives a size of 0.
        /// </summary>
        private void TransferSizeResponseEvent(String obj)
        {
            LogHelper.LogInfo("Get check transfer size Response");
            var infos = obj.Split('|');
            if (infos.Length != 3)
            {
                throw new Exception("param obj illegal");
            }

            long needTransferFilesTotalSize = 0;
            long needTransferFilesCount = 0;
            int batteryLifeTime = 0;

            long.TryParse(infos[0], out needTransferFilesTotalSize);
            long.TryParse(infos[1], out needTransferFilesCount);
            int.TryParse(infos[2], out batteryLifeTime);
            this.NeedTransferFilesTotalSize = needTransferFilesTotalSize;
            this.NeedTransferFilesCount = needTransferFilesCount;
            this.BatteryLifeTime = batteryLifeTime;
            //if customed Migration then set FilesChosenInCustomMigration True.
            PublicData.Instance.FilesChosenInCustomMigration = PublicData.Instance.IsCustomizeMigration && NeedTransferFilesCount != 0;
            CalculateTransferTime();
        }

        /// <summary>
        /// A null or unparsable value is logged and taken as a battery time of 0; the estimate is
        /// still recalculated.
        /// </summary>
        private void OnGetOldPcBatteryTime(String param)
        {
            int batteryTime = 0;
            try
            {
                batteryTime = Int32.Parse(param);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse battery time:{0}", ex.Message);
            }

            this.BatteryLifeTime = batteryTime;
            CalculateBackupSessionTransferTime();
        }

        private void CalculateBackupSessionTransferTime()
        {
            //下面是为了打印估计时间而计算的，加入历史档之后不影响用户界面，所以计算放在后台，不影响代码结构，
            //计算结果要传给windows service知道打印数据来确定估算的调试问题。
            var session = PublicData.Instance.LastBackupSession;
            // With no last backup session, the size and count from the previous size reply are
            // kept.
            if (session != null)
            {
                NeedTransferFilesTotalSize = session.TotalSize;
                NeedTransferFilesCount = session.FileCount;
            }
            CalculateTransferTime();
        }

        /// <summary>
        /// True only when the view model exists and both the system settings and the recent files
        /// report scanned; either flag being false means the scan is still running.
        /// </summary>
        private bool IsScanFinished()
        {
            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
            {
                return false;
            }

            if (!viewModel.SystemSettings.Scanned)
            {
                return false;
            }

            if (!viewModel.RecentFilesMgr.Scanned)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends "RecoverSession" when the last backup session is a recovery, and "NewSession"
        /// otherwise, including when there is no last session.
        /// </summary>
        private void CheckScanIfFinished()
        {
            if (!IsScanFinished())
            {
                return;
            }

            LogHelper.LogInfo("Report scanning finish state");
            var session = PublicData.Instance.LastBackupSession;
            if (session != null && session.IsRecover)
            {
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_NotifyScanFinished, "RecoverSession");
            }
            else
            {
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_NotifyScanFinished, "NewSession");
            }
        }

        /// <summary>
        /// The manager's completion callback, set in the constructor, is CheckSpeedCompleted.
        /// </summary>
        public void CalculateTransferTime()
        {
            m_EstimateTimeMgr.EstimateTime();
        }

        /// <summary>
        /// The per-drive sizes come back through the messenger token registered in ShowPage and are
        /// checked in NewRootDriveSelectedFilesInfo.
        /// </summary>
        public void CheckSpace()
        {
            Logger.Debug("tempr CheckSpace entry");
            NewPCTransferExViewModel viewModel = ViewModelLocator.NewPCTransferEx;
            if (viewModel != null)
            {
                viewModel.GetRootDrivesSelectedFilesSizeCommand.Execute(null);
            }
        }
        /// <summary>
        /// Clears and refills the list, keeping the view model's order, with only the items whose
        /// IsChecked is true.
        /// </summary>
        private void RefreshfilesListForUI()
        {
            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
            {
                return;
            }

            filesListForUI.Clear();

            foreach (RecentFileTransferItemEx item in viewModel.RecentFilesMgr.RecentFiles)
            {
                if (item.IsChecked)
                {
                    filesListForUI.Add(item);
                }
            }
        }

        /// <summary>
        /// Sends "yes" only for SpaceEnough and "no" for any other result; an empty list or no
        /// checker sends nothing.
        /// </summary>
        private void NewRootDriveSelectedFilesInfo(List<RootDrivesSelectedFilesInfo> infoList)
        {
            Logger.Debug("tempr Scan NewRootDriveSelectedFilesInfo entry with infoList count[{0}]", infoList.Count);
            SpaceChecker pChecker = SpaceChecker.Instance;
            if (pChecker != null && infoList.Count > 0)
            {
                SpaceCheckResult result = pChecker.PerformCheck(infoList);
                string strResult = (result == SpaceCheckResult.SpaceEnough) ? "yes" : "no";
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_CheckSpaceResult, strResult);
            }

        }

        private void cancelButton_Click()
        {
            //2016.07.11 fix 2399, 用户在扫描界面取消，需要断开连接，重置module
            m_bCanceledByUser = true;
            // The disconnect runs before the module reset.
            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel != null)
            {
                viewModel.DisconnectCommand.Execute(null);
                viewModel.ResetModulesCommand.Execute(null);
            }
        }
    }
}
