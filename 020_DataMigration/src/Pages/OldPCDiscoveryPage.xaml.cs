/*
 * Drives the old-PC pairing screen: on show it generates a numeric PIN, displays it, and sends a
 * 10000-round SHA-256 hash of it over the shared named pipe client, then listens for ClientStatus
 * messages from that pipe. A 500 ms network timer checks Wi-Fi SSIDs and interface traffic and
 * switches the view between a no-network state and the last pairing state, while a second 500 ms
 * timer animates the connecting dots. When the pipe reports Connected, the page shows success and
 * a 2 second one-shot timer moves on to the next page. If a login result exists, a
 * UkiMonitorOnOldPC is started with the PIN, and each pin code it reports is hashed and sent on
 * the pipe. HidePage, ClosePage and LoginOut cancel that monitor.
 */
namespace DataMigration.Pages
{
    using DataMigration.Helper.Discovery;
    using DataMigration.Model;
    using DataMigration.Pages.UserControls;
    using DataMigration.Properties;
    using DataMigration.Utilities;
    using DataMigration.Utilities.Helper;
    using DataMigration.ViewModel;
    using EvvoVik.EvritraAccountUKI;
    using NativeWifi;
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using DataMigration.Helper;

    using System.Security;

    /// <summary>
    /// Interaction logic for OldPCDiscoveryPage.xaml
    /// </summary>
    public partial class OldPCDiscoveryPage : PageBase
    {
        /// <summary>
        /// NoNetwork is only a temporary overlay; Pairing and Succeeded are the states remembered
        /// in lastPairingStatus and restored when the network comes back.
        /// </summary>
        enum PairingStatus { NoNetwork, Pairing, Succeeded };

        const int intervalMilliseconds_RotateTransform = 100;
        const int milliseconds_ToShowTips = 20000;

        /// <summary>
        /// Polls connectivity every 500 ms while the page is shown; it is started in ShowPage and
        /// stopped in HidePage.
        /// </summary>
        DispatcherTimer networkCheckTimer;
        /// <summary>
        /// Drives the connecting-dots animation; ShowPagePairingStatus starts it for Pairing and
        /// stops it for the other two states.
        /// </summary>
        DispatcherTimer pairingTimer;

        /// <summary>
        /// Holds the PIN generated in ShowPage so StartUkiDataMonitor can pass it to the monitor;
        /// it stays null until the page has been shown once.
        /// </summary>
        SecureString securePin;

        /// <summary>
        /// True while the last check found no network; WifiAvailable uses it to act only when the
        /// state flips, so the view and the metric are not repeated on every 500 ms tick.
        /// </summary>
        bool networkLost;

        /// <summary>
        /// Starts as Pairing so the first recovery before any pipe message shows the pairing view.
        /// </summary>
        PairingStatus lastPairingStatus = PairingStatus.Pairing;

        /// <summary>
        /// Fires once, 2 seconds after a Connected message, so the success view is visible before
        /// navigation; NavigateToNextPage stops it on its first tick.
        /// </summary>
        DispatcherTimer delayNextPageTimer = new DispatcherTimer();
        
        private UkiMonitorOnOldPC ukiMonitor { get; set; }

        public OldPCDiscoveryPage()
        {
            InitializeComponent();
            this.CanGoBack = true;

            networkCheckTimer = new DispatcherTimer();
            networkCheckTimer.Interval = TimeSpan.FromMilliseconds(500);
            networkCheckTimer.Tick += this.NetworkCheckTimer_Tick;

            pairingTimer = new DispatcherTimer();
            pairingTimer.Interval = TimeSpan.FromMilliseconds(500);
            pairingTimer.Tick += this.PairingTimer_Tick;

            // 2000 ms is the pause between showing the success panel and calling NextPage.
            delayNextPageTimer.Interval = TimeSpan.FromMilliseconds(2000);
            delayNextPageTimer.Tick += NavigateToNextPage;

            NavigateBar.navigationBarType = NavigationBarType.OldPCStep1;
        }

        private void PairingTimer_Tick(object sender, EventArgs e)
        {
            string dots = string.Empty;
            // Cycles the dot count through 1, 2, 3: after the tick that shows "...", the count is
            // 4, so the next tick resets it to 1 and shows ".".
            if(this.connectingDotCount > 3)
            {
                this.connectingDotCount = 1;
            }
            for (int i = 0; i < this.connectingDotCount; i++)
            {
                dots += ".";
            }
            this.TipConnectingDots.Text = dots;
            this.connectingDotCount++;
        }
        int connectingDotCount = 1;

