/*
 * Lets the user on the new PC choose the migration source, either the cloud option or the old PC,
 * and reports that choice over the shared named-pipe client before moving to the next page.
 * ShowPage subscribes to pipe messages, shows the old PC's details and starts a timer that spins a
 * progress dot; HidePage reverses the subscription and stops the timer. Pipe notifications about
 * the cloud client's install phase change a tip text and the installing flag, and disconnect
 * notices send the user back to the discovery page. Click handlers toggle which visuals are
 * visible, and btnNext_Click later reads that visibility to decide the peer type. A second click
 * within 300 ms on an already selected option acts as a double click and proceeds at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DataMigration.Model;
using DataMigration.Helper;
using System.Windows.Threading;
using MigrationPipe;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Pages
{
    /// <summary>
    /// NewPCPeerChoosePage.xaml 的交互逻辑
    /// </summary>
    public partial class NewPCPeerChoosePage : PageBase
    {
        /// <summary>
        /// Created anew on each ShowPage and stopped in HidePage. Each tick advances the active
        /// progress bar by one step and redraws the dot, so at the 100 ms interval it moves ten
        /// steps per second.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Tick interval of the spinner timer, in milliseconds.
        /// </summary>
        const int intervalMilliseconds_RotateTransform = 100;
        /// <summary>
        /// Whether the cloud option is selected. Together with _isDropboxInstalling it picks which
        /// one of the four cloud visuals UpdateCloudButtonStatus shows.
        /// </summary>
        bool _isCloudChecked = false;
        /// <summary>
        /// Set true by in-progress install phases from the pipe, and false by the error, installed
        /// and running phases.
        /// </summary>
        bool _isDropboxInstalling = false;

        /// <summary>
        /// Points at either the checked or the unchecked dot and bar pair, reassigned by
        /// UpdateCloudButtonStatus. Timer_Tick and refreshProBar animate whichever pair is current,
        /// so the spinner follows the visual that is shown.
        /// </summary>
        private Image _progressDot;
        private ProgressBar _progressBar;
        /// <summary>
        /// Time of the last click on the cloud option. The click handlers compare against it to
        /// detect a double click within 300 ms.
        /// </summary>
        private DateTime cloud_lastClickDateTime;
        /// <summary>
        /// Time of the last click on the old PC option, used the same way for its double-click
        /// check.
        /// </summary>
        private DateTime oldPc_lastClickDateTime;
        /// <summary>
        /// Raised just before NextPage, both when the user proceeds and when ShowPage resumes a
        /// stored backup session.
        /// </summary>
        public event Action End;
        /// <summary>
        /// Hides the base property with a typed cast, so the page fields of MainWindow can be
        /// reached directly.
        /// </summary>
        private new MainWindow MainWindow { get { return (MainWindow)base.MainWindow; } }

        /// <summary>
        /// The choose control stays hidden until one of the options is clicked.
        /// </summary>
        public NewPCPeerChoosePage()
        {
            InitializeComponent();
            choose.Visibility = Visibility.Collapsed;
            this.CanGoBack = true;
        }

        /// <summary>
        /// Asks for confirmation first. On yes it sends a disconnect request with -1, returns to
        /// the recognition page and clears Scanned. base.GoBack runs whatever the answer.
        /// </summary>
        public override void GoBack()
        {
            var window = new PCMsgDlg(Properties.Resources.NewPCGoBackWarn, MsgDialogType.YesNo)
            {
                Owner = MainWindow
            };
            // ShowDialog returns a nullable bool, and both null and false count as "no".
            bool? result = window.ShowDialog();
            if(result != null && (bool)result)
            {
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.CPNC_DisConnectDevice, -1, null);
                GoToPage(MainWindow.pcRecognitionPage);
                PublicData.Instance.Scanned = false;
            }
            base.GoBack();
        }

        /// <summary>
        /// Maps the two flags onto exactly one visible cloud visual and selects the matching
        /// spinner pair. For example, checked and installing shows cloudInstallingChecked and spins
        /// progressbarDotChecked, while unchecked and idle shows only cloudUnchecked. It must be
        /// called after either flag changes, or the visuals and the flags drift apart.
        /// </summary>
        private void UpdateCloudButtonStatus()
        {
            if (_isCloudChecked && _isDropboxInstalling)
            {
                _progressDot = this.progressbarDotChecked;
                _progressBar = this.progrBarChecked;
                this.cloudUnchecked.Visibility = Visibility.Collapsed;
                this.cloudInstallingUnchecked.Visibility = Visibility.Collapsed;
                this.cloudInstallingChecked.Visibility = Visibility.Visible;
                this.cloudChecked.Visibility = Visibility.Collapsed;
            }
            else if (_isCloudChecked && !_isDropboxInstalling)
            {
                _progressDot = this.progressbarDotChecked;
                _progressBar = this.progrBarChecked;
                this.cloudUnchecked.Visibility = Visibility.Collapsed;
                this.cloudInstallingUnchecked.Visibility = Visibility.Collapsed;
                this.cloudInstallingChecked.Visibility = Visibility.Collapsed;
                this.cloudChecked.Visibility = Visibility.Visible;
            }
            else if (!_isCloudChecked && _isDropboxInstalling)
            {
                _progressDot = this.progressbarDotUnchecked;
                _progressBar = this.progrBarUnchecked;
                this.cloudUnchecked.Visibility = Visibility.Collapsed;
                this.cloudInstallingUnchecked.Visibility = Visibility.Visible;
                this.cloudInstallingChecked.Visibility = Visibility.Collapsed;
                this.cloudChecked.Visibility = Visibility.Collapsed;
            }
            else if (!_isCloudChecked && !_isDropboxInstalling)
            {
                _progressDot = this.progressbarDotUnchecked;
                _progressBar = this.progrBarUnchecked;
                this.cloudUnchecked.Visibility = Visibility.Visible;
                this.cloudInstallingUnchecked.Visibility = Visibility.Collapsed;
                this.cloudInstallingChecked.Visibility = Visibility.Collapsed;
                this.cloudChecked.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The order matters here. UpdateCloudButtonStatus assigns _progressBar and _progressDot
        /// before the timer starts, because Timer_Tick dereferences them.
        /// </summary>
        public override void ShowPage()
        {
            PublicData.Instance.TransferStatus = DMigration.NamedPipeProtocol.TransferStatuses.TransferCreatingSession;
            PublicData.Instance.namedPipeClient.SendMessage(TransDataType.CPNC_LOG, "NewPCPeerChoosePage_Show");

            // Removed again in HidePage, so a hidden page stops reacting to pipe messages. The
            // handler does its UI work through Dispatcher.Invoke.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;

            string metricsNameValues = MetricsData.Instance.GetEventContent("Pages.NewPCPeerChoosePage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage(TransDataType.Metrics_Data, metricsNameValues, null);

            UpdateCloudButtonStatus();

            // The timer starts whatever the install state is, so the dot spins until an
            // install-phase message stops it.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(intervalMilliseconds_RotateTransform);
            timer.Tick += Timer_Tick;
            timer.Start();


            // The text is replaced only when all three values are non-empty; otherwise pcInfoMsg
            // keeps its previous content.
            if (!String.IsNullOrEmpty(MainWindow.newPCDiscoveryPage.OldPCUserName) &&
                !String.IsNullOrEmpty(MainWindow.newPCDiscoveryPage.OldPCMachineModel) &&
                !String.IsNullOrEmpty(MainWindow.newPCDiscoveryPage.OldPCSystem))
            {
                pcInfoMsg.Inlines.Clear();
                pcInfoMsg.Inlines.Add(MainWindow.newPCDiscoveryPage.OldPCUserName);
                pcInfoMsg.Inlines.Add(new LineBreak());
                pcInfoMsg.Inlines.Add(MainWindow.newPCDiscoveryPage.OldPCMachineModel);
                pcInfoMsg.Inlines.Add(new LineBreak());
                pcInfoMsg.Inlines.Add(MainWindow.newPCDiscoveryPage.OldPCSystem);
            }

            // Runs before the resume check below, so the page is fully shown before it may be
            // skipped.
            base.ShowPage();

            // 若标记为上次选择了旧电脑，则重连上次的PC备份
            if (PublicData.Instance.CurrentSession.BackupSessionInfo != null)
            {
                // The resume path sets restore mode and the PC peer type, then moves on without
                // user input. Unlike btnNext_Click, it sends no SelectPCType message.
                PublicData.Instance.PCType = MIGRATE_MODE.kMigrateModeRestore;
                PublicData.Instance.PeerType = MIGRATE_PEER_TYPE.kMigratePeerPC;
                End?.Invoke();
                NextPage();
            }
        }

        /// <summary>
        /// Steps the value by one and wraps it to 0 once it reaches Maximum, so the dot loops
        /// around continuously.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            _progressBar.Value++;
            if (_progressBar.Value >= _progressBar.Maximum)
            {
                _progressBar.Value = 0;
            }
            refreshProBar();
        }

        private void refreshProBar()
        {
            // A fresh transform is built on each tick, rotating about the point (0, 4.5) of the
            // dot.
            RotateTransform Rotate = new RotateTransform();
            Rotate.CenterX = 0;
            Rotate.CenterY = 4.5;
            _progressDot.RenderTransform = Rotate;
                            
            // angle recalculate: 0%=-90, 100%=270
            Rotate.Angle = -90 + (_progressBar.Value * 3.60);
        }

        /// <summary>
        /// Unsubscribes and stops the timer so that no callbacks or ticks reach the page while it
        /// is hidden.
        /// </summary>
        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage(TransDataType.CPNC_LOG, "NewPCPeerChoosePage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            if (timer.IsEnabled)
            {
                timer.Stop();
            }
            base.HidePage();
        }

        /// <summary>
        /// Handles pipe messages. The int type is cast to TransDataType, and install phases are
        /// matched by their string form against the InstallPhase names. Failure phases show the
        /// not-installed tip, in-progress phases show the installing tip and restart the spinner,
        /// completed phases show the installed tip, and existing or restart phases show the running
        /// tip. Any other phase changes nothing. Dispatcher.Invoke is synchronous, so the pipe
        /// caller waits until the UI work has finished.
        /// </summary>
        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            switch ((TransDataType)type)
            {
                case TransDataType.NOTIFY_HOST_RESULT:
                    // Comparing through ToString matches args whether it carries the enum value or
                    // its name as a string.
                    if(args.ToString() == InstallPhase.kPhaseDownload5ErrHash.ToString() ||
                        args.ToString()== InstallPhase.kPhaseUnzip6ErrOpen.ToString() ||
                        args.ToString() == InstallPhase.kPhaseUnzip6ErrExtract.ToString() ||
                        args.ToString() == InstallPhase.kPhaseInstallRunExe7ErrExitCode.ToString() ||
                        args.ToString() == InstallPhase.kPhaseInstallRunExe7Err.ToString())
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            //Dropbox isn't installed
                            cloudTips.Inlines.Clear();
                            // The installed, installing and running branches differ only in the
                            // resource tip shown and in whether the spinner runs.
                            cloudTips.Inlines.Add(string.Format(Properties.Resources.DropboxNotInstallTip, Properties.Resources.Cloud));
                            if (timer.IsEnabled)
                            {
                                timer.Stop();
                            }
                            _isDropboxInstalling = false;
                            UpdateCloudButtonStatus();
                        }));
                    }
                    else if (args.ToString() == InstallPhase.kPhaseParaError1.ToString() ||
                        args.ToString() == InstallPhase.kPahseWaitOnline2.ToString() ||
                        args.ToString() == InstallPhase.kPhaseDownload5.ToString() ||
                        args.ToString() == InstallPhase.kPhaseUnzip6.ToString() ||
                        args.ToString() == InstallPhase.kPhaseInstallRunExe7.ToString() ||
                        args.ToString() == InstallPhase.kPhaseInstallationComplete9WatchdogTimout.ToString() ||
                        args.ToString() == InstallPhase.kPhaseRunDropbox8.ToString() ||
                        args.ToString() == InstallPhase.kPhaseCreateAccount11.ToString() ||
                        args.ToString() == InstallPhase.kPhaseGetHostInfo12.ToString() ||
                        args.ToString() == InstallPhase.kPhaseExtendTokenTimeNotify14.ToString())
                    {
                        // In-progress phases mark the cloud client as installing and restart the
                        // spinner if an earlier message had stopped it.
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            cloudTips.Inlines.Clear();
                            cloudTips.Inlines.Add(string.Format(Properties.Resources.DropboxInstallingTip, Properties.Resources.Cloud));
                            _isDropboxInstalling = true;
                            UpdateCloudButtonStatus();
                            if (!timer.IsEnabled)
                            {
                                timer.Start();
                            }
                        }));
                    }
                    else if (args.ToString() == InstallPhase.kPahseToken3.ToString() ||
                        args.ToString() == InstallPhase.kPhaseInstallationComplete9.ToString() ||
                        args.ToString() == InstallPhase.kPhaseTransCommand10.ToString() ||
                        args.ToString() == InstallPhase.kPhaseCreateAccount11Err.ToString() ||
                        args.ToString() == InstallPhase.kPhaseGetHostInfo12Err.ToString() )
                    {
                        // Install done, or an account or host-info error after install: stop the
                        // spinner and drop the installing visual.
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            //Dropbox installed
                            cloudTips.Inlines.Clear();
                            cloudTips.Inlines.Add(string.Format(Properties.Resources.DropboxInstalledTip, Properties.Resources.Cloud));
                            if (timer.IsEnabled)
                            {
                                timer.Stop();
                            }
                            _isDropboxInstalling = false;
                            UpdateCloudButtonStatus();
                        }));

                    }
                    else if (args.ToString() == InstallPhase.kPhaseWatchdogExists8.ToString() ||
                        args.ToString() == InstallPhase.kPhaseDownload5Exists.ToString() ||
                        args.ToString() == InstallPhase.kPhaseRestart13.ToString() ||
                        args.ToString() == InstallPhase.kPhaseTransCommand10Err.ToString() ||
                        args.ToString() == InstallPhase.kPhaseExtendTokenTimeNotify14Err.ToString()
                        )
                    {
                        // The client already exists or needs a restart: stop the spinner and show
                        // the running tip.
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            //Dropbox maybe is running now	
                            cloudTips.Inlines.Clear();
                            cloudTips.Inlines.Add(string.Format(Properties.Resources.DropboxRunningTip, Properties.Resources.Cloud));
                            if (timer.IsEnabled)
                            {
                                timer.Stop();
                            }
                            _isDropboxInstalling = false;
                            UpdateCloudButtonStatus();
                        }));
                    }

                    break;
                // Both disconnect notices clear IsConnected and Scanned and return to the
                // discovery page. Only the unexpected "Disconnected" one warns the user first.
                case TransDataType.TransTaskMessage:
                    if (args.ToString() == "Disconnected")
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            PublicData.Instance.IsConnected = false;
                            PublicData.Instance.Scanned = false;
                            var messageBox = DlgFactoryHelper.GetPopupDlg(new LoseConnectionWarningDlgFactory());
                            messageBox.Owner = MainWindow;
                            // ShowDialog blocks, so navigation happens only after the user closes
                            // the warning.
                            messageBox.ShowDialog();
                            GoToPage(MainWindow.newPCDiscoveryPage);
                        }));

                    }
                    else if(args.ToString()== "ManuallyDisconnected")
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            PublicData.Instance.IsConnected = false;
                            PublicData.Instance.Scanned = false;
                            GoToPage(MainWindow.newPCDiscoveryPage);
                        }));
                    }
                    break;
            }
        }

        /// <summary>
        /// Selects the cloud option, deselects the old PC option, shows the choose button and
        /// subtitle, and records the click time for the double-click check.
        /// </summary>
        private void cloud_Click(object sender, MouseButtonEventArgs e)
        {
            _isCloudChecked = true;
            UpdateCloudButtonStatus();
            oldPcChecked.Visibility = Visibility.Collapsed;
            oldPcUnchecked.Visibility = Visibility.Visible;
            choose.Visibility = Visibility.Visible;
            SubTitle.Visibility = Visibility.Visible;
            cloud_lastClickDateTime = DateTime.Now;
        }

        /// <summary>
        /// Treats a click within 300 ms of the previous one as a double click and proceeds through
        /// btnNext_Click. The time is updated either way: clicks at 0 ms and 200 ms proceed, while
        /// clicks at 0 ms and 400 ms only rearm the check.
        /// </summary>
        private void cloudChecked_Click(object sender, MouseButtonEventArgs e)
        {
            if ((DateTime.Now - cloud_lastClickDateTime).TotalMilliseconds < 300)
            {
                btnNext_Click(null, null);
            }
            cloud_lastClickDateTime = DateTime.Now;
        }


        /// <summary>
        /// Mirrors cloud_Click. Clearing _isCloudChecked lets UpdateCloudButtonStatus switch the
        /// cloud visual back to its unchecked form.
        /// </summary>
        private void oldPc_Click(object sender, MouseButtonEventArgs e)
        {
            oldPcChecked.Visibility = Visibility.Visible;
            oldPcUnchecked.Visibility = Visibility.Collapsed;
            _isCloudChecked = false;
            UpdateCloudButtonStatus();

            choose.Visibility = Visibility.Visible;
            SubTitle.Visibility = Visibility.Visible;
            oldPc_lastClickDateTime = DateTime.Now;
        }

        /// <summary>
        /// Uses the same 300 ms double-click rule as cloudChecked_Click, but with its own
        /// timestamp.
        /// </summary>
        private void oldPcChecked_Click(object sender, MouseButtonEventArgs e)
        {
            if ((DateTime.Now - oldPc_lastClickDateTime).TotalMilliseconds < 300)
            {
                btnNext_Click(null, null);
            }
            oldPc_lastClickDateTime = DateTime.Now;
        }

        /// <summary>
        /// On hover, each plain circle is swapped for its hover counterpart; MouseLeave restores
        /// the pair.
        /// </summary>
        private void oldPcPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            oldSelectedCircleBlue.Visibility = oldCircleBlue.Visibility = Visibility.Collapsed;
            oldSelectedCircleBlueHover.Visibility = oldCircleBlueHover.Visibility = Visibility.Visible;
        }

        private void oldPcPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            oldSelectedCircleBlue.Visibility = oldCircleBlue.Visibility = Visibility.Visible;
            oldSelectedCircleBlueHover.Visibility = oldCircleBlueHover.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The four cloud circles change together, so every checked and unchecked cloud visual
        /// shows the hover state.
        /// </summary>
        private void cloudPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            cloudSelectedCircleBlue1.Visibility = cloudSelectedCircleBlue.Visibility = cloudCircleBlue1.Visibility = cloudCircleBlue.Visibility = Visibility.Collapsed;
            cloudSelectedCircleBlueHover1.Visibility = cloudSelectedCircleBlueHover.Visibility = cloudCircleBlueHover1.Visibility = cloudCircleBlueHover.Visibility = Visibility.Visible;
        }

        private void cloudPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            cloudSelectedCircleBlue1.Visibility = cloudSelectedCircleBlue.Visibility = cloudCircleBlue1.Visibility = cloudCircleBlue.Visibility = Visibility.Visible;
            cloudSelectedCircleBlueHover1.Visibility = cloudSelectedCircleBlueHover.Visibility = cloudCircleBlueHover1.Visibility = cloudCircleBlueHover.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Decides the peer from which visuals are visible, not from _isCloudChecked. Either
        /// checked cloud visual wins over the old PC visual. If neither option is visible, params1
        /// stays an empty string, PeerType is left unchanged, and the empty value is still sent
        /// before navigating.
        /// </summary>
        private void btnNext_Click(object sender,RoutedEventArgs e)
        {
            string params1 = string.Empty;
            if (cloudChecked.Visibility == Visibility.Visible || cloudInstallingChecked.Visibility == Visibility.Visible)
            {
                string metricsNameValues = MetricsData.Instance.GetEventContent("Features.Peer.NewPC.CloudButton", "Pages.NewPCPeerChoosePage", "");
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.Metrics_Data, metricsNameValues, null);

                PublicData.Instance.PeerType = MIGRATE_PEER_TYPE.kMigratePeerCloud;
                params1 = "cloud";
            }
            else if (oldPcChecked.Visibility == Visibility.Visible)
            {
                // Only the old PC path sets IsCustomizeMigration.
                PublicData.Instance.CurrentSession.IsCustomizeMigration = true;

                string metricsNameValues = MetricsData.Instance.GetEventContent("Features.Peer.NewPC.OldPCButton", "Pages.NewPCPeerChoosePage", "");
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.Metrics_Data, metricsNameValues, null);

                PublicData.Instance.PeerType = MIGRATE_PEER_TYPE.kMigratePeerPC;
                params1 = "pc";
            }
            // The pipe receives "cloud", "pc" or the empty string, followed by End and the move to
            // the next page.
            PublicData.Instance.namedPipeClient.SendMessage(TransDataType.SelectPCType, params1);
            End?.Invoke();
            NextPage();
        }

        #region For Win7 laptop
        /// <summary>
        /// Shares cloud_lastClickDateTime with cloud_Click and cloudChecked_Click, so clicks on
        /// either layout feed the same 300 ms window.
        /// </summary>
        private void CTcloudChecked_Click(object sender, MouseButtonEventArgs e)
        {
            if ((DateTime.Now - cloud_lastClickDateTime).TotalMilliseconds < 300)
            {
                btnNext_Click(null, null);
            }
            cloud_lastClickDateTime = DateTime.Now;
        }

        /// <summary>
        /// Sets the cloud flag and deselects the old PC option, but does not call
        /// UpdateCloudButtonStatus.
        /// </summary>
        private void CTcloud_Click(object sender, MouseButtonEventArgs e)
        {
            _isCloudChecked = true;
            oldPcChecked.Visibility = Visibility.Collapsed;
            oldPcUnchecked.Visibility = Visibility.Visible;

            choose.Visibility = Visibility.Visible;
            SubTitle.Visibility = Visibility.Visible;
            cloud_lastClickDateTime = DateTime.Now;
        }
        #endregion

        /// <summary>
        /// Receiving keyboard focus selects an option just as a click does. The null arguments are
        /// never read by the click handlers.
        /// </summary>
        private void CloudPanel_OnGotFocus(object sender, RoutedEventArgs e)
        {
            cloud_Click(null, null);
        }

        private void OldPcPanel_OnGotFocus(object sender, RoutedEventArgs e)
        {
            oldPc_Click(null, null);
        }

        private void CTcloudPanel_OnGotFocus(object sender, RoutedEventArgs e)
        {
            CTcloud_Click(null, null);
        }

        /// <summary>
        /// Sends the close-button metric, tagged with this page and "NewPC", before the base close
        /// logic runs.
        /// </summary>
        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.NewPCPeerChoosePage", "NewPC");
            base.ClosePage();
        }
    }
}
