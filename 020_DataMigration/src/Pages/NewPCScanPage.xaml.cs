/*
 * Drives the new-PC scan page, where the user picks recent files, system folders and settings for
 * a fast migration or moves on to a customized one. ShowPage subscribes to the named-pipe client
 * and HidePage unsubscribes, so service messages reach namedPipeClient_CallBackTOUI only while the
 * page is shown. A fast migration either asks the service to scan first, with the file-count reply
 * later calling OnScanFinish, or starts at once when PublicData already marks the scan as done.
 * Both paths end in StartFastMigration. A TransferFlowHelper built on each click owns the loading
 * view and the space check, and its OK event leads to the next page.
 */
namespace DataMigration.Pages
{
    using DataMigration.Helper;
    using DataMigration.Model;
    using DataMigration.Utilities;
    using System.Windows;
    using System.Windows.Controls;
    using MigrationPipe;
    using System.Windows.Threading;
    using DMigration.NamedPipeProtocol;
    using System;
    using DataMigration.Utilities.Helper;
    using DataMigration.Utilities.UI.Controls.Common;

    /// <summary>
    /// Interaction logic for NewPCScanPage.xaml
    /// </summary>
    public partial class NewPCScanPage : PageBase
    {
        /// <summary>
        /// Selection flags for the three categories. ShowPage resets them each time the page
        /// appears, so these initial values matter only before the first show.
        /// </summary>
        private bool blSelectedRecentfiles = true;
        private bool blSelectedSystemfolders = true;
        private bool blSelectedSettings = true;
        /// <summary>
        /// Created anew on each fast-migration click and null until the first one. Most uses guard
        /// it with ?. for that reason.
        /// </summary>
        private TransferFlowHelper FlowHelper { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NewPCScanPage"/> class.
        /// </summary>
        public NewPCScanPage()
        {
            this.CanGoBack = true;
            // A new page starts with no completed scan, so the first fast migration sends
            // PREPARE_SCAN.
            PublicData.Instance.Scanned = false;
            this.InitializeComponent();
        }

        public override void LoginOut()
        {
            // Clearing Scanned on sign-out forces a fresh scan request on the next fast migration.
            PublicData.Instance.Scanned = false;
            base.LoginOut();
        }

        /// <summary>
        /// This function is called before a page show.
        /// To override it to run code before a page show.
        /// Feel free to remark the base code if you want all original code runs.
        /// </summary>
        public override void ShowPage()
        {
            // Marks the shared transfer status as the scan stage while this page is shown.
            PublicData.Instance.TransferStatus = DMigration.NamedPipeProtocol.TransferStatuses.Scan;
            base.ShowPage();

            // The handler is added here and removed in HidePage, so repeated shows do not stack
            // subscriptions. The VIEW message announces the page to the service.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataToServiceType.VIEW, "NewPCScanPage_Show");

            MetricsData.Instance.Send("Pages.NewPCScanPage", "Pages.MainWindow");

            // All flags are cleared and then flipped once each by updateSelectedItem. Recent files
            // and system folders therefore end selected, while settings ends selected only when
            // there is no BackupSessionInfo, because true flips to false. Those calls also sync
            // the checkboxes and images and send Clicked or UnClicked metrics.
            blSelectedRecentfiles = blSelectedSystemfolders = blSelectedSettings = false;
            if (PublicData.Instance.CurrentSession.BackupSessionInfo != null)
            {
                blSelectedSettings = true;
            }

            this.updateSelectedItem("stackRecentfiles");
            this.updateSelectedItem("stackSystemfolders");
            this.updateSelectedItem("stackSettings");

            // After the toggles above, recent files and system folders are always set, so here the
            // button ends enabled.
            if (!blSelectedRecentfiles && !blSelectedSystemfolders && !blSelectedSettings)
            {
                this.fastMigration.IsEnabled = false;
            }
            else if (!this.fastMigration.IsEnabled)
            {
                this.fastMigration.IsEnabled = true;
            }

            // With a saved backup session, the page resumes the earlier choice at once by calling
            // the matching click handler with null arguments. Neither handler reads sender or e.
            if (PublicData.Instance.CurrentSession.BackupSessionInfo != null)
            {
                if (PublicData.Instance.CurrentSession.IsCustomizeMigration)
                {
                    customizeMigration_Click(null, null);
                }
                else
                {
                    fastMigration_Click(null, null);
                }
            }
        }

        /// <summary>
        /// This function is called before a page hide.
        /// To override it to run code before a page hide.
        /// Feel free to remark the base code if you want all original code runs.
        /// </summary>
        public override void HidePage()
        {
            // Pairs with the subscription in ShowPage. The helper's loading view and dialogs are
            // closed so they do not stay open after the page is hidden.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataToServiceType.VIEW, "NewPCScanPage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            FlowHelper?.ShowLoading(false);
            FlowHelper?.CleanDialog();
            base.HidePage();
        }

        /// <summary>
        /// This function is called when 'CLOSE' button is clicked.
        /// To override it to run custom code when page goes to background. 
        /// </summary>
        public override void GoBack()
        {
            // Outside the China region, the page returns to the previous page with no confirmation
            // and no disconnect message.
            if (!RegisterHelper.IsChinaGeo())
            {
                PrePage();
                return;
            }
            PCMsgDlg dlg = new PCMsgDlg(Properties.Resources.NewPCGoBackWarn, MsgDialogType.YesNo, null, false) { Owner = this.MainWindow };
            var result = dlg.ShowDialog();
            // A dialog closed without a result counts as No and leaves the page where it is.
            if (result.HasValue ? result.Value : false)
            {
                // On Yes, the service is told to disconnect, the user goes to the recognition
                // page, and Scanned is cleared so a later connection rescans.
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataToServiceType.DISCONNECT, -1);
                this.GoToPage((this.MainWindow as MainWindow).pcRecognitionPage);
                PublicData.Instance.Scanned = false;
                base.GoBack();
            } 
        }