        private void NetworkCheckTimer_Tick(object sender, EventArgs e)
        {
            Collection<string> ssidCollection = new Collection<string>();
            bool checkCurrentNetwork = false;
            // ShowPage calls this handler directly with a null sender; that marks a first check,
            // which makes WifiAvailable refresh the pairing view even if the network state has not
            // changed.
            if (sender == null)
            {
                checkCurrentNetwork = true;
            }

            // get current ssid when lan cable is unavailable
            try
            {
                if (PublicData.Instance.WLAN != null)
                {
                    // Each WLAN interface adds the SSID of its current association, decoded as
                    // UTF-8 and limited to the reported SSID length.
                    foreach (WlanClientHelper.WlanInterface wlanInterface in PublicData.Instance.WLAN.Interfaces)
                    {
                        Wlan.Dot11Ssid ssid = wlanInterface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                        ssidCollection.Add(Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug(PageBase.Logger, "exception when get current connected wifi ssid{0}", ex.Message);
                // Any failure while reading Wi-Fi data falls back to the interface traffic check,
                // so a Wi-Fi error still produces a network result.
                bool network = this.IsNetworkAvailable();
                this.WifiAvailable(network, checkCurrentNetwork);
                return;
            }

            if (ssidCollection.Count > 0)
            {
                // WifiAvailable sets the text to the LAN resource string, so the SSID must be
                // written after it; only the first interface's SSID is shown.
                this.WifiAvailable(true, checkCurrentNetwork);
                this.CurrentNetwork.Text = ssidCollection[0];
                return;
            }

            // finally get network states when lan cable is available and wifi is unavailable
            bool available = this.IsNetworkAvailable();
            // No SSID was found, so a wired or other link decides availability through the
            // interface statistics.
            this.WifiAvailable(available, checkCurrentNetwork);
        }

        private void WifiAvailable(bool available, bool isFirstCheck)
        {
            if (available)
            {
                this.Img_NoWifi.Visibility = Visibility.Hidden;
                var style = App.Current.Resources["currentNetworkText"] as System.Windows.Style;
                if(style != null)
                {
                    this.CurrentNetwork.Style = style;
                }
                this.CurrentNetwork.Text = Properties.Resources.CurrentNetworkLAN;

                // Acts only on a lost-to-available change or on the first check: it restores the
                // remembered pairing view and clears networkLost. ShowPagePairingStatus runs while
                // networkLost is still true, which lets it notify the PIN control of the recovery.
                if (networkLost || isFirstCheck)
                {
                    this.ShowPagePairingStatus(lastPairingStatus);
                    networkLost = false;
                    MetricsData.Instance.Send("OldPCNetworkDetect", "1", string.Empty, "success, network recovered");
                }
            }
            else
            {
                this.Img_NoWifi.Visibility = Visibility.Visible;
                var style = App.Current.Resources["currentNetworkText2"] as System.Windows.Style;
                if (style != null)
                {
                    this.CurrentNetwork.Style = style;
                }
                this.CurrentNetwork.Text = Properties.Resources.NoAvailableNetwork;

                // Acts only on an available-to-lost change or on the first check. Sending
                // NoNetwork leaves lastPairingStatus unchanged, so the pairing view can be
                // restored later.
                if (!networkLost || isFirstCheck)
                {
                    this.ShowPagePairingStatus(PairingStatus.NoNetwork);
                    networkLost = true;
                    MetricsData.Instance.Send("OldPCNetworkDetect", "1", string.Empty, "success, no network");
                }
            }
        }

        /// <summary>
        /// Reports a network only if some interface is up, is not tunnel or loopback, has no
        /// "virtual" in its description (case-insensitive), and has sent and received more than
        /// zero IPv4 bytes. An adapter that is up but has had no traffic therefore counts as
        /// unavailable.
        /// </summary>
        private bool IsNetworkAvailable()
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var n in networkInterfaces)
                {
                    if (n.OperationalStatus != OperationalStatus.Up ||
                        n.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                        n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(n.Description) && n.Description.ToLower().Contains("virtual"))
                    {
                        continue;
                    }
                    IPv4InterfaceStatistics ipInterfaceStatic = n.GetIPv4Statistics();
                    if (ipInterfaceStatic.BytesReceived > 0 && ipInterfaceStatic.BytesSent > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Stops and drops the monitor so a later login builds a new one from fresh credentials.
        /// </summary>
        public override void LoginOut()
        {
            if (this.ukiMonitor != null)
            {
                this.ukiMonitor.Cancel();
                this.ukiMonitor = null;
            }
            this.CanGoBack = true;
            base.LoginOut();
        }

        public override void GoBack()
        {
            PCMsgDlg result = null;
            // Leaving after pairing or connecting asks for a Yes/No confirmation first; on No the
            // page stays. In any other state it goes back at once.
            if (this.status == DMigration.NamedPipeProtocol.PageProgressStatus.Paired)
            {
                result = new PCMsgDlg(Properties.Resources.OldPCGoBackWarnText1, MsgDialogType.YesNo) { Owner = this.MainWindow };
                if (result.ShowDialog() == true)
                {
                    this.Navigator.Back();
                }
                return;
            }
            else if (this.status == DMigration.NamedPipeProtocol.PageProgressStatus.Connected)
            {
                result = new PCMsgDlg(Properties.Resources.OldPCGoBackWarnText2, MsgDialogType.YesNo) { Owner = this.MainWindow };
                if (result.ShowDialog() == true)
                {
                    this.Navigator.Back();
                }
                return;
            }
            else
            {
                this.Navigator.Back();
                return;
            }
        }

        /// <summary>
        /// Replaces any running monitor, so calling this again after a new login does not leave two
        /// monitors running. Without a login result or a UKI instance it only logs and returns, and
        /// the previous monitor stays cancelled.
        /// </summary>
        private void StartUkiDataMonitor()
        {
            if (this.ukiMonitor != null)
            {
                this.ukiMonitor.Cancel();
            }

            if (PublicData.Instance.LoginResult == null)
            {
                LogHelper.LogInfo("<--cld-dis-->login result was invaild:null");
                return;
            }

            string token = SecureStringHelper.GetPlainStringFromSecureString(PublicData.Instance.LoginResult.SecureToken);
            IUKI uki = UKIHelper.GetUKI(PublicData.Instance.LoginResult.LoginType, token);
            if (uki == null)
            {
                LogHelper.LogError("<--cld-dis-->can not get uki interface");
                return;
            }
            // Hooks the login result's token-refresh handler to this UKI instance before the
            // monitor starts.
            uki.FireTokenRefreshEvent += PublicData.Instance.LoginResult.UkiServer_FireTokenRefreshEvent;

            this.ukiMonitor = new UkiMonitorOnOldPC(PublicData.Instance.LoginResult.SecureUkiData, uki);
            this.ukiMonitor.UpdatePinCodeEvent += this.OnUpdatePinCode;
            this.ukiMonitor.TokenInvalidEvent += UkiMonitor_TokenInvalidEvent;
            // The monitor is given the PIN only if ShowPage has already stored it; ShowPage sets
            // securePin synchronously before it calls this method.
            if (this.securePin != null)
            {
                this.ukiMonitor.PinCode = PinCodeHelper.CreatePinCode(SecureStringHelper.GetPlainStringFromSecureString(this.securePin));
            }
            this.ukiMonitor.Start();
        }

        /// <summary>
        /// BeginInvoke queues the handling on the page's dispatcher, so the dialog and navigation
        /// run on the UI thread. Nothing happens if the page is no longer visible by then.
        /// </summary>
        private void UkiMonitor_TokenInvalidEvent()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (this.IsVisible)
                {
                    PublicData.MessageBox(Properties.Resources.UKI_RefreshTokenFailed, MsgDialogType.Ok, this.MainWindow);
                    this.GoToPage(((MainWindow)this.MainWindow).pcRecognitionPage);
                    ((MainWindow)this.MainWindow).ReloadLogin();
                }
            }));
        }

