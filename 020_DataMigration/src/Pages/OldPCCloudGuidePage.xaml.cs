/*
 * Plays a guide video in a manually loaded MediaElement and drives its control bar with two
 * DispatcherTimers. A one-second timer copies the video's length and position into the Progress
 * slider while the video plays. A three-second timer hides the bar and the cursor once the mouse
 * has stopped moving and is outside the bar. ShowPage subscribes to the named pipe, reports the
 * page and a metrics event, then rewinds and starts the video; HidePage undoes each of these, so
 * the two calls must come in pairs. Pressing the slider pauses the video, releasing it seeks, and
 * when the video ends the bar is swapped for a replay panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DataMigration.Model;
using DataMigration.ViewModel;
using GalaSoft.MvvmLight.Command;
using DMigration.NamedPipeProtocol;
using MigrationPipe;
using System.Windows.Threading;
using Evritra.DropboxAPI.Log;

namespace DataMigration.Pages
{
    /// <summary>
    /// OldPCCloudGuidePage.xaml 的交互逻辑
    /// </summary>
    public partial class OldPCCloudGuidePage : PageBase
    {
        /// <summary>
        /// Refreshes the slider once a second; it is started and stopped together with playback, so
        /// the slider stays still while the video is paused.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Auto-hide countdown for the control bar; MediaPlayer_MouseMove replaces it with a new
        /// instance on every mouse move.
        /// </summary>
        private DispatcherTimer timer;

        public OldPCCloudGuidePage()
        {
            this.CanGoBack = true;
            InitializeComponent();
            this.dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            this.dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            this.dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            this.timer = new System.Windows.Threading.DispatcherTimer();
            this.timer.Tick += new EventHandler(timer_Tick);
            this.timer.Interval = new TimeSpan(0, 0, 3);
            // Passing true for handledEventsToo is needed because the Slider handles its own mouse
            // button events; without it these two handlers would never run.
            Progress.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(Slider_MouseLeftButtonUp), true);
            Progress.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(Slider_MouseLeftButtonDown), true);
        }

        private void Slider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The seek uses the slider value truncated to whole seconds, so 12.8 seeks to 0:00:12;
            // playback then resumes even if the video was paused before the drag.
            MediaPlayer.Position = new TimeSpan(0, 0, (int)Progress.Value);
            MediaPlayer.Play();
            dispatcherTimer.Start();
            Play.Visibility = Visibility.Hidden;
            Pause.Visibility = Visibility.Visible;
        }

        void Slider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The refresh timer is stopped first so that a tick cannot overwrite the slider value
            // while the user is dragging it.
            this.dispatcherTimer.Stop();
            MediaPlayer.Pause();
        }

        /// <summary>
        /// Set by the control bar's MouseEnter and MouseLeave handlers and read only by the
        /// auto-hide tick.
        /// </summary>
        private bool _isMouseInControlPanel;

        private void timer_Tick(object sender, EventArgs e)
        {
            // While the mouse is over the bar, the timer keeps running and the check repeats every
            // three seconds; the timer stops only after the bar is hidden.
            if (!_isMouseInControlPanel)
            {
                ControlPanel.Visibility = Visibility.Hidden;
                MediaPlayer.Cursor = Cursors.None;
                timer.Stop();
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // NaturalDuration has no TimeSpan until the media has opened, so early ticks leave the
            // slider unchanged; for a 95-second video at 40 seconds, the range becomes 0 to 95 and
            // the value 40.
            if (MediaPlayer.Source != null)
                if (MediaPlayer.NaturalDuration.HasTimeSpan)
                {
                    Progress.Minimum = 0;
                    Progress.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    Progress.Value = MediaPlayer.Position.TotalSeconds;
                }
        }


        public override void LoginOut()
        {
            base.LoginOut();
        }

        public override void GoBack()
        {
            GoToPage(((MainWindow)this.MainWindow).oldPCPeerChoosePage);
        }

        public override void ShowPage()
        {
            this.status = PageProgressStatus.DoNotingProcess;
            // This subscription must be removed by HidePage; showing the page twice without hiding
            // it would deliver each message twice.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += new MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.OnShowPage, "OldPCCloudGuidePage_Show");

            string content = DataMigration.Model.MetricsData.Instance.GetEventContent("Page.OldPCCloudGuidePage", "Page.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TransDataCMD_MetricsLog, content);

            // Each visit restarts the video from the beginning and resets the buttons to the
            // playing state, whatever state the last visit left them in.
            MediaPlayer.Position = TimeSpan.Zero;
            Play.Visibility = Visibility.Hidden;
            Pause.Visibility = Visibility.Visible;
            ReplayPanel.Visibility = Visibility.Hidden;
            MediaPlayer.Play();
            this.dispatcherTimer.Start();
            // Starts the auto-hide countdown, so the bar disappears three seconds after the page
            // appears unless the mouse is over it.
            timer.Start();
            base.ShowPage();
        }

        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.OnShowPage, "OldPCCloudGuidePage_Hide");
            // Removal works with a new delegate instance because delegates compare equal when they
            // have the same target and method.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= new MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            // Stop also resets the position to the start, and the slider is reset to match.
            MediaPlayer.Stop();
            Progress.Value = this.Progress.Minimum;
            this.dispatcherTimer.Stop();
            timer.Stop();
            base.HidePage();
        }

        /// <summary>
        /// Every message type falls to the default branch and is ignored.
        /// </summary>
        void namedPipeClient_CallBackTOUI(int type, object args)
        {
            TransDataType eventType = (TransDataType)type;
            switch (eventType)
            {
                default:
                    break;
            }
        }

        /// <summary>
        /// Both timers stop, so nothing shows the bar again or moves the slider until Rewind_Click
        /// restarts playback.
        /// </summary>
        private void Element_MediaEnded(object sender, RoutedEventArgs e)
        {
            this.dispatcherTimer.Stop();
            timer.Stop();
            ReplayPanel.Visibility = Visibility.Visible;
            ControlPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Play and Pause share column 0, and only one of them is visible at a time.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Play();
            this.dispatcherTimer.Start();
            Play.Visibility = Visibility.Hidden;
            Pause.Visibility = Visibility.Visible;
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Pause();
            this.dispatcherTimer.Stop();
            Pause.Visibility = Visibility.Hidden;
            Play.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Mute and Unmute share column 1; muting sets the volume to 0 and unmuting sets it to full
        /// volume, 1.0.
        /// </summary>
        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Volume = 0;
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
        /// Replays from the start and restores the control bar; the auto-hide timer is not
        /// restarted here, so the bar stays visible until the next mouse move over the video starts
        /// a countdown.
        /// </summary>
        private void Rewind_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Position = TimeSpan.Zero;
            MediaPlayer.Play();
            this.dispatcherTimer.Start();
            ReplayPanel.Visibility = Visibility.Hidden;
            ControlPanel.Visibility = Visibility.Visible;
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
        /// Each move stops the current timer and starts a new one, so the three-second countdown
        /// always counts from the last movement; the bar and the arrow cursor are shown again right
        /// away.
        /// </summary>
        private void MediaPlayer_MouseMove(object sender, MouseEventArgs e)
        {
            timer.Stop();
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 3);
            timer.Start();
            ControlPanel.Visibility = Visibility.Visible;
            MediaPlayer.Cursor = Cursors.Arrow;
        }
    }
}
