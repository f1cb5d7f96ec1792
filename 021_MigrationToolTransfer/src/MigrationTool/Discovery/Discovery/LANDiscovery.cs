/*
 * Finds and tracks peers over encrypted UDP on port 55433 using three background workers on one
 * singleton. An advertiser broadcasts Online messages, and a searcher broadcasts Query messages
 * and also unicasts them to PeerIpListInfo. A listener decrypts each packet, answers Queries while
 * advertising, and feeds Online or Offline messages into the peer table. A cleaner timer drops
 * stale peers, and every table change happens under cleanerLock and raises DeviceStatusChanged.
 * Init must set the app ID first, because it feeds the key and every message.
 */
using DataMigration.Utilities;
using MigrationTool.Discovery.Interface;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace MigrationTool.Discovery.Discovery
{
    /// <summary>
    /// Built-in LAN discovery
    /// </summary>
    public class LANDiscovery : IDiscovery, IBroadcastable, ISearchable, IListenable, IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every socket here either sends to or binds this port, and the listener replies to a
        /// searcher on this port rather than on the packet's source port.
        /// </summary>
        internal const int UdpBroadcastPort = 55433;
        /// <summary>
        /// Only the first entry, 2000 ms, is read: both sender loops sleep that long between
        /// rounds.
        /// </summary>
        private static readonly int[] BroadcastIntervals = new int[] { 2000, 4000, 8000, 15000 };
        #region fields

        /// <summary>
        /// Created on the first read of Instance and never replaced afterwards.
        /// </summary>
        private static LANDiscovery instance;
        private bool disposed;
        /// <summary>
        /// Limited broadcast address on the discovery port; each send leaves through a client bound
        /// to one local interface address.
        /// </summary>
        private readonly IPEndPoint broadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, UdpBroadcastPort);
        /// <summary>
        /// Keyed by CoreDevice.ID and touched only under cleanerLock, by the listener, the cleaner
        /// timer, StartSearch, StopSearching and the reset path.
        /// </summary>
        private readonly Dictionary<string, CoreDevice> peers; 
        /// <summary>
        /// A new one is created on each StartSearch; StopSearching and Dispose stop and close it.
        /// </summary>
        private Timer cleanerTimer;
        private readonly object cleanerLock = new object();

        #region procgte
        /// <summary>
        /// The listener holds this while it handles a non-Query message, and StopSearching takes it
        /// once, so StopSearching waits out any peer update already in progress.
        /// </summary>
        private object SearchingLock = new object();
        /// <summary>
        /// One-shot watchdog. StartListen starts it, any packet from another machine stops it, and
        /// if it expires it raises CannotFindOldPC.
        /// </summary>
        private Timer searchingTimer = new Timer();
        #endregion

        /// <summary>
        /// Each worker loops until its CancellationPending is set; Reset replaces the advertiser
        /// and searcher with new workers.
        /// </summary>
        private BackgroundWorker advertiseBroadcaster;
        private BackgroundWorker searchBroadcaster;
        private BackgroundWorker listenerWorker;

        /// <summary>
        /// When neither advertising nor searching is set, the sender loops break and the listener
        /// drops every packet it receives.
        /// </summary>
        private bool advertising;
        private bool searching;
        private bool listening;
        /// <summary>
        /// Cleaner period in ms. Peers unseen for more than 30 s are removed at a tick, so a silent
        /// peer disappears between 30 and 60 s after its last packet.
        /// </summary>
        private const int EventInterval = 30000;
        /// <summary>
        /// Used in the key derivation and compared with the AppID of every received message.
        /// </summary>
        private string appID;
        /// <summary>
        /// Decryption failures and AppID mismatches raise PinCodeError only when this is true.
        /// </summary>
        private bool isNewComputer = false;

        /// <summary>for some ignorable protocol change when PC upgrade</summary>
        private bool bIgoreProtocolCompatible = false;

        /// <summary>
        /// These events fire on the listener worker or a timer thread, so handlers run off the
        /// thread that started discovery.
        /// </summary>
        public event Action PinCodeError;
        public event Action CannotFindOldPC;
        public event Action ProtocolIncompatible;

        #endregion

        #region property

        /// <summary>
        /// share key for discovery
        /// </summary>
        private System.Security.SecureString SecureShareKeyForDiscovery { get; set; }
        /// <summary>
        /// Cached key, valid as long as SecureShareKeyForDiscovery still refers to the same
        /// SecureString that CoreManager holds.
        /// </summary>
        private SymmetricKey mCryptoKey = null;
        private readonly object cryptoKeyLock = new object();
        private SymmetricKey CryptoKey
        {
            get
            {
                lock (cryptoKeyLock)
                {
                    // SecureString has no == overload, so this is a reference comparison: a new
                    // SecureString object from CoreManager triggers a new derivation.
                    if (SecureShareKeyForDiscovery == MigrationTool.Transfer.Core.CoreManager.Instance.SecureShareKeyForDiscovery)
                    {
                        return this.mCryptoKey;
                    }

                    SecureShareKeyForDiscovery = MigrationTool.Transfer.Core.CoreManager.Instance.SecureShareKeyForDiscovery;

                    // The plain text exists only long enough to derive the key and is then passed to
                    // DestroyPlainString.
                    var tmpCryptoKeyPlainText = SecureStringHelper.GetPlainStringFromSecureString(SecureShareKeyForDiscovery);
                    // A missing or empty shared key gives a null key, and each loop treats null as
                    // "wait 200 ms and try again". Otherwise the key comes from the plain text and
                    // appID with size 16.
                    this.mCryptoKey = string.IsNullOrEmpty(tmpCryptoKeyPlainText) ? null : new SymmetricKey(tmpCryptoKeyPlainText, appID, 16);
                    SecureStringHelper.DestroyPlainString(tmpCryptoKeyPlainText);

                    return this.mCryptoKey;
                }
            }
        }

        /// <summary>
        /// for special in list
        /// </summary>
        public List<uint> PeerIpListInfo { get; set; }

        #endregion

        #region method

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="appid"></param>
        /// <param name="isNewComputer"></param>
        public void Init(string appid, bool isNewComputer)
        {
            // Call this before any Start method, since appID goes into every message and into the
            // key.
            this.appID = appid;
            this.isNewComputer = isNewComputer;
        }

        private LANDiscovery()
        {
            peers = new Dictionary<string, CoreDevice>();

            //recreate whenever initializing 
            CoreLocalDevice.Instance.ID = Guid.NewGuid().ToString("N");
            // A change to the local device info or to any network address runs Reset on the thread
            // that raised it. Reset restarts the senders and reports every known peer Offline.
            CoreLocalDevice.Instance.DeviceInfoChanged += ((sender, args) => Reset());
            NetworkChange.NetworkAddressChanged += ((sender, args) => Reset());

            this.searchingTimer.Interval = 30000;
            // Without auto-reset the watchdog fires at most once per Start, 30 s after it.
            this.searchingTimer.AutoReset = false;
            this.searchingTimer.Elapsed += new ElapsedEventHandler(this.SearchingTimer_Elapsed);
        }

        /// <summary>
        /// The finalizer only sets disposed, because the cleaner timer is released only on the
        /// disposing path.
        /// </summary>
        ~LANDiscovery()
        {
            Dispose(false);
        }

        /// <summary>
        /// Applies one status to the peer table under cleanerLock, and only while searching.
        /// Offline removes a known peer. Online adds an unknown peer, replaces a known one when
        /// IsChanged reports a difference, or otherwise refreshes LastSeen. Events are raised only
        /// for real changes.
        /// </summary>
        private void HandleStatusChanged(CoreDevice device, CoreDeviceStatus status)
        {
            Monitor.Enter(cleanerLock);

            // Reports that arrive after StopSearching cleared the table are dropped instead of
            // re-adding peers.
            if (searching)
            {
                switch (status)
                {
                    case CoreDeviceStatus.Offline:
                        if (peers.ContainsKey(device.ID))
                        {
                            CoreDevice dev = peers[device.ID];
                            // The stored instance is reported, so subscribers get the same object
                            // they were given when it came online.
                            FireStatusChanged(dev, CoreDeviceStatus.Offline);
                            peers.Remove(dev.ID);
                        }
                        break;

                    case CoreDeviceStatus.Online:
                        if (!peers.ContainsKey(device.ID))
                        {
                            peers.Add(device.ID, device);
                            FireStatusChanged(device, CoreDeviceStatus.Online);
                        }
                        else
                        {
                            if (peers[device.ID].IsChanged(device))
                            {
                                //Update
                                peers[device.ID] = device;
                                FireStatusChanged(device, CoreDeviceStatus.Online);
                            }
                            else
                            {
                                // Refreshing LastSeen without an event keeps the cleaner from
                                // timing out a peer that is still announcing.
                                peers[device.ID].LastSeen = device.LastSeen;
                            }
                        }
                        break;
                }
            }

            Monitor.Exit(cleanerLock);
        }

        #endregion

        #region Singleton

        public static LANDiscovery Instance
        {
            get { return instance ?? (instance = new LANDiscovery()); }
        }

        #endregion

        #region disposeable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases only the cleaner timer; the disposed flag makes later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (cleanerTimer != null)
                    {
                        cleanerTimer.Stop();
                        cleanerTimer.Close();
                    }
                }
                disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Start sending advertisement into the network
        /// </summary>
        public void StartBroadcast()
        {
            // Ignored while already advertising, so one call to StartBroadcast never starts a
            // second advertiser loop.
            if (advertising)
            {
                return;
            }

            advertising = true;
            DataMigration.Utilities.LogHelper.LogDebug("<--cld-dis-->start broadcast");

            InitializeBroadcaster();
        }

        /// <summary>
        /// Main thread to send advertisement per BroadcastIntervals.
        /// </summary>
        private void InitializeBroadcaster()
        {
            // On every pass the loop rebuilds one UdpClient per usable interface, so new or lost
            // interfaces take effect. It then broadcasts an encrypted Online message and sleeps 2
            // s.
            advertiseBroadcaster = new BackgroundWorker { WorkerSupportsCancellation = true };
            advertiseBroadcaster.DoWork += ((sender, args) =>
            {
                BackgroundWorker backgroundWorker = sender as BackgroundWorker;
                if (backgroundWorker == null)
                {
                    return;
                }

                int logCounter = 0;
                while (!backgroundWorker.CancellationPending)
                {
                    List<UdpClient> clients = GetNetworkInformation().Select(e => new UdpClient(e)
                    {
                        EnableBroadcast = true,
                        MulticastLoopback = false
                    }).ToList();

                    // Besides cancellation, the loop also ends once both flags are cleared.
                    if (!advertising && !searching)
                    {
                        clients.ForEach(c => c.Close());
                        break;
                    }

                    // The key is read once per pass, so one key encrypts the whole round even if
                    // the shared key changes during it.
                    SymmetricKey tmpCryptoKey = CryptoKey;
                    if (tmpCryptoKey == null)
                    {
                        //CryptoKey is null, there may be some new key
                        clients.ForEach(c => c.Close());
                        Thread.Sleep(200);
                        continue;
                    }


                    // Rebuilt every pass, so changes to the local device reach peers on the next
                    // broadcast.
                    DiscoveryDevice localDevice = new DiscoveryDevice(CoreLocalDevice.Instance, true);
                    DiscoveryMessage message = new DiscoveryMessage(appID, localDevice.ToMessageData(), DiscoveryOperation.Online);
                    byte[] request = CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(message.ToJson()), tmpCryptoKey);

                    try
                    {
                        ++logCounter;
                        foreach (UdpClient client in clients)
                        {
                            // Interfaces are logged on every fifth pass only, which is about every
                            // 10 s at the 2 s interval.
                            if ((logCounter % 5) == 0)
                            {
                                LogHelper.LogInfo("<--cld-dis-->Send broadcast in local interface:{0}", client.Client.LocalEndPoint);
                            }

                            client.Send(request, request.Length, broadcastEndpoint);
                        }
                    }
                    catch
                    {
                    }
                    // Send errors on any interface were swallowed above, so one bad adapter skips
                    // the rest of that round but never stops the loop.
                    clients.ForEach(c => c.Close());
                    Thread.Sleep(BroadcastIntervals[0]);
                }
            });

            advertiseBroadcaster.RunWorkerAsync();
        }

        /// <summary>
        /// Stop being discovered
        /// </summary>
        public void StopBroadcasting()
        {
            if (!advertising)
            {
                return;
            }

            advertising = false;
            DataMigration.Utilities.LogHelper.LogDebug("<--cld-dis-->stop broadcast");
            // Cancellation is only requested; the Offline announcement below goes out from the
            // calling thread.
            advertiseBroadcaster.CancelAsync();

            List<UdpClient> clients = null;
            try
            {
                // Fresh clients carry the Offline message so that peers remove this machine at
                // once instead of waiting for their cleaner timeout.
                clients = GetNetworkInformation().Select(e => new UdpClient(e)
                {
                    EnableBroadcast = true
                }).ToList();

                DiscoveryDevice localDevice = new DiscoveryDevice(CoreLocalDevice.Instance, false);
                DiscoveryMessage message = new DiscoveryMessage(appID, localDevice.ToMessageData(), DiscoveryOperation.Offline);
                // Without a key nothing is sent, and peers lose this machine only through their
                // cleaner timeout.
                if (CryptoKey != null)
                {
                    byte[] request = CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(message.ToJson()), CryptoKey);

                    foreach (UdpClient client in clients)
                    {
                        //Send twice in case the packet cannot be transferred
                        client.Send(request, request.Length, broadcastEndpoint);
                        // The second identical send covers a lost datagram; a receiver that gets
                        // both removes the peer on the first and ignores the second, because the
                        // peer is no longer in its table.
                        client.Send(request, request.Length, broadcastEndpoint);
                    }
                }
                else
                {
                    LogHelper.LogError("CryptoKey can not be null");
                }
            }
            catch (Exception ex)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "StopBroadcast: Caught unexpected exception:{0}", ex.Message);
            }
            finally
            {
                clients?.ForEach(c => c.Close());
            }
        }
        #region Searching
        /// <summary>
        /// for 'removeable device handling', user may replug cable and need to skip first assert
        /// </summary>
        public void IgnoreProtocolCompatibleOnce()
        {
            // The flag lets Online messages with another protocol version through until
            // StopSearching clears it, so it covers every such message in the meantime, not just
            // one.
            this.bIgoreProtocolCompatible = true;
        }

        /// <summary>
        /// 设备状态改变消息
        /// </summary>
        public event Action<CoreDevice, CoreDeviceStatus> DeviceStatusChanged;

        /// <summary>Start searching peers in network</summary>
        public void StartSearch()
        {
            // Ignored while already searching, so a second call neither clears the table nor
            // starts a second cleaner.
            if (searching)
            {
                return;
            }

            searching = true;

            // The table starts empty, and no Offline events are raised for entries left from an
            // earlier search.
            Monitor.Enter(cleanerLock);
            peers.Clear();
            Monitor.Exit(cleanerLock);

            StartTimer();
            InitializeSearcher();
        }

        /// <summary>
        /// Initialize timer for remove offline peers
        /// </summary>
        private void StartTimer()
        {
            // Every 30 s, peers whose LastSeen is more than 30 s old raise Offline and are
            // removed. Example: a peer last seen at t=5 s is 25 s old at the tick at t=30 s and
            // survives, then is 55 s old at t=60 s and is removed.
            cleanerTimer = new Timer(EventInterval);
            cleanerTimer.Elapsed += ((sender, args) =>
            {
                DateTime now = DateTime.Now;

                Monitor.Enter(cleanerLock);
                List<CoreDevice> devicesForRemove = new List<CoreDevice>();
                foreach (CoreDevice device in peers.Values.Where(device => now - device.LastSeen > new TimeSpan(0, 0, 30)))
                {
                    devicesForRemove.Add(device);
                    FireStatusChanged(device, CoreDeviceStatus.Offline);
                }

                // Removal is a second pass because a Dictionary cannot be changed while its Values
                // are being enumerated.
                foreach (CoreDevice dev in devicesForRemove.Where(device => peers.ContainsKey(device.ID)))
                {
                    peers.Remove(dev.ID);
                }
                Monitor.Exit(cleanerLock);
            });

            cleanerTimer.Start();
        }

        /// <summary>
        /// Main thread for broadcasting discovery message
        /// </summary>
        private void InitializeSearcher()
        {
            // On each pass the loop broadcasts an encrypted Query from every usable interface. It
            // then unicasts the same bytes to each address in PeerIpListInfo and sleeps 2 s.
            searchBroadcaster = new BackgroundWorker { WorkerSupportsCancellation = true };
            searchBroadcaster.DoWork += ((sender, args) =>
            {
                BackgroundWorker searcher = sender as BackgroundWorker;
                if (searcher == null)
                {
                    return;
                }
                int logCounter = 0;
                while (!searcher.CancellationPending)
                {


                    List<IPEndPoint> endpoints = GetNetworkInformation();
                    List<UdpClient> clients = new List<UdpClient>();
                    try
                    {
                        // If any single client fails to build, the whole round is skipped and
                        // retried 500 ms later.
                        endpoints.ForEach(e => clients.Add(new UdpClient(e)
                        {
                            EnableBroadcast = true,
                            MulticastLoopback = false
                        }));
                    }
                    catch 
                    { 
                        //ignore all exeception during set UdpClient
                        clients.ForEach(c => c.Close());
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }
                    // Besides cancellation, the loop also ends once both flags are cleared.
                    if (!advertising && !searching)
                    {
                        clients.ForEach(c => c.Close());
                        break;
                    }

                    SymmetricKey tmpCryptoKey = CryptoKey;
                    if (tmpCryptoKey == null)
                    {
                        Logger.Trace("tmpCryptoKey is null");
                        clients.ForEach(c => c.Close());
                        Thread.Sleep(200);

                        continue;
                    }
                    
                    

                    //send query message
                    DiscoveryDevice localDevice = new DiscoveryDevice(CoreLocalDevice.Instance, false);
                    DiscoveryMessage message = new DiscoveryMessage(appID, localDevice.ToMessageData(), DiscoveryOperation.Query);
                    var request = CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(message.ToJson()), tmpCryptoKey);
                    try
                    {
                        ++logCounter;
                        foreach (UdpClient client in clients)
                        {
                            if ((logCounter % 5) == 0)
                            {
                                LogHelper.LogInfo("<--cld-dis-->Send Search in local interface:{0}", client.Client.LocalEndPoint);
                            }
                            client.Send(request, request.Length, broadcastEndpoint);
                        }
                    }
                    catch
                    {
                    }
                    // Read into a local so one round works on a single list, even if the property
                    // is replaced meanwhile.
                    List<uint> specific_ip_List = PeerIpListInfo;
                    if (specific_ip_List != null)
                    {
                        if (specific_ip_List.Count > 0)
                        {
                            // A non-empty list raises PeerFoundInList(true) on every pass, and the
                            // listener raises it with false whenever a peer report arrives.
                            PeerFoundInList?.Invoke(true);
                        }

                        List<IPEndPoint> pointList = specific_ip_List.Select((e) =>
                        {
                            try
                            {
                                // Each uint is turned into its decimal text and given to
                                // IPAddress.Parse; entries that fail become null and are skipped
                                // when sending.
                                return new IPEndPoint(IPAddress.Parse(e.ToString()), LANDiscovery.UdpBroadcastPort);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.LogError("<--cld-dis-->Parse IP address failed:{0}-{1}", e, ex.Message);
                            }
                            return null;
                        }).ToList();

                        //send message 
                        var localClient = new UdpClient();
                        try
                        {
                            pointList.ForEach((peerPoint) =>
                            {
                                if (peerPoint != null)
                                {
                                    if ((logCounter % 5) == 0)
                                    {
                                        LogHelper.LogInfo("<--cld-dis-->send point message to {0}", peerPoint.Address.ToString());
                                    }
                                    try
                                    {
                                        localClient.Send(request, request.Length, peerPoint);
                                    }
                                    catch(Exception ex)
                                    {
                                        LogHelper.LogDebug(ex, "An exception occur when sending point to point message");
                                    }
                                       
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogDebug(ex, "An exception occur");
                        }
                        finally
                        {
                            localClient.Close();
                        }

                    }
                    clients.ForEach(c => c.Close());
                    System.Threading.Thread.Sleep(BroadcastIntervals[0]);
                }
            });

            searchBroadcaster.RunWorkerAsync();
        }

        /// <summary>
        /// Stop searching other peers in network
        /// </summary>
        public void StopSearching()
        {
            // The protocol-ignore flag is cleared even when no search is running.
            this.bIgoreProtocolCompatible = false;

            if (!searching)
            {
                return;
            }

            searching = false;

            // Taking the lock waits for the listener to finish any peer update it started; after
            // that the listener sees searching as false and skips peer reports.
            lock (SearchingLock)
            {
                Logger.Debug("StopSearching");
            }

            if (cleanerTimer != null)
            {
                cleanerTimer.Stop();
                cleanerTimer.Close();
            }

            // The search loop stops at its next CancellationPending check, which comes after its
            // current 2 s sleep.
            searchBroadcaster.CancelAsync();

            Monitor.Enter(cleanerLock);
            // The table is emptied without Offline events, so subscribers hear nothing about these
            // peers.
            peers.Clear();
            Monitor.Exit(cleanerLock);
        }

        /// <summary>
        /// @brief ignore protocol check once from UI(--UI does not check version and wait user to confirm)
        /// when user remove networking cable and then do this recovery
        /// @return void
        /// </summary>
        public void IgnoreProtocolCheckOnce()
        {
            // Same effect as IgnoreProtocolCompatibleOnce.
            this.bIgoreProtocolCompatible = true;
        }

        /// <summary>
        /// for connected pc in list or not 
        /// </summary>
        public event Action<bool> PeerFoundInList;
        #endregion Searching

        #region Listening

        #region procgte
        public void StartListen()
        {
            // Runs on every call, even while already listening; only the listener worker is
            // guarded by the flag.
            searchingTimer.Start();

            if (listening)
            {
                return;
            }

            listening = true;
            listenerWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            listenerWorker.DoWork += ((sender, args) =>
            {
                BackgroundWorker listener = sender as BackgroundWorker;
                if (listener == null)
                {
                    return;
                }

                // The socket is shared by receiving and replying, so answers to Queries leave from
                // port 55433.
                UdpClient client = new UdpClient();
                client.ExclusiveAddressUse = false;
                client.MulticastLoopback = false;
                using (client)
                {
                    //Bind(Any)
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // Bound to Any on the discovery port so broadcasts from every interface
                    // arrive. ReuseAddress is set just before because it has to precede Bind to
                    // let other sockets share the port.
                    client.Client.Bind(new IPEndPoint(IPAddress.Any, UdpBroadcastPort));
                    IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                    while (!listener.CancellationPending)
                    {
                        try
                        {
                            // Receive blocks until a datagram arrives, so a cancel request is seen
                            // only after the next packet.
                            byte[] receivedData = client.Receive(ref remoteEndPoint);

                            // Packets are still read and thrown away so they don't queue up while
                            // discovery is idle.
                            if (!advertising && !searching)
                            {
                                continue;
                            }

                            SymmetricKey tmpCryptoKey = CryptoKey;

                            if (tmpCryptoKey == null)
                            {
                                //CryptoKey is null, there may be some new key
                                Thread.Sleep(200);
                                continue;
                            }

                            // A packet from any local interface address is this machine's own
                            // broadcast and is skipped.
                            if (GetNetworkInformation().Any(endpoint => endpoint.Address.Equals(remoteEndPoint.Address)))
                            {
                                continue;
                            }

                            // Any packet from another machine stops the watchdog, even one that
                            // later fails to decrypt or carries another AppID.
                            searchingTimer.Stop();
                            // The reply goes to the peer's discovery port, because its senders use
                            // ephemeral ports and only its listener reads replies.
                            remoteEndPoint.Port = UdpBroadcastPort;
                            // With a different key, decryption can throw CryptographicException,
                            // which the catch handles, or it can give text that fails the check
                            // below.
                            DiscoveryMessage receivedMessage = DiscoveryMessage.FromJson(Encoding.UTF8.GetString(CryptoHelper.Decrypt(receivedData, tmpCryptoKey)));
                            if (receivedMessage == null || receivedMessage.AppID != appID)
                            {
                                //proc pin code error
                                if (this.isNewComputer)
                                {
                                    Logger.Trace("LANDiscovery::StartListe PinCodeError");
                                    this.PinCodeError?.Invoke();
                                }

                                continue;
                            }

                            // An advertising machine answers every Query directly, so a searcher
                            // finds it without waiting for the next advertisement broadcast.
                            if (advertising && receivedMessage.Operation == DiscoveryOperation.Query)
                            {
                                //Send Advertisement to searcher
                                DataMigration.Utilities.LogHelper.LogInfo("Response discovery to {0}", remoteEndPoint);
                                DiscoveryDevice localDevice = new DiscoveryDevice(CoreLocalDevice.Instance, true);
                                receivedMessage = new DiscoveryMessage(appID, localDevice.ToMessageData(), DiscoveryOperation.Online);
                                receivedData = CryptoHelper.Encrypt(Encoding.UTF8.GetBytes(receivedMessage.ToJson()), tmpCryptoKey);
                                client.Send(receivedData, receivedData.Length, remoteEndPoint);
                            }

                            lock (SearchingLock)
                            {
                                // Only Online and Offline messages update the table; Queries are
                                // never peer reports.
                                if (searching && receivedMessage.Operation != DiscoveryOperation.Query)
                                {
                                    // Every message that carries data raises
                                    // PeerFoundInList(false), before the device data is even
                                    // parsed.
                                    if (receivedMessage.Data != null)
                                    {
                                        //if computer is in list then call it
                                        PeerFoundInList?.Invoke(false);

                                        DataMigration.Utilities.LogHelper.LogInfo("Receive discovery from {0}", remoteEndPoint);
                                        DiscoveryDevice device = DiscoveryDevice.FromMessageData(receivedMessage.Data);
                                        if (device != null)
                                        {
                                            CoreDevice remoteDevice = device.ToCoreDevice();
                                            switch (receivedMessage.Operation)
                                            {
                                                case DiscoveryOperation.Offline:
                                                    HandleStatusChanged(remoteDevice, CoreDeviceStatus.Offline);
                                                    break;

                                                case DiscoveryOperation.Online:
                                                    // A ProtocolVersion string that doesn't match raises
                                                    // ProtocolIncompatible for every such message and
                                                    // the peer is never added, unless the ignore flag is
                                                    // set.
                                                    if ((!string.Equals(receivedMessage.Version, DiscoveryMessage.ProtocolVersion)) && 
                                                        !this.bIgoreProtocolCompatible)
                                                    {
                                                        Logger.Trace("LANDiscovery::StartListe Version incompatible");
                                                        this.ProtocolIncompatible?.Invoke();
                                                    }
                                                    else
                                                    {
                                                        // Records the address the packet actually came from
                                                        // as the peer's remote address.
                                                        remoteDevice.RemoteAddress = remoteEndPoint.Address.ToString();
                                                        HandleStatusChanged(remoteDevice, CoreDeviceStatus.Online);
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // On the new computer a CryptographicException counts as a wrong pin:
                            // it raises PinCodeError, clears listening and ends the worker, which
                            // closes the socket, so StartListen can build a new one. On the other
                            // machine such errors are dropped without logging.
                            if (e is System.Security.Cryptography.CryptographicException)
                            {
                                if (this.isNewComputer)
                                {
                                    Logger.Trace("LANDiscovery::StartListe==exception PinCodeError");
                                    this.PinCodeError?.Invoke();
                                    listening = false;
                                    return;
                                }
                            }
                            else
                            {
                                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "AdvertiseListener: Caught unexpected exception:{0}", e.Message);
                            }
                        }
                    }
                }
            });

            listenerWorker.RunWorkerAsync();
        }
        #endregion

        /// <summary>
        /// fire event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SearchingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
           // Fires once per watchdog start, and only when no packet from another machine arrived
           // within 30 s.
           this.searchingTimer.Stop();
          
            this.CannotFindOldPC?.Invoke();
        }

        public void StopListening()
        {
            // The watchdog is stopped even when listening was already off.
            this.searchingTimer.Stop();

            if (!listening)
            {
                return;
            }
            listening = false;
            // The worker only exits after its blocking Receive returns, so the port stays bound
            // until another packet arrives.
            listenerWorker.CancelAsync();
        }


        #endregion Listening

        #region Reset
        /// <summary>
        /// Force all peers in the network offline
        /// </summary>
        public void Reset()
        {
            // Each running sender gets a cancel request and is replaced at once by a new worker;
            // the listener keeps running.
            if (advertising)
            {
                advertiseBroadcaster.CancelAsync();
                InitializeBroadcaster();
            }
            if (searching)
            {
                searchBroadcaster.CancelAsync();
                InitializeSearcher();
            }
            // Every known peer is then reported Offline and dropped, so peers come back only
            // through fresh messages.
            ForceOfflinePeersAfterReset();
        }

        /// <summary>
        /// Force all peers to offline
        /// </summary>
        private void ForceOfflinePeersAfterReset()
        {
            Monitor.Enter(cleanerLock);
            try
            {
                foreach (KeyValuePair<string, CoreDevice> pair in peers)
                {
                    CoreDevice device = pair.Value;
                    FireStatusChanged(device, CoreDeviceStatus.Offline);
                }
                peers.Clear();
            }
            catch (Exception e)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "ForceOfflinePeersAfterReset: Caught unexpected exception:{0}", e.Message);
            }

            Monitor.Exit(cleanerLock);
        }

        #endregion Reset

        #region Utility methods
        /// <summary>
        /// Every caller holds cleanerLock, so handlers run under that lock on a worker or timer
        /// thread.
        /// </summary>
        private void FireStatusChanged(CoreDevice device, CoreDeviceStatus status)
        {
            if (device != null && DeviceStatusChanged != null)
            {
                DeviceStatusChanged(device, status);
            }
        }

        /// <summary>
        /// Returns one endpoint with port 0 for each usable IPv4 interface: up, Ethernet or Wi-Fi,
        /// no "bluetooth" in the description, using its first IPv4 unicast address. Port 0 lets
        /// each UdpClient bind an ephemeral port on that address. The same list is used to spot the
        /// machine's own packets.
        /// </summary>
        private List<IPEndPoint> GetNetworkInformation()
        {
            List<IPEndPoint> points = new List<IPEndPoint>();
            NetworkInterface[] interfaces;

            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException ex)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "GetEndPoints: Caught unexpected exception:{0}", ex.Message);
                // Returns an empty list, so that round sends nothing and no packets are treated as
                // this machine's own.
                return points;
            }

            IEnumerable<NetworkInterface> activeInterfaces = interfaces.Where(i => i.OperationalStatus == OperationalStatus.Up);
            foreach (NetworkInterface adapter in activeInterfaces.Where(i => 
                (i.NetworkInterfaceType == NetworkInterfaceType.Ethernet || 
                i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)))
            {
                if (adapter.Description != null && 
                    adapter.Description.ToLowerInvariant().Contains("bluetooth"))
                {
                    continue;
                }

                if (adapter.Description == null)
                {
                    LogHelper.LogTrace("adapter description is null");
                }

                IPInterfaceProperties properties = adapter.GetIPProperties();
                IPAddress addr = null;

                if (properties != null && properties.UnicastAddresses != null) {
                    foreach(var a in properties.UnicastAddresses.Where(a => a != null && a.Address != null && a.Address.AddressFamily == AddressFamily.InterNetwork))  
                    {
                        addr = a.Address;
                        break;
                    }
                }
                else
                {
                    LogHelper.LogError("properties can not be null");
                }

                if (addr != null && !addr.ToString().StartsWith("169"))
                {
                    points.Add(new IPEndPoint(addr, 0));
                }
            }
            return points;
        }
        #endregion
    }


}
