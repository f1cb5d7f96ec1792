/*
 * Runs a guide page on the new PC while the cloud client installs. It plays a local guide video
 * with its own play, pause, mute, rewind and seek controls, and shows install progress reported
 * over the named pipe in three rows of step icons. ShowPage subscribes to pipe messages, logs,
 * sends a metrics event and restarts the video and both timers; HidePage undoes these and closes
 * any open finish dialog. Phase messages are mapped to an icon state for rows 1 to 3, and failure
 * flags set by separate failure messages decide which state each phase shows. Final phases show a
 * tip dialog and then close the main window.
 */
using DataMigration.Pages.Comm;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DMigration.NamedPipeProtocol;
using DataMigration.Model;
using MigrationPipe;
using norrevex.WpfControls.ImageButton;
using NLog;
using System.IO;
using System.Windows.Threading;

namespace DataMigration.Pages
{
    /// <summary>
    /// NewPCCloudGuidePage.xaml 的交互逻辑
    /// </summary>
    public partial class NewPCCloudGuidePage : PageBase
    {
        /// <summary>
        /// Icon states for each of the three message rows; Change_MsgImage_State makes exactly one
        /// icon of a row visible for a given state.
        /// </summary>
        private enum ImageState
        {
            Waiting,
            Loading,
            Suc,
            Failed
        }

        /// <summary>
        /// One-second timer that copies the media duration and position into the Progress slider.
        /// It is stopped while paused, while the slider is pressed and after the video ends, so a
        /// tick never overwrites a value the user is dragging.
        /// </summary>
        private DispatcherTimer dispatcherTimer = null;
        /// <summary>
        /// Three-second auto-hide timer for the control panel. ShowControlPanel stops this instance
        /// and replaces it with a new one rather than restarting it.
        /// </summary>
        private DispatcherTimer timer;

        /// <summary>
        /// Set by MouseEnter and MouseLeave on the control panel; while true, timer_Tick leaves the
        /// panel visible and keeps retrying.
        /// </summary>
        private bool _isMouseInControlPanel = false;

        /// <summary>
        /// True from the end of the video until Play or Rewind is clicked; while true,
        /// ShowControlPanel returns at once, so the panel stays hidden behind the Rewind button.
        /// </summary>
        private bool isPlayEnded = false;
        public bool IsLogined = false;

        /// <summary>
        /// Set only by TCP_MIG_UI_INSTALL_DROPBOX_PHASE_FAILED messages ("old" or "new") and read
        /// by later phase messages to pick Failed icons; only ResetDropboxInstallStatus clears
        /// them.
        /// </summary>
        bool _oldPCDropboxInstallFailed = false;
        bool _newPCDropboxInstallFailed = false;

        /// <summary>
        /// Clears both failure flags so that phase messages after a retry show progress again
        /// instead of Failed; BtnRetry_Click calls this before requesting a new install.
        /// </summary>
        public void ResetDropboxInstallStatus()
        {
            this._oldPCDropboxInstallFailed = false;
            this._newPCDropboxInstallFailed = false;
        }

        /// <summary>
        /// Holds the finish tip dialog while ShowDialog is running, so HidePage can close it; it is
        /// set back to null as soon as the dialog returns.
        /// </summary>
        private DropboxInstallFinishTipDlg FinishTipDlg = null;

        /// <summary>
        /// Creates both timers without starting them; ShowPage starts them.
        /// </summary>
        public NewPCCloudGuidePage()
        {
            this.CanGoBack = true;
            InitializeComponent();

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);

            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 3);

            // Passing true makes these handlers run even when the slider has already marked the
            // mouse event as handled, which it does while its thumb is being dragged; without it
            // the seek on release would never happen.
            Progress.AddHandler(Slider.MouseLeftButtonUpEvent, new MouseButtonEventHandler(Slider_MouseLeftButtonUp), true);
            Progress.AddHandler(Slider.MouseLeftButtonDownEvent, new MouseButtonEventHandler(Slider_MouseLeftButtonDown), true);

