/*
 * Runs the new PC's transfer progress screen for three categories: recent files, system folders
 * and settings. When the page is shown, it resets each category's row, tells the other side over
 * the named pipe and subscribes to its messages. namedPipeClient_CallBackTOUI sorts each incoming
 * message by TransDataType. Progress messages carry "a|b" pairs that become progress bar values.
 * Completion messages set a per-category flag and call CheckIfAllFinished, which moves to the next
 * page once every chosen category is done. Disconnect and session-error messages close the tracked
 * dialogs or cancel the session, and the pause, resume and cancel buttons send matching pipe
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using System.Windows.Threading;
using DataMigration.ViewModel;
using CommonModel.Models;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities;
using DataMigration.Helper;

namespace DataMigration.Pages
{
    /// <summary>
    /// NewPCTransferPage.xaml 的交互逻辑
    /// </summary>
    public partial class NewPCTransferPage : PageBase
    {
        #region Property & Field

        /// <summary>
        /// Dialogs opened on this page are added here by PublicData.MessageBox, so a disconnect can
        /// close any still visible; the list is emptied again in HidePage.
        /// </summary>
        List<PCMsgDlg> DialogCollection = new List<PCMsgDlg>();

        /// <summary>
        /// Completion flags, one per category. ShowPage resets them to false and the matching
        /// TRANS_* message sets each to true on the UI thread.
        /// </summary>
        bool recentFilesFinished = false;
        bool systemFolderFilesFinished = false;
        bool systemSettingsFinished = false;

        /// <summary>
        /// Set only by the CONFIRM_RESTORE_DRIVER message and read only in CheckIfAllFinished;
        /// ShowPage does not reset it.
        /// </summary>
        bool ViewModel_MappedDriversFinish = false;
        #endregion

        #region constractor
        public NewPCTransferPage()
        {
            // CanGoBack and status are set before InitializeComponent, so the base page has its
            // navigation state before any XAML-driven code runs.
            CanGoBack = true;
            status = PageProgressStatus.FastMigration;
            InitializeComponent();
        }
        #endregion

        #region override
        public override void GoBack()
        {
            base.GoBack();
        }
        public override void ShowPage()
        {
            // TransferStatus is set to PERFORMING before base.ShowPage runs, and the start time is
            // stamped right after it.
            PublicData.Instance.TransferStatus = TransferStatuses.PERFORMING;
            base.ShowPage();
            PublicData.Instance.startMigrationTime = DateTime.Now;
            // Every success and failure icon is hidden, and every bar is reset to 0 and shown, so
            // a page shown again does not keep the last run's results.
            iconFailedRecentfiles.Visibility = iconSucceedRecentfiles.Visibility =
                        iconFailedSettings.Visibility = iconSucceedSettings.Visibility =
                        iconFailedSystemFolders.Visibility = iconSucceedSystemFolders.Visibility = Visibility.Collapsed;
            progrBarRecentfiles.Value = progrBarSettings.Value = progrBarSystemFolders.Value = 0;
            progrBarRecentfiles.Visibility = progrBarSettings.Visibility = progrBarSystemFolders.Visibility = Visibility.Visible;
            (MainWindow as MainWindow).signOut.IsEnabled = false;
            (MainWindow as MainWindow).tbSignOut.IsEnabled = false;
            // The flags must be cleared before the show message goes out, or a completion from an
            // earlier run could finish this run at once.
            recentFilesFinished = false;
            systemFolderFilesFinished = false;
            systemSettingsFinished = false;

            // Rows for categories left out of the session are swapped for their disabled versions
            // before any progress arrives.
            UpdateCategoryViewItemState();
            resumeMigration.Visibility = Visibility.Collapsed;
            pauseMigration.Visibility = Visibility.Visible;
            // The other side is told the page is showing before the handler is attached, so
            // messages it sends in between are not seen by this page.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.CALLTRANS, "NewPCTransferPage_Show");
            // The handler is attached each time the page is shown and removed in HidePage only for
            // a non-customized migration; in the customized case it stays attached, so it is
            // removed here first and each pipe message reaches this handler only once.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
        }

        private void UpdateCategoryViewItemState()
        {
            // Each category has two mutually exclusive elements, and the session flag decides
            // which one is visible.
            RecentFiles.Visibility = PublicData.Instance.CurrentSession.RecentFilesChosen ? Visibility.Visible : Visibility.Collapsed;
            RecentFilesDisable.Visibility = !PublicData.Instance.CurrentSession.RecentFilesChosen ? Visibility.Visible : Visibility.Collapsed;
            SystemFolders.Visibility = PublicData.Instance.CurrentSession.SystemFolderFiles ? Visibility.Visible : Visibility.Collapsed;
            SystemFoldersDisable.Visibility = !PublicData.Instance.CurrentSession.SystemFolderFiles ? Visibility.Visible : Visibility.Collapsed;
        }

        public override void HidePage()
        {
            // In a customized migration, the hide message is not sent and the handler stays
            // subscribed. ShowPage removes and re-adds it, so it is never attached twice.
            if (!PublicData.Instance.CurrentSession.IsCustomizeMigration)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.CALLTRANS, "NewPCTransferPage_Hide");
                PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            }
            (MainWindow as MainWindow).signOut.IsEnabled = true;
            (MainWindow as MainWindow).tbSignOut.IsEnabled = true;
            // The dialogs are not closed here, only forgotten, so a later disconnect will not
            // close them.
            DialogCollection.Clear();
            base.HidePage();
        }
        #endregion
        #region method
        /// <summary>
        /// Only categories chosen in the session must be finished, and settings count unless the
        /// view model's Settings is SettingsType.Null. It returns at the first chosen category
        /// still pending. If recent files were not chosen, settings are in use and folders are
        /// chosen, then NextPage waits for both the TRANS_SYSTEM_FILES and TRANS_SETTINGS messages.
        /// Every completion that finds all categories done calls NextPage.
        /// </summary>
        void CheckIfAllFinished()
        {
            bool IsSucceed = true;
            if (PublicData.Instance.CurrentSession.RecentFilesChosen)
            {
                IsSucceed = IsSucceed && recentFilesFinished;
                if (IsSucceed == false)
                    return;
            }
            if (PublicData.Instance.CurrentSession.SystemFolderFiles)
            {
                IsSucceed = IsSucceed && systemFolderFilesFinished;
                if (IsSucceed == false)
                    return;
            }

            // The settings requirement comes from the file-choose view model's singleton, not from
            // CurrentSession like the other two categories.
            if (NewPCFileChooseViewModel.GetInstance().Settings != SettingsType.Null)
            {
                IsSucceed = IsSucceed && systemSettingsFinished;
                if (IsSucceed == false)
                    return;
            }

            if (IsSucceed)
            {
                if (ViewModel_MappedDriversFinish)
                {
                    Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                    }));
                }
                NextPage();
            }
        }

        /// <summary>
        /// Every UI change is passed through the Dispatcher. Invoke blocks the pipe callback until
        /// the UI work has run, and BeginInvoke does not. Message types with no case are ignored.
        /// </summary>
        void namedPipeClient_CallBackTOUI(int type, object args)
        {
            TransDataType eventName = (TransDataType)(type);
            switch (eventName)
            {
                case TransDataType.GetProgressInfo:
                    {
                        // GetProgressInfo moves the settings bar. With args "30|120", the value is
                        // 0.25 and the bar shows 25.
                        double value = GetTransferPercentage(args.ToString());
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                        {
                            progrBarSettings.Value = value * 100;
                        }));
                        break;
                    }
                case TransDataType.SORT_TEST:
                    {
                        // Args must be exactly "time|bytes", or an exception is thrown from the
                        // pipe callback. A field that fails to parse leaves its value at 0.
                        string[] list = args.ToString().Split('|');
                        if (list.Length != 2)
                            throw new Exception("param obj illegal");
                        long time;
                        long.TryParse(list[0], out time);
                        long data;
                        long.TryParse(list[1], out data);
                        // This gives bytes per millisecond, scaled to MB per second. For example,
                        // time 2000 and data 104857600 give 104857600000 / (2000 × 1048576) = 50.
                        // The divisor is cast to float, so a time of 0 yields infinity or NaN
                        // rather than an exception.
                        float result = (data * 1000) / (float)(time * 1024 * 1024);
                        string message = string.Format("Time = {0}ms,{1}byte transferred,speed is:{2} M/s", time, data, result);
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(()=>
                        {
                            MessageBox.Show(message, "SpeedTestResult", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                        }));
                        break;
                    }

                case TransDataType.TRANSFERINFO:
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                        {
                        }));
                        break;
                    }
                case TransDataType.APPINFO:
                    {
                        // APPINFO progress moves the system folders bar.
                        double value = GetTransferPercentage(args.ToString());
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                        {
                            progrBarSystemFolders.Value = value * 100;
                        }));
                        break;
                    }
                case TransDataType.TRANS_SETTINGS:
                    // A completion message sets its flag and calls CheckIfAllFinished inside the
                    // same UI-thread action, so the check always sees the flag already set.
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(()=>
                    {
                        progrBarSettings.Visibility = Visibility.Collapsed;
                        iconSucceedSettings.Visibility = Visibility.Visible;
                        systemSettingsFinished = true;
                        CheckIfAllFinished();
                    }));
                    break;
                case TransDataType.TRANS_SYSTEM_FILES:
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        progrBarSystemFolders.Visibility = Visibility.Collapsed;
                        iconSucceedSystemFolders.Visibility = Visibility.Visible;
                        systemFolderFilesFinished = true;
                        CheckIfAllFinished();
                    }));
                    break;
                case TransDataType.TRANS_RECENT_FILES:
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        progrBarRecentfiles.Visibility = Visibility.Collapsed;
                        iconSucceedRecentfiles.Visibility = Visibility.Visible;
                        recentFilesFinished = true;
                        CheckIfAllFinished();
                    }));
                    break;
                case TransDataType.CONFIRM_RESTORE_DRIVER:
                    {
                        // This flag is set directly on the pipe callback's thread, without the
                        // Dispatcher.
                        ViewModel_MappedDriversFinish = true;
                        break;
                    }
                case TransDataType.DETAIL_INFO:
                    {
                        // DETAIL_INFO progress moves the recent files bar.
                        double value = GetTransferPercentage(args.ToString());
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                        {
                            progrBarRecentfiles.Value = value * 100;
                        }));
                        break;
                    }

                case TransDataType.LOAD_BACKUPSESSION_ERROR:
                    OnLoadBackupSessionError(args);
                    break;

                case TransDataType.CONNECT_STATUS:
                    OnReceiveConnectStatusMessage(args);
                    break;
                case TransDataType.UPDATE_TRANSFERVIEW_CATEGORY:
                    OnUpdateTransferViewCategory(args);
                    break;
            }
        }

        double GetTransferPercentage(string transferInfo)
        {
            double leftInfoCount = 0, totalInfoCount = 0;

            string[] numbers = transferInfo.Split('|');
            if (numbers != null && numbers.Length > 1)
            {
                leftInfoCount = Convert.ToDouble(numbers[0]);
                totalInfoCount = Convert.ToDouble(numbers[1]);
            }

            if (totalInfoCount != 0)
                return leftInfoCount / totalInfoCount;
            return 0;
        }

        private void ShowResult_Click(object sender, RoutedEventArgs e)
        {
            NextPage();
        }

        delegate void UpdateProgressBarDelegate(DependencyProperty dp, object value);

        private void OnLoadBackupSessionError(object args)
        {
            // PublicData.MessageBox receives DialogCollection so the error dialog can be tracked.
            // The session is cancelled only when it returns a non-null result, and the cancel is
            // queued with BeginInvoke rather than run inline.
            if(PublicData.MessageBox(Properties.Resources.RecoverSessionFailed, MainWindow, null, DialogCollection) != null)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    CancelBackupSesion();
                }));
            }
            
        }

        private void OnReceiveConnectStatusMessage(object args)
        {
            // The exact strings "Disconnected" and "ManuallyDisconnected" are compared. Any other
            // status is ignored.
            if (args.ToString() == "Disconnected")
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    // The empty catch means a failure while closing dialogs still lets the warning
                    // and the return to the first page happen.
                    try
                    {
                        foreach (PCMsgDlg d in DialogCollection)
                        {
                            if (d.IsVisible) d.Close();
                        }
                        DialogCollection.Clear();
                    }
                    catch { }
                    PCMsgDlg updatewarning = DlgFactoryHelper.GetPopupDlg(new LoseConnectionWarningDlgFactory());
                    // ShowDialog blocks until the user dismisses the warning, and only then does
                    // FirstPage run.
                    updatewarning.Owner = this.MainWindow; updatewarning.ShowDialog();
                    FirstPage();
                }));
            }
            else if (args.ToString() == "ManuallyDisconnected")
            {
                // A manual disconnect closes the tracked dialogs and returns to the first page
                // without the lose-connection warning.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                {
                    try
                    {
                        foreach (PCMsgDlg d in DialogCollection)
                        {
                            if (d.IsVisible) d.Close();
                        }
                        DialogCollection.Clear();
                    }
                    catch { }
                    FirstPage();
                }));
            }
        }

        private void OnUpdateTransferViewCategory(object args)
        {
            // Args are JSON for TransferViewCategoryState. A null result is only logged, so the
            // session flags stay unchanged.
            var categoryState = JsonHelper.FromJson<TransferViewCategoryState>(args.ToString());

            if (categoryState == null)
            {
                Logger.Error("get TransferViewCategoryState null");
                return;
            }

            // The session flags are updated on the calling thread before the visibility refresh is
            // queued. CheckIfAllFinished reads them, so this also changes which categories must
            // finish.
            PublicData.Instance.CurrentSession.RecentFilesChosen = categoryState.RecentFilesState;
            PublicData.Instance.CurrentSession.SystemFolderFiles = categoryState.SystemFolderFileState;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                UpdateCategoryViewItemState();
            }));
        }

        private void CancelBackupSesion()
        {
            // CANCELTRANS is sent with -1 as its argument, as are the other transfer commands on
            // this page. Then the scan flag and the session are reset before moving to the
            // previous page.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.CANCELTRANS, -1);
            PublicData.Instance.Scanned = false;
            ClientSessionHelper.Reset(PublicData.Instance.CurrentSession);
            PrePage();
        }

        private void cancelMigration_Click(object sender, RoutedEventArgs e)
        {
            // The metrics event goes over the pipe before the confirmation dialog, so it is sent
            // even if the user answers No.
            string eventContent = MetricsData.Instance.GetEventContent("Features.Transfer.NewPC.FastMigrationCancelButton", "Pages.NewPCTransferPage");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Metrics, eventContent);

            var result = PublicData.MessageBox(Properties.Resources.WarnExit, MsgDialogType.YesNo, MainWindow, null, DialogCollection);
            if (result == true)
            {
                // RESUMETRANS is sent before CancelBackupSesion sends CANCELTRANS, so the other
                // side receives resume and then cancel.
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.RESUMETRANS, -1);
                CancelBackupSesion();
            }

        }

        private void pauseMigration_Click(object sender, RoutedEventArgs e)
        {
            string eventContent = MetricsData.Instance.GetEventContent("Features.Transfer.NewPC.FastMigrationPauseButton", "Pages.NewPCTransferPage");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Metrics, eventContent);

            // After the pause command is sent, the pause button is swapped for resume. These two
            // buttons are also reset to their starting state in ShowPage.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.PAUSETRANS, -1);
            pauseMigration.Visibility = Visibility.Collapsed;
            resumeMigration.Visibility = Visibility.Visible;
        }

        private void resumeMigration_Click(object sender, RoutedEventArgs e)
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.RESUMETRANS, -1);

            // Resume metrics go through MetricsData.Send, while pause and cancel send their
            // metrics content over the pipe.
            MetricsData.Instance.Send("Features.Transfer.NewPC.FastMigrationResumeButton", "Pages.NewPCTransferPage", "");
            
            resumeMigration.Visibility = Visibility.Collapsed;
            pauseMigration.Visibility = Visibility.Visible;
        }

        public override void ClosePage()
        {
            // The close metric, tagged "NewPC", is sent before base.ClosePage runs.
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.NewPCTransferPage", "NewPC");
            base.ClosePage();
        }

        #endregion
    }
}
