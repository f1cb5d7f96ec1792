/*
 * Presents the outcome of a USB backup or restore and reports it to metrics. The constructor binds
 * a USBReportVM as DataContext and subscribes to its LoadReportComplete event. ShowPage sends show
 * metrics and opens a modal loading dialog if the report has not loaded yet. When loading
 * completes, the handler sends speed, failure and success-rate metrics, then on the UI thread
 * closes the dialog and sets up the success and fail circles. Toggle buttons switch between a
 * large-circle summary and a small-circle view with a file list. The shared flag
 * PublicData.Instance.isRetryForMetrics is set by Retry and cleared by Done and Migrate More, and
 * ShowPage reads it.
 */
using DataMigration.Model;
using DataMigration.Model.USB;
using DataMigration.Pages.Comm;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel.USB;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataMigration.Pages
{
    /// <summary>
    /// USBFileReportPage.xaml 的交互逻辑
    /// </summary>
    public partial class USBFileReportPage : PageBase
    {
        #region Variable
        /// <summary>
        /// Loads the report and is the page's DataContext; its LoadReportComplete event drives
        /// every result-dependent update below.
        /// </summary>
        private USBReportVM VM;
        /// <summary>
        /// Holds circle size, fonts and margin; only SetBigCycleStyle and SetSmallCycleStyle change
        /// them.
        /// </summary>
        readonly ResultUIModel _uimodel = new ResultUIModel();

        /// <summary>
        /// Non-null only while the loading dialog exists, so ShowWaitingDlg(true) never opens a
        /// second one.
        /// </summary>
        private LoadingDlg waitForDlg;
        /// <summary>
        /// Set in ShowPage before the modal loading dialog opens; the completion handler closes the
        /// loading dialog only when this is true.
        /// </summary>
        private bool isShow = false;
        /// <summary>
        /// True while the small-circle view with a file list is showing; CollapseDetails does
        /// nothing when it is false.
        /// </summary>
        private bool detailsExpanded = false;

        public ResultUIModel UIModel
        {
            get { return _uimodel; }
        }

        private bool _isUSBRestore;
        /// <summary>
        /// The setter also writes VM.IsRestoreVM and rewrites the header texts, so set it before
        /// the page is shown.
        /// </summary>
        public bool IsUSBRestore
        {
            get
            {
                return _isUSBRestore;
            }

            set
            {
                _isUSBRestore = value;
                VM.IsRestoreVM = value;
                LoadDescription();
            }
        }
        #endregion

        public USBFileReportPage()
        {
            InitializeComponent();
            VM = new USBReportVM();
            VM.LoadReportComplete += VM_LoadReportComplete;
            this.DataContext = VM;
        }

        /// <summary>
        /// Only restore switches the navigation bar to OldPCStep3; backup leaves the bar type as it
        /// already is.
        /// </summary>
        private void LoadDescription()
        {
            if (IsUSBRestore)
            {
                NavBar.navigationBarType = UserControls.NavigationBarType.OldPCStep3;
                Text_Top.Text = Properties.Resources.USBReportPage_RestoreTopDesc;
                Text_Title.Text = Properties.Resources.USB_RestorationComplete; 
            }
            else
            {
                Text_Top.Text = Properties.Resources.USBReportPage_BackupTopDesc;
                Text_Title.Text = Properties.Resources.USB_BackupComplete; 
            }
        }

        /// <summary>
        /// ShowDialog is modal and returns only after Close, so the field is assigned before it;
        /// the hide path reaches the open dialog through that field.
        /// </summary>
        private void ShowWaitingDlg(bool show)
        {
            if (show)
            {
                if (waitForDlg == null)
                {
                    waitForDlg = new LoadingDlg();
                    waitForDlg.Owner = MainWindow;
                    waitForDlg.ShowDialog();
                }
            }
            else
            {
                if (waitForDlg != null)
                {
                    waitForDlg.Close();
                    waitForDlg = null;
                }
            }
        }

        /// <summary>
        /// For an encrypted transfer, the completion event goes over the named pipe, but not when
        /// this showing follows a Retry, because retry_Click sets isRetryForMetrics.
        /// </summary>
        public override void ShowPage()
        {
            if (IsUSBRestore)
            {
                MetricsData.Instance.Send("Features.USBReportPage.Show", "Restore");
                //encrypt usb transfer
                if (PublicData.Instance.IsEncryptedUSBTransfer)
                {
                    if (!PublicData.Instance.isRetryForMetrics)
                    {
                        string content = MetricsData.Instance.GetEventContent(PublicData.Instance.USBEncrypt_EventName, "1", "", PublicData.Instance.complete_restore);
                        PublicData.Instance.namedPipeClient.SendMessage(0, content);
                    }
                }
            }
            else
            {
                MetricsData.Instance.Send("Features.USBReportPage.Show", "Backup");
                //encrypt usb transfer
                if (PublicData.Instance.IsEncryptedUSBTransfer )
                {
                    if (!PublicData.Instance.isRetryForMetrics)
                    {
                        string content = MetricsData.Instance.GetEventContent(PublicData.Instance.USBEncrypt_EventName, "1", "", PublicData.Instance.complete_backup);
                        PublicData.Instance.namedPipeClient.SendMessage(0, content);
                    }
                }
            }
            
            base.ShowPage();
            isShow = true;

            if (!VM.IsLoaded)
            {
                ShowWaitingDlg(true);
            }
        }

        /// <summary>
        /// Sends a close metric tagged Restore or Backup before the base class closes the page.
        /// </summary>
        public override void ClosePage()
        {
            if (IsUSBRestore)
                MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.USBReportPage", "Restore");
            else
                MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.USBReportPage", "Backup");
            
            base.ClosePage();
        }

        #region EventHandler

        /// <summary>
        /// Builds a JSON payload of speed and the summed sizes of successful and failed files,
        /// base64-encodes it, and sends it under a backup or restore event name chosen by
        /// Report.IsBackup. Exceptions are logged and not rethrown, so a throw here also skips the
        /// UI update below.
        /// </summary>
        private void VM_LoadReportComplete()
        {
            try
            {
                // The clamp avoids division by zero and is written back into the report; for
                // example, a TransferSize of 600 over 0 seconds is sent as a speed of 600.
                if (VM.Report.TotolSeconds <= 0)
                    VM.Report.TotolSeconds = 1;
                var obj = new
                {
                    speed = VM.Report.TransferSize / VM.Report.TotolSeconds,
                    suceessSize = VM.Report.SuccessFiles.Sum(p => p.Size),
                    failedSize = VM.Report.FailedFiles.Sum(p => p.Size)
                };
                var transcode = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj)));
                if (VM.Report.IsBackup)
                {
                    MetricsData.Instance.Send("USBBackupSpeed", "1", transcode, "");
                }
                else
                {
                    MetricsData.Instance.Send("USBRestoreSpeed", "1", transcode, "");
                }

                RecordFailedFilesInfo();
                RecordMigrationSuccessRate();

                // Invoke runs the dialog and control updates synchronously on the page's UI
                // thread, whichever thread raised the event.
                this.Dispatcher.Invoke(() =>
                {
                    if (isShow)
                    {
                        ShowWaitingDlg(false);
                    }
                    InitCycles();
                });
            }
            catch (Exception ex)
            {
                Logger.Log(NLog.LogLevel.Error, ex);
            }
        }

        /// <summary>
        /// Sends nothing when there are no failures. Otherwise each failed file contributes its
        /// extension and error type.
        /// </summary>
        private void RecordFailedFilesInfo()
        {
            if (VM.Report.FailedCount <= 0)
                return;

            var items = VM.Report.FailedFiles.Select(e => {
                string type = "";
                // The extension is the text after the last dot: "a.b.docx" gives "docx", "README"
                // gives "", and ".bashrc" splits into "" and "bashrc", giving "bashrc".
                string[] lines = e.Name.Split('.');
                if (lines.Length >= 2)
                    type = lines[lines.Length - 1]; 
                return new { fileType = type, errorType = e.ErrorType.ToString() };
            }).ToList();

            var obj = new
            {
                failFileCount = items.Count,
                brokenFile = items,
                migrationType = VM.Report.IsBackup ? "Backup" : "Restore"
            };

            var content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj)));
            MetricsData.Instance.Send("FailedUSBMigrationReport", "1", content, string.Empty);
        }

        private void RecordMigrationSuccessRate()
        {
            // The rate is successes over all files, rounded to 4 places: 97 and 3 give 0.97, and 2
            // and 1 give 0.6667. When both counts are zero, the double division yields NaN.
            long totalCount = VM.Report.SuccessCount + VM.Report.FailedCount;
            var obj = new
            {
                successRate = Math.Round(VM.Report.SuccessCount/(double)totalCount,4),
                migrationType = VM.Report.IsBackup ? "USB_Backup" : "USB_Restore"
            };

            var content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj)));
            MetricsData.Instance.Send("MigrationSuccessRate", "1", content, string.Empty);
        }

        /// <summary>
        /// Summary view: hides the lists and shows the description. The margin depends on how many
        /// circles are visible, 28 for one and 12 for two, read from border_fail at call time.
        /// </summary>
        private void SetBigCycleStyle()
        {
            Grid_Details.Visibility = Visibility.Collapsed;
            Grid_Description.Visibility = Visibility.Visible;
            detailsExpanded = false;

            UIModel.CycleBorderSize = 120;
            UIModel.TopFont = 16;
            UIModel.BottomFont = 14;
            if (border_fail.Visibility != Visibility.Visible)
                UIModel.CycleMargin = new System.Windows.Thickness(28, 0, 28, 0);
            else
                UIModel.CycleMargin = new System.Windows.Thickness(12, 0, 12, 0);
        }

        /// <summary>
        /// Detail view: shows the list area with smaller circles and fonts. The margins are 36 for
        /// one circle and 16 for two.
        /// </summary>
        private void SetSmallCycleStyle()
        {
            Grid_Details.Visibility = Visibility.Visible;
            Grid_Description.Visibility = Visibility.Collapsed;
            detailsExpanded = true;

            UIModel.CycleBorderSize = 100;
            UIModel.TopFont = 14;
            UIModel.BottomFont = 12;
            if (border_fail.Visibility != Visibility.Visible)
                UIModel.CycleMargin = new System.Windows.Thickness(36, 0, 36, 0);
            else
                UIModel.CycleMargin = new System.Windows.Thickness(16, 0, 16, 0);
        }

        /// <summary>
        /// Chooses singular resource texts when a count is exactly 1 and plural texts otherwise.
        /// </summary>
        private void InitCycles()
        {
            if (VM.Report.FailedCount == 1)
                Text_Failed.Text = DataMigration.Properties.Resources.NewPCTransferResultDetailPage_FailedFiles2;
            else
                Text_Failed.Text = DataMigration.Properties.Resources.NewPCTransferResultDetailPage_FailedFiles;

            if (VM.Report.SuccessCount == 1)
                Text_Transferred.Text = DataMigration.Properties.Resources.NewPCTransferResultDetailPage_TransferredFiles2;
            else
                Text_Transferred.Text = DataMigration.Properties.Resources.NewPCTransferResultDetailPage_TransferredFiles;

            if (VM.Report.FailedCount > 0)
            {
                btnRetry.Visibility = Visibility.Visible;
                border_fail.Visibility = Visibility.Visible;
                // Checking raises Button_Fail's Checked event. VM.FailedAllChecked then preselects
                // every failed file for retry.
                Button_Fail.IsChecked = true;

                VM.FailedAllChecked = true;
                btnDown.Width = 200;
                btnRetry.IsEnabled = true;

                // Forces WPF commands to re-query CanExecute so controls bound to them reflect the
                // new selection.
                CommandManager.InvalidateRequerySuggested();
            }
            else
            {
                // With no failures the page stays in summary view, without Retry or the fail
                // circle, and the Done button gets the extra width.
                SetBigCycleStyle();
                btnRetry.Visibility = Visibility.Collapsed;
                border_fail.Visibility = Visibility.Collapsed;
                Button_Success.IsChecked = false;
                btnDown.Width = 240;
            }
        }

        private void CollapseDetails()
        {
            if (!detailsExpanded)
                return;

            SetBigCycleStyle();
        }

        private void ExpandSuccessDetails()
        {
            SetSmallCycleStyle();
            listView_Success.Visibility = Visibility.Visible;
            listView_Fail.Visibility = Visibility.Collapsed;
            
        }

        private void ExpandFailDetails()
        {
            SetSmallCycleStyle();
            listView_Success.Visibility = Visibility.Collapsed;
            listView_Fail.Visibility = Visibility.Visible;
            
        }

        /// <summary>
        /// The flag makes the next ShowPage skip the encrypted-transfer completion event. The page
        /// then returns to the matching progress page.
        /// </summary>
        private void retry_Click(object sender, RoutedEventArgs e)
        {
            PublicData.Instance.isRetryForMetrics = true;
            if (IsUSBRestore)
            {
                MetricsData.Instance.Send("Features.USBReport.RetryButton", "Pages.USBReportPage", "Restore");  
                Navigator.GoToPage(((MainWindow)MainWindow).restoreProgressPage);
            }
            else
            {
                MetricsData.Instance.Send("Features.USBReport.RetryButton", "Pages.USBReportPage", "Backup");  
                Navigator.GoToPage(((MainWindow)MainWindow).backupProgressPage);
            }
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // Clears the retry flag so a later showing sends the completion event again.
            PublicData.Instance.isRetryForMetrics = false;
            MetricsData.Instance.Send("Features.USBReport.Complete", "Pages.USBReportPage", "");
            NextPage();
        }

        private void Button_MigrationMore_Click(object sender, RoutedEventArgs e)
        {
            PublicData.Instance.isRetryForMetrics = false;
            if (IsUSBRestore)
            {
                string content = DataMigration.Model.MetricsData.Instance.GetEventContent("Features.USBReportPage.MigrateMoreButton.Restore", "Pages.USBReportPage", "");
                PublicData.Instance.namedPipeClient.SendMessage(0, content);
                Navigator.GoToPage(((MainWindow)MainWindow).restoreFolderSelectPage);
            }
            else
            {
                string content = DataMigration.Model.MetricsData.Instance.GetEventContent("Features.USBReportPage.MigrateMoreButton.Backup", "Pages.USBReportPage", "");
                PublicData.Instance.namedPipeClient.SendMessage(0, content);
                // Only backup calls VM.MigrateMore before the page moves to device selection.
                VM.MigrateMore();
                Navigator.GoToPage(((MainWindow)MainWindow).backupDeviceSelectPage);
            }
        }

        private void Checkbox_KeyDown(object sender, KeyEventArgs e)
        {
            // Keyboard toggle: true becomes false, and false or null becomes true.
            if (e.Key == Key.Enter || e.Key == Key.Space)
                ((CheckBox)sender).IsChecked = ((CheckBox)sender).IsChecked != true;
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Manual check changes bypass the VM's select-all state, so the VM re-raises its
            // select-all and retry-availability notifications.
            VM.NotifyFailedAllChecked();
            VM.NotifyCanRetry();
        }

        private void GridViewColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Holds a column at a minimum width of 40: dragging it to 30 snaps it back to 40, and
            // the event is marked handled.
            if (e.NewSize.Width <= 40)
            {
                e.Handled = true;

                ((GridViewColumnHeader)sender).Column.Width = 40;
            }
        }

        private void Button_Success_Checked(object sender, RoutedEventArgs e)
        {
            // Unchecking the other button keeps at most one list expanded.
            Button_Fail.IsChecked = false;
            ExpandSuccessDetails();
        }

        private void Button_Collapsed(object sender, RoutedEventArgs e)
        {
            CollapseDetails();
        }

        private void Button_Fail_Checked(object sender, RoutedEventArgs e)
        {
            Button_Success.IsChecked = false;
            ExpandFailDetails();
        }

        private void Label_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter or Space acts as a double-click; the null event argument is never read.
            if (e.Key == Key.Enter || e.Key == Key.Space)
                Label_MouseDoubleClick(sender, null);
        }

        /// <summary>
        /// Opens Explorer with the destination file selected, using the arguments
        /// /e,/select,"path". Only a TextBlock whose DataContext is a ReportFileItem with a
        /// non-empty RealDstPath does anything, and launch failures are logged.
        /// </summary>
        private void Label_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBlock textBlock = sender as TextBlock;
            if (textBlock != null)
            {
                ReportFileItem fileItem = textBlock.DataContext as ReportFileItem;
                if (fileItem != null)
                {
                    if (string.IsNullOrEmpty(fileItem.RealDstPath))
                        return;

                    try
                    {
                        ProcessStartInfo p = new ProcessStartInfo("Explorer.exe");
                        p.Arguments = string.Format("/e,/select,\"{0}\"", fileItem.RealDstPath);
                        Process.Start(p);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(NLog.LogLevel.Error, ex);
                    }
                }
            }
        }

        private void OpenUSBFolder_Click(object sender, RoutedEventArgs e)
        {
            // The metric is sent even when there is no folder path and nothing is opened.
            MetricsData.Instance.Send("Features.USBReport.ClickHere", "Pages.USBReportPage", "");
            
            string path = VM.Report.USBFolder;
            if (string.IsNullOrEmpty(path))
                return;

            try
            {
                Process.Start("explorer.exe", path);
            }
            catch (Exception ex)
            {
                Logger.Log(NLog.LogLevel.Error, ex);
            }
        }
        #endregion
    }
}