            // Queued at Background priority, so the source is set after the constructor returns.
            // The source is only set when no video is loaded, and ShowPage repeats the same check.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (!MediaPlayer.HasVideo)
                {
                    MediaPlayer.Source = new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DropboxGuideVideo.mp4"));
                }
            }));
        }

        /// <summary>
        /// Seeks to the slider value cut to whole seconds (12.7 becomes 12 s), then resumes
        /// playback and the sync timer and shows the Pause button. Playback resumes even if the
        /// video was paused before the drag.
        /// </summary>
        private void Slider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MediaPlayer.Position = new TimeSpan(0, 0, (int)Progress.Value);
            MediaPlayer.Play();
            dispatcherTimer.Start();
            Play.Visibility = Visibility.Hidden;
            Pause.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Stops the sync timer first so a tick cannot move the thumb under the user, and pauses
        /// the video until the button is released.
        /// </summary>
        private void Slider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dispatcherTimer.Stop();
            MediaPlayer.Pause();
        }

        /// <summary>
        /// Hides the panel and the cursor only when the mouse is not on the panel; otherwise the
        /// timer keeps firing every 3 s and checks again. Once the panel is hidden the timer stops,
        /// and a later mouse move or focus starts a new one.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (_isMouseInControlPanel == false)
            {
                ControlPanel.Visibility = Visibility.Hidden;
                MediaPlayer.Cursor = Cursors.None;
                timer.Stop();
            }
        }

        /// <summary>
        /// Maximum is set on every tick because NaturalDuration has no TimeSpan until the media has
        /// opened; until then the slider is left alone. For example, a 95.4 s video at 30.2 s gives
        /// Maximum 95.4 and Value 30.2.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (MediaPlayer.Source != null)
            {
                if (MediaPlayer.NaturalDuration.HasTimeSpan)
                {
                    Progress.Minimum = 0;
                    Progress.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    Progress.Value = MediaPlayer.Position.TotalSeconds;
                }
            }
        }

        public override void LoginOut()
        {
            base.LoginOut();
        }

        /// <summary>
        /// Subscribes to pipe messages first so install phase updates reach the rows; HidePage
        /// removes the same handler. Each call restarts the video from zero, starts both timers and
        /// shows the Pause button.
        /// </summary>
        public override void ShowPage()
        {
            status = PageProgressStatus.None;

            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;

            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TCP_MIG_UI_WRITELOG, "NewPCCloudGuidePage_Show", null);

            // Builds the metrics event content for this page and sends it over the pipe.
            var s = MetricsData.Instance.GetEventContent("Pages.NewPCCloudGuidePage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TCP_MIG_UI_SEND_METRICSEVENT, s);

            this.MediaPlayer.Position = new TimeSpan();
            Play.Visibility = Visibility.Hidden;
            Pause.Visibility = Visibility.Visible;
            Rewind.Visibility = Visibility.Hidden;
            isPlayEnded = false;
            if (!MediaPlayer.HasVideo)
            {
                MediaPlayer.Source = new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DropboxGuideVideo.mp4"));
            }
            MediaPlayer.Play();
            dispatcherTimer.Start();
            timer.Start();

            base.ShowPage();

            // Row 0 is always shown as done here and the retry button hidden; rows 1 to 3 change
            // only through pipe messages.
            msg0_Suc.Visibility = Visibility.Visible;
            BtnRetry.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Reverses ShowPage: unsubscribes so later messages no longer change this page, resets the
        /// slider, stops the media and both timers, and closes the finish dialog if one is open.
        /// </summary>
        public override void HidePage()
        {

            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TCP_MIG_UI_WRITELOG, "NewPCCloudGuidePage_Hide", null);

            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;

            Progress.Value = Progress.Minimum;
            MediaPlayer.Stop();
            dispatcherTimer.Stop();
            timer.Stop();

            if (FinishTipDlg != null)
            {
                FinishTipDlg.Close();
                FinishTipDlg = null;
            }

            base.HidePage();
        }

        /// <summary>
        /// Pipe message handler. Every UI change goes through Dispatcher.Invoke, which waits until
        /// the UI thread has run it. Phases are compared by their ToString names, so args may be
        /// the InstallPhase value or its name. The failure flags are written directly, outside the
        /// dispatcher.
        /// </summary>
        void namedPipeClient_CallBackTOUI(int type, object args)
        {
            switch ((TransDataType)type)
            {
                case TransDataType.TCP_MIG_UI_INSTALL_DROPBOX_PHASE:
                    {
                        // Every new-PC phase, whether it reports done or failed, sets row 1 to
                        // Loading unless a "new" failure message came first. The phase name itself
                        // never picks Failed, so a failure phase with no earlier failure message
                        // still shows Loading.
                        if (args.ToString() == InstallPhase.NewPCDropboxUnzipDone.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxSetupDone.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxRegConfigureDone.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxRunningShortCutDone.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxAutoRUNDone.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxSetupOutTimeFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxRegConfigTimeoutFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxRunningShortCutFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxAutoRUNFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxSetupFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxUnzipFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxRegConfigureFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxRunningShortCutTimeoutFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxAutoRUNTimeoutFailed.ToString()
                            || args.ToString() == InstallPhase.NewPCDropboxSetupTimeoutFailed.ToString())
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                            {
                                if (!_newPCDropboxInstallFailed)
                                {
                                    Change_MsgImage_State(1, ImageState.Loading);
                                    Change_MsgImage_State(2, ImageState.Waiting);
                                    Change_MsgImage_State(3, ImageState.Waiting);
                                }
                                else
                                {
                                    Change_MsgImage_State(1, ImageState.Failed);
                                    Change_MsgImage_State(2, ImageState.Failed);
                                    Change_MsgImage_State(3, ImageState.Failed);
                                    BtnRetry.Visibility = Visibility.Visible;
                                }
                            }));
                        }
                        else if (args.ToString() == InstallPhase.OldPCDropboxUploadingLogInfoDone.ToString()
                            || args.ToString() == InstallPhase.OldPCDropboxUnzipDone.ToString()
                            || args.ToString() == InstallPhase.OldPCDropboxSetupDone.ToString()
                            || args.ToString() == InstallPhase.OldPCDropboxRegConfigureDone.ToString()
                            || args.ToString() == InstallPhase.OldPCDropboxRunningShortCutDone.ToString()
                            || args.ToString() == InstallPhase.OldPCDropboxAutoRUNDone.ToString())
                        {
                            // An old-PC phase means row 1 is done and row 2 is in progress; if an
                            // "old" failure message came first, rows 2 and 3 show Failed and Retry
                            // appears.
                            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                            {
                                if (!_oldPCDropboxInstallFailed)
                                {
                                    Change_MsgImage_State(1, ImageState.Suc);
                                    Change_MsgImage_State(2, ImageState.Loading);
                                    Change_MsgImage_State(3, ImageState.Waiting);
                                }
                                else
                                {
                                    Change_MsgImage_State(1, ImageState.Suc);
                                    Change_MsgImage_State(2, ImageState.Failed);
                                    Change_MsgImage_State(3, ImageState.Failed);
                                    BtnRetry.Visibility = Visibility.Visible;
                                }
                            }));
                        }
                        else if (args.ToString() == InstallPhase.AllConfigureDone.ToString()
                            || args.ToString() == InstallPhase.SetDropboxHardLinkMarkFailed.ToString()
                            || args.ToString() == InstallPhase.DropboxInstallInterruptedFromOldPC.ToString()
                            || args.ToString() == InstallPhase.DropboxInstallInterruptedFromNewPC.ToString())
                        {
                            // Final phases mark all rows done, then pick one of three tips in this
                            // order: install action already done, interrupted from either PC, or
                            // finished but not running. Every branch shows a modal dialog and then
                            // closes the main window. Because ShowDialog runs inside Invoke, the
                            // pipe callback stays blocked until OK is clicked.
                            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                            {
                                Change_MsgImage_State(1, ImageState.Suc);
                                Change_MsgImage_State(2, ImageState.Suc);
                                Change_MsgImage_State(3, ImageState.Suc);
                                BtnRetry.Visibility = Visibility.Hidden;

                                // Checked first, so an interruption phase arriving while this flag
                                // is true shows the finish tip, not the running tip.
                                if (PublicData.Instance.HasDropboxInstallActionDone == true)
                                {
                                    FinishTipDlg = new DropboxInstallFinishTipDlg(DataMigration.Properties.Resources.GuidePage_DropboxInstallFinishTips, "", DataMigration.Properties.Resources.ButtonText_Ok);
                                    FinishTipDlg.Owner = MainWindow;
                                    FinishTipDlg.ShowDialog();
                                    FinishTipDlg = null;

                                    PublicData.Instance.ExitDirectly = true;
                                    this.MainWindow.Close();
                                }
                                else if (args.ToString() == InstallPhase.DropboxInstallInterruptedFromOldPC.ToString()
                                    || args.ToString() == InstallPhase.DropboxInstallInterruptedFromNewPC.ToString())
                                {
                                    FinishTipDlg = new DropboxInstallFinishTipDlg(DataMigration.Properties.Resources.GuidePage_DropboxRunningTips, "", DataMigration.Properties.Resources.ButtonText_Ok);
                                    FinishTipDlg.Owner = MainWindow;
                                    FinishTipDlg.ShowDialog();
                                    FinishTipDlg = null;

                                    PublicData.Instance.ExitDirectly = true;
                                    this.MainWindow.Close();
                                }
                                else
                                {
                                    FinishTipDlg = new DropboxInstallFinishTipDlg(DataMigration.Properties.Resources.GuidePage_DropboxInstallFinishNotRunningTip
                                    , ""
                                    , DataMigration.Properties.Resources.ButtonText_Ok);
                                    FinishTipDlg.Owner = MainWindow;
                                    FinishTipDlg.ShowDialog();
                                    FinishTipDlg = null;

                                    // Only this branch sends TCP_MIG_UI_EXITCOPY before closing
                                    // the window.
                                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TCP_MIG_UI_EXITCOPY, null, null);
                                    PublicData.Instance.ExitDirectly = true;
                                    this.MainWindow.Close();
                                }
                            }));
                        }
                    }
                    break;
                // Only records which side failed; the icons change on the next phase message. Any
                // argument other than "new" or "old" is ignored.
                case TransDataType.TCP_MIG_UI_INSTALL_DROPBOX_PHASE_FAILED:
                    {
                        if (args.ToString() == "new")
                        {
                            _newPCDropboxInstallFailed = true;
                        }
                        else if (args.ToString() == "old")
                        {
                            _oldPCDropboxInstallFailed = true;
                        }
                    }
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Stops both timers, hides the panel and shows Rewind. Setting isPlayEnded keeps mouse
        /// moves from bringing the panel back until Play or Rewind is clicked.
        /// </summary>
        private void Element_MediaEnded(object sender, RoutedEventArgs e)
        {
            dispatcherTimer.Stop();
            timer.Stop();
            Rewind.Visibility = Visibility.Visible;
            ControlPanel.Visibility = Visibility.Hidden;
            isPlayEnded = true;
        }

        /// <summary>
        /// Resumes from the current position; clearing isPlayEnded lets ShowControlPanel work
        /// again.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Play();
            dispatcherTimer.Start();
            Play.Visibility = Visibility.Hidden;
            Pause.Visibility = Visibility.Visible;
            isPlayEnded = false;
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Pause();
            dispatcherTimer.Stop();
            Play.Visibility = Visibility.Visible;
            Pause.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Mute sets the volume to 0, and Unmute always restores it to 1.0 rather than any earlier
        /// level.
        /// </summary>
        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Volume = 0.0;
            Mute.Visibility = Visibility.Hidden;
            Unmute.Visibility = Visibility.Visible;
        }

        private void Unmute_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Volume = 1.0;
            Mute.Visibility = Visibility.Visible;
            Unmute.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Restarts from zero and shows the panel, but does not start the auto-hide timer; the next
        /// mouse move or focus starts it.
        /// </summary>
        private void Rewind_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Position = new TimeSpan();
            MediaPlayer.Play();
            dispatcherTimer.Start();
            Rewind.Visibility = Visibility.Hidden;
            ControlPanel.Visibility = Visibility.Visible;
            isPlayEnded = false;
        }

        private void ControlPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            _isMouseInControlPanel = true;
        }

        private void ControlPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            _isMouseInControlPanel = false;
        }

        /// <summary>
        /// Each move restarts the 3 s hide countdown and brings back the arrow cursor that
        /// timer_Tick hid.
        /// </summary>
        private void MediaPlayer_MouseMove(object sender, MouseEventArgs e)
        {
            ShowControlPanel();

            MediaPlayer.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Hides all four icons of the chosen row, then shows the one for the state. Values 1 and 2
        /// select those rows, and any other value, 0 included, changes row 3. For example, (2,
        /// Loading) leaves only msg2_Loading visible.
        /// </summary>
        private void Change_MsgImage_State(int gridNum, ImageState to)
        {
            if (gridNum == 1)
            {
                msg1_Waiting.Visibility = Visibility.Hidden;
                msg1_Failed.Visibility = Visibility.Hidden;
                msg1_Loading.Visibility = Visibility.Hidden;
                msg1_Suc.Visibility = Visibility.Hidden;
                switch (to)
                {
                    case ImageState.Waiting:
                        msg1_Waiting.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Loading:
                        msg1_Loading.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Suc:
                        msg1_Suc.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Failed:
                        msg1_Failed.Visibility = Visibility.Visible;
                        break;
                    default: break;
                }
            }
            else if (gridNum == 2)
            {
                msg2_Waiting.Visibility = Visibility.Hidden;
                msg2_Failed.Visibility = Visibility.Hidden;
                msg2_Loading.Visibility = Visibility.Hidden;
                msg2_Suc.Visibility = Visibility.Hidden;
                switch (to)
                {
                    case ImageState.Waiting:
                        msg2_Waiting.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Loading:
                        msg2_Loading.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Suc:
                        msg2_Suc.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Failed:
                        msg2_Failed.Visibility = Visibility.Visible;
                        break;
                    default: break;
                }
            }
            else
            {
                msg3_Waiting.Visibility = Visibility.Hidden;
                msg3_Failed.Visibility = Visibility.Hidden;
                msg3_Loading.Visibility = Visibility.Hidden;
                msg3_Suc.Visibility = Visibility.Hidden;
                switch (to)
                {
                    case ImageState.Waiting:
                        msg3_Waiting.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Loading:
                        msg3_Loading.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Suc:
                        msg3_Suc.Visibility = Visibility.Visible;
                        break;
                    case ImageState.Failed:
                        msg3_Failed.Visibility = Visibility.Visible;
                        break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// When logged in, hides Retry, clears the failure flags and asks over the pipe for a new
        /// install; otherwise opens the sign-in page. The cast requires MainWindow to be a
        /// DropboxWindow and throws InvalidCastException if it is not.
        /// </summary>
        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            if (PublicData.Instance.IsDropboxLoggedIn == true)
            {
                BtnRetry.Visibility = Visibility.Hidden;
                ResetDropboxInstallStatus();
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TCP_MIG_UI_RETRY_INSTALL_DROPBOX, null, null);
            }
            else
            {
                GoToPage(((DropboxWindow)MainWindow).newPCCloudSignInPage);
            }
        }

        /// <summary>
        /// Keyboard focus on the player or its controls shows the panel like a mouse move does, but
        /// does not restore the cursor.
        /// </summary>
        private void MediaPlayer_OnGotFocus(object sender, RoutedEventArgs e)
        {
            ShowControlPanel();
        }

        private void PlayControl_OnGotFocus(object sender, RoutedEventArgs e)
        {
            ShowControlPanel();
        }

        /// <summary>
        /// Does nothing after the video has ended. Otherwise it stops the current timer and starts
        /// a fresh 3 s one, so the panel hides 3 s after the latest move or focus. The stopped
        /// timer keeps its Tick handler but never fires again.
        /// </summary>
        private void ShowControlPanel()
        {
            if (isPlayEnded == true)
            {
                return;
            }

            timer.Stop();
            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 3);
            timer.Start();
            ControlPanel.Visibility = Visibility.Visible;
        }
    }
}