        /// <summary>
        /// Routes service messages by type. Connection changes run through Dispatcher.Invoke, so
        /// the dialog and navigation execute on the page's dispatcher thread. The scan-finish and
        /// flow-helper cases are called directly, and unknown types are ignored.
        /// </summary>
        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            TransDataType transType = (TransDataType)type;
            switch (transType)
            {
                case TransDataType.TRANSFER_FILE_COUNT:
                    OnScanFinish(args);
                    break;
                case TransDataType.CONNECTION:
                    // Disconnected shows the lost-connection dialog before returning to discovery,
                    // ManuallyDisconnected returns without it, and any other string is ignored.
                    // Both paths clear IsConnected and Scanned.
                    if (args.ToString() == "Disconnected")
                    {
                        Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate ()
                        {
                            PublicData.Instance.IsConnected = false;
                            PublicData.Instance.Scanned = false;
                            PCMsgDlg dlg = DlgFactoryHelper.GetPopupDlg(new LoseConnectionWarningDlgFactory());
                            dlg.Owner = this.MainWindow;
                            dlg.ShowDialog();
                            this.GoToPage((this.MainWindow as MainWindow).newPCDiscoveryPage);
                        }));
                    }
                    else if (args.ToString() == "ManuallyDisconnected")
                    {
                        Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate ()
                        {
                            PublicData.Instance.IsConnected = false;
                            PublicData.Instance.Scanned = false;
                            this.GoToPage((this.MainWindow as MainWindow).newPCDiscoveryPage);
                        }));
                    }
                    break;
                case TransDataType.CheckSpaceFinish:
                    // These replies answer the space check and transfer requests sent through
                    // FlowHelper. They are dropped while no helper exists.
                    FlowHelper?.HandleCheckSpaceResponse(args);
                    break;
                case TransDataType.ReceiveTime:
                    FlowHelper?.HandleTransferTime(args);
                    break;
                default:break;
            }
        }

        /// <summary>
        /// FlowHelper is used here without a null check, so a fast-migration click must have
        /// created it first.
        /// </summary>
        private void StartFastMigration()
        {
            var message = string.Format("{0}|{1}|{2}",
                PublicData.Instance.CurrentSession.RecentFilesChosen ? "yes" : "no",
                PublicData.Instance.CurrentSession.SystemFolderFiles ? "yes" : "no",
                PublicData.Instance.CurrentSession.SystemSettings ? "yes" : "no");
            PageBase.Logger.Debug("DebugMark GUI ScanPage startTransfer entry: selection:  [{0}]", message);
            // The selection is sent as three yes/no fields joined by '|', for example "yes|no|yes"
            // for recent files and settings without system folders. Settings comes from the
            // session value, which fastMigration_Click assigns from the checkbox.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataToServiceType.FAST_MIGRATION, message);

            // The selection goes out first, then the space check request, then TRANSFER_START. The
            // helper's handling of the CheckSpaceFinish reply decides whether its OK or cancel
            // event fires.
            FlowHelper.SendCheckSpaceRequest();
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataToServiceType.TRANSFER_START, "");
            MetricsData.Instance.Send("Features.Scan.NewPC.FastMigrationButton", "Pages.NewPCScanPage");
        }

        /// <summary>
        /// Each click replaces FlowHelper, and the previous helper's loading view is hidden first.
        /// The new helper's OK event advances through startTransfer, while its cancel event only
        /// records a metric. Sign-out controls are disabled while the migration is prepared.
        /// </summary>
        private void fastMigration_Click(object sender, RoutedEventArgs e)
        {
            FlowHelper?.ShowLoading(false);
            FlowHelper = new TransferFlowHelper(this);
            FlowHelper.OnCheckOk += startTransfer;
            FlowHelper.OnCheckCancel += CancelFlowHelper;
            (this.MainWindow as MainWindow).signOut.IsEnabled = false;
            (this.MainWindow as MainWindow).tbSignOut.IsEnabled = false;

            // Selections are copied into the session, where StartFastMigration reads them when
            // building its message.
            PublicData.Instance.CurrentSession.IsCustomizeMigration = false;
            PublicData.Instance.CurrentSession.RecentFilesChosen = blSelectedRecentfiles;
            PublicData.Instance.CurrentSession.SystemFolderFiles = blSelectedSystemfolders;
            PublicData.Instance.CurrentSession.SystemSettings = blSelectedSettings;
            // Without a finished scan, only PREPARE_SCAN is sent. The later TRANSFER_FILE_COUNT
            // reply reaches OnScanFinish, which calls StartFastMigration. Loading is shown in both
            // cases.
            if (!PublicData.Instance.Scanned)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataToServiceType.PREPARE_SCAN, -1);
            }
            else
            {
                StartFastMigration();
            }
            FlowHelper.ShowLoading();
        }

        /// <summary>
        /// Runs on the helper's OK event: it records the fast method and moves to the next page.
        /// </summary>
        private void startTransfer()
        {
            MetricsData.Instance.SendMetrics(MetricsData.MigrationMethod.Fast);
            this.NextPage();
        }

        private void CancelFlowHelper()
        {
            MetricsData.Instance.Send("Features.Scan.NewPC.FastMigrationConfirm.CancelButton", "Pages.NewPCScanPage");
        }

        /// <summary>
        /// Customized migration sends no scan or space-check request from this page. It only sets
        /// the session flag, which ShowPage and OnScanFinish later read.
        /// </summary>
        private void customizeMigration_Click(object sender, RoutedEventArgs e)
        {
            PublicData.Instance.CurrentSession.IsCustomizeMigration = true;
            MetricsData.Instance.Send("Features.Scan.NewPC.CustomizedMigrationButton", "Pages.NewPCScanPage");
            this.NextPage();
        }

        /// <summary>
        /// Marks the scan as done so later fast clicks go straight to StartFastMigration. A
        /// RecoverSession reply during a customized migration stops here, and every other reply
        /// starts the fast migration.
        /// </summary>
        private void OnScanFinish(object args)
        {
            PublicData.Instance.Scanned = true;
            LogHelper.LogInfo("Receved scanning finish message");
            if (args.ToString() == "RecoverSession" && PublicData.Instance.CurrentSession.IsCustomizeMigration)
            {
                return;
            }
            StartFastMigration();
        }

        /// <summary>
        /// Flips the named flag rather than setting it, so two calls restore the original state. It
        /// then syncs the checkbox, shows the matching one of the two images, and sends a Clicked
        /// or UnClicked metric. An unknown name changes nothing.
        /// </summary>
        private void updateSelectedItem(string selectedName)
        {
            if (selectedName == "stackRecentfiles")
            {
                blSelectedRecentfiles = !blSelectedRecentfiles;
                stackRecentfiles.IsChecked = blSelectedRecentfiles;
                if (blSelectedRecentfiles)
                {
                    imgRecentFilesN.Visibility = Visibility.Hidden;
                    imgRecentFilesS.Visibility = Visibility.Visible;
                    MetricsData.Instance.Send("Features.Scan.NewPC.RecentFilesButton", "Pages.NewPCScanPage", "Clicked");
                }
                else
                {
                    imgRecentFilesN.Visibility = Visibility.Visible;
                    imgRecentFilesS.Visibility = Visibility.Hidden;
                    MetricsData.Instance.Send("Features.Scan.NewPC.RecentFilesButton", "Pages.NewPCScanPage", "UnClicked");
                }
            }
            else if (selectedName == "stackSystemfolders")
            {
                blSelectedSystemfolders = !blSelectedSystemfolders;
                stackSystemfolders.IsChecked = blSelectedSystemfolders;
                if (blSelectedSystemfolders)
                {
                    imgSystemFoldersN.Visibility = Visibility.Hidden;
                    imgSystemFoldersS.Visibility = Visibility.Visible;
                    MetricsData.Instance.Send("Features.Scan.NewPC.SystemFolderButton", "Pages.NewPCScanPage", "Clicked");
                }
                else
                {
                    imgSystemFoldersN.Visibility = Visibility.Visible;
                    imgSystemFoldersS.Visibility = Visibility.Hidden;
                    MetricsData.Instance.Send("Features.Scan.NewPC.SystemFolderButton", "Pages.NewPCScanPage", "UnClicked");
                }
            }
            else if (selectedName == "stackSettings")
            {
                blSelectedSettings = !blSelectedSettings;
                stackSettings.IsChecked = blSelectedSettings;
                if (blSelectedSettings)
                {
                    imgSettingsN.Visibility = Visibility.Hidden;
                    imgSettingsS.Visibility = Visibility.Visible;
                    MetricsData.Instance.Send("Features.Scan.NewPC.SystemSettingsButton", "Pages.NewPCScanPage", "Clicked");
                }
                else
                {
                    imgSettingsN.Visibility = Visibility.Visible;
                    imgSettingsS.Visibility = Visibility.Hidden;
                    MetricsData.Instance.Send("Features.Scan.NewPC.SystemSettingsButton", "Pages.NewPCScanPage", "UnClicked");
                }
            }
        }

        /// <summary>
        /// Dispatches on the sender's Name, so this handler serves any checkbox named
        /// stackRecentfiles, stackSystemfolders or stackSettings. The fast migration button is
        /// disabled only when all three flags are cleared.
        /// </summary>
        private void StackRecentfiles_OnClick(object sender, RoutedEventArgs e)
        {
            CheckBox button = sender as CheckBox;
            if (button != null)
            {
                updateSelectedItem(button.Name);
            }
            else 
            {
                Logger.Error("StackRecentfiles_OnClick::button can not be null");
            }

            if (!blSelectedRecentfiles && !blSelectedSystemfolders && !blSelectedSettings)
            {
                this.fastMigration.IsEnabled = false;
            }
            else if (!this.fastMigration.IsEnabled)
            {
                this.fastMigration.IsEnabled = true;
            }
        }

        public override void ClosePage()
        {
            // Records the close action for this page before the base close runs.
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.NewPCScanPage", "NewPC");
            base.ClosePage();
        }
    }
}
