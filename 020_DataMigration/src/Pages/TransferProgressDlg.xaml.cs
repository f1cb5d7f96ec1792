/*
 * Runs a progress window for a transfer that another process performs and reports over a shared
 * named-pipe client. On load the window subscribes to pipe messages and asks the other side to
 * start or retry. The callback then turns each message into view-model updates, per-phase
 * completion flags or follow-up dialogs. After every message it checks whether settings and files
 * are both done, and if so closes with a view-detail result. Cancel, disconnects, load errors and
 * abort results also close it, and DmDailogResult records the reason for the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using System.Threading;
using System.Windows.Threading;
using DataMigration.ViewModel;
using DataMigration.Helper;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Helper;
using DataMigration.Model;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities;
using DataMigration.Properties;

namespace DataMigration.Pages
{
    /// <summary>
    /// TransferProgressDlg.xaml 的交互逻辑
    /// </summary>
    public partial class TransferProgressDlg : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Each flag is set when the matching Start message arrives on the pipe. The completion
        /// checks read only sysSettingFinished and recentFilesFinished.
        /// </summary>
        bool sysSettingFinished;
        bool appsFinished;
        bool recentFilesFinished;
        bool mappedDriversFinish;

        /// <summary>
        /// Shared singleton view model that the XAML binds to, so values written here outlive this
        /// one window.
        /// </summary>
        TransferViewModel transferViewModel = TransferViewModel.GetInstance();
        /// <summary>
        /// Message boxes opened from this window are given this list, and a disconnect walks it and
        /// closes every visible entry.
        /// </summary>
        List<PCMsgDlg> DialogCollection = new List<PCMsgDlg>();
        DmDialogResult dmDialogResult;
        /// <summary>
        /// Holds the open file-in-use prompt so that a new prompt or a disconnect can close the
        /// previous one.
        /// </summary>
        PCMsgDlg FileOccupiedTip;

        public DmDialogResult DmDailogResult
        {
            get { return dmDialogResult; }
            private set { dmDialogResult = value; }
        }

        /// <summary>
        /// A non-null value marks a retry session. Loaded then sends this list to the other side
        /// instead of the normal start message, and cancel sends RetryTransferSessionCancel instead
        /// of Abort.
        /// </summary>
        public List<MigrationTool.Transfer.Helper.Tuple<CoreCategoryType, string>> RetryTask { get; set; }

        public bool RetryTransferSession
        {
            get { return RetryTask != null; }
        }

        public TransferProgressDlg()
        {
            // Runs InitData on the shared view model before the XAML is loaded, so the bound
            // controls first see the values it sets.
            transferViewModel.InitData.Execute(null);
            InitializeComponent();
            sysSettingFinished = false;
            appsFinished = false;
            recentFilesFinished = false;
            
            Loaded += TransferProgressDlg_Loaded;
            Closing += TransferProgressDlg_Closing;
        }

        private void TransferProgressDlg_Loaded(object sender, RoutedEventArgs e)
        {
            // The owner's float layer is switched on here and off again in Closing, so the two
            // handlers must stay paired.
            if (Owner is MainWindow)
            {
               (Owner as MainWindow).showFloatLayer(true);
            }
            PublicData.Instance.TransferStatus = TransferStatuses.Running;
            // Subscribes before any start or retry message is sent, so no reply is missed. Closing
            // removes the handler.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            string content = MetricsData.Instance.GetEventContent("Pages.TransferProgressDlg", "Pages.NewPCFileChoosePage");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Output, content, null);
            if (RetryTransferSession)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.RetryTransferSession, RetryTask, null);
            }
            else
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.ClickNextBtn, "NewPCTransferPage_Show", null);
            }
            transferViewModel.OldPcUserName = PublicData.Instance.OldPcUserName;

            // In a customized migration without recent files, UpdateProgress messages are ignored,
            // so fixed placeholder values are shown instead.
            if (PublicData.Instance.CurrentSession.IsCustomizeMigration && !PublicData.Instance.CurrentSession.RecentFilesChosen)
            {
                string transferSize = "--";
                string transferName = "Settings";
                transferViewModel.TransferItemName = transferName;
                transferViewModel.TimeRemaining = "00:01:00";
                transferViewModel.TransferSize = transferSize;
            }
        }

        private void TransferProgressDlg_Closing(object sender, CancelEventArgs e)
        {
            // Tells the other side the page is hidden and unsubscribes, so no later pipe callback
            // reaches this closed window.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.ClickNextBtn, "NewPCTransferPage_Hide", null);
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(false);
            }
            DialogCollection.Clear();
        }

        bool IsSettingTransferFinish()
        {
            // With no settings selected, the settings phase counts as finished from the start.
            if (ViewModel.NewPCFileChooseViewModel.GetInstance().Settings == SettingsType.None)
            {
                return true;
            }
            if (sysSettingFinished)
            {
                return true;
            }
            return false;
        }

        bool IsFileTransferFinish()
        {
            // Files count as finished when none were chosen in a customized migration. Otherwise
            // the window waits for StartRecentFiles.
            if (PublicData.Instance.CurrentSession.IsCustomizeMigration && !PublicData.Instance.CurrentSession.RecentFilesChosen)
            {
                return true;
            }
            if (recentFilesFinished)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called after every handled pipe message, except UpdateProgress in the customized mode,
        /// which returns early. It finishes only when both phases report done.
        /// </summary>
        void UpdateTransferProgress()
        {
            if (IsSettingTransferFinish() && IsFileTransferFinish())
            {
                // Invoke is synchronous, so 100% is written to the bound view model before the
                // sleep and the finish below run.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    transferViewModel.TransferPercent = 100;
                    transferViewModel.TimeRemaining = "00:00:00";
                    transferViewModel.TransferSize = "0";
                }));
                if (PublicData.Instance.CurrentSession.IsCustomizeMigration && !PublicData.Instance.CurrentSession.RecentFilesChosen)
                {
                    // Holds the calling thread for one second between showing 100% and closing,
                    // only in the mode where no real progress was ever shown.
                    Thread.Sleep(1000);
                }
                if (mappedDriversFinish)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                    }));
                }
               
                // TransferFinish closes the window and sets DialogResult, so it must run on the UI
                // thread.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    TransferFinish();
                }));
                
            }
        }

        /// <summary>
        /// Entry point for every pipe message. The argument's meaning depends on the type, as a
        /// string, a JSON list or a status word. Each change to the window or view model is posted
        /// through the Dispatcher.
        /// </summary>
        void namedPipeClient_CallBackTOUI(int type, object args)
        {
            switch ((TransDataType)type)
            {
                case TransDataType.StartApps:
                    appsFinished = true;
                    break;
                case TransDataType.StartSysSettings:
                    sysSettingFinished = true;
                    break;
                case TransDataType.StartRecentFiles:
                    recentFilesFinished = true;
                    break;
                case TransDataType.StartMapedDrivers:
                    mappedDriversFinish = true;
                    break;
                
                case TransDataType.UpdateProgress:
                    {
                        if (PublicData.Instance.CurrentSession.IsCustomizeMigration && !PublicData.Instance.CurrentSession.RecentFilesChosen)
                        {
                            return;
                        }
                        double vCur = 0, vTotal = 0;
                        double percent = 0;
                        long lTime = 0;
                        double speed = 0;
                        string transferInfo = args.ToString();
                        string strTime = "";
                        // Expects "current|total|seconds|speed". A missing field throws
                        // IndexOutOfRangeException, and text that is not numeric throws
                        // FormatException, because the string is split and parsed without checks.
                        vCur = Convert.ToDouble(transferInfo.Split('|')[0]);
                        vTotal = Convert.ToDouble(transferInfo.Split('|')[1]);
                        lTime = Convert.ToInt64(transferInfo.Split('|')[2]);
                        speed= Convert.ToDouble(transferInfo.Split('|')[3]);
                        // Example: "524288|1048576|30|2097152" gives percent 0.5, shown as 50. A
                        // zero total shows 0% instead of dividing by zero.
                        percent = vTotal == 0 ? 0 : (double)vCur / vTotal;
                        transferInfo = string.Format("{0} | {1}", FileSizeHelper.byteSzieToString((long)vCur), FileSizeHelper.byteSzieToString((long)vTotal));
                        string strLogPath = string.Empty;
                        strTime = TimeHelper.Int64ToRemainingTime(lTime, out strLogPath);
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            transferViewModel.TimeRemaining = strTime;
                            transferViewModel.TransferSize = transferInfo;
                            transferViewModel.TransferPercent = (int)(percent * 100);
                            // Speed arrives in bytes per second. 512000 is below 1 MiB and shows
                            // as "500.00K/s", while 2097152 shows as "2.00M/s".
                            if (speed < 1024 * 1024)
                            {
                                transferViewModel.TransferSpeed = (speed / 1024).ToString("F2") + "K/s";
                            }
                            else
                            {
                                transferViewModel.TransferSpeed = (speed / (1024 * 1024)).ToString("F2") + "M/s";
                            }
                        }));
                        break;
                    }
                case TransDataType.TransferingItem:
                    // BeginInvoke only queues the name update, so the pipe thread does not wait
                    // for the UI.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        transferViewModel.TransferItemName = args.ToString();
                    }));
                    break;
                case TransDataType.LoadSessionError:
                    OnLoadBackupSessionError(args);
                    break;
                case TransDataType.PipeConnectedStatus:
                    OnReceiveConnectStatusMessage(args);
                    break;
                case TransDataType.AbortResult:
                    OnReceiveAbortResult(args);
                    break;
                case TransDataType.DiskFullInterrupt:
                    OnReceiveDiskFullEvent(args);
                    break;
                case TransDataType.CheckFileOccupiedFinish:
                    OnCheckFileOccupiedFinish(args);
                    break;
                default:
                    break;

            }
            UpdateTransferProgress();

        }
        //TransferComplete
        private void TransferFinish()
        {
            // Completion ends exactly like the details button: DialogResult true and view_detail.
            // The null sender and args are never read.
            details_Click(null, null);
        }

        private void pause_Click(object sender, RoutedEventArgs e)
        {
            string content = MetricsData.Instance.GetEventContent("Features.Transfer.NewPC.CustomizedMigrationPauseButton", "Pages.TransferProgressDlg", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Output, content, null);
            // Pause and resume only swap which button is visible. The window does not track a
            // paused state of its own.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.PauseAll, -1, null);
            pause.Visibility = Visibility.Hidden;
            resume.Visibility = Visibility.Visible;
        }
        private void resume_Click(object sender, RoutedEventArgs e)
        {
            // Resume reports its metric through MetricsData.Send, while pause and cancel send the
            // metric content through the pipe's Output message.
            MetricsData.Instance.Send("Features.Transfer.NewPC.CustomizedMigrationResumeButton", "Pages.TransferProgressDlg", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.ResumeAll, -1, null);
            resume.Visibility = Visibility.Hidden;
            pause.Visibility = Visibility.Visible;
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // WPF's DragMove throws when the left button is no longer pressed, and that
                // exception is ignored here.
                this.DragMove();
            }
            catch (Exception)
            {

            }
        }
        //Cancel
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            string content = MetricsData.Instance.GetEventContent("Features.Transfer.NewPC.CustomizedMigrationCancelButton", "Pages.TransferProgressDlg", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Output, content, null);

            // Only an explicit true continues. False or null from the prompt leaves the transfer
            // running.
            bool? result = PublicData.MessageBox(Properties.Resources.WarnExit, MsgDialogType.YesNo, this, null, DialogCollection);
            if (result == true)
            {
                // ResumeAll is sent before the abort or retry-cancel message, so a paused transfer
                // is running again when that message arrives.
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.ResumeAll, -1, null);
                pause.IsEnabled = false;
                resume.IsEnabled = false;
                DmDailogResult = DmDialogResult.user_cancel;
                // In a retry session the window stays open here. It closes only when a later
                // message, such as AbortResult or a disconnect, closes it.
                if (RetryTransferSession)
                {
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.RetryTransferSessionCancel, -1, null);
                }
                else
                {
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Abort, -1, null);
                    this.Close();
                }
            }
        }

        private void details_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult is valid only on a window opened with ShowDialog, and
            // it also closes that window.
            DialogResult = true;
            DmDailogResult = DmDialogResult.view_detail;
            this.Close();
        }

        #region Receive|send message
        private void OnLoadBackupSessionError(object args)
        {
            // Any non-null answer closes the window with load_error. The close is queued through
            // BeginInvoke.
            var result = PublicData.MessageBox(Properties.Resources.RecoverSessionFailed, this, null, DialogCollection);
            if (result != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    DmDailogResult = DmDialogResult.load_error;
                    this.Close();
                }));
            }
        }
        private void OnReceiveConnectStatusMessage(object args)
        {
            // Only the exact strings "Disconnected" and "ManuallyDisconnected" are handled. Any
            // other status leaves the window open.
            if (args.ToString() == "Disconnected")
            {
                // The steps run inside one synchronous Invoke: close child dialogs, show the modal
                // warning, record the result, then close. The pipe thread waits until the user
                // dismisses the warning.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        foreach (var dialog in DialogCollection)
                        {
                            if (dialog.IsVisible)
                                dialog.Close();
                        }
                        DialogCollection.Clear();
                    }
                    catch
                    {

                    }
                    // The loss-of-connection warning is owned by this window and is modal, so
                    // net_disconnected is recorded only after the user dismisses it.
                    var dlg = DlgFactoryHelper.GetPopupDlg(new LoseConnectionWarningDlgFactory());
                    dlg.Owner = this;
                    dlg.ShowDialog();
                    DmDailogResult = DmDialogResult.net_disconnected;
                    if (FileOccupiedTip != null)
                    {
                        FileOccupiedTip.Close();
                    }
                    this.Close();
                }));
            }
            else if (args.ToString() == "ManuallyDisconnected")
            {
                // A manual disconnect follows the same teardown but shows no warning.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        foreach (var dialog in DialogCollection)
                        {
                            if (dialog.IsVisible)
                                dialog.Close();
                        }
                        DialogCollection.Clear();
                    }
                    catch
                    {

                    }
                    DmDailogResult = DmDialogResult.net_disconnected;
                    if (FileOccupiedTip != null)
                    {
                        FileOccupiedTip.Close();
                    }
                    this.Close();
                }));
            }
        }

        private void OnReceiveAbortResult(object args)
        {
            // Closes without setting DmDailogResult, so the caller sees whatever was recorded
            // before, such as user_cancel.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                this.Close();
            }));
        }

        private void OnReceiveDiskFullEvent(object args)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // A full disk stops the transfer, so resume is offered. args fills the placeholder
                // in the message text.
                pause.Visibility = Visibility.Hidden;
                resume.Visibility = Visibility.Visible;
                PublicData.MessageBox(string.Format(Properties.Resources.TransferStopWithNoEnoughSpace, args.ToString()), this, null, DialogCollection);
            }));
        }
        private void OnCheckFileOccupiedFinish(object args)
        {
            // args is a JSON array of file paths, and it is sent back unchanged in the reply.
            List<string> occupiedFileList = JsonHelper.FromJson<List<string>>(args.ToString());
            // The dialog is shown only for more than one entry. With one or zero entries,
            // SkipOccupiedFile is sent right away with no prompt.
            if (occupiedFileList.Count > 1)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Closes any earlier prompt before replacing the field, so only one
                    // file-in-use prompt stays open.
                    if (FileOccupiedTip != null)
                    {
                        FileOccupiedTip.Close();
                    }
                    FileOccupiedTip = DlgFactoryHelper.GetPopupDlg(new FileOccupiedDlgFactory());
                    FileOccupiedTip.Owner = this;
                    FileOccupiedTip.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    FileOccupiedTip.ShowDialog();
                    // True from the prompt asks the other side to check the files again. Any other
                    // result skips them.
                    if (FileOccupiedTip.DialogResult == true)
                    {
                        PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.CheckFileOccupiedAgain, args, null);
                    }
                    else
                    {
                        PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SkipOccupiedFile, args, null);
                    }
                    FileOccupiedTip.Close();
                }));
            }
            else
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SkipOccupiedFile, args, null);
            }
        }

        #endregion

        /// <summary>
        /// Tells the caller why the window closed. This class sets load_error, user_cancel,
        /// net_disconnected and view_detail. unknown is the default value, and exit_app is never
        /// set here.
        /// </summary>
        public enum DmDialogResult
        {
            unknown,
            load_error,
            user_cancel,
            net_disconnected,
            view_detail,
            exit_app,
        }
    }
}
