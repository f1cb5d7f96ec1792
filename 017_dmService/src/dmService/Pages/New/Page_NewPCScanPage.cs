/*
 * Drives the scan stage on the new PC and reports its progress to the pipe client. ShowPage
 * attaches a PropertyChanged handler to the shared view model, unchecks all items, registers two
 * messenger handlers and clears the apply-files directory, and HidePage undoes the subscriptions.
 * A scan-finished message goes out once both system settings and recent files report Scanned,
 * marked as a recovered or a new session. Space checks run in two steps: CheckSpace runs a view
 * model command whose result arrives through the messenger in NewRootDriveSelectedFilesInfo, which
 * replies yes or no.
 */
using DataMigration.Utilities;
using DataMigration.ViewModel;
using GalaSoft.MvvmLight;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Helper;
using System;
using System.Collections.Generic;
using System.Windows;

namespace dmService.Pages.New
{
    public class Page_NewPCScanPage : Page_Base
    {
        private static Page_NewPCScanPage instance = null;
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

        public Page_NewPCScanPage()
        {
            this.DataContext = ViewModelLocator.NewPCTransferEx;
        }

        public override void ShowPage()
        {
            m_bCanceledByUser = false;
            base.ShowPage();

            var viewModel = this.DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
                return;

            // Removing before adding keeps repeated ShowPage calls from attaching the handler
            // twice.
            viewModel.PropertyChanged -= transferViewModel_PropertyChanged;
            viewModel.PropertyChanged += transferViewModel_PropertyChanged;

            viewModel.UnCheckAllCommand.Execute(null);

            // Both messenger handlers are registered on show and unregistered on hide, so their
            // replies reach the pipe only while the page is shown.
            MvvmLightHelper.RegisterUniqueMessageHandler<string>(ViewModelLocator.Messenger, this,
                    "Token_NewPCTransferViewModel_FastMigrationChosenResponse", OnFastMigrationChosenResponse);

            MvvmLightHelper.RegisterUniqueMessageHandler<List<RootDrivesSelectedFilesInfo>>(ViewModelLocator.Messenger, this,
                "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo", NewRootDriveSelectedFilesInfo);
            try
            {
                // A failure to clear the directory is logged and the page still shows.
                MigrationTool.Transfer.Core.CoreLongPathHelper.Instance.ClearDirectory(DataMigration.Model.PublicData.Instance.ApplyFilePath);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "Clear Settings directory failed: {0}", ex.Message);
            }
        }

        public override void HidePage()
        {
            // Everything runs inside one try, so an exception in an earlier step also skips
            // base.HidePage.
            try
            {
                var viewModel = this.DataContext as NewPCTransferExViewModel;
                if (viewModel != null)
                {
                    viewModel.PropertyChanged -= transferViewModel_PropertyChanged;
                }

                MvvmLightHelper.UnRegisterUniqueMessageHandler<string>(ViewModelLocator.Messenger, this,
                    "Token_NewPCTransferViewModel_FastMigrationChosenResponse", OnFastMigrationChosenResponse);

                MvvmLightHelper.UnRegisterUniqueMessageHandler<List<RootDrivesSelectedFilesInfo>>(ViewModelLocator.Messenger, this,
                    "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo", NewRootDriveSelectedFilesInfo);
                base.HidePage();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when hiding scanning page: {0}", ex.Message);
            }
        }

        public override void ClosePage()
        {
            try
            {
                base.ClosePage();

                var viewModel = this.DataContext as NewPCTransferExViewModel;
                if (viewModel != null)
                {
                    // Closing the page also disconnects from the peer through the view model.
                    viewModel.DisconnectCommand.Execute(null);
                }

            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when closing scan Page :{0}", ex.Message);
            }
        }

        public void SendFastMigrationChosen(string selection)
        {
            try
            {
                var viewModel = this.DataContext as NewPCTransferExViewModel;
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

        private void OnFastMigrationChosenResponse(string param)
        {
             Page_Base.Logger.Debug("tempr ScanLogic OnFastMigrationChosenResponse entry");

            // The response parameter is ignored; any answer makes the client receive a
            // retry-session request carrying "RecoverSession".
            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_IS_RETRY_SESSION_REQUEST, "RecoverSession");
        }

        private void transferViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var viewModel = this.DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
                return;

            // "Scanned" can fire for either scanner, so the check waits until both have finished
            // before reporting.
            if (e.PropertyName == "Scanned")
            {
                CheckScanIfFinished();
            }
            else if (e.PropertyName == "ContextStatus")
            {
                Logger.Debug("ContextStatus changed:" + viewModel.ContextStatus);
                // Only a manual disconnect is reported to the client; losing the connection is
                // only logged.
                if (viewModel.ContextStatus == CoreContextStatus.ManuallyDisconnected)
                {
                    ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_PEERDEVICE_CONNECTED_FAILED, "ManuallyDisconnected");
                }
                else if(viewModel.ContextStatus == CoreContextStatus.LosingConnection)
                {
                    Logger.Debug("LosingConnection");
                }
            }
        }

        public void SpeedTestRequest()
        {
            ViewModelLocator.NewPCTransferEx.SpeedTestCommand.Execute(null);
        }

        bool m_bCanceledByUser = false;

        private bool IsScanFinished()
        {
            var viewModel = this.DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
                return false;

            if (!viewModel.SystemSettings.Scanned)
                return false;

            if (!viewModel.RecentFilesMgr.Scanned)
                return false;

            return true;
        }

        private void CheckScanIfFinished()
        {
            if (!IsScanFinished())
                return;

            LogHelper.LogInfo("Report scanning finish state");
            // A last backup session with IsRecover set is reported as a recovery; a missing one
            // counts as a new session.
            var session = DataMigration.Model.PublicData.Instance.LastBackupSession;
            if (session != null && session.IsRecover)
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_SCAN_FINISHED, "RecoverSession");
            }
            else
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_SCAN_FINISHED, "NewSession");
            }
        }
        private void NewRootDriveSelectedFilesInfo(List<RootDrivesSelectedFilesInfo> infoList)
        {
            Page_Base.Logger.Debug("tempr Scan NewRootDriveSelectedFilesInfo entry with infoList count[{0}]", infoList.Count);
            var checker = SpaceChecker.Instance;
            // With no checker or an empty list, no reply is sent.
            if(checker != null && infoList.Count > 0)
            {
                // Only SpaceEnough maps to "yes"; any other result from the checker maps to "no".
                string spaceEnough = (checker.PerformCheck(infoList) == SpaceCheckResult.SpaceEnough ? "yes" : "no") ;
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_CHECK_SPACE_REPLY, spaceEnough);
            }
        }

        public void CheckSpace()
        {
            Page_Base.Logger.Debug("tempr CheckSpace entry");
            var viewModel = ViewModelLocator.NewPCTransferEx;
            if (viewModel != null)
            {
                // This reply also arrives through the messenger in NewRootDriveSelectedFilesInfo,
                // which is only registered while the page is shown.
                viewModel.GetRootDrivesSelectedFilesSizeCommand.Execute(null);
            }
        } 
    }
}
