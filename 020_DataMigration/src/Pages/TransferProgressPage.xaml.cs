/*
 * Drives the new-PC transfer progress page: it forwards requests to another process over a named
 * pipe client and turns incoming pipe messages into progress, speed, remaining-time, reconnect and
 * dialog updates on a shared TransferViewModel. ShowPage resets counters, subscribes
 * namedPipeClient_CallBackTOUI to the pipe and the status-change handler to the view model, then
 * starts a 500 ms timer that polls local adapters through the NetworkAvailable property. Every
 * handled message ends in UpdateTransferProgress, which moves to the next page once the settings
 * and recent-files completion flags allow it. Disconnect, abort and cancel paths call
 * TransferProgressDlg_Closing to unsubscribe before or after navigating, and HidePage stops the
 * timer and resets per-run state.
 */
using DataMigration.Helper;
using DataMigration.Model;
using DataMigration.Pages.Comm;
using DataMigration.Properties;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static DataMigration.Helper.TaskbarProgressHelper;

namespace DataMigration.Pages
{
    /// <summary>
    /// TransferProgressPage.xaml 的交互逻辑
    /// </summary>
    public partial class TransferProgressPage : PageBase
    {
        /// <summary>
        /// Shared view-model instance from GetInstance; the page writes status, percent, size,
        /// speed and remaining time to it from both the UI thread and dispatched callbacks.
        /// </summary>
        TransferViewModel transferViewModel = TransferViewModel.GetInstance();
        /// <summary>
        /// Set by a LOAD_SETTINGS_FINISH message and reset in ShowPage; UpdateTransferProgress
        /// reads it to decide whether the settings part is done.
        /// </summary>
        bool sysSettingFinished;
        bool recentFilesFinished;

        /// <summary>
        /// Dialogs passed to PublicData.MessageBox; on a disconnect status every visible one is
        /// closed and the list is cleared.
        /// </summary>
        List<PCMsgDlg> DialogCollection = new List<PCMsgDlg>();

        /// <summary>
        /// Created once in the constructor, started in ShowPage and stopped in HidePage.
        /// </summary>
        DispatcherTimer networkCheckTimer = null;
        /// <summary>
        /// Last polled adapter state; the NetworkAvailable setter compares against it so that only
        /// changes are acted on.
        /// </summary>
        bool networkAvailable = true;

        /// <summary>
        /// Kept so a second Cancel click or HidePage can close a cancel dialog that is still open.
        /// </summary>
        CancelTransferFeedbackDlg cancelDlg;
        PCMsgDlg FileOccupiedTip;
        /// <summary>
        /// Counts how many times the file-occupied dialog was shown in this run, capped at 2 for
        /// metrics; reset in ShowPage.
        /// </summary>
        int FileOccupiedShowTimes;

