/*
 * Page on the old PC where the user picks the migration target, either the cloud or a new PC.
 * ShowPage announces the page over the named pipe, subscribes to pipe messages and starts a 100 ms
 * timer that spins a progress dot; HidePage undoes each step. Install-state messages for the cloud
 * client arrive through the pipe callback, are marshalled onto the UI thread and set the
 * installing flag. Two flags, cloud selected and installing, pick which of four cloud visuals
 * shows and which progress bar and dot the timer drives. Next reads the visible selection, records
 * the peer type, sends the choice, raises End and navigates.
 */
using DataMigration.Model;
using DataMigration.Utilities.Helper;
using MigrationPipe;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DataMigration.Pages
{
    /// <summary>
    /// 旧电脑：选择设备
    /// </summary>
    public partial class OldPCPeerChoosePage {
        /// <summary>
        /// A new timer is created in each ShowPage; it is stopped in HidePage, or when a status
        /// other than Installing arrives.
        /// </summary>
        private DispatcherTimer timer;
        private const int intervalMilliseconds_RotateTransform = 100;	//图片旋转动画更新间隔时间 100ms

        /// <summary>
        /// _isCloudChecked follows the user's selection and _isDropboxInstalling the last install
        /// status from the pipe; together they select the cloud visual.
        /// </summary>
        bool _isCloudChecked = false;
        bool _isDropboxInstalling = false;
        /// <summary>
        /// Assigned by UpdateCloudButtonStatus to the checked or unchecked pair, so the timer
        /// animates whichever cloud visual is showing.
        /// </summary>
        Image _progressDot;
        ProgressBar _progressBar;

        public event Action End;

        public OldPCPeerChoosePage() {
            InitializeComponent();
            this.CanGoBack = true;
            // The choose element stays hidden until the user picks an option.
            this.choose.Visibility = Visibility.Hidden;
        }

        // 退出登录状态的处理
        // 退出登录之后，会显示这个界面，按钮隐藏掉
        public override void LoginOut() {
            // After logout, choose is hidden again and back navigation is allowed, the same state
            // the constructor sets.
            choose.Visibility = Visibility.Hidden;

            this.CanGoBack = true;

            base.LoginOut();
        }

        public override void GoBack() {
            base.GoBack();
            Navigator.Back();
        }

        /// <summary>
        /// Handles all four flag combinations, and exactly one of the four cloud visuals ends up
        /// Visible. The progress pair depends only on the cloud selection, not the install state.
        /// For example, selected and not installing shows cloudChecked and points the spinner at
        /// progrBarChecked.
        /// </summary>
        void UpdateCloudButtonStatus() {
            if (_isCloudChecked && _isDropboxInstalling) { //cloud checked & dropbox downloading
                _progressDot = progressbarDotChecked;
                _progressBar = progrBarChecked;

                cloudUnchecked.Visibility = Visibility.Hidden;
                cloudInstallingUnchecked.Visibility = Visibility.Hidden;
                cloudInstallingChecked.Visibility = Visibility.Visible;
                cloudChecked.Visibility = Visibility.Hidden;
            }
            else if (_isCloudChecked && !_isDropboxInstalling) { //cloud checked & dropbox Not downloading 
                _progressDot = progressbarDotChecked;
                _progressBar = progrBarChecked;

                cloudUnchecked.Visibility = Visibility.Hidden;
                cloudInstallingUnchecked.Visibility = Visibility.Hidden;
                cloudInstallingChecked.Visibility = Visibility.Hidden;
                cloudChecked.Visibility = Visibility.Visible;
            }
            else if (!_isCloudChecked && _isDropboxInstalling) { // cloud unchecked & dropbox downloading
                _progressDot = progressbarDotUnchecked;
                _progressBar = progrBarUnchecked;

                cloudUnchecked.Visibility = Visibility.Hidden;
                cloudInstallingUnchecked.Visibility = Visibility.Visible;
                cloudInstallingChecked.Visibility = Visibility.Hidden;
                cloudChecked.Visibility = Visibility.Hidden;
            }
            else if (!_isCloudChecked && !_isDropboxInstalling) { // cloud unchecked & dropbox Not downloading
                _progressDot = progressbarDotUnchecked;
                _progressBar = progrBarUnchecked;

                cloudUnchecked.Visibility = Visibility.Visible;
                cloudInstallingUnchecked.Visibility = Visibility.Hidden;
                cloudInstallingChecked.Visibility = Visibility.Hidden;
                cloudChecked.Visibility = Visibility.Hidden;
            }
        }

        public override void ShowPage() {
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.TDT_STRING, "OldPCPeerChoosePage_Show", null);
            // The handler is removed in HidePage, so a hidden page ignores pipe messages. ShowPage
            // and HidePage must alternate, or the handler is added twice.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;

            // This must run before the timer starts, because Timer_Tick dereferences _progressBar
            // and _progressDot and only this call assigns them.
            UpdateCloudButtonStatus();

            // The timer starts on every show, whatever the install state; a later NotInstall,
            // Installed or Running status stops it.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(intervalMilliseconds_RotateTransform);
            timer.Tick += Timer_Tick;
            timer.Start();


            (MainWindow as MainWindow).showClickDownloadTips();

            base.ShowPage();
        }

        void Timer_Tick(object sender, EventArgs e) {
            // Each 100 ms tick advances one unit and wraps to 0 on reaching Maximum, so the dot
            // keeps circling.
            _progressBar.Value++;
            if (_progressBar.Value >= _progressBar.Maximum)
                _progressBar.Value = 0;

            refreshProBar();
        }

        private void refreshProBar() {
            RotateTransform t = new RotateTransform();
            t.CenterX = 0; //中心点
            t.CenterY = 4.5;

            _progressDot.RenderTransform = t;
            // Each unit is 3.6 degrees from a start of -90, so 100 units make a full turn: Value 0
            // gives -90°, 25 gives 0° and 75 gives 180°. The pivot is (0, 4.5) in the dot's own
            // coordinates.
            t.Angle = -90.0 + _progressBar.Value * 3.6;

        }


        public override void HidePage() {
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.TDT_STRING, "OldPCPeerChoosePage_Hide", null);
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            (MainWindow as MainWindow).hideClickDownloadTips(null, null);

            base.HidePage();

            // The timer is stopped after base.HidePage, and only if it is running.
            if (timer.IsEnabled)
                timer.Stop();
        }

        private void namedPipeClient_CallBackTOUI(int type, Object args) {
            // Only TDT_STATUS messages are handled. args is compared by its ToString text, and
            // statuses other than the four below are ignored.
            DMigration.NamedPipeProtocol.TransDataType tm = (DMigration.NamedPipeProtocol.TransDataType)type;

            if (tm == DMigration.NamedPipeProtocol.TransDataType.TDT_STATUS)
            {
                if (args.ToString() == "NotInstall") {
                    // Dispatcher.Invoke runs the update on the UI thread and blocks the caller
                    // until it finishes; Background priority queues it behind pending input and
                    // rendering.
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => {
                            cloudTips.Inlines.Clear();
                            // Each tip is a resource format string filled with the Cloud resource
                            // text, replacing whatever tip was shown before.
                            cloudTips.Inlines.Add(string.Format(Properties.Resources.DropboxNotInstallTip, Properties.Resources.Cloud));
                            if (timer.IsEnabled) {
                                timer.Stop();
                            }

                            _isDropboxInstalling = false;
                            UpdateCloudButtonStatus();
                        }));
                }
                else if (args.ToString() == "Installing") {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => {
                            cloudTips.Inlines.Clear();
                            cloudTips.Inlines.Add(string.Format(Properties.Resources.DropboxInstallingTip, Properties.Resources.Cloud));

                            // Installing is the only status that sets the flag, and it restarts
                            // the timer if an earlier status stopped it.
                            _isDropboxInstalling = true;
                            UpdateCloudButtonStatus();
                            if (!timer.IsEnabled)
                                timer.Start();
                        }));
                }
                else if (args.ToString() == "Installed") {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => {
                            cloudTips.Inlines.Clear();
                            cloudTips.Inlines.Add(string.Format(Properties.Resources.DropboxInstalledTip, Properties.Resources.Cloud));
                            if (timer.IsEnabled)
                                timer.Stop();

                            _isDropboxInstalling = false;
                            UpdateCloudButtonStatus();
                        }));
                }
                else if (args.ToString() == "Running") {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => {
                            cloudTips.Inlines.Clear();
                            cloudTips.Inlines.Add(string.Format(Properties.Resources.DropboxRunningTip, Properties.Resources.Cloud));
                            if (timer.IsEnabled)
                                timer.Stop();

                            _isDropboxInstalling = false;
                            UpdateCloudButtonStatus();
                        }));
                }
            }
        }

        /// <summary>
        /// The time of the last click on each option, used to treat a second click within 300 ms as
        /// a double click.
        /// </summary>
        DateTime cloud_lastClickDateTime;
        private DateTime newPC_lastClickDateTime;
        /// <summary>
        /// 点击Cloud
        /// </summary>
        private void cloud_Click(object sender, MouseButtonEventArgs e) {
            // Selecting cloud visually deselects the new-PC option and reveals SubTitle and
            // choose; PeerType is not changed until Next.
            _isCloudChecked = true;
            UpdateCloudButtonStatus();

            newPcChecked.Visibility = System.Windows.Visibility.Hidden;
            newPcUnchecked.Visibility = System.Windows.Visibility.Visible;

            SubTitle.Visibility = System.Windows.Visibility.Visible;
            choose.Visibility = System.Windows.Visibility.Visible;

            // The stamp lets cloudChecked_Click recognise a quick follow-up click.
            cloud_lastClickDateTime = DateTime.Now;
        }

        /// <summary>
        /// 点击cloudChecked
        /// </summary>
        private void cloudChecked_Click(object sender, MouseButtonEventArgs e) {
            // A click within 300 ms of the previous cloud click acts as Next. With clicks at 0 and
            // 250 ms, 250 < 300 and the page moves on; clicks 400 ms apart only refresh the stamp.
            if (DateTime.Now.Subtract(cloud_lastClickDateTime).TotalMilliseconds < 300) {
                this.btnNext_Click(null, null);
            }

            cloud_lastClickDateTime = DateTime.Now;

        }

        /// <summary>
        /// 点击NewPC
        /// </summary>
        private void newPc_Click(object sender, MouseButtonEventArgs e) {
            newPcChecked.Visibility = System.Windows.Visibility.Visible;
            newPcUnchecked.Visibility = System.Windows.Visibility.Hidden;
            // Clearing the cloud flag makes UpdateCloudButtonStatus show an unchecked cloud
            // visual, so only one option appears selected.
            _isCloudChecked = false ;
            UpdateCloudButtonStatus();
            SubTitle.Visibility = System.Windows.Visibility.Visible;
            choose.Visibility = System.Windows.Visibility.Visible;
            newPC_lastClickDateTime = DateTime.Now;

        }

        /// <summary>
        /// 点击newPcChecked
        /// </summary>
        private void newPcChecked_Click(object sender, MouseButtonEventArgs e) {

            // Same 300 ms double-click rule as for cloud, measured from the last new-PC click.
            if (DateTime.Now.Subtract(newPC_lastClickDateTime).TotalMilliseconds < 300) {
                this.btnNext_Click(null, null);
            }
            newPC_lastClickDateTime = DateTime.Now;
        }

        private void newPcPanel_MouseEnter(object sender, MouseEventArgs e) {
            // Hover swaps the normal circle images for their hover versions; Collapsed removes the
            // images from layout instead of only hiding them.
            newSelectedCircleBlue.Visibility = System.Windows.Visibility.Collapsed;
            newCircleBlue.Visibility = System.Windows.Visibility.Collapsed;
            newSelectedCircleBlueHover.Visibility = System.Windows.Visibility.Visible;
            newCircleBlueHover.Visibility = System.Windows.Visibility.Visible;
        }

        private void newPcPanel_MouseLeave(object sender, MouseEventArgs e) {
            newSelectedCircleBlue.Visibility = System.Windows.Visibility.Visible;
            newCircleBlue.Visibility = System.Windows.Visibility.Visible;
            newSelectedCircleBlueHover.Visibility = System.Windows.Visibility.Collapsed;
            newCircleBlueHover.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void cloudPanel_MouseEnter(object sender, MouseEventArgs e) {
            // The cloud panel swaps four images, covering both its selected and unselected
            // circles.
            cloudSelectedCircleBlue1.Visibility = System.Windows.Visibility.Collapsed;
            cloudSelectedCircleBlue.Visibility = System.Windows.Visibility.Collapsed;
            cloudCircleBlue1.Visibility = System.Windows.Visibility.Collapsed;
            cloudCircleBlue.Visibility = System.Windows.Visibility.Collapsed;
            cloudSelectedCircleBlueHover1.Visibility = System.Windows.Visibility.Visible;
            cloudSelectedCircleBlueHover.Visibility = System.Windows.Visibility.Visible;
            cloudCircleBlueHover1.Visibility = System.Windows.Visibility.Visible;
            cloudCircleBlueHover.Visibility = System.Windows.Visibility.Visible;
        }

        private void cloudPanel_MouseLeave(object sender, MouseEventArgs e) {
            cloudSelectedCircleBlue1.Visibility = System.Windows.Visibility.Visible;
            cloudSelectedCircleBlue.Visibility = System.Windows.Visibility.Visible;
            cloudCircleBlue1.Visibility = System.Windows.Visibility.Visible;
            cloudCircleBlue.Visibility = System.Windows.Visibility.Visible;
            cloudSelectedCircleBlueHover1.Visibility = System.Windows.Visibility.Collapsed;
            cloudSelectedCircleBlueHover.Visibility = System.Windows.Visibility.Collapsed;
            cloudCircleBlueHover1.Visibility = System.Windows.Visibility.Collapsed;
            cloudCircleBlueHover.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e) {
            string channelValue = string.Empty;
            // The choice is read from which visuals are showing; cloudInstallingChecked also
            // counts as cloud, so a selection made during install still applies. Cloud is tested
            // first.
            if (cloudChecked.Visibility == Visibility.Visible || cloudInstallingChecked.Visibility == Visibility.Visible) {
                string eventContent = MetricsData.Instance.GetEventContent("Features.Peer.OldPC.CloudButton", "Pages.OldPCPeerChoosePage", "");
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.CM_ACTION, eventContent, null);
                PublicData.Instance.PeerType = MIGRATE_PEER_TYPE.kMigratePeerCloud;
                channelValue = "cloud";
            }
            else if (newPcChecked.Visibility == Visibility.Visible) {
                string eventContent = MetricsData.Instance.GetEventContent("Features.Peer.OldPC.NewPCButton", "Pages.OldPCPeerChoosePage", "");
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.CM_ACTION, eventContent, null);
                PublicData.Instance.PeerType = MIGRATE_PEER_TYPE.kMigratePeerPC;
                channelValue = "pc";
            }
            // If neither option shows as selected, an empty channel value is still sent and
            // PeerType keeps its earlier value.
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.OLDPC_PEER_CHOOSE, channelValue, null);

            // End subscribers run before NextPage is called.
            if (this.End != null)
                this.End();
            this.NextPage();
        }

    }
}