        private void OnUpdatePinCode(CommonModel.Models.PinCode pinCode)
        {
            var code = pinCode.Code;
            // Pin codes shorter than 4 characters are logged and dropped without sending anything.
            if (code.Length < 4)
            {
                LogHelper.LogInfo("<--cld-dis-->Wrong pincode length: {0}", code.Length);
                return;
            }

            LogHelper.LogDebug("<--cld-dis-->Pincode changed");
            // The key is hashed from the code followed by the lower-cased account text, so the
            // receiving side can match it only if it combines the same two values in the same
            // order.
            PublicData.Instance.namedPipeClient.SendMessage(
                (int)DMigration.NamedPipeProtocol.TransDataType.PinCodeGenerationCompleted,
                this.GenerateKey(code + LoginOutDlgViewModel.Instance.EvritraIDAccountPlainText.ToLower()));
        }

        public override void ShowPage()
        {
            // Clears the previous PIN from the display before the new one is generated.
            this.pinCode.showPinCode(string.Empty);
            string pin = PinCodeHelper.GenerateNumericString();

            // Invoke is synchronous, so securePin is set before StartUkiDataMonitor reads it
            // further down.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                LogHelper.LogInfo("Show pin code");
                this.pinCode.showPinCode(pin);
                this.securePin = SecureStringHelper.GetSecureStringFromPlaintring(pin, true, false);
            }));

            // update view
            this.status = DMigration.NamedPipeProtocol.PageProgressStatus.WaitingForConnection;
            // register callback function
            PublicData.Instance.namedPipeClient.OnReceiveMessage += this.namedPipeClient_CallBackTOUI;

            
            // send pincode
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.IDData, this.GenerateKey(pin));
            PageBase.Logger.Debug("Old PC set IdData");
            // IDData and PinCodeGenerationCompleted carry the same hash of the same PIN.
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.PinCodeGenerationCompleted, this.GenerateKey(pin));

            // send ready status
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.WizardStatus, @"OldPCDiscoveryPage_Show");

            if (PublicData.Instance.LoginResult != null)
            {
                this.StartUkiDataMonitor();
            }

            // metrics
            string content = MetricsData.Instance.GetEventContent("Pages.OldPCDiscoveryPage", "Pages.MainWindow");

            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.Metrics, content);

            // international
            RegisterHelper.IsChinaGeo();

            base.ShowPage();

            // update network status
            this.ShowPagePairingStatus(PairingStatus.Pairing);
            this.NetworkCheckTimer_Tick(null, null);
            networkCheckTimer.Start();

            // easy transfer
            PublicData.Instance.TransferStatus = DMigration.NamedPipeProtocol.TransferStatuses.Pairing;
        }

        private void ShowPagePairingStatus(PairingStatus status)
        {
            // networkLost is still true during a recovery, because WifiAvailable clears it only
            // after this call, so the PIN control is told about the recovery here.
            if (status != PairingStatus.NoNetwork && this.networkLost)
            {
                this.pinCode.ProcessRecoveredNetwork(false);
            }
            // Each case shows exactly one left image and at most one of the connecting and
            // connected panes, and sets the Wi-Fi icons to match.
            switch (status)
            {
                case PairingStatus.NoNetwork:
                    this.LeftImageNormal.Visibility = Visibility.Visible;
                    this.LeftImageWaitingForConnect.Visibility = Visibility.Hidden;
                    this.LeftImageConnected.Visibility = Visibility.Hidden;
                    this.PaneConnecting.Visibility = Visibility.Hidden;
                    this.PaneConnected.Visibility = Visibility.Hidden;
                    this.Img_NoWifi.Visibility = Visibility.Visible;
                    this.Img_Wifi.Visibility = Visibility.Hidden;
                    this.pinCode.ProcessLoseNetworkConnection(false);
                    this.pairingTimer.Stop();
                    break;
                case PairingStatus.Pairing:
                    this.LeftImageNormal.Visibility = Visibility.Hidden;
                    this.LeftImageWaitingForConnect.Visibility = Visibility.Visible;
                    this.LeftImageConnected.Visibility = Visibility.Hidden;
                    this.PaneConnecting.Visibility = Visibility.Visible;
                    this.PaneConnected.Visibility = Visibility.Hidden;
                    this.Img_NoWifi.Visibility = Visibility.Hidden;
                    this.Img_Wifi.Visibility = Visibility.Visible;
                    this.pairingTimer.Start();
                    break;
                case PairingStatus.Succeeded:
                    this.LeftImageNormal.Visibility = Visibility.Hidden;
                    this.LeftImageWaitingForConnect.Visibility = Visibility.Hidden;
                    this.LeftImageConnected.Visibility = Visibility.Visible;
                    this.PaneConnecting.Visibility = Visibility.Hidden;
                    this.PaneConnected.Visibility = Visibility.Visible;
                    this.Img_NoWifi.Visibility = Visibility.Hidden;
                    this.Img_Wifi.Visibility = Visibility.Visible;
                    this.pairingTimer.Stop();
                    break;
            }
            // NoNetwork is never stored, so lastPairingStatus is always Pairing or Succeeded.
            if(status != PairingStatus.NoNetwork)
            {
                this.lastPairingStatus = status;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the input once with SHA-256, then hashes the result again 9999
        /// more times, 10000 rounds in all, and returns the final 32 bytes as a 44-character Base64
        /// string. The same input always gives the same key.
        /// </summary>
        string GenerateKey(string pin)
        {
            SHA256Managed cipher = new SHA256Managed();
            byte[] HASHOld = null;
            byte[] pinByte = Encoding.UTF8.GetBytes(pin);
            for (int i = 0; i < 10000; i++)
            {
                if (i == 0)
                {
                    HASHOld = cipher.ComputeHash(pinByte);
                }
                else if (HASHOld != null)
                {
                    HASHOld = cipher.ComputeHash(HASHOld);
                }
            }

            return Convert.ToBase64String(HASHOld);
        }

        public override void HidePage()
        {
            //stop timer
            this.networkCheckTimer.Stop();
            // Stopping the delay timer stops a pending move to the next page if the page is hidden
            // within the 2 seconds after Connected.
            this.delayNextPageTimer.Stop();

            // send stop status
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.WizardStatus, @"OldPCDiscoveryPage_Hide");

            // unregister callback function
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= this.namedPipeClient_CallBackTOUI;

            // international
            RegisterHelper.IsChinaGeo();

            // stop uki monitor
            if (this.ukiMonitor != null)
            {
                this.ukiMonitor.Cancel();
            }

            base.HidePage();
        }

        private void NavigateToNextPage(object sender, EventArgs e)
        {
            LogHelper.LogTrace(PageBase.Logger, "OldPCDiscoveryPage:delayNextPageTimer tick");
            // Stopped first so the 2 second timer acts only once.
            delayNextPageTimer.Stop();
            this.NextPage();
        }


        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            // Only ClientStatus messages are handled; every other message type is ignored.
            switch ((DMigration.NamedPipeProtocol.TransDataType)type)
            {
                case DMigration.NamedPipeProtocol.TransDataType.ClientStatus:
                    {
                        // Invoke runs the UI update synchronously on the page's dispatcher thread.
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            if (args.ToString() == "Connected")
                            {
                                LogHelper.LogTrace(PageBase.Logger, "OldPCDiscoveryPage:named pipe received Connected commamd");

                                // metrics
                                string content = MetricsData.Instance.GetEventContent("OldPCPaired", "1", "", "success");
                                PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.Metrics, content);

                                // Paired makes GoBack ask for confirmation, and the delay timer
                                // moves to the next page after 2 seconds.
                                this.status = DMigration.NamedPipeProtocol.PageProgressStatus.Paired;
                                this.ShowPagePairingStatus(PairingStatus.Succeeded);

                                this.delayNextPageTimer.Start();
                                return;
                            }
                            else if (args.ToString() == "Disconnected" ||
                                     args.ToString() == "LosingConnection" ||
                                     args.ToString() == "ManuallyDisconnected")
                            {
                                // The three disconnect values reset the status so GoBack no longer
                                // asks. Any status other than Connected, including unknown values,
                                // falls through to the pairing view.
                                this.status = DMigration.NamedPipeProtocol.PageProgressStatus.WaitingForConnection;
                            }
                            this.ShowPagePairingStatus(PairingStatus.Pairing);
                        }));
                        break;
                    }
                default:
                    break;
            }
        }

        private void btnCanel_Click(object sender, RoutedEventArgs e)
        {
            // metrics
            MetricsData.Instance.Send("Features.Peer.OldPC.PairingCancelButton", "Pages.OldPCDiscoveryPage", "");
            // Cancel uses the same path as the back action, including its confirmation dialogs.
            this.GoBack();
        }

        private void LmaURL_Click(object sender, RoutedEventArgs e)
        {
            // metrics
            string content = MetricsData.Instance.GetEventContent("Features.MainWindow.LMAURLButton", "Pages.OldPCDiscoveryPage", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.Metrics, content);

            // launch lma doc page
            try
            {
                // Any exception from launching the link is swallowed, so a failed launch leaves
                // the page unchanged.
                Process.Start(Properties.Resources.LmaURL);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cancels the monitor but keeps the reference; the metric is sent before the base close
        /// runs.
        /// </summary>
        public override void ClosePage()
        {
            if (this.ukiMonitor != null)
            {
                this.ukiMonitor.Cancel();
            }

            // metrics
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.OldPCDiscoveryPage", "OldPC");
            base.ClosePage();
        }

        /// <summary>
        /// Starts or restarts the monitor once a login completes while this page exists.
        /// </summary>
        public void ProcessEvritraIDLoginEvent()
        {
            this.StartUkiDataMonitor();
        }

        private void NavigateToLMADownloadPage(object sender, RoutedEventArgs e)
        {
            // metrics
            string content = MetricsData.Instance.GetEventContent("Features.MainWindow.LMAURLButton", "Pages.OldPCDiscoveryPage", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.Metrics, content);

            // launch lma doc page
            Process launcher = new Process();
            launcher.StartInfo.FileName = "https://migration.vendor.example";
            launcher.Start();
        }
    }
}
