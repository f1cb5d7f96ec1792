/*
 * Runs the new-computer pairing page. The user types a code of at least four characters; the code
 * is hashed and sent over a named pipe to a backend that scans the local network. When the user is
 * signed in, a cloud monitor also looks up the old computer's addresses and forwards them through
 * the same pipe. Pipe replies reach namedPipeClient_CallBackTOUI, which hands them to handlers
 * that update the shared PublicData state, send metrics and redraw the page through
 * ShowPagePairingStatus. ShowPage subscribes to the pipe and starts network polling, and HidePage
 * must undo both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvvoVik.EvritraAccountUKI;
using EvvoVik.View.Container;
using DataMigration.Helper.Discovery;
using DataMigration.Model;
using DataMigration.Properties;
using DataMigration.ViewModel;
using DataMigration.Helper;
using PCMigrator.Utilities.Helper;
using NativeWifi;
using CommonModel.Models;
using MigrationPipe;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities;

namespace DataMigration.Pages
{
    /// <summary>
    /// NewPCDiscoveryPage.xaml 的交互逻辑
    /// </summary>
    public partial class NewPCDiscoveryPage : PageBase
    {
        private UIElement willHideConnTips;
        private const int intervalMilliseconds_RotateTransform = 100;
        /// <summary>
        /// True while the code box is empty. PinCode_inputFinish and OnClickHereClick read it to
        /// choose which abandonment reason to record in PinPairDrop_LastResult.
        /// </summary>
        private bool noPinInput = true;
        /// <summary>
        /// Every 500 ms this timer polls the Wi-Fi and network state. It runs only between ShowPage
        /// and HidePage.
        /// </summary>
        private DispatcherTimer networkCheckTimer;
        /// <summary>
        /// Every 500 ms this timer redraws the animated dots after the connecting text. StartSearch
        /// starts it and StopSearch stops it.
        /// </summary>
        private DispatcherTimer pairingTimer;
        /// <summary>
        /// This timer gives the cloud path 10 seconds after the first address list arrives. If it
        /// fires, the attempt is shown as failed.
        /// </summary>
        private DispatcherTimer cloudPairTimer;
        /// <summary>
        /// Guards against restarting cloudPairTimer on every address-list update. Without it, each
        /// update would push the 10 second deadline back.
        /// </summary>
        private bool isCloudPairTimerRunning = false;
        /// <summary>
        /// The next number of dots to draw, cycling 1, 2, 3.
        /// </summary>
        private int connectingDotCount = 1;
        /// <summary>
        /// These three fields are filled from the first three '|' fields of the old computer's info
        /// message. They stay empty until that message arrives.
        /// </summary>
        public string OldPCUserName = string.Empty;
        public string OldPCMachineModel = string.Empty;
        public string OldPCSystem = string.Empty;
        private bool _isCanceled;
        /// <summary>
        /// The current cloud monitor. Every new start cancels the previous one, so only one monitor
        /// raises events into this page at a time.
        /// </summary>
        private UKIMonitorOnNewPC ukiMonitor;

        // prompt user for choice when pairing timeout occurs
        private NewPage.ParingTimeout mParingTimeoutDlg;

        /// <summary>
        /// Set once an error state has been drawn. Further error states are then ignored until
        /// Default, Pairing or Succeeded clears it, so the first error stays on screen.
        /// </summary>
        private bool hasGotPairError = false;

        /// <summary>
        /// The page states that ShowPagePairingStatus draws. NoNetwork is drawn but never stored as
        /// lastPairingStatus, so recovery returns to the state that was showing before the network
        /// dropped.
        /// </summary>
        private enum PairingStatus
        {
            Default,
            NoNetwork,
            PinError,   // wrong pin
            Pairing,
            Failed,
            CannotFindOldPCFromLID,
            /// <summary>
            /// Drawn when the backend reports that the old computer is offline and the user is not
            /// signed in.
            /// </summary>
            PinPairingTimeout,
            EvritraIDParingTimeout,
            PinConnectFailed,
            EvritraIDConnectFailed,
            Succeeded,
        }

        /// <summary>
        /// Fires once, stayed_time milliseconds after ShowPage, to record that the user stayed on
        /// the page without typing a code.
        /// </summary>
        private DispatcherTimer pinPairDropTimer;
        /// <summary>
        /// Tells PinCode_inputFinish whether an empty code box counts as "stayed" or "not stayed".
        /// </summary>
        private bool passedDropTime = false;
        private bool clickedTheLink = false;

        /// <summary>
        /// Creates all timers up front. They are only started later, so building the page has no
        /// effect on the network or the pipe.
        /// </summary>
        public NewPCDiscoveryPage()
        {
            InitializeComponent();
            PinCode.inputFinish += PinCode_inputFinish;

            networkCheckTimer = new DispatcherTimer();
            networkCheckTimer.Interval = TimeSpan.FromMilliseconds(500);
            networkCheckTimer.Tick += NetworkCheckTimer_Tick;

            pairingTimer = new DispatcherTimer();
            pairingTimer.Interval = TimeSpan.FromMilliseconds(500);
            pairingTimer.Tick += PairingTimer_Tick;
            cloudPairTimer = new DispatcherTimer();
            cloudPairTimer.Interval = TimeSpan.FromMilliseconds(10000);
            cloudPairTimer.Tick += CloudPairTimer_Tick;

            delayNextPagetimer = new DispatcherTimer();
            delayNextPagetimer.Interval = TimeSpan.FromMilliseconds(2000);
            delayNextPagetimer.Tick += NavigateToNextPage;

            pinPairDropTimer = new DispatcherTimer();
            // The interval is read once, here, so a later change to stayed_time does not affect
            // this page instance.
            pinPairDropTimer.Interval = TimeSpan.FromMilliseconds(PublicData.Instance.stayed_time);
            pinPairDropTimer.Tick += PinPairDropTimer_Tick;
            this.CanGoBack = true;
            this.status = DMigration.NamedPipeProtocol.PageProgressStatus.SelectNewPC;
            NavigateBar.navigationBarType = UserControls.NavigationBarType.NewPCStep1;
        }
        /// <summary>
        /// One-shot. If the user has neither clicked the help link nor typed anything by the time
        /// it fires, the abandonment reason becomes "stayed without a code".
        /// </summary>
        private void PinPairDropTimer_Tick(object sender, EventArgs e)
        {
            pinPairDropTimer.Stop();
            passedDropTime = true;
            if (!clickedTheLink && noPinInput)
            {
                PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.noclick_nopin_stayed;
            }
        }
        /// <summary>
        /// Prefers the SSID of a connected Wi-Fi interface as proof of network. Otherwise it falls
        /// back to IsNetworkAvailable, so a wired-only machine still counts as online.
        /// </summary>
        private void NetworkCheckTimer_Tick(object sender, EventArgs e)
        {
            Collection<String> ssidList = new Collection<string>();

            try
            {
                if (PublicData.Instance.WLAN != null)
                {
                    foreach (WlanClientHelper.WlanInterface wlanIface in PublicData.Instance.WLAN.Interfaces)
                    {
                        Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                        // The SSID is decoded as ASCII over exactly SSIDLength bytes of the fixed
                        // buffer. For example, a length of 4 reads only the first four bytes and
                        // ignores the rest of the array.
                        ssidList.Add(new string(Encoding.ASCII.GetChars(ssid.SSID, 0, (int)ssid.SSIDLength)));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading Wi-Fi details does not stop the check; the generic
                // interface test decides instead.
                LogHelper.LogDebug(PageBase.Logger, "exception when get current connected wifi ssid{0}", ex.Message);
                bool available = this.IsNetworkAvailable();
                WifiAvailable(available);
                return;
            }

            if (ssidList.Count > 0)
            {
                WifiAvailable(true);
                // WifiAvailable(true) sets the generic LAN text first. This assignment must come
                // after it so that the SSID replaces that text.
                this.CurrentNetwork.Text = ssidList[0];    // just display the first wifi name only
            }
            else
            {
                bool available = this.IsNetworkAvailable();
                WifiAvailable(available);
            }
        }

        /// <summary>
        /// Cycles the dot text through ".", "..", "...". For example, when the count is 3 it draws
        /// "..." and moves to 4, and the next tick resets it to 1 and draws ".".
        /// </summary>
        private void PairingTimer_Tick(object sender, EventArgs e)
        {
            string dots = string.Empty;
            if (connectingDotCount > 3)
            {
                connectingDotCount = 1;
            }
            for (int i = 0; i < connectingDotCount; i++)
            {
                dots += ".";
            }
            this.TipConnectingDots.Text = dots;
            connectingDotCount++;
        }

        /// <summary>
        /// Sends a key built from the code plus the lowercased account name, so the same code gives
        /// a different key per account.
        /// </summary>
        private void OnUpdatePinCode(PinCode pinCode)
        {
            string code = pinCode.Code;
            // Codes shorter than four characters are treated as incomplete and send nothing.
            if (code.Length < 4)
                return;

            LogHelper.LogDebug("<--cld-dis-->PinCode Changed");

            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageAccountKey, GenerateKey(code + LoginOutDlgViewModel.Instance.EvritraIDAccountPlainText.ToLower()));
        }
        /// <summary>
        /// Forwards the old computer's addresses from the cloud monitor to the backend and starts
        /// the cloud deadline on the first update.
        /// </summary>
        private void OnUpdateIPList(List<uint> ipInfo)
        {
            LogHelper.LogDebug("<--cld-dis-->IpList Changed: {0}", JsonHelper.ToJson(ipInfo));

            // Removes this machine's own addresses so the backend never tries to pair with itself.
            // For example, if the list holds A, B, C and B is local, only A and C are sent.
            List<uint> localIpList = CommonMethod.GetLocalIPList();

            // filter out local ip content, pass others to C++
            var filteredList = ipInfo.Where(item => !localIpList.Contains(item));
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageUKIIPList, filteredList);
            if (!isCloudPairTimerRunning)
            {
                this.cloudPairTimer.Start();
                isCloudPairTimerRunning = true;
            }
        }

        #region Network
        private bool connected;

        private bool Connected
        {
            get
            {
                return connected;
            }
            set
            {
                connected = value;
            }
        }

        /// <summary>
        /// Acts only on changes for the status pane. The networkLost flag makes sure the redraw and
        /// the metric are sent once per transition, not on every 500 ms tick.
        /// </summary>
        private void WifiAvailable(bool available)
        {
            if (available)
            {
                this.PinCodeInput.IsEnabled = true;
                this.Img_NoWifi.Visibility = Visibility.Collapsed;
                this.Img_Wifi.Visibility = Visibility.Visible;
                // If the style resource is missing, the previous style stays and only the text
                // changes.
                Style style = Application.Current.Resources["currentNetworkText"] as Style;
                if (style != null)
                {
                    this.CurrentNetwork.Style = style;
                }
                this.CurrentNetwork.Text = Properties.Resources.CurrentNetworkLAN;

                // Redraws lastPairingStatus while networkLost is still true. This lets
                // ShowPagePairingStatus get past its hasGotPairError gate and call
                // ProcessRecoveredNetwork. Clearing the flag first would skip both.
                if (networkLost)
                {
                    // recovery
                    this.ShowPagePairingStatus(lastPairingStatus);
                    networkLost = false;
                    MetricsData.Instance.Send("NewPCNetworkDetect", "1", string.Empty, "success, network recovered");
                }
            }
            else
            {
                this.PinCodeInput.IsEnabled = false;
                this.Img_NoWifi.Visibility = Visibility.Visible;
                this.Img_Wifi.Visibility = Visibility.Collapsed;
                Style style = Application.Current.Resources["currentNetworkText2"] as Style;
                if (style != null)
                {
                    this.CurrentNetwork.Style = style;
                }
                this.CurrentNetwork.Text = Properties.Resources.NoAvailableNetwork;
                // On the first lost tick, the current status is kept in lastPairingStatus, because
                // ShowPagePairingStatus never stores NoNetwork.
                if (!networkLost)
                {
                    this.ShowPagePairingStatus(PairingStatus.NoNetwork);
                    networkLost = true;
                    MetricsData.Instance.Send("NewPCNetworkDetect", "1", string.Empty, "success, no network");
                }
            }
        }

        /// <summary>
        /// Needs at least one interface that is up, is not a tunnel or loopback, has no "virtual"
        /// in its description (in any case), and has both sent and received bytes. An adapter that
        /// is up but has sent zero bytes does not count.
        /// </summary>
        private bool IsNetworkAvailable()
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface nic in nics)
                {
                    if ((nic.OperationalStatus == OperationalStatus.Up)
                        && (nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        && (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        && (String.IsNullOrEmpty(nic.Description)
                        || !nic.Description.ToLower().Contains("virtual")))
                    {
                        IPv4InterfaceStatistics Statistics = nic.GetIPv4Statistics();
                        if ((Statistics.BytesReceived > 0) && (Statistics.BytesSent > 0))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Starts at DateTime.MinValue, so the first call to IsSencondTimeToSend always sees a huge
        /// gap and returns false.
        /// </summary>
        private DateTime lastOncannot_findPC;
        /// <summary>
        /// Returns true if the previous call was at most 3 seconds ago, and always records the
        /// current time. Calls at 0 s, 2 s and 10 s give false, true, false. Calls at 0 s, 2 s and
        /// 4 s give false, true, true, because each call moves the reference point.
        /// </summary>
        private bool IsSencondTimeToSend()
        {
            bool IsSecond = false;
            DateTime nowtime = DateTime.Now;
            if ((nowtime - lastOncannot_findPC).TotalSeconds <= 3)
            {
                IsSecond = true;
            }
            lastOncannot_findPC = nowtime;
            return IsSecond;
        }

        /// <summary>
        /// Handles the backend's "old computer offline" message. The work runs on the UI thread
        /// through a blocking Invoke, so the pipe caller waits until the page has updated.
        /// </summary>
        private void OnCannotFindOldPC()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                PinCode.EnablePinCodeInput();
                // Only when the user is not signed in does the page stop scanning, show the
                // timeout state and point the user to cloud sign-in. When signed in, scanning
                // continues and only the metric is recorded.
                if (!PublicData.Instance.IsLoggedIn)
                {
                    this.StopSearch();
                    this.ShowPagePairingStatus(PairingStatus.PinPairingTimeout);

                    // display tooltip
                    MainWindow mainWindow = (MainWindow)this.MainWindow;
                    mainWindow.ShowEvritraLoginTooltip(true);
                    // Repeated offline messages within 3 seconds of each other are reported only
                    // once.
                    if (!IsSencondTimeToSend())
                    {
                        MetricsData.Instance.Send(PublicData.Instance.NewPCPaired_EventName, "1", string.Empty, PublicData.Instance.cannot_find_oldpc_byudp_no_login_lenovoid);
                        PublicData.Instance.New_PairingResult_ReportStatus = 1;
                        PublicData.Instance.New_Pairing_LastResult = PublicData.Instance.cannot_find_oldpc_byudp_no_login_lenovoid;
                    }
                }
                else
                {
                    if (!IsSencondTimeToSend())
                    {
                        MetricsData.Instance.Send(PublicData.Instance.NewPCPaired_EventName, "1", string.Empty, PublicData.Instance.cannot_find_oldpc_byudp_logined_lenovoid);
                        PublicData.Instance.New_PairingResult_ReportStatus = 1;
                        PublicData.Instance.New_Pairing_LastResult = PublicData.Instance.cannot_find_oldpc_byudp_logined_lenovoid;
                    }
                }
                // Runs for both branches, so any offline message marks the abandonment reason as a
                // connection failure.
                PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.connect_failed;
            }));
        }

        /// <summary>
        /// Drops the cloud monitor before the base sign-out, so no cloud events reach the page
        /// after the account is gone.
        /// </summary>
        public override void LoginOut()
        {
            ukiMonitor?.Cancel();
            ukiMonitor = null;
            this.CanGoBack = true;
            base.LoginOut();
        }

        public override void GoBack()
        {
            // If a session is already up, it is cancelled in the backend before navigating back,
            // so the old computer is not left paired.
            if (PublicData.Instance.IsConnected)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageSessionOper, (int)DMigration.NamedPipeProtocol.SessionOperType.CancelSession);
            }

            this.Navigator.Back();
        }

        public event Action End;

        /// <summary>
        /// Resets the shared pairing and reporting state, wires the pipe, sends page-shown logs,
        /// redraws the page as Default and starts network polling.
        /// </summary>
        public override void ShowPage()
        {
            PublicData.Instance.TransferStatus = DMigration.NamedPipeProtocol.TransferStatuses.TransferStatus_NewWaitConnection;
            PublicData.Instance.HasCancelledSearching = false;

            // These start as "entered the page but never finished typing a code". Later steps
            // overwrite them, so leaving early reports this value.
            PublicData.Instance.New_PairingResult_ReportStatus = 1;
            PublicData.Instance.New_Pairing_LastResult = PublicData.Instance.enter_pincode_page_but_never_finish_input_pincode;

            // passedDropTime is cleared just after Start. That is still before any tick, because
            // ticks run later on this same UI thread.
            pinPairDropTimer.Start();
            passedDropTime = false;
            clickedTheLink = false;
            PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.noclick_nopin_notstayed;
            PublicData.Instance.PinPairPage_Drop_ReportStatus = 1;
            // Runs the empty-code path: noPinInput becomes true, IsInputFinished becomes false,
            // and with no link click and no dwell, the reason becomes "not stayed".
            PinCode_inputFinish("");

            // A new delegate wrapping the same method is removed by the matching line in HidePage.
            // Calling ShowPage twice without HidePage would deliver every message twice.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += new MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            String eventContent = MetricsData.Instance.GetEventContent("Pages.NewPCDiscoveryPage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageMetricsContent, eventContent);
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageStepLog, "NewPCDiscoveryPage_Show");
            base.ShowPage();
            PublicData.Instance.Scanned = false;

            this.ShowPagePairingStatus(PairingStatus.Default);

            // The code box is cleared at Background priority after the current layout work, not
            // right away.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // clear pincode on page show
                this.PinCode.clearInput();
            }));

            this.networkCheckTimer.Start();
        }

        /// <summary>
        /// Undoes ShowPage: hides the sign-in tip, cancels the cloud monitor, closes any timeout
        /// dialog, clears the code, unsubscribes from the pipe and stops network polling.
        /// </summary>
        public override void HidePage()
        {
            MainWindow mainWindow = (MainWindow)this.MainWindow;
            mainWindow.ShowEvritraLoginTooltip(false);
            ukiMonitor?.Cancel();
            ukiMonitor = null;
            // Errors from closing the dialog are swallowed so the rest of the hide sequence still
            // runs.
            try
            {
                mParingTimeoutDlg?.Close();
                mParingTimeoutDlg = null;
            }
            catch
            {
                ;
            }

            this.PinCode.clearInput();
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageStepLog, "NewPCDiscoveryPage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= new MessageReceivedHandler(namedPipeClient_CallBackTOUI);

            DataMigration.Utilities.Helper.RegisterHelper.IsChinaGeo();
            this.networkCheckTimer.Stop();
            this.delayNextPagetimer.Stop();
            base.HidePage();

            Connected = true;
        }

        #region OnPairingEvents
        /// <summary>
        /// Stops the scan and the cloud monitor on the calling thread, then redraws the error on
        /// the UI thread before recording the reason.
        /// </summary>
        private void OnReceivePinCodeError()
        {
            this.StopSearch();
            ukiMonitor?.Cancel();
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                this.ShowPagePairingStatus(PairingStatus.PinError);
            }));
            MetricsData.Instance.Send(PublicData.Instance.NewPCPaired_EventName, "1", string.Empty, PublicData.Instance.udp_received_pincode_error);
            PublicData.Instance.New_PairingResult_ReportStatus = 1;
            PublicData.Instance.New_Pairing_LastResult = PublicData.Instance.udp_received_pincode_error;
            PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.connect_failed;
        }

        /// <summary>
        /// Makes sure the incompatible-version dialog appears at most once per pairing attempt.
        /// StartPairing resets it.
        /// </summary>
        private bool bCheckedProtocoIncompatibleDlg = false;
        private void OnReceiveProtocolIncompatible()
        {
            if (bCheckedProtocoIncompatibleDlg)
                return;
            bCheckedProtocoIncompatibleDlg = true;
            MetricsData.Instance.Send("OldPCVersionIncompatibleErrorFound", "1", string.Empty, "found");
            this.StopSearch();
            this.ukiMonitor?.Cancel();
            this.cloudPairTimer.Stop();
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
       
                var dialog = new Comm.OldPCVersionIncompatibleErrorDlg() { Owner = this.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner, };
                dialog.ShowDialog();
                // Only an explicit false result continues anyway. A dialog closed with a null
                // result takes the else branch, because null == false is false.
                if (dialog.DialogResult == false)
                {
                    this.ShowPagePairingStatus(PairingStatus.Pairing);
                    // Asks the backend to skip the version check once. It is sent before scanning
                    // restarts so that the next match is not rejected again.
                    this.IgnoreProtocolCheckOnce();
                    this.cloudPairTimer.Start();
                    this.StartUkiDataMonitor();
                    this.StartSearch();
                    MetricsData.Instance.Send("OldPCVersionIncompatibleErrorContinueAnway", "Pages.NewPCDiscoveryPage", "");
                }
                else
                {
                    isCloudPairTimerRunning = false;
                    this.ShowPagePairingStatus(PairingStatus.Default);
                    PinCode.clearInput();
                    MetricsData.Instance.Send("OldPCVersionIncompatibleErrorOK", "Pages.NewPCDiscoveryPage", "");
                }
            }));
        }

        /// <summary>
        /// Handles a failed secure connection. The argument is expected as "pinError|pskError", and
        /// both numbers go into the metric text.
        /// </summary>
        private void OnSecureConnectFailed(Object args)
        {
            this.StopSearch();
            ukiMonitor?.Cancel();
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                this.ShowPagePairingStatus(PairingStatus.PinConnectFailed);

                string[] strArray = args.ToString().Split(new char[] { '|' });
                int pinError = 0;
                int pskError = 0;
                // With fewer than two fields, both values stay 0. For example, "3|1" gives
                // pinError 3 and pskError 1, while "3" gives 0 and 0.
                if (strArray.Length >= 2)
                {
                    pinError = int.Parse(strArray[0]);
                    pskError = int.Parse(strArray[1]);
                }

                String eventDesc = string.Format(PublicData.Instance.pairing_connect_failed, pinError, pskError);
                MetricsData.Instance.Send(PublicData.Instance.NewPCPaired_EventName, "1", string.Empty, eventDesc);
                PublicData.Instance.New_PairingResult_ReportStatus = 1;
                PublicData.Instance.New_Pairing_LastResult = eventDesc;
                PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.connect_failed;
            }));
        }

        /// <summary>
        /// A message containing "Connected," means pairing succeeded, and the text after the first
        /// comma is the old computer's user name. Any other message marks the page as disconnected.
        /// </summary>
        private void OnReceiveConnectionStatus(Object args)
        {
            String connectStatus = args.ToString();
            if (connectStatus != null && connectStatus.Contains("Connected,"))
            {
                // Both success metrics go through the pipe before the UI update. Status 2 then
                // marks the pairing result as already reported.
                string metricsContent = MetricsData.Instance.GetEventContent(PublicData.Instance.NewPCPaired_EventName, "1", "", PublicData.Instance.pairing_connect_succeed);
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageMetricsContent, metricsContent);

                PublicData.Instance.PairingResult = true;
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageHasEncrypted);

                metricsContent = MetricsData.Instance.GetEventContent(PublicData.Instance.New_PairingResult_EventName, "1", "", PublicData.Instance.pairing_connect_succeed);
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageMetricsContent, metricsContent);
                PublicData.Instance.New_PairingResult_ReportStatus = 2;

                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    PublicData.Instance.IsConnected = true;
                    // Split(',')[1] takes the text between the first and second comma. For
                    // example, "Connected,user1" gives "user1".
                    PublicData.Instance.OldPcUserName = connectStatus.Split(new char[] { ',' })[1];
                    Connected = true;
                    this.cloudPairTimer.Stop();
                    isCloudPairTimerRunning = false;
                    // When a backup session exists, this handler moves nothing forward;
                    // OnReceiveSessionValidateResult moves the page on instead.
                    if (PublicData.Instance.CurrentSession.BackupSessionInfo == null)
                    {
                        // If the user pressed cancel while the connection was being made, the
                        // success is undone and the session is cancelled, so nothing moves
                        // forward.
                        if (!PublicData.Instance.HasCancelledSearching)
                        {
                            this.ShowPagePairingStatus(PairingStatus.Succeeded);
                            // The success state stays visible for 2 seconds before
                            // NavigateToNextPage runs.
                            this.delayNextPagetimer.Start();
                        }
                        else
                        {
                            PublicData.Instance.IsConnected = false;
                            PublicData.Instance.OldPcUserName = string.Empty;
                            Connected = false;
                            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageSessionOper, (int)DMigration.NamedPipeProtocol.SessionOperType.CancelSession);
                        }
                    }
                }));
            }
            else
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    PublicData.Instance.IsConnected = false;
                    Connected = false;
                }));
            }
        }

        private DispatcherTimer delayNextPagetimer;

        /// <summary>
        /// Stops its own timer first so navigation happens once. It then sets the migration mode to
        /// restore and raises End before leaving the page.
        /// </summary>
        private void NavigateToNextPage(object sender, EventArgs e)
        {
            LogHelper.LogTrace(PageBase.Logger, "NewPCDiscoveryPage:delayNextPagetimer tick");
            delayNextPagetimer.Stop();
            PublicData.Instance.PCType = MIGRATE_MODE.kMigrateModeRestore;
            PublicData.Instance.PeerType = MIGRATE_PEER_TYPE.Unknown;
            End?.Invoke();
            // Dropbox recovery goes to the feedback selection page and opens its window. Every
            // other case takes the normal next page.
            if (PublicData.Instance.IsDropboxRecovery)
            {
                GoToPage(((MainWindow)this.MainWindow).newPCDropboxFeedbackSelectionPage);
                ((MainWindow)this.MainWindow).newPCDropboxFeedbackSelectionPage.ShowDropboxWindow();
            }
            else
            {
                NextPage();
            }
        }

        /// <summary>
        /// An "unmatched" result asks the user whether to retry against the other side or reset the
        /// session. Any other result moves on, but only when a backup session is being resumed.
        /// </summary>
        private void OnReceiveSessionValidateResult(Object args)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (args.ToString() == "unmatched")
                {
                    bool? result = PublicData.MessageBox(Properties.Resources.RecoverSessionOwnerUnmatch, MsgDialogType.YesNo, this.MainWindow, null, null, null, true);
                    if (result == true)
                    {
                        PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageResetOppositePort, "retry");
                    }
                    else
                    {
                        ClientSessionHelper.Reset(PublicData.Instance.CurrentSession, null);
                    }
                }
                else
                {
                    if (PublicData.Instance.CurrentSession.BackupSessionInfo != null)
                    {
                        PublicData.Instance.PCType = MIGRATE_MODE.kMigrateModeRestore;
                        PublicData.Instance.PeerType = MIGRATE_PEER_TYPE.Unknown;
                        End?.Invoke();
                        this.NextPage();
                    }
                }
            }));
        }

        /// <summary>
        /// Routes pipe messages to their handlers. Types not listed here are logged and ignored.
        /// </summary>
        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            DMigration.NamedPipeProtocol.TransDataType instruction = (DMigration.NamedPipeProtocol.TransDataType)type;
            LogHelper.LogTrace(PageBase.Logger, "NewPCDiscoveryPage:named pipe received command,command:{0}, param:{1}", instruction.ToString(), args.ToString());
            switch (instruction)
            {
                case DMigration.NamedPipeProtocol.TransDataType.pipeMessageConnectionStatus:
                    OnReceiveConnectionStatus(args);
                    break;
                case DMigration.NamedPipeProtocol.TransDataType.pipeMessageSessionValidateResult:
                    OnReceiveSessionValidateResult(args);
                    break;
                case DMigration.NamedPipeProtocol.TransDataType.pipeMessageOldPCInfo:
                    OnReceiveOldPCInfoData(args);
                    break;
                case DMigration.NamedPipeProtocol.TransDataType.pipeMessageUKIPinError:
                    OnReceivePinCodeError();
                    break;
                case DMigration.NamedPipeProtocol.TransDataType.pipeMessageUKIPinErrorProtocol:
                    OnReceiveProtocolIncompatible();
                    break;
                case DMigration.NamedPipeProtocol.TransDataType.pipeMessageUKIOffline:
                    OnCannotFindOldPC();
                    break;
                case DMigration.NamedPipeProtocol.TransDataType.pipeMessageNormalConnectFailed:
                    OnSecureConnectFailed(args);
                    break;
            }
        }

        private void OnReceiveOldPCInfoData(Object args)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                String[] strArray = args.ToString().Split(new char[] { '|' });
                // At least seven '|' separated fields are required, although only the first three
                // are kept. Shorter messages leave the fields unchanged.
                if (strArray.Length >= 7)
                {
                    OldPCUserName = strArray[0];
                    OldPCMachineModel = strArray[1];
                    OldPCSystem = strArray[2].Trim();
                }
            }));
        }
        #endregion
        /// <summary>
        /// Marks searching as cancelled, so a late "Connected" status gets rolled back. It then
        /// cancels the backend session, reports the drop reason at most once per ShowPage, and goes
        /// to the previous page.
        /// </summary>
        private void btnCanel_Click(object sender, RoutedEventArgs e)
        {
            PublicData.Instance.HasCancelledSearching = true;
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageSessionOper, (int)DMigration.NamedPipeProtocol.SessionOperType.CancelSession);

            MetricsData.Instance.Send("Features.Peer.NewPC.PairingCancelButton", "Pages.NewPCDiscoveryPage", "");
            // ShowPage sets this to 1 and this handler sets it to 2, so the drop metric is sent
            // only once per showing.
            if (PublicData.Instance.PinPairPage_Drop_ReportStatus == 1)
            {
                string metricsContent = MetricsData.Instance.GetEventContent(PublicData.Instance.PinPairPage_Drop_EventName, "1", "", PublicData.Instance.PinPairDrop_LastResult);
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageMetricsContent, metricsContent);
                PublicData.Instance.PinPairPage_Drop_ReportStatus = 2;
            }
            this.PrePage();
        }

        /// <summary>
        /// Derives the key sent to the backend. The UTF-8 bytes are hashed once with SHA-256, and
        /// then each 32-byte digest is hashed again, for 10000 hashes in total.
        /// </summary>
        private string GenerateKey(string pin)
        {
            SHA256Managed crypto = new SHA256Managed();
            byte[] sp = null;
            byte[] uBytes = Encoding.UTF8.GetBytes(pin);
            for (int i = 0; i < 10000; i++)
            {
                if (i == 0)
                {
                    sp = crypto.ComputeHash(uBytes);
                }
                else
                {
                    if (sp != null)
                        sp = crypto.ComputeHash(sp);
                }
            }
            // 32 bytes in Base64 always give a 44-character string.
            return Convert.ToBase64String(sp);
        }

        /// <summary>
        /// Sets every visual element for the given state, so the result does not depend on the
        /// previous state. Error states are gated by hasGotPairError unless the network was just
        /// lost.
        /// </summary>
        private void ShowPagePairingStatus(PairingStatus status)
        {
            // Any non-NoNetwork redraw while networkLost is set tells the code control that the
            // network came back.
            if ((status != PairingStatus.NoNetwork) && this.networkLost)
            {
                // recovery
                this.PinCode.ProcessRecoveredNetwork(true);
            }

            switch (status)
            {
                case PairingStatus.Default:
                    this.LeftImageNormal.Visibility = Visibility.Visible;
                    this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                    this.LeftImageConnectFailed.Visibility = Visibility.Collapsed;
                    LeftImageConnected.Visibility = Visibility.Collapsed;
                    PinCodeErrorTip.Visibility = Visibility.Hidden;
                    Img_NoWifi.Visibility = Visibility.Collapsed;
                    Img_Wifi.Visibility = Visibility.Visible;
                    PaneConnected.Visibility = Visibility.Collapsed;
                    PaneConnecting.Visibility = Visibility.Collapsed;
                    PaneConnectFailed.Visibility = Visibility.Collapsed;
                    PinCode.IsEnabled = true;
                    hasGotPairError = false;
                    btnRetry.Visibility = Visibility.Collapsed;
                    HplBackContainer.Visibility = Visibility.Collapsed;
                    HplBack.Focusable = false;
                    btnBack.Visibility = Visibility.Visible;
                    break;
                case PairingStatus.NoNetwork:
                    this.LeftImageNormal.Visibility = Visibility.Visible;
                    this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                    this.LeftImageConnectFailed.Visibility = Visibility.Collapsed;
                    LeftImageConnected.Visibility = Visibility.Collapsed;
                    PinCodeErrorTip.Visibility = Visibility.Hidden;
                    Img_NoWifi.Visibility = Visibility.Visible;
                    Img_Wifi.Visibility = Visibility.Collapsed;
                    PaneConnected.Visibility = Visibility.Collapsed;
                    PaneConnecting.Visibility = Visibility.Collapsed;
                    PaneConnectFailed.Visibility = Visibility.Collapsed;
                    PinCode.ProcessLoseNetworkConnection(true);
                    btnRetry.Visibility = Visibility.Collapsed;
                    HplBackContainer.Visibility = Visibility.Collapsed;
                    HplBack.Focusable = false;
                    btnBack.Visibility = Visibility.Visible;
                    break;
                case PairingStatus.Pairing:
                    this.LeftImageNormal.Visibility = Visibility.Collapsed;
                    this.LeftImagePinCodeInputted.Visibility = Visibility.Visible;
                    this.LeftImageConnectFailed.Visibility = Visibility.Collapsed;
                    LeftImageConnected.Visibility = Visibility.Collapsed;
                    PinCodeErrorTip.Visibility = Visibility.Hidden;
                    Img_NoWifi.Visibility = Visibility.Collapsed;
                    Img_Wifi.Visibility = Visibility.Visible;
                    PaneConnected.Visibility = Visibility.Collapsed;
                    PaneConnecting.Visibility = Visibility.Visible;
                    PaneConnectFailed.Visibility = Visibility.Collapsed;
                    PinCode.IsEnabled = false;
                    hasGotPairError = false;
                    btnRetry.Visibility = Visibility.Collapsed;
                    HplBackContainer.Visibility = Visibility.Collapsed;
                    HplBack.Focusable = false;
                    btnBack.Visibility = Visibility.Visible;
                    break;
                case PairingStatus.Succeeded:
                    this.LeftImageNormal.Visibility = Visibility.Collapsed;
                    this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                    this.LeftImageConnectFailed.Visibility = Visibility.Collapsed;
                    LeftImageConnected.Visibility = Visibility.Visible;
                    PinCodeErrorTip.Visibility = Visibility.Hidden;
                    Img_NoWifi.Visibility = Visibility.Collapsed;
                    Img_Wifi.Visibility = Visibility.Visible;
                    PaneConnected.Visibility = Visibility.Visible;
                    PaneConnecting.Visibility = Visibility.Collapsed;
                    PaneConnectFailed.Visibility = Visibility.Collapsed;
                    PinCode.IsEnabled = false;
                    hasGotPairError = false;
                    btnRetry.Visibility = Visibility.Collapsed;
                    HplBackContainer.Visibility = Visibility.Collapsed;
                    HplBack.Focusable = false;
                    btnBack.Visibility = Visibility.Collapsed;
                    break;
                // Because this branch also sends the offline metric, a redraw after the network
                // recovers sends that metric again.
                case PairingStatus.CannotFindOldPCFromLID:   // evritra id authenticated, but get oldpc ip failed
                    // All error cases use this gate. After one error is drawn, a later error such
                    // as the cloud deadline leaves the first message on screen.
                    if (!this.hasGotPairError || this.networkLost)
                    {
                        this.LeftImageNormal.Visibility = Visibility.Collapsed;
                        this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                        this.LeftImageConnected.Visibility = Visibility.Collapsed;
                        this.LeftImageConnectFailed.Visibility = Visibility.Visible;
                        this.PinCodeErrorTip.Visibility = Visibility.Hidden;
                        Img_NoWifi.Visibility = Visibility.Collapsed;
                        Img_Wifi.Visibility = Visibility.Visible;
                        this.PaneConnected.Visibility = Visibility.Collapsed;
                        this.PaneConnecting.Visibility = Visibility.Collapsed;
                        this.PaneConnectFailed.Visibility = Visibility.Visible;
                        // The message includes the signed-in account name, read in plain text from
                        // the login result.
                        this.TblConnectFailedTip2.Text = string.Format(Properties.Resources.OldPCNotFoundTip, Helper.SecureStringHelper.GetPlainStringFromSecureString(PublicData.Instance.LoginResult.SecureUserName));
                        this.PinCode.IsEnabled = true;
                        this.hasGotPairError = true;
                        this.btnRetry.Visibility = Visibility.Visible;
                        this.HplBackContainer.Visibility = Visibility.Visible;
                        this.HplBack.Focusable = true;
                        this.btnBack.Visibility = Visibility.Collapsed;
                        MetricsData.Instance.Send(PublicData.Instance.NewPCPaired_EventName, "1", string.Empty, PublicData.Instance.lenovoid_oldpc_offline);
                        PublicData.Instance.New_PairingResult_ReportStatus = 1;
                        PublicData.Instance.New_Pairing_LastResult = PublicData.Instance.lenovoid_oldpc_offline;
                        PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.connect_failed;
                    }
                    break;
                case PairingStatus.PinError:  // pincode err
                    if (!this.hasGotPairError || this.networkLost)
                    {
                        this.LeftImageNormal.Visibility = Visibility.Collapsed;
                        this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                        this.LeftImageConnectFailed.Visibility = Visibility.Visible;
                        this.LeftImageConnected.Visibility = Visibility.Collapsed;
                        this.PinCodeErrorTip.Visibility = Visibility.Visible;
                        this.Img_NoWifi.Visibility = Visibility.Collapsed;
                        Img_Wifi.Visibility = Visibility.Visible;
                        this.PaneConnected.Visibility = Visibility.Collapsed;
                        this.PaneConnecting.Visibility = Visibility.Collapsed;
                        this.PaneConnectFailed.Visibility = Visibility.Collapsed;
                        this.PinCode.IsEnabled = true;
                        this.PinCode.SetHighlight(true);
                        this.hasGotPairError = true;
                        this.btnRetry.Visibility = Visibility.Collapsed;
                        this.HplBackContainer.Visibility = Visibility.Collapsed;
                        this.HplBack.Focusable = false;
                        btnBack.Visibility = Visibility.Visible;
                    }
                    break;
                // This case and EvritraIDParingTimeout show the same text. Only the cloud-timeout
                // case records a metric.
                case PairingStatus.PinPairingTimeout:
                    if (!this.hasGotPairError || this.networkLost)
                    {
                        this.LeftImageNormal.Visibility = Visibility.Collapsed;
                        this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                        this.LeftImageConnected.Visibility = Visibility.Collapsed;
                        this.LeftImageConnectFailed.Visibility = Visibility.Visible;
                        this.PinCodeErrorTip.Visibility = Visibility.Collapsed;
                        this.PaneConnected.Visibility = Visibility.Collapsed;
                        this.PaneConnecting.Visibility = Visibility.Collapsed;
                        this.PaneConnectFailed.Visibility = Visibility.Visible;
                        this.TblConnectFailedTip2.Text = Properties.Resources.EvritraIDParingTimeout;
                        this.PinCode.IsEnabled = true;
                        this.hasGotPairError = true;
                        this.btnRetry.Visibility = Visibility.Visible;
                        this.HplBackContainer.Visibility = Visibility.Visible;
                        this.HplBack.Focusable = true;
                        this.btnBack.Visibility = Visibility.Collapsed;
                    }
                    break;
                case PairingStatus.EvritraIDParingTimeout:    // evritra id authenticated, but get oldpc ip failed
                    if (!this.hasGotPairError || this.networkLost)
                    {
                        this.LeftImageNormal.Visibility = Visibility.Collapsed;
                        this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                        this.LeftImageConnected.Visibility = Visibility.Collapsed;
                        this.LeftImageConnectFailed.Visibility = Visibility.Visible;
                        this.PinCodeErrorTip.Visibility = Visibility.Collapsed;
                        this.PaneConnected.Visibility = Visibility.Collapsed;
                        this.PaneConnecting.Visibility = Visibility.Collapsed;
                        this.PaneConnectFailed.Visibility = Visibility.Visible;
                        this.TblConnectFailedTip2.Text = Properties.Resources.EvritraIDParingTimeout;
                        this.PinCode.IsEnabled = true;
                        this.hasGotPairError = true;
                        this.btnRetry.Visibility = Visibility.Visible;
                        this.HplBackContainer.Visibility = Visibility.Visible;
                        this.HplBack.Focusable = true;
                        this.btnBack.Visibility = Visibility.Collapsed;
                        MetricsData.Instance.Send(PublicData.Instance.NewPCPaired_EventName, "1", string.Empty, PublicData.Instance.lenovoid_timeout_getoldpc);
                        PublicData.Instance.New_PairingResult_ReportStatus = 1;
                        PublicData.Instance.New_Pairing_LastResult = PublicData.Instance.lenovoid_timeout_getoldpc;
                        PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.connect_failed;
                    }
                    break;
                case PairingStatus.PinConnectFailed:
                    if (!this.hasGotPairError || this.networkLost)
                    {
                        this.LeftImageNormal.Visibility = Visibility.Collapsed;
                        this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                        this.LeftImageConnected.Visibility = Visibility.Collapsed;
                        this.LeftImageConnectFailed.Visibility = Visibility.Visible;
                        this.PinCodeErrorTip.Visibility = Visibility.Collapsed;
                        this.PaneConnected.Visibility = Visibility.Collapsed;
                        this.PaneConnecting.Visibility = Visibility.Collapsed;
                        this.PaneConnectFailed.Visibility = Visibility.Visible;
                        this.TblConnectFailedTip2.Text = Properties.Resources.PINConnectFailed;
                        this.PinCode.IsEnabled = true;
                        this.hasGotPairError = true;
                        this.btnRetry.Visibility = Visibility.Visible;
                        this.HplBackContainer.Visibility = Visibility.Visible;
                        this.HplBack.Focusable = true;
                        this.btnBack.Visibility = Visibility.Collapsed;
                    }
                    break;

                case PairingStatus.EvritraIDConnectFailed:
                    if (!this.hasGotPairError || this.networkLost)
                    {
                        this.LeftImageNormal.Visibility = Visibility.Collapsed;
                        this.LeftImagePinCodeInputted.Visibility = Visibility.Collapsed;
                        this.LeftImageConnectFailed.Visibility = Visibility.Visible;
                        this.LeftImageConnected.Visibility = Visibility.Collapsed;
                        this.PinCodeErrorTip.Visibility = Visibility.Collapsed;
                        this.PaneConnected.Visibility = Visibility.Collapsed;
                        this.PaneConnecting.Visibility = Visibility.Collapsed;
                        this.PaneConnectFailed.Visibility = Visibility.Visible;
                        this.TblConnectFailedTip2.Text = Properties.Resources.EvritraIDConnectFailed;
                        this.PinCode.IsEnabled = true;
                        this.hasGotPairError = true;
                        this.btnRetry.Visibility = Visibility.Visible;
                        this.HplBackContainer.Visibility = Visibility.Visible;
                        this.HplBack.Focusable = true;
                        this.btnBack.Visibility = Visibility.Collapsed;
                    }
                    break;
            }

            // NoNetwork is never stored, so recovery restores the last real state.
            if (status != PairingStatus.NoNetwork)
            {
                this.lastPairingStatus = status;
            }
        }

        /// <summary>
        /// Called with the current code text. Under four characters it only records why the user
        /// might abandon the page. At four or more it stores the code and starts pairing.
        /// </summary>
        private void PinCode_inputFinish(string obj)
        {
            int i = obj.Length;
            noPinInput = false;
            // Abandonment reason by case: link clicked and box empty gives clicked_nopin; link
            // clicked and 1 to 3 characters gives clicked_lesspin; no click and box empty gives
            // stayed or notstayed depending on passedDropTime; no click and 1 to 3 characters
            // gives noclick_lesspin.
            if (i < 4)
            {
                this.IsInputFinished = false;
                if (i == 0) noPinInput = true;
                if (clickedTheLink)
                {
                    if (noPinInput)
                        PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.clicked_nopin;
                    else
                        PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.clicked_lesspin;
                }
                else
                {
                    if (noPinInput)
                    {
                        if (passedDropTime)
                            PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.noclick_nopin_stayed;
                        else
                            PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.noclick_nopin_notstayed;
                    }
                    else
                    {
                        PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.noclick_lesspin;
                    }
                }
                return;
            }
            else
            {
                PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.pinpairdrop_others;
            }

            this.IsInputFinished = true;
            // The code is kept as a SecureString. StartPairing, Retry and
            // ProcessEvritraIDLoginEvent read it back.
            this.securePinCode = SecureStringHelper.GetSecureStringFromPlaintring(obj, true, false);
            ShowPagePairingStatus(PairingStatus.Pairing);
            StartPairing();
            // PairingResult is a nullable bool. It is set to false only if nothing has been
            // recorded yet, so an earlier true is not overwritten.
            if (!PublicData.Instance.PairingResult.HasValue)
            {
                PublicData.Instance.PairingResult = false;
            }
        }

        private void LmaURL_Click(object sender, RoutedEventArgs e)
        {
            string metricsContent = MetricsData.Instance.GetEventContent("Features.MainWindow.LMAURLButton", "Pages.NewPCDiscoveryPage", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageMetricsContent, metricsContent);

            // A failure to open the link is ignored.
            try
            {
                System.Diagnostics.Process.Start(Properties.Resources.LmaURL);
            }
            catch (Exception)
            {
            }
        }

        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.NewPCDiscoveryPage", "NewPC");
            base.ClosePage();
        }

        /// <summary>
        /// Called after a cloud sign-in. If a code was already entered, it restarts the cloud
        /// monitor and the scan and resends both keys, so pairing continues with the new account.
        /// </summary>
        public void ProcessEvritraIDLoginEvent()
        {
            if (this.IsInputFinished)
            {
                this.StartUkiDataMonitor();
                Connected = false;
                this.StartSearch();
                string pin = string.Empty;
                if (this.securePinCode != null)
                {
                    pin = Helper.SecureStringHelper.GetPlainStringFromSecureString(this.securePinCode);
                }

                if (!string.IsNullOrEmpty(pin))
                {
                    // Sends the same derived key under two message types, one for the TCP side and
                    // one for the UDP side.
                    PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageAccountKey, GenerateKey(pin)); // used to send message to TCP server
                    PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageIdDataTransfer, GenerateKey(pin)); // used to send message to UDP server

                    Logger.Debug("New PC set IdData");
                    this.PinCode.showPinCode(pin);
                }
            }
        }
        /// <summary>
        /// Stopping the scan also stops the dots animation, so the animation only runs while
        /// searching.
        /// </summary>
        private void StopSearch()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageStopScan);
            this.pairingTimer.Stop();
        }
        private void StartSearch()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageStartScan);
            this.pairingTimer.Start();
        }

        private void IgnoreProtocolCheckOnce()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageUKIPinErrorProtocolOnce);
        }

        /// <summary>
        /// Unlike LmaURL_Click, this handler lets a failure to start the process propagate.
        /// </summary>
        private void NavigateToLMADownloadPage(object sender, RoutedEventArgs e)
        {
            string metricsContent = MetricsData.Instance.GetEventContent("Features.MainWindow.LMAURLButton", "Pages.NewPCDiscoveryPage", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageMetricsContent, metricsContent);
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = "https://migration.example";
            proc.Start();
        }

        #region old code 17/6/13
        /// <summary>
        /// True after WifiAvailable has seen the network drop and until it sees the network return.
        /// </summary>
        private bool networkLost;
        /// <summary>
        /// The last drawn state other than NoNetwork, redrawn by WifiAvailable on recovery.
        /// </summary>
        private PairingStatus lastPairingStatus;

        /// <summary>
        /// Begins one pairing attempt. The cloud monitor starts only when there is a login result,
        /// and local scanning always starts. The key is sent only if a stored code exists.
        /// </summary>
        private void StartPairing()
        {
            // Allows the incompatible-version dialog to appear again for this new attempt.
            bCheckedProtocoIncompatibleDlg = false;
            PublicData.Instance.New_PairingResult_ReportStatus = 1;
            PublicData.Instance.New_Pairing_LastResult = PublicData.Instance.finish_input_pincode_start_pairing;
            if (PublicData.Instance.LoginResult != null)
            {
                this.StartUkiDataMonitor();
            }
            this.StartSearch();
            string pin = string.Empty;
            if (this.securePinCode != null)
            {
                pin = SecureStringHelper.GetPlainStringFromSecureString(this.securePinCode);
            }

            if (!string.IsNullOrEmpty(pin))
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageAccountKey, GenerateKey(pin)); // used to send message to TCP server
                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.pipeMessageIdDataTransfer, GenerateKey(pin)); // used to send message to UDP server

                Logger.Debug("New PC set IdData");
                Connected = false;
            }
        }

        /// <summary>
        /// Records that the user looked for help finding the code, then shows the explanation
        /// dialog modally.
        /// </summary>
        private void OnClickHereClick(object sender, RoutedEventArgs e)
        {
            this.clickedTheLink = true;
            if (noPinInput)
                PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.clicked_nopin;
            else
                PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.clicked_lesspin;
            MetricsData.Instance.Send("Features.Peer.NewPC.FindPinCodeButton", "Pages.NewPCDiscoveryPage", "");
            NewPage.PinCodeDespDlg pinCodeDialog = new NewPage.PinCodeDespDlg() { Owner = this.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            pinCodeDialog.ShowDialog();
        }

        /// <summary>
        /// Drawing Pairing first clears hasGotPairError, so errors from this retry can be shown.
        /// </summary>
        private void Retry(object sender, RoutedEventArgs e)
        {
            ShowPagePairingStatus(PairingStatus.Pairing);
            this.StartPairing();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
        }

        private void RefreshAngle()
        {
        }
        #endregion

        /// <summary>
        /// True only after a code of at least four characters was entered.
        /// ProcessEvritraIDLoginEvent checks it before resuming.
        /// </summary>
        private bool IsInputFinished;
        private System.Security.SecureString securePinCode;

        /// <summary>
        /// Replaces any running cloud monitor with a new one built from the stored code and the
        /// signed-in account. Without a login result or a cloud interface, it returns after
        /// cancelling the old monitor.
        /// </summary>
        private void StartUkiDataMonitor()
        {
            ukiMonitor?.Cancel();
            LoginResult loginResult = PublicData.Instance.LoginResult;
            if (loginResult == null)
            {
                LogHelper.LogError("<--cld-dis-->login result was invaild:null");
                return;
            }

            var uki = SecureStringHelper.GetPlainStringFromSecureString(loginResult.SecureUkiData);
            PinCode pin = null;
            // The monitor gets a null code when none has been entered yet.
            if (this.securePinCode != null)
            {
                pin = PinCodeHelper.CreatePinCode(SecureStringHelper.GetPlainStringFromSecureString(this.securePinCode));
            }

            List<uint> ipInfo = null;
            if (uki != null)
            {
                var ukiInfo = JsonHelper.FromJson<EvritraUKIData>(uki);
                SecureStringHelper.DestroyPlainString(uki);
            }

            var accessToken = SecureStringHelper.GetPlainStringFromSecureString(PublicData.Instance.LoginResult.SecureToken);
            var ukiInstance = UKIHelper.GetUKI(PublicData.Instance.LoginResult.LoginType, accessToken);
            if (ukiInstance == null)
            {
                LogHelper.LogError("<--cld-dis-->can not get uki interface");
                return;
            }
            // Token refreshes from the cloud interface are passed on to the login result.
            ukiInstance.FireTokenRefreshEvent += PublicData.Instance.LoginResult.UkiServer_FireTokenRefreshEvent;

            // The monitor's events go to this page's handlers. Each handler moves its work onto
            // the UI thread with BeginInvoke.
            ukiMonitor = new UKIMonitorOnNewPC(pin, ipInfo, ukiInstance);

            ukiMonitor.UpdateIPListEvent += OnUpdateIPList;
            ukiMonitor.OfflineTimeoutEvent += UkiMonitor_OfflineTimeoutEvent;
            ukiMonitor.TokenInvalidEvent += UkiMonitor_TokenInvalidEvent;
            ukiMonitor.PinErrorEvent += UkiMonitor_PinErrorEvent;
            ukiMonitor.Start();
        }

        /// <summary>
        /// Handles a wrong code reported by the cloud path. It stops scanning, re-enables input,
        /// cancels the monitor and shows the code error.
        /// </summary>
        private void UkiMonitor_PinErrorEvent()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                this.StopSearch();
                this.PinCode.EnablePinCodeInput();
                ukiMonitor?.Cancel();
                this.ShowPagePairingStatus(PairingStatus.PinError);
                MetricsData.Instance.Send(PublicData.Instance.NewPCPaired_EventName, "1", string.Empty, PublicData.Instance.lenovoid_received_pincode_error);
                PublicData.Instance.New_PairingResult_ReportStatus = 1;
                PublicData.Instance.New_Pairing_LastResult = PublicData.Instance.lenovoid_received_pincode_error;
                PublicData.Instance.PinPairDrop_LastResult = PublicData.Instance.connect_failed;
            }));
        }

        /// <summary>
        /// Handles a token that could not be refreshed. This happens only if the page is visible
        /// and still signed in: the user is told, the page returns to the recognition page, and
        /// sign-in is reloaded.
        /// </summary>
        private void UkiMonitor_TokenInvalidEvent()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (this.IsVisible && PublicData.Instance.LoginResult != null)
                {
                    PublicData.MessageBox(Properties.Resources.UKI_RefreshTokenFailed, MsgDialogType.Ok, this.MainWindow, null, null, null, true);

                    this.GoToPage(((MainWindow)base.MainWindow).pcRecognitionPage);
                    ((MainWindow)base.MainWindow).ReloadLogin();
                }
            }));
        }

        /// <summary>
        /// Handles the cloud monitor not finding the old computer online in time. It stops
        /// everything and shows the not-found state with the account name.
        /// </summary>
        private void UkiMonitor_OfflineTimeoutEvent()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                this.StopSearch();
                this.PinCode.EnablePinCodeInput();
                ukiMonitor?.Cancel();
                this.ShowPagePairingStatus(PairingStatus.CannotFindOldPCFromLID);
            }));
        }

        /// <summary>
        /// Cancels the monitor, stops scanning and shows the cloud failure. It stops itself and
        /// clears the running flag, so the next address list can start a fresh 10 second deadline.
        /// </summary>
        private void CloudPairTimer_Tick(object sender, EventArgs e)
        {
            this.ukiMonitor?.Cancel();
            this.StopSearch();
            ShowPagePairingStatus(PairingStatus.EvritraIDConnectFailed);
            this.cloudPairTimer.Stop();
            isCloudPairTimerRunning = false;
        }
    }
}
