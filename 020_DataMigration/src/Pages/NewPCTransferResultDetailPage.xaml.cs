/*
 * Shows the outcome of a transfer to the new PC: failed and successful file counts, transferred
 * size and elapsed time, with expandable success and failure lists, retry, migrate-more and finish
 * actions. ShowPage subscribes to named-pipe events and starts the view model's load. The view
 * model's loadFinish event then fills the labels on the UI thread, sends metrics over the pipe and
 * picks the circle layout. Circle size, fonts and margins live in UIModel and depend on whether
 * the fail border is visible and whether a detail list is expanded. HidePage removes the handlers
 * ShowPage added, so the two calls must stay paired.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Threading;

using DataMigration.Helper;
using DataMigration.Model;
using DataMigration.Pages.Comm;
using DataMigration.Properties;
using DataMigration.Utilities;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationPipe;
using DataMigration.Utilities.Helper;

using Newtonsoft.Json;

using MigrationTool.Transfer.Helper;

namespace DataMigration.Pages
{
    /// <summary>
    /// Interaction logic for NewPCTransferResultDetailPage.xaml
    /// </summary>
    public partial class NewPCTransferResultDetailPage : PageBase
    {
        /// <summary>
        /// Holds the result of the feedback dialog's ShowDialog. Null or false makes the next Done
        /// click in China geography show the feedback dialog again; true switches it to the
        /// finish-tip dialog.
        /// </summary>
        public Nullable<bool> HasFeedbackSent;
        /// <summary>
        /// Circle size, fonts and margins bound by the page, rewritten by SetBigCycleStyle and
        /// SetSmallCycleStyle.
        /// </summary>
        private readonly ResultUIModel _uimodel = new ResultUIModel();

        public ResultUIModel UIModel
        {
            get { return _uimodel; }
        }

        /// <summary>
        /// Closed through CloseTransferDialog when the pipe disconnects or a retry session fails
        /// with an unknown result.
        /// </summary>
        private TransferProgressDlg TransferringDlg { get; set; }
        private NewPCReportDetailViewModel viewModel;
        /// <summary>
        /// True while Grid_Details is shown; CollapseDetails does nothing when it is false.
        /// </summary>
        private bool detailsExpanded;

        /// <summary>
        /// The view model is read after InitializeComponent because the XAML supplies the
        /// DataContext. The loadFinish handler is attached once for the page's lifetime, not on
        /// each ShowPage.
        /// </summary>
        public NewPCTransferResultDetailPage()
        {
            CanGoBack = true;
            InitializeComponent();
            viewModel = this.DataContext as NewPCReportDetailViewModel;
            if (viewModel != null)
            {
                viewModel.loadFinish += ViewModel_loadFinish;
            }
        }

        /// <summary>
        /// Resets the counters to zero so a later visit does not show stale totals, clears the
        /// report data and the session, then navigates according to the connection state.
        /// </summary>
        public override void GoBack()
        {
            PublicData.Instance.Scanned = false;
            labFaildCount.Text = "0";
            labSuccessfulCount.Text = "0";
            labSizeSuccessful.Text = FileSizeHelper.byteSzieToString(0);
            viewModel = this.DataContext as NewPCReportDetailViewModel;
            if (viewModel != null)
            {
                viewModel.Clear();
            }

            ClientSessionHelper.Reset(PublicData.Instance.CurrentSession);
            // IsConnected is set to false by namedPipeClient_CallBackTOUI when a disconnect
            // notification arrives, which sends the user to discovery instead of file selection.
            if (PublicData.Instance.IsConnected)
                GoToPage(((MainWindow)MainWindow).newPCFileChoose);
            else
            {
                PublicData.MessageBox(Properties.Resources.LostConnectionToPeer, this.MainWindow);
                GoToPage(((MainWindow)MainWindow).newPCDiscoveryPage);
            }
        }
        /// <summary>
        /// Builds JSON of the form {Count, ListFile:[{Extension, ErrorType}]} and returns it
        /// Base64-encoded from UTF-8. Only the extension and error type of each failed file are
        /// included. A null collection gives an empty string.
        /// </summary>
        private string SerializeFailedFileInfoToMetricsString(ObservableCollection<ui_FileTransferReportItem> failedFiles)
        {
            if (failedFiles == null)
            {
                return string.Empty;
            }
            var allList = new List<object>();
            foreach (var item in failedFiles)
            {
                // The extension is the text after the last dot: "a.b.docx" splits into three parts
                // and gives "docx"; "README" gives one part and an empty extension; ".bashrc"
                // gives "bashrc".
                string[] extArray = item.fileName.Split(new char[] { '.' });
                if (extArray.Length >= 2)
                {
                    allList.Add(new { Extension = extArray[extArray.Length - 1], ErrorType = item.ErrorType.ToString() });
                }
                else
                {
                    allList.Add(new { Extension = string.Empty, ErrorType = item.ErrorType.ToString() });
                }
            }
            var resultFormat = new { Count = allList.Count, ListFile = allList };
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resultFormat)));
        }

        /// <summary>
        /// Invoke runs the body synchronously on the UI thread at background priority, so the
        /// raiser waits until the labels are filled. It also re-enables Done, which ShowPage
        /// disabled.
        /// </summary>
        private void ViewModel_loadFinish()
        {
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                btnDown.IsEnabled = true;
                // startMigrationTime is reset by retry_Click, so after a retry only the retry
                // duration is measured.
                TimeSpan ts = DateTime.Now - PublicData.Instance.startMigrationTime;
                double costSeconds = ts.TotalSeconds;
                // The parts are not zero-padded, so 1 h 5 min 7 s shows as "1:5:7". Only the Hours
                // component is used, so whole days are dropped.
                labCostTime.Text = string.Format("{0}:{1}:{2}", ts.Hours, ts.Minutes, ts.Seconds);
                AutomationProperties.SetName(labCostTime, string.Format(DataMigration.Properties.Resources.DateTimeFormatter16, ts.Hours, ts.Minutes, ts.Seconds));

                // Settings failures are excluded from the displayed failure count: 5 failed
                // reports with FailSettingsCount 2 show 3.
                var failedFile = viewModel.FailedFileReports.Count - viewModel.FailSettingsCount;
                var successedFile = viewModel.SuccessFileReports.Count;
                var successedSize = viewModel.SuccessFileReports.Sum(v => v.size);

                // Bytes per second, computed in double. Zero elapsed seconds gives infinity, or
                // NaN when the size is also zero, rather than an exception.
                var speed = successedSize / costSeconds;

                string metricsBusinessResult = null;
                // Truncates rather than rounds: 83.9 s becomes "83".
                var metricsCostSeconds = ((int)costSeconds).ToString();
                var metricsTotallSize = FileSizeHelper.byteSzieToString(successedSize);

                // N0 adds group separators from the current culture, for example 1234 becomes
                // "1,234" in en-US.
                labFaildCount.Text = failedFile.ToString("N0");
                labSuccessfulCount.Text = successedFile.ToString("N0");
                labSizeSuccessful.Text = FileSizeHelper.byteSzieToString(successedSize);
                // The singular text is used only for exactly one file; other counts keep the
                // plural text from the markup.
                if (failedFile == 1)
                {
                    Text_Failed.Text = Properties.Resources.NewPCTransferResultDetailPage_FailedFiles2;
                }

                if (successedFile == 1)
                {
                    Text_Transferred.Text = Properties.Resources.NewPCTransferResultDetailPage_TransferredFiles2;
                }

                // Cycles are reset before the fail border's visibility is chosen, so
                // SetBigCycleStyle picks margins from the previous visibility. Each branch below
                // recomputes them with the current state.
                InitCycles();
                // Checking Button_Fail raises its Checked handler, because InitCycles just cleared
                // it. That handler sends its own metric and expands the failure list with the
                // small circle style.
                if (failedFile > 0)
                {
                    metricsBusinessResult = "failure";
                    btnRetry.Visibility = Visibility.Visible;
                    border_fail.Visibility = Visibility.Visible;
                    string failedFileContent = MetricsData.Instance.GetEventContent("FailedMigrationReport", "1", SerializeFailedFileInfoToMetricsString(viewModel.FailedFileReports), string.Empty);
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UI_SEND_MESSAGE_TO_DETECT_FROM, failedFileContent);

                    // All failed items start selected for retry.
                    viewModel.FailedAllChecked = true;
                    Button_Fail.IsChecked = true;
                }
                else
                {//only migration success report
                    metricsBusinessResult = "success";
                    btnRetry.Visibility = Visibility.Collapsed;
                    border_fail.Visibility = Visibility.Collapsed;
                    // Called again now that the fail border is collapsed, so the single circle
                    // gets the wider 28 margin instead of 12.
                    SetBigCycleStyle();
                    // With no successes and no failures, the size label is left blank instead of
                    // showing a zero size.
                    if (successedFile <= 0)
                    {
                        labSizeSuccessful.Text = string.Empty;
                    }
                }

                // For a retry session, the count, size and speed sent to metrics are replaced by
                // the retry view model's figures, and the result becomes "success of retry" when
                // AllInSuccessfulList reports true. Reset is called only after these values are
                // read.
                if (viewModel.ReportFromRetrySession)
                {
                    RetryViewModel retryViewModel = RetryViewModel.GetInstance();
                    metricsBusinessResult = retryViewModel.AllInSuccessfulList(viewModel.SuccessFileReports) ? "success of retry" : metricsBusinessResult;
                    successedFile = retryViewModel.CountOfSuccess(viewModel.SuccessFileReports);
                    successedSize = retryViewModel.GetTotalRetryItemsSize(viewModel.SuccessFileReports);
                    metricsTotallSize = FileSizeHelper.byteSzieToString(successedSize);
                    speed = successedSize / costSeconds;
                    retryViewModel.Reset();
                }

                // The second argument looks like "12files,83s,<size>,<speed>", with size and speed
                // formatted by FileSizeHelper.
                string content = MetricsData.Instance.GetEventContent(string.Format("PC2PCMigration-{0}", MetricsData.Instance.GetMigrateType()), this.GetContent(successedFile.ToString(), metricsCostSeconds, metricsTotallSize) + string.Format(",{0}", FileSizeHelper.byteSpeedToString(speed)), MetricsData.Instance.GetSB(), metricsBusinessResult);
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UI_SEND_MESSAGE_TO_DETECT_FROM, content);

                RecordMigrationSuccessRate();
            }));
        }

        /// <summary>
        /// The total includes settings failures, unlike the displayed failure count. The ratio is
        /// rounded to four decimals, so 3 successes out of 4 reports gives 0.75, and zero reports
        /// gives NaN. ConnectType is always sent as "WiFi".
        /// </summary>
        private void RecordMigrationSuccessRate()
        {
            long totalFiles = (viewModel.SuccessFileReports.Count + viewModel.FailedFileReports.Count);
            var data = new
            {
                SuccessRate = Math.Round((double)viewModel.SuccessFileReports.Count / totalFiles, 4),
                ConnectType = "WiFi"
            };
            var metricsBusinessResult = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
            MetricsData.Instance.Send("MigrationSuccessRate", "1", metricsBusinessResult, string.Empty);
        }

        /// <summary>
        /// Example: ("12", "83", "1.2 MB") gives "12files,83s,1.2 MB".
        /// </summary>
        private string GetContent(string count, string time, string size)
        {
            return string.Format("{0}files,{1}s,{2}", count, time, size);
        }

        /// <summary>
        /// Marks the transfer as finished and disables Done until ViewModel_loadFinish enables it.
        /// The handlers are added with +=, so a ShowPage without a matching HidePage would make
        /// them run more than once.
        /// </summary>
        public override void ShowPage()
        {
            PublicData.Instance.TransferStatus = TransferStatuses.Finished;
            btnDown.IsEnabled = false;
            viewModel.ShowPage();
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.Disconnected += NamedPipeClient_Disconnected;
            string content = MetricsData.Instance.GetEventContent("Pages.NewPCTransferResultDetailPage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UI_SEND_MESSAGE_TO_DETECT_FROM, content);
            base.ShowPage();
        }

        /// <summary>
        /// Leave from this page
        /// </summary>
        public override void HidePage()
        {
            // Removes the same two handlers that ShowPage added.
            viewModel.HidePage();
            PublicData.Instance.namedPipeClient.Disconnected -= NamedPipeClient_Disconnected;
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            base.HidePage();
        }

        private void OnShowSuccessReportCmd(object sender, System.Windows.RoutedEventArgs e)
        {
            viewModel.OnShowSuccessReportCmd();
        }

        private void OnShowFailedReportCmd(object sender, System.Windows.RoutedEventArgs e)
        {
            viewModel.OnShowFailedReportCmd();
        }

        /// <summary>
        /// Big layout: placeholder height 154 (40 + 114) and a 120 circle. The side margin is 28
        /// when only the success circle shows and 12 when the fail circle shows too.
        /// </summary>
        private void SetBigCycleStyle()
        {
            Grid_PlaceHolder.Height = 40 + 114.0d;
            UIModel.CycleBorderSize = 120.0d;
            UIModel.TopFont = 16.0d;
            UIModel.BottomFont = 14.0d;
            if (border_fail.Visibility != Visibility.Visible)
            {
                UIModel.CycleMargin = new Thickness(24.0d + 4.0d, 0, 24.0d + 4.0d, 0);
            }
            else
            {
                UIModel.CycleMargin = new Thickness(8.0d + 4.0d, 0, 8.0d + 4.0d, 0);
            }
        }

        /// <summary>
        /// Small layout while a list is expanded: placeholder height 40 and a 100 circle. The side
        /// margin is 36 for one circle and 16 for two.
        /// </summary>
        private void SetSmallCycleStyle()
        {
            Grid_PlaceHolder.Height = 40;
            UIModel.CycleBorderSize = 100.0d;
            UIModel.TopFont = 14.0d;
            UIModel.BottomFont = 12.0d;
            if (border_fail.Visibility != Visibility.Visible)
            {
                UIModel.CycleMargin = new Thickness(32.0d + 4.0d, 0, 32.0d + 4.0d, 0);
            }
            else
            {
                UIModel.CycleMargin = new Thickness(12.0d + 4.0d, 0, 12.0d + 4.0d, 0);
            }
        }

        /// <summary>
        /// Puts the page back into the collapsed state with both circles unchecked; it runs before
        /// each report is shown, before a retry and before migrating more.
        /// </summary>
        private void InitCycles()
        {
            Button_Success.IsChecked = false;
            Button_Fail.IsChecked = false;
            SetBigCycleStyle();
            Grid_Details.Visibility = Visibility.Collapsed;
            detailsExpanded = false;
        }

        /// <summary>
        /// Restores the big layout only when a list is actually expanded.
        /// </summary>
        private void CollapseDetails()
        {
            if (!detailsExpanded)
            {
                return;
            }
            SetBigCycleStyle();
            Grid_Details.Visibility = Visibility.Collapsed;
            detailsExpanded = false;
        }

        /// <summary>
        /// Shows only the success list and shrinks the circles to make room for it.
        /// </summary>
        private void ExpandSuccessDetails()
        {
            SetSmallCycleStyle();
            Grid_Details.Visibility = Visibility.Visible;
            listView_Success.Visibility = Visibility.Visible;
            listView_Fail.Visibility = Visibility.Collapsed;
            detailsExpanded = true;
        }

        /// <summary>
        /// Mirror of ExpandSuccessDetails for the failure list.
        /// </summary>
        private void ExpandFailDetails()
        {
            SetSmallCycleStyle();
            Grid_Details.Visibility = Visibility.Visible;
            listView_Success.Visibility = Visibility.Collapsed;
            listView_Fail.Visibility = Visibility.Visible;
            detailsExpanded = true;
        }

        /// <summary>
        /// Unchecking the other button keeps only one list visible. It does not re-enter a Checked
        /// handler, because Checked fires only when a button becomes checked.
        /// </summary>
        private void Button_Success_Checked(object sender, RoutedEventArgs e)
        {
            MetricsData.Instance.Send("Features.Transfer.NewPC.OpenSuccessDetail", "Pages.NewPCTransferResultDetailPage");  
            Button_Fail.IsChecked = false;
            ExpandSuccessDetails();
        }

        private void Button_Fail_Checked(object sender, RoutedEventArgs e)
        {
            MetricsData.Instance.Send("Features.Transfer.NewPC.OpenFailedDetail", "Pages.NewPCTransferResultDetailPage"); 
            Button_Success.IsChecked = false;
            ExpandFailDetails();
        }

        /// <summary>
        /// Delegates to CollapseDetails, which ignores the call when nothing is expanded.
        /// </summary>
        private void Button_Collapsed(object sender, RoutedEventArgs e)
        {
            CollapseDetails();
        }

        void FailList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                // With no selection the first item is selected. If the list is empty, current
                // stays -1 and no item is toggled.
                var current = listView_Fail.SelectedIndex;
                // when press space or enter, set first item focused
                if (listView_Fail.Items.Count != 0 && current == -1)
                {
                    listView_Fail.SelectedIndex = 0;
                    current = 0;
                }
                // A null item, whether from an empty list or a non-report entry, toggles nothing.
                var Item = current >= 0 ? listView_Fail.Items[current] as ui_FileTransferReportItem : null;
                if (Item != null)
                {
                    Item.IsChecked = !Item.IsChecked;
                }
                // The view model's aggregate flags are refreshed even when nothing was toggled.
                CheckBox_Click(null, null);
            }
        }

        /// <summary>
        /// Ignores both arguments, so FailList_KeyDown can call it with nulls. It recomputes the
        /// select-all state and whether retry is allowed.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            viewModel.NotifyFailedAllChecked();
            viewModel.NotifyCanRetry();
        }

        /// <summary>
        /// Opens Explorer with the file selected. filePath_New and fileName are joined with no
        /// separator, so "C:\Docs\" and "a.txt" give /e,/select,"C:\Docs\a.txt". An empty path does
        /// nothing, and the event args are unused, so Label_OnKeyDown passes null.
        /// </summary>
        private void Label_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var control = sender as TextBlock;
            if (control != null)
            {
                var fileItem = control.DataContext as ui_FileTransferReportItem;
                if (fileItem != null)
                {
                    if (string.IsNullOrEmpty(fileItem.filePath_New))
                    {
                        return;
                    }

                    Process.Start(new ProcessStartInfo("Explorer.exe") { Arguments = string.Format("/e,/select,\"{0}{1}\"", fileItem.filePath_New, fileItem.fileName) });
                }
                else
                {
                    // Reached when the TextBlock's DataContext is not a report item.
                    LogHelper.LogError(Logger, "fileItem can not be null");
                }
            }
        }

        /// <summary>
        /// Outside China geography, Done simply moves to the next page. Inside it, the first click
        /// shows feedback, with a thanks dialog when it is accepted. Once HasFeedbackSent is true,
        /// the finish-tip dialog returns to file selection on true, and on false or a dismissed
        /// dialog exits directly by closing the main window.
        /// </summary>
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            MetricsData.Instance.Send("Features.Transfer.NewPC.CompleteButton", "Pages.NewPCTransferResultDetailPage"); 
            if (RegisterHelper.IsChinaGeo())
            {
                if (HasFeedbackSent == false || HasFeedbackSent == null)
                {
                    FeedBackDlg feedBackdlg = new FeedBackDlg { Owner = this.MainWindow };
                    HasFeedbackSent = feedBackdlg.ShowDialog();
                    if (feedBackdlg.DialogResult == true)
                    {
                        ThanksDlg msgDlg = new ThanksDlg { Owner = MainWindow };
                        msgDlg.ShowDialog();
                    }
                }
                else
                {
                    PCMsgDlg msgDlg = DlgFactoryHelper.GetPopupDlg(new FinishTipDlgFactory());
                    msgDlg.Owner = this.MainWindow;
                    bool? result = msgDlg.ShowDialog();
                    if (result == true)
                    {
                        this.GoBack();
                    }
                    else
                    {
                        PublicData.Instance.ExitDirectly = true;
                        this.MainWindow.Close();
                    }
                }
            }
            else
            {
                NextPage();
            }
        }

        private void retry_Click(object sender, RoutedEventArgs e)
        {
            string content = MetricsData.Instance.GetEventContent("Feature.Transfer.NewPC.TransferRetryButton", "Pages.NewPCTransferResultDetailPage");  
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UI_SEND_MESSAGE_TO_DETECT_FROM, content);

            // Resetting the start time makes the next report's elapsed time cover only the retry.
            PublicData.Instance.startMigrationTime = DateTime.Now;
            var list = viewModel.GetRetryItems();
            // Item2 of each tuple is the item ID stored for the retry view model. The IDs are
            // stored before the empty check, so an empty selection leaves an empty ID list behind.
            var listID = list.Select(t => t.Item2).ToList();
            RetryViewModel.GetInstance().RetryItemsID = listID;
            if (list.Count == 0)
            {
                PublicData.MessageBox(Properties.Resources.No_Item_Selected, MsgDialogType.Ok, this.MainWindow);
                return;
            }
            InitCycles();
            ShowProgressBar(list);
        }

        /// <summary>
        /// Reports the click, tells the service to end the current session with -1, then resets the
        /// circles and goes back like the back action.
        /// </summary>
        private void Button_MigrationMore_Click(object sender, RoutedEventArgs e)
        {
            string content = MetricsData.Instance.GetEventContent("Features.Transfer.NewPC.MigrateMoreButton", "Pages.NewPCTransferResultDetailPage");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UI_SEND_MESSAGE_TO_DETECT_FROM, content);

            // Clear session id on MTService.exe for migrate more to re-new folder
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.UI_FINISH_ONE_SESSION_MIGRATION, -1);
            InitCycles();
            GoBack();
        }

        /// <summary>
        /// Enables the sign-out controls and assigns the retry task to the progress page before
        /// navigating to it.
        /// </summary>
        private void ShowProgressBar(List<MigrationTool.Transfer.Helper.Tuple<CoreCategoryType, string>> retryTask)
        {
            ((MainWindow)this.MainWindow).signOut.IsEnabled=true;
            ((MainWindow)this.MainWindow).tbSignOut.IsEnabled=true;
            
            ((MainWindow)MainWindow).TransferProgressPage.RetryTask = retryTask;
            GoToPage(((MainWindow)MainWindow).TransferProgressPage);
        }

        /// <summary>
        /// The dialog is checked again inside the queued action because the property may change
        /// between queuing and running. BeginInvoke does not wait for the close.
        /// </summary>
        private void CloseTransferDialog()
        {
            if (TransferringDlg != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
                {
                    if (TransferringDlg != null)
                    {
                        TransferringDlg.Close();
                    }
                }));
            }
        }

        private void NamedPipeClient_Disconnected(NamedPipeConnection<CommandMessage, CommandMessage> connection)
        {
            CloseTransferDialog();
        }

        /// <summary>
        /// Handles only connection notifications and retry-session results; every other message
        /// type is ignored.
        /// </summary>
        private void namedPipeClient_CallBackTOUI(Int32 type, Object args)
        {
            switch ((TransDataType)type)
            {
                case TransDataType.UI_SOCKET_CONNCETION_NOTIFICATION:
                    string status = args.ToString();
                    if ((status == "Disconnected") || (status == "ManuallyDisconnected"))
                    {
                        PublicData.Instance.IsConnected = false;
                    }
                    break;
                case TransDataType.UI_CREATE_RETRY_SESSION_RESULT:
                    HandleCreateRetrySessionResult(args);
                    break;
            }
        }

        /// <summary>
        /// BeginInvoke queues the work on the UI thread without blocking the pipe callback. Only
        /// the "unknown" result shows an error and closes the transfer dialog.
        /// </summary>
        private void HandleCreateRetrySessionResult(Object args)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
            {
                if (args.ToString() == "unknown")
                {
                    PublicData.MessageBox(Properties.Resources.UnKnownError, this.MainWindow);
                    CloseTransferDialog();
                }
            }));
        }

        /// <summary>
        /// Enter or Space does the same as a double-click on the file name.
        /// </summary>
        private void Label_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                Label_MouseDoubleClick(sender, null);
            }
        }

        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.NewPCTransferResultDetailPage", "NewPC");
            base.ClosePage();
        }

        /// <summary>
        /// Keeps every column at least 40 wide: dragging a header to 30 sets the column back to 40.
        /// </summary>
        private void GridViewColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width <= 40)
            {
                e.Handled = true;
                ((GridViewColumnHeader)sender).Column.Width = 40;
            }
        }

        /// <summary>
        /// Enter or Space toggles the box. An indeterminate (null) state counts as unchecked and
        /// becomes checked.
        /// </summary>
        private void Checkbox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                ((CheckBox)sender).IsChecked = !(((CheckBox)sender).IsChecked == true);
            }
        }
    }
}