        /// <summary>
        /// Set by a "LosingConnection" status and cleared by "Connected" or by three successive
        /// growing progress reports; the NetworkAvailable setter only enters Reconnect on regain
        /// when it is set.
        /// </summary>
        bool networkConnectionLost = false;
        /// <summary>
        /// Reconnect attempt count reported by the other process plus the timestamped log text
        /// shown in ReconnectDetailsDlg; HidePage empties both.
        /// </summary>
        private class ReconnectInfo
        {
            public int ReconnectTimes = 0;
            public string Logs = null;


        }
        ReconnectInfo reconnectInfo = new ReconnectInfo();
        /// <summary>
        /// Non-null means the page runs a retry of listed tasks: ShowPage sends SYNC_TASK_LIST
        /// instead of the show message and Cancel aborts to the result detail page;
        /// TransferProgressDlg_Closing sets it back to null.
        /// </summary>
        public List<MigrationTool.Transfer.Helper.Tuple<CoreCategoryType, string>> RetryTask { get; set; }
        public TransferProgressPage()
        {
            InitializeComponent();
            // A DispatcherTimer ticks on the UI thread, so the setter can touch controls directly;
            // the adapter scan runs every 500 ms while the page is shown.
            networkCheckTimer = new DispatcherTimer();
            networkCheckTimer.Interval = TimeSpan.FromMilliseconds(500);
            networkCheckTimer.Tick += NetworkCheckTimer_Tick;
        }
        private void NetworkCheckTimer_Tick(object sender, EventArgs e)
        {
            NetworkAvailable = IsNetworkAvailable();
        }
        /// <summary>
        /// The setter only acts when the value changes: it notifies the other process with
        /// NETWORK_CHANGE, and on loss saves the current status into PreStatus and shows
        /// Disconnect. On regain it shows Reconnect only if a "LosingConnection" status arrived
        /// earlier; otherwise the status stays Disconnect until progress messages or a "Connected"
        /// status restore it.
        /// </summary>
        public bool NetworkAvailable
        {
            get
            {
                return networkAvailable;
            }
            set
            {
                if (value != networkAvailable)
                {
                    networkAvailable = value;
                    // Sent before any UI change, so the other process learns of every flip,
                    // including ones that change nothing on screen.
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.NETWORK_CHANGE, networkAvailable);
                    if (!networkAvailable)
                    {
                        this.tbTriedTimes.Visibility = Visibility.Hidden;
                        // PreStatus is what a later "Connected" status restores, e.g. Pause before
                        // the cable is pulled comes back as Pause.
                        transferViewModel.PreStatus = transferViewModel.Status;
                        transferViewModel.Status = TransferStatus.Disconnect;
                        
                    }
                    else
                    {
                        if (networkConnectionLost)
                        {
                            transferViewModel.Status = TransferStatus.Reconnect;

                            if (reconnectInfo.ReconnectTimes > 0)
                            {
                                this.tbTriedTimes.Visibility = Visibility.Visible;

                            }
                            else
                            {
                                this.tbTriedTimes.Visibility = Visibility.Hidden;
                            }
                            // The "hh" format gives 12-hour clock hours, so entries carry no AM/PM
                            // marker; the same line goes into Logs and, if open, into the details
                            // dialog.
                            var appendText = $"{DateTime.Now.ToString("hh:mm:ss")}   {Properties.Resources.ReconnectLogsContent1}\n";
                            reconnectInfo.Logs += appendText;

                            TriedTimes.Text =reconnectInfo.ReconnectTimes.ToString();
                            // Picks plural text for counts above 1 and singular text for 0 or 1,
                            // e.g. 2 shows TriedTimesPart2 while 1 shows TriedTimesPart2Singular.
                            if(reconnectInfo.ReconnectTimes>1)
                            {
                                Time.Text = $"{Properties.Resources.TriedTimesPart2}{Properties.Resources.Exclamation}";
                            }
                            else
                            {
                                Time.Text = $"{Properties.Resources.TriedTimesPart2Singular}{Properties.Resources.Exclamation}";
                            }

                            // The field is non-null only while the details dialog is shown modally
                            // from OpenReconnectionDetails, so live lines are appended only then;
                            // otherwise they are only kept in Logs.
                            if (reconnectDetailsdlg != null)
                            {
                                reconnectDetailsdlg.AppendText(appendText);
                            }
                        }

                    }
                }
            }
        }

        #region our code to detect network wire
        /// <summary>
        /// Returns true as soon as one adapter is up, is neither tunnel nor loopback, has no
        /// "virtual" in its description (case-insensitive through ToLower) and has both sent and
        /// received more than zero IPv4 bytes; returns false when the system reports no network at
        /// all or no adapter passes every filter.
        /// </summary>
        bool IsNetworkAvailable()
        {
            // only recognizes changes related to Internet adapters
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                // However, this will include all adapters
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface ni in interfaces)
                {
                    // filter wire networkcard up
                    if (ni.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    // filter vm networkcard
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    if (!String.IsNullOrEmpty(ni.Description) && ni.Description.ToLower().Contains("virtual"))
                    {
                        continue;
                    }

                    // Requiring traffic in both directions skips adapters that are up but have
                    // never carried data.
                    IPv4InterfaceStatistics statistics = ni.GetIPv4Statistics();
                    if (statistics.BytesReceived <= 0 || statistics.BytesSent <= 0)
                    {
                        continue;
                    }

                    return true;
                }
            }

            return false;

        }
        #endregion

        /// <summary>
        /// Subscribed in ShowPage; the calculator is restarted whenever the status becomes
        /// Transfering and stopped for Pause, Disconnect, Reconnect or any other status.
        /// </summary>
        void OnTransferStatusChanged(TransferStatus status)
        {
            if (status == TransferStatus.Transfering)
            {
                calculator.Restart();
            }
            else
            {
                calculator.Stop();
            }
        }
        /// <summary>
        /// Order matters: counters and completion flags are reset and the pipe handler is attached
        /// before SETUP_TRANSFER_ENVIRONMENT is sent, so replies from that request reach
        /// namedPipeClient_CallBackTOUI.
        /// </summary>
        public override void ShowPage()
        {
            FileOccupiedShowTimes = 0;
            currentTransferredSize = 0;
            currentTransferredSizeCountTimes = 0;
            transferViewModel.InitData.Execute(null);
            transferViewModel.Status = TransferStatus.Transfering;
            this.sysSettingFinished = false;
            this.recentFilesFinished = false;
            PublicData.Instance.TransferStatus = TransferStatuses.TRANSFER_ONGOING;
            // A new delegate for the same method and target compares equal, which is why the later
            // -= with a fresh delegate in TransferProgressDlg_Closing and HidePage removes this
            // subscription.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += new MigrationPipe.MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            transferViewModel.TransferStatusChangedEvent += OnTransferStatusChanged;

            MetricsData.Instance.Send("NewPCTransferProcess", "1", "", "start");
            string eventString = MetricsData.Instance.GetEventContent("Pages.TransferProgressPage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UPDATE_METRICS_VALUE, eventString);


            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SETUP_TRANSFER_ENVIRONMENT, string.Empty);

            // Retry mode sends the task list to resynchronize; a normal run sends the page-show
            // notice instead, never both.
            if (RetryTask != null)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SYNC_TASK_LIST, RetryTask);
            }
            else
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SHOW_NEWPCTRANSFERPAGE, "NewPCTransferPage_Show");
            }



            transferViewModel.OldPcUserName = PublicData.Instance.OldPcUserName;

            // A customized migration without recent files gets no progress messages (they are
            // dropped in the callback), so placeholder size "--", item name "Settings" and the
            // minimum remaining-time text are shown instead.
            if (PublicData.Instance.CurrentSession != null && PublicData.Instance.CurrentSession.IsCustomizeMigration
                && !PublicData.Instance.CurrentSession.RecentFilesChosen)
            {
                var transferSize = "--";
                var transferItemName = "Settings";
                transferViewModel.TransferItemName = transferItemName;

                transferViewModel.TimeRemaining = Properties.Resources.RemainingTime_Min;
                transferViewModel.TransferSize = transferSize;
                var narrator = transferViewModel.TimeRemaining;
                transferViewModel.TimeRemainingNarrator = narrator;
            }
            networkCheckTimer.Start();
            // A fresh calculator per run, so remaining-time smoothing does not carry over from a
            // previous transfer.
            calculator = new RemainingTimeCalculator();

            base.ShowPage();
        }


        /// <summary>
        /// Common teardown for completion, cancel, abort and disconnect paths: clears retry mode,
        /// tells the other process to hide its page, detaches both event handlers and forgets
        /// tracked dialogs. Removing a handler that is already gone is a no-op, so calling it after
        /// HidePage is harmless.
        /// </summary>
        void TransferProgressDlg_Closing()
        {
            RetryTask = null;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SHOW_NEWPCTRANSFERPAGE, "NewPCTransferPage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= new MigrationPipe.MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            transferViewModel.TransferStatusChangedEvent -= OnTransferStatusChanged;
            DialogCollection.Clear();



        }
        /// <summary>
        /// Called after every handled pipe message. It finishes only when settings are done (or
        /// none were chosen) and, for a full migration or one with recent files, recent files are
        /// also done; e.g. settings NONE in a full migration with recentFilesFinished false returns
        /// at once.
        /// </summary>
        void UpdateTransferProgress()
        {
            if (NewPCFileChooseViewModel.GetInstance().Settings == SettingsType.NONE || sysSettingFinished)
            {
                // A customized migration without recent files never waits for recentFilesFinished.
                if ((!PublicData.Instance.CurrentSession.IsCustomizeMigration || PublicData.Instance.CurrentSession.RecentFilesChosen) && !recentFilesFinished)
                {
                    return;
                }

                // Invoke is synchronous, so 100% and the empty remaining time are on screen before
                // the completion steps continue.
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    transferViewModel.TransferPercent = 100;
                    transferViewModel.TimeRemaining = string.Empty;
                    string narrator = transferViewModel.TimeRemaining;
                    transferViewModel.TimeRemainingNarrator = narrator;
                    DataMigration.Helper.TaskbarProgressHelper.SetValue(transferViewModel.TransferPercent, 100);
                    DataMigration.Helper.TaskbarProgressHelper.FlashTaskbar();
                }));
                // In the settings-only case the bar jumps straight to 100%; the one-second sleep
                // blocks the calling thread so that state stays visible before navigation.
                if (PublicData.Instance.CurrentSession.IsCustomizeMigration && !PublicData.Instance.CurrentSession.RecentFilesChosen)
                {
                    System.Threading.Thread.Sleep(1000);
                }

                MetricsData.Instance.Send("NewPCTransferProcess", "1", "", "complete");
                // The sign-out button is a WPF element and may only be read on its dispatcher
                // thread, hence the Invoke around the visibility check.
                if (Dispatcher.Invoke(() => ((MainWindow)MainWindow).tbSignOut.Visibility == Visibility.Visible))
                {
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SAVET_LENOVOID_FOR_AUTOLOGIN, LoginOutDlgViewModel.Instance.EvritraIDAccountPlainText);
                }


                // NextPage runs before the teardown, and both run on the UI thread in one
                // dispatched action.
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    NextPage();
                    TransferProgressDlg_Closing();
                }));

            }
        }
        /// <summary>
        /// Pipe message handler; the type code selects the case and args carries a case-specific
        /// payload, mostly read through ToString. Cases that touch controls marshal to the
        /// dispatcher; the flag cases just set fields. Except when the progress case returns early,
        /// every message falls through to UpdateTransferProgress.
        /// </summary>
        void namedPipeClient_CallBackTOUI(int type, object args)
        {
            switch ((TransDataType)type)
            {
                case TransDataType.LOAD_RECONNECTIME_RECEIVE:
                    {
                        Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            // Attempt counts are ignored while the local network is down.
                            if (NetworkAvailable == true)
                            {
                                try
                                {
                                    // A non-numeric payload throws here and is caught and logged
                                    // below, leaving the previous count and display as they were.
                                    this.reconnectInfo.ReconnectTimes = Convert.ToInt32(args.ToString());
                                    this.TriedTimes.Text = this.reconnectInfo.ReconnectTimes.ToString();
                                    if (this.reconnectInfo.ReconnectTimes > 0)
                                    {
                                        this.tbTriedTimes.Visibility = Visibility.Visible;

                                    }
                                    else
                                    {
                                        this.tbTriedTimes.Visibility = Visibility.Hidden;
                                    }

                                    if (this.reconnectInfo.ReconnectTimes > 1)
                                    {
                                        Time.Text = $"{Properties.Resources.TriedTimesPart2}{Properties.Resources.Exclamation}";
                                    }
                                    else
                                    {
                                        Time.Text = $"{Properties.Resources.TriedTimesPart2Singular}{Properties.Resources.Exclamation}";
                                    }

                                    if (reconnectDetailsdlg != null)
                                    {
                                        this.reconnectDetailsdlg.UpdateReconnecTimes(this.reconnectInfo.ReconnectTimes);
                                    }



                                }
                                catch (Exception e)
                                {
                                    LogHelper.LogError(Logger, $"exception when converti reconnect times to int:{e.Message}");
                                }



                            }
                        }));
                    }
                    break;
                case TransDataType.LOAD_SETTINGS_FINISH:
                    sysSettingFinished = true;
                    break;
                case TransDataType.TRANSFER_RECENTFILES_FINISH:
                    recentFilesFinished = true;
                    break;
                case TransDataType.TRANSFER_PROGRESS_RECEIVE:
                    {
                        // This return leaves the whole handler, so for settings-only customized
                        // runs progress messages also skip UpdateTransferProgress.
                        if (PublicData.Instance.CurrentSession.IsCustomizeMigration && !PublicData.Instance.CurrentSession.RecentFilesChosen)
                        {
                            return;
                        }
                        double currentTransferredSizeTmp = 0;
                        double totalSize = 0;
                        double percentage = 0;
                        double speed = 0;
                        // Payload is '|'-separated: field 0 bytes transferred, 1 total bytes, 3
                        // speed in bytes per second, 4 remaining time; field 2 is not read here.
                        string transferInfo = args.ToString();

                        string strTime = "";
                        currentTransferredSizeTmp = Convert.ToDouble(transferInfo.Split('|')[0]);
                        // Restores Transfering only after the transferred size has grown on three
                        // reports in a row: the counter goes 0 to 1 to 2, and the third growth
                        // finds it above 1. Any report without growth resets it to 0, and while
                        // the network is down the counter is left alone.
                        if (NetworkAvailable == true)
                        {
                            if (currentTransferredSizeTmp > currentTransferredSize)
                            {
                                if (currentTransferredSizeCountTimes > 1)
                                {
                                    // Pause is excluded so a user pause is not overridden, e.g.
                                    // after a Disconnect status three growing reports switch back
                                    // to Transfering and clear networkConnectionLost.
                                    if (transferViewModel.Status != TransferStatus.Transfering && transferViewModel.Status != TransferStatus.Pause)
                                    {
                                        networkConnectionLost = false;
                                        transferViewModel.Status = TransferStatus.Transfering;
                                        if (this.reconnectInfo.ReconnectTimes > 0)
                                        {
                                            this.tbTriedTimes.Visibility = Visibility.Visible;

                                        }
                                        else
                                        {
                                            this.tbTriedTimes.Visibility = Visibility.Hidden;
                                        }

                                        if (this.reconnectInfo.ReconnectTimes > 1)
                                        {
                                            Time.Text = $"{Properties.Resources.TriedTimesPart2}{Properties.Resources.Exclamation}";
                                        }
                                        else
                                        {
                                            Time.Text = $"{Properties.Resources.TriedTimesPart2Singular}{Properties.Resources.Exclamation}";
                                        }


                                    }

                                    currentTransferredSizeCountTimes = 0;
                                }
                                else
                                {

                                    currentTransferredSizeCountTimes++;

                                }

                            }
                            else
                            {
                                currentTransferredSizeCountTimes = 0;
                            }
                        }
                        // Always stored, even while the network is down, so the next comparison is
                        // against the latest report.
                        currentTransferredSize = currentTransferredSizeTmp;
                        totalSize = Convert.ToDouble(transferInfo.Split('|')[1]);


                        speed = Convert.ToDouble(transferInfo.Split('|')[3]);
                        double timeRemaining = Convert.ToDouble(transferInfo.Split('|')[4]);


                        // A zero total gives 0% instead of a division result; e.g. 5242880 of
                        // 10485760 bytes gives 0.5 and a displayed 50.
                        percentage = totalSize == 0 ? 0 : (double)currentTransferredSizeTmp / totalSize;

                        // The payload variable is reused to hold the "transferred/total" size text
                        // shown in the view model.
                        transferInfo = $"{FileSizeHelper.byteSzieToString((long)currentTransferredSizeTmp)}/{FileSizeHelper.byteSzieToString((long)totalSize)}";


                        var narrator = string.Empty;

                        // The calculator combines the reported remaining time with sizes, speed
                        // and whole percent to produce the formatted text, also used as the
                        // narrator text.
                        strTime = calculator.GetFormattedRemainingTime(
                            timeRemaining,
                            totalSize,
                            currentTransferredSizeTmp,
                            speed,
                            (int)(percentage * 100));

                        narrator = strTime;

                        Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            transferViewModel.TimeRemaining = strTime;
                            transferViewModel.TimeRemainingNarrator = narrator;
                            transferViewModel.TransferSize = transferInfo;
                            transferViewModel.TransferPercent = (int)(percentage * 100);
                            TaskbarProgressHelper.SetValue(transferViewModel.TransferPercent, 100);
                            // Below 1 MiB per second the speed is shown in KB/s, otherwise in
                            // MB/s, both with two decimals; e.g. 512000 gives "500.00 KB/s" and
                            // 2097152 gives "2.00 MB/s".
                            if (speed < 1024 * 1024)
                            {
                                transferViewModel.TransferSpeed = (speed / 1024).ToString("F2") + " KB/s";
                            }
                            else
                            {
                                transferViewModel.TransferSpeed = (speed / 1048576).ToString("F2") + " MB/s";
                            }
                        }));
                    }
                    break;
                case TransDataType.LOAD_FILE_ITEMNAME_RECEIVE:
                    {

                        // BeginInvoke queues the name update without blocking the pipe thread.
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            transferViewModel.TransferItemName = args.ToString();
                        }));

                    }
                    break;
                case TransDataType.LOAD_BACKUP_SESSION_ERROR:
                    {
                        OnLoadBackupSessionError(args);
                        break;
                    }
                case TransDataType.CONNECTION_STATUS_CHANGED_TO_UI:
                    {
                        OnReceiveConnectStatusMessage(args);
                        break;
                    }
                case TransDataType.RECONNECT_ATTEMPT:
                    {
                        // Attempt lines are logged only while the local network is up.
                        if (NetworkAvailable == true)
                        {
                            var appendText = $"{DateTime.Now.ToString("hh:mm:ss")}   {Properties.Resources.ReconnectLogsContent2}\n";
                            reconnectInfo.Logs += appendText;


                            if (reconnectDetailsdlg != null)
                            {
                                reconnectDetailsdlg.AppendText(appendText);
                            }
                        }



                        break;
                    }
                case TransDataType.RECEIVE_ABORT_OPERATION_RESULT:
                    {
                        OnReceiveAbortResult(args);
                        break;
                    }
                case TransDataType.OLD_PC_LACK_OF_SPACE:
                    {
                        OnReceiveDiskFullEvent(args);
                        break;
                    }
                case TransDataType.FILE_OCCUPIED_CHECK_FINISH:
                    {
                        OnCheckFileOccupiedFinish(args);
                        break;
                    }
                case TransDataType.SWITCH_DISPATCHER_LOADING_STATUS:
                    {
                        // Only the first field is used as the new PC user name, and only when the
                        // payload has at least three '|'-separated fields.
                        Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            var strs = args.ToString().Split('|');
                            if (strs.Length >= 3)
                            {
                                transferViewModel.NewPcUserName = strs[0];
                            }
                        }));
                        break;
                    }
            }

            UpdateTransferProgress();
        }

        /// <summary>
        /// Records a metric over the pipe, asks the other process to pause (the -1 payload is
        /// passed as is) and shows Pause, which also stops the calculator through
        /// OnTransferStatusChanged.
        /// </summary>
        private void pause_Click(object sender, RoutedEventArgs e)
        {
            var uploadMetricsContent = MetricsData.Instance.GetEventContent("Features.Transfer.NewPC.CustomizedMigrationPauseButton", "Pages.TransferProgressDlg", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UPDATE_METRICS_VALUE, uploadMetricsContent);

            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TRANSFER_PAUSE, -1);
            transferViewModel.Status = TransferStatus.Pause;
        }

        /// <summary>
        /// Setting Transfering restarts the remaining-time calculator through the status-change
        /// handler.
        /// </summary>
        private void resume_Click(object sender, RoutedEventArgs e)
        {
            MetricsData.Instance.Send("Features.Transfer.NewPC.CustomizedMigrationResumeButton", "Pages.TransferProgressDlg", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TRANSFER_CONTINUE, -1);
            transferViewModel.Status = TransferStatus.Transfering;
        }

        /// <summary>
        /// Any earlier cancel dialog is closed first, then a new modal one is shown; only a true
        /// DialogResult cancels, while false or null leave the transfer running.
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            var uploadMetricsContent = MetricsData.Instance.GetEventContent("Features.Transfer.NewPC.CustomizedMigrationCancelButton", "Pages.TransferProgressDlg", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UPDATE_METRICS_VALUE, uploadMetricsContent);

            if (cancelDlg != null)
            {
                cancelDlg.Close();
            }

            cancelDlg = new CancelTransferFeedbackDlg(false, false);
            cancelDlg.Owner = MainWindow;
            cancelDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            cancelDlg.ShowDialog();
            if (cancelDlg.DialogResult == true)
            {
                MetricsData.Instance.Send("NewPCTransferProcess", "1", "", "cancel");

                // TRANSFER_CONTINUE is sent before abort or cancel, so a paused transfer is
                // resumed first.
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TRANSFER_CONTINUE, -1);

                // Retry mode aborts and goes to the result detail page without calling
                // TransferProgressDlg_Closing here; a normal run cancels, resets the session,
                // clears the scanned flag and returns to the previous page.
                if (RetryTask != null)
                {
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.ABORT, -1);
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SHOW_NEWPCTRANSFERPAGE, "NewPCTransferPage_Hide");
                    GoToPage(((MainWindow)MainWindow).newPCTransferResultDetailPage);
                }
                else
                {
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.CANCEL_TRANSFER, -1);
                    ClientSessionHelper.Reset(PublicData.Instance.CurrentSession);
                    PublicData.Instance.Scanned = false;
                    PrePage();
                    TransferProgressDlg_Closing();
                }


            }
        }

        /// <summary>
        /// Shows the recovery-failure message; a null result ends here without metrics or
        /// navigation, while any true or false answer returns to the first page and tears down.
        /// </summary>
        void OnLoadBackupSessionError(object args)
        {
            bool? result = PublicData.MessageBox(Properties.Resources.RecoverSessionFailed, MainWindow, null, DialogCollection);
            if (!result.HasValue)
            {
                return;
            }

            MetricsData.Instance.Send("NewPCTransferProcess", "1", "", "fail,RecoverSessionFailed");

            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                FirstPage();
                TransferProgressDlg_Closing();
            }));
        }
        /// <summary>
        /// Handles the four status strings "Disconnected", "ManuallyDisconnected",
        /// "LosingConnection" and "Connected"; any other value is ignored. All branches run
        /// synchronously on the UI thread through Invoke.
        /// </summary>
        void OnReceiveConnectStatusMessage(object args)
        {
            string str = args.ToString();
            if (str == "Disconnected")
            {
                // 网络中断
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Closing tracked dialogs first keeps them from staying over the disconnect
                    // flow; any exception from closing is swallowed so the rest still runs.
                    try
                    {
                        foreach (var dlg in DialogCollection)
                        {
                            if (dlg.IsVisible)
                            {
                                dlg.Close();
                            }
                        }
                        DialogCollection.Clear();
                    }
                    catch
                    { }

                    transferViewModel.Status = TransferStatus.Disconnect;
                    TaskbarProgressHelper.SetState(TaskbarStates.Error);
                    TaskbarProgressHelper.FlashTaskbar();
                    // ShowDialog is modal inside a synchronous Invoke, so the pipe thread waits
                    // until the user closes the warning; the taskbar shows error until then and
                    // returns to normal afterwards.
                    PCMsgDlg errdlg = DlgFactoryHelper.GetPopupDlg(new LoseConnectionWarningDlgFactory());
                    errdlg.Owner = this.MainWindow;
                    errdlg.ShowDialog();
                    TaskbarProgressHelper.SetState(TaskbarStates.Normal);
                    if (this.FileOccupiedTip != null)
                    {
                        this.FileOccupiedTip.Close();
                    }

                    MetricsData.Instance.Send("NewPCTransferProcess", "1", "", "fail,Disconnected");
                    TransferProgressDlg_Closing();
                    FirstPage();
                }));
            }
            else if (str == "ManuallyDisconnected")
            {
                // Same cleanup as "Disconnected" but without the warning dialog or taskbar error
                // state.
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        foreach (var dlg in DialogCollection)
                        {
                            if (dlg.IsVisible)
                            {
                                dlg.Close();
                            }
                        }
                        DialogCollection.Clear();
                    }
                    catch
                    { }
                    transferViewModel.Status = TransferStatus.Disconnect;

                    MetricsData.Instance.Send("NewPCTransferProcess", "1", "", "fail,ManuallyDisconnected");
                    if (this.FileOccupiedTip != null)
                    {
                        this.FileOccupiedTip.Close();
                    }
                    TransferProgressDlg_Closing();
                    FirstPage();
                }));
            }
            else if (str == "LosingConnection")
            {
                // Marks the connection as lost even when the local network is down, so a later
                // regain in the NetworkAvailable setter shows Reconnect.
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    networkConnectionLost = true;

                    // With the local network down the status is already Disconnect from the
                    // setter, so neither PreStatus nor the log is touched.
                    if (NetworkAvailable == true)
                    {
                        transferViewModel.PreStatus = transferViewModel.Status;
                        transferViewModel.Status = TransferStatus.Reconnect;

                        var appendText = $"{DateTime.Now.ToString("hh:mm:ss")}   {Properties.Resources.ReconnectLogsContent1}\n";
                        reconnectInfo.Logs += appendText;
                        TriedTimes.Text = reconnectInfo.ReconnectTimes.ToString();
                        if (reconnectInfo.ReconnectTimes > 1)
                        {
                            Time.Text = $"{Properties.Resources.TriedTimesPart2}{Properties.Resources.Exclamation}";
                        }
                        else
                        {
                            Time.Text = $"{Properties.Resources.TriedTimesPart2Singular}{Properties.Resources.Exclamation}";
                        }
                        if (reconnectDetailsdlg != null)
                        {
                            reconnectDetailsdlg.AppendText(appendText);
                        }


                        if (this.reconnectInfo.ReconnectTimes > 0)
                        {
                            this.tbTriedTimes.Visibility = Visibility.Visible;

                        }
                        else
                        {
                            this.tbTriedTimes.Visibility = Visibility.Hidden;
                        }
                        
                    }

                     

                }));
            }
            else if(str == "Connected")
            {
                // Restores the status saved in PreStatus and logs the reconnection, e.g.
                // Transfering before the loss comes back as Transfering.
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    
                    networkConnectionLost = false;
                    transferViewModel.Status = transferViewModel.PreStatus;
                    var appendText = $"{DateTime.Now.ToString("hh:mm:ss")}   {Properties.Resources.ReconnectLogsContent3}\n";
                    reconnectInfo.Logs += appendText;
                    if (reconnectDetailsdlg != null)
                    {
                        reconnectDetailsdlg.AppendText(appendText);
                    }


                }));
            }
        }

        /// <summary>
        /// Records the abort as a failure, then tears down and returns to the previous page on the
        /// UI thread.
        /// </summary>
        void OnReceiveAbortResult(object args)
        {
            MetricsData.Instance.Send("NewPCTransferProcess", "1", "", "fail,ReceiveAbortResult");

            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                TransferProgressDlg_Closing();
                PrePage();
            }));

        }
        /// <summary>
        /// The status becomes Pause and a message with the payload text formatted into the resource
        /// string is shown; the page is not left.
        /// </summary>
        void OnReceiveDiskFullEvent(object args)
        {
            MetricsData.Instance.Send("NewPCTransferProcess", "1", "", "fail,ReceiveDiskFullEvent");
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                transferViewModel.Status = TransferStatus.Pause;
                PublicData.MessageBox(string.Format(Properties.Resources.TransferStopWithNoEnoughSpace, args.ToString()), MainWindow, null, DialogCollection);
            }));
        }
        /// <summary>
        /// The payload is a JSON list of strings; with more than one entry the user is asked,
        /// otherwise the skip reply is sent at once. Either reply carries the original payload back
        /// to the other process.
        /// </summary>
        void OnCheckFileOccupiedFinish(object args)
        {
            var list = JsonHelper.FromJson<List<string>>(args.ToString());
            if (list.Count > 1)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Only the first two dialog showings in a run send metrics, as
                    // FileOccupiedDlgShow1 and FileOccupiedDlgShow2; later ones send none.
                    switch (FileOccupiedShowTimes)
                    {
                        case 0:
                            FileOccupiedShowTimes++;
                            MetricsData.Instance.Send("FileOccupiedDlgShow1", "1", "", "true");
                            break;
                        case 1:
                            FileOccupiedShowTimes++;
                            MetricsData.Instance.Send("FileOccupiedDlgShow2", "1", "", "true");
                            break;
                        default:
                            break;
                    }
                    if (this.FileOccupiedTip != null)
                    {
                        this.FileOccupiedTip.Close();
                    }
                    FileOccupiedTip = DlgFactoryHelper.GetPopupDlg(new FileOccupiedDlgFactory());
                    FileOccupiedTip.Owner = this.MainWindow;
                    FileOccupiedTip.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    FileOccupiedTip.ShowDialog();

                    // Only a true result closes the occupying apps; false or null skips the
                    // occupied files.
                    if (FileOccupiedTip.DialogResult == true)
                    {
                        PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.CLOSE_OCCUPIED_APP, args);
                    }
                    else
                    {
                        PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SKIP_OCCUPIED_FILE, args);
                    }
                    FileOccupiedTip.Close();
                }));

            }
            else
            {

                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SKIP_OCCUPIED_FILE, args);
            }


        }

        /// <summary>
        /// Stops polling, resets progress counters, reports the reconnect count as a metric before
        /// zeroing it, closes open dialogs and detaches handlers.
        /// </summary>
        public override void HidePage()
        {

            networkCheckTimer.Stop();
            // Assigns the field directly so the setter sends no NETWORK_CHANGE and the next run
            // starts from the "available" state.
            networkAvailable = true;
            currentTransferredSize = 0;
            currentTransferredSizeCountTimes = 0;

            var uploadMetricsContentReconnectTimes = MetricsData.Instance.GetEventContent("ReconnectTimes", "1", string.Empty, this.reconnectInfo.ReconnectTimes.ToString());
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UPDATE_METRICS_VALUE, uploadMetricsContentReconnectTimes);
            reconnectInfo.Logs = string.Empty;
            reconnectInfo.ReconnectTimes = 0;
            this.tbTriedTimes.Visibility = Visibility.Hidden;
            if (reconnectDetailsdlg != null)
            {
                reconnectDetailsdlg.Close();
                reconnectDetailsdlg = null;
            }
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= new MigrationPipe.MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            transferViewModel.TransferStatusChangedEvent -= OnTransferStatusChanged;

            // Leaves the taskbar at 0% in normal state after the page is hidden.
            TaskbarProgressHelper.SetValue(0, 100);
            TaskbarProgressHelper.SetState(TaskbarStates.Normal);

            if (cancelDlg != null)
            {
                cancelDlg.Close();
            }




            base.HidePage();
        }

        /// <summary>
        /// Non-null only while its modal dialog is open; other handlers use it to push live log
        /// lines and counts.
        /// </summary>
        ReconnectDetailsDlg reconnectDetailsdlg = null;
        /// <summary>
        /// The null check allows only one details dialog at a time; it is filled with the
        /// accumulated Logs and count before ShowDialog, and the field is cleared once the dialog
        /// closes.
        /// </summary>
        private void OpenReconnectionDetails(object sender, RoutedEventArgs e)
        {
            if (this.reconnectDetailsdlg == null)
            {
                reconnectDetailsdlg = new ReconnectDetailsDlg();
                reconnectDetailsdlg.Owner = this.MainWindow;
                reconnectDetailsdlg.AppendText(this.reconnectInfo.Logs);
                reconnectDetailsdlg.UpdateReconnecTimes(this.reconnectInfo.ReconnectTimes);
                reconnectDetailsdlg.ShowDialog();
                reconnectDetailsdlg = null;
            }
        }



        /// <summary>
        /// Created in ShowPage and restarted or stopped by OnTransferStatusChanged.
        /// </summary>
        RemainingTimeCalculator calculator;
        /// <summary>
        /// Bytes transferred in the last progress report, compared against the next one to count
        /// successive growth.
        /// </summary>
        double currentTransferredSize = 0;
        /// <summary>
        /// Number of successive growing reports, between 0 and 2; reset in ShowPage and HidePage.
        /// </summary>
        int currentTransferredSizeCountTimes = 0;

        /// <summary>
        /// Only records a close-button metric; no transfer state is changed here.
        /// </summary>
        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.TransferProgressPage", "NewPC");
        }

    }
}
