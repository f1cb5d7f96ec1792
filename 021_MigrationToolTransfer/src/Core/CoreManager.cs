/*
 * Moves transfer items to a paired device by running a TCP listener for incoming peers and by
 * opening outgoing connections on the same fixed port. On each new socket, both sides run a key
 * agreement seeded from the discovery secret, and the resulting key wraps the socket in a
 * CommandChannel. Public Begin/End pairs run private worker methods on thread-pool threads through
 * delegate fields. Those workers send presence, session, file, folder, cancel and command messages
 * over the context's channel. Progress and peer events reach the class as MVVM Light messages and
 * are re-raised as plain .NET events. A messenger-driven loop reconnects a context that has lost
 * its connection and carries the old channel's pending sends over to the new one.
 */
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight.Messaging;
using Evritra.Security.KeyAgreement;
using MigrationTool.Transfer.Channels;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Interface;
using MigrationTool.Transfer.Servlets;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// Single instance per process, reached through Instance because the constructor is private.
    /// Creating it registers message handlers and starts the background listener, so the port is
    /// bound on first access.
    /// </summary>
    public class CoreManager : ISharable
    {

        public const int UnsecurePort = 56323;

        private const int SocketTimeOut = 20000;
        /// <summary>
        /// The integer values of these codes are passed as the first argument of ConnectFailed: 1
        /// when no socket could be connected, 2 when the key agreement failed.
        /// </summary>
        public enum ConnectCustomizedErrcode { succeed = 0, connect_error = 1, jpake_error = 2 }
        /// <summary>
        /// Cancellation test polled by SetupConnection before each payload is written. Outgoing
        /// connects pass a check on CancelingConnection; the listener passes null.
        /// </summary>
        private delegate bool BoolDelegate();

        #region Reconnect retry with mobile
        /// <summary>
        /// Counts reconnect attempts made while a transfer is in progress. It is only incremented
        /// by the recovery loop and is reset to zero when a fresh, non-recovery connect starts.
        /// </summary>
        private long retryCount = 0;
        public long RetryCount
        {
            get => retryCount;
            private set
            {
                // RetryConnectCountChange is raised only on a real change to a positive value.
                // Setting the same value twice, or resetting to 0, raises nothing.
                if (value != retryCount)
                {
                    retryCount = value;
                    if (retryCount > 0)
                    {
                        RetryConnectCountChange?.Invoke(retryCount);
                    }
                }
            }
        }
        public void ResetReconnectTimes()
        {
            RetryCount = 0;
        }
        #endregion
        #region Secure String

        /// <summary>
        /// Released in the finalizer through SecureStringHelper. Nothing in this class reads it
        /// during a connection.
        /// </summary>
        public SecureString SecureShareKey { get; set; }
        /// <summary>
        /// Secure string for discovering the computer.
        /// </summary>
        private SecureString _SecureShareKeyForDiscovery = null;
        /// <summary>
        /// Must be set before any key agreement can happen. While it is null, incoming sockets are
        /// closed right after accept, and outgoing key agreement fails inside SetupConnection. The
        /// setter only logs whether the key is present.
        /// </summary>
        public SecureString SecureShareKeyForDiscovery
        {
            get => _SecureShareKeyForDiscovery;
            set
            {
                _SecureShareKeyForDiscovery = value;
                if (_SecureShareKeyForDiscovery == null)
                {
                    LogHelper.LogInfo("Secure key for discorvery was clean");
                }
                else
                {
                    LogHelper.LogInfo("Secure key for discorvery was set");
                }
            }
        }

        #endregion

        #region Constructor

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The order matters: message handlers and the Begin/End delegates exist before the
        /// listener starts, so an accepted peer can already be served.
        /// </summary>
        private CoreManager()
        {
            Injection();
            RegisterMessages();
            InitializeSynchronizedMethods();
            InitializeUnsecureListener();
        }

        ~CoreManager()
        {
            // DestroySecureString returns the value that is stored back into the property, so the
            // property no longer points at the destroyed string.
            SecureShareKey = SecureStringHelper.DestroySecureString(SecureShareKey);
        }

        private void Injection()
        {
        }

        private void InitializeSynchronizedMethods()
        {
            // Each worker is wrapped in a delegate so its BeginInvoke can run it on a thread-pool
            // thread. The matching EndInvoke then rethrows any exception the worker raised, such
            // as ArgumentNullException.
            connect = new Action<CoreContext>(Connect);
            disconnect = new Action<CoreContext>(Disconnect);
            accept = new Action<CoreContext, bool>(Accept);
            reject = new Action<CoreContext>(Reject);
            allowremoteview = new Action<CoreContext>(AllowRemoteView);
            rejectremoteview = new Action<CoreContext>(RejectRemoteView);
            send = new Action<CoreContext, IEnumerable<CoreItemInfo>, string>(Send);
            cancel = new Action<CoreContext, IEnumerable<CoreItemInfo>>(Cancel);
            sendcmd = new Action<CoreContext, int, string>(SendCommand);
        }
        #endregion
        /// <summary>
        /// Serializes the channel swap at the end of ConnectUnsecure against Disconnect. Without
        /// it, a disconnect could run between the CancelingConnection check and the assignment of a
        /// new CommandChannel.
        /// </summary>
        private object ConnectionLock = new object();

        private BackgroundWorker unsecureWorker;
        /// <summary>
        /// Auto-reset gate between the worker loop and the accept callback. The loop posts one
        /// BeginAcceptTcpClient, then blocks until the callback (or Close) sets the signal. This
        /// keeps at most one accept outstanding per loop pass.
        /// </summary>
        private AutoResetEvent unsecureSignal;

        private Action<CoreContext> connect;
        private Action<CoreContext> disconnect;
        private Action<CoreContext, bool> accept;
        private Action<CoreContext> reject;
        private Action<CoreContext> allowremoteview;
        private Action<CoreContext> rejectremoteview;
        private Action<CoreContext, IEnumerable<CoreItemInfo>, string> send;
        private Action<CoreContext, IEnumerable<CoreItemInfo>> cancel;
        private Action<CoreContext, int, string> sendcmd;

        private void InitializeUnsecureListener()
        {
            unsecureSignal = new AutoResetEvent(false);
            unsecureWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true
            };
            unsecureWorker.DoWork += delegate (object sender, DoWorkEventArgs args)
            {
                var backgroundWorker = sender as BackgroundWorker;
                if (backgroundWorker == null)
                {
                    return;
                }
                // Binds every local interface on UnsecurePort, the same port ConnectSocket dials
                // on the peer, so one constant governs both directions.
                TcpListener obj = new TcpListener(IPAddress.Any, UnsecurePort);
                try
                {
                    obj.Start();
                }
                catch (Exception ex)
                {
                    LogHelper.LogError("An error occur when Initializing Unsecure Listener:{0}, ProcessID:{1}", ex.Message, Process.GetCurrentProcess().Id);
                    // A failed Start is treated as the port being held by another process. The
                    // report marks the port occupied and notifies listeners, and then the whole
                    // process exits with code -1.
                    OnTCPListenerPortOccupiedReported(UnsecurePort);
                    Environment.Exit(-1);
                    return;
                }
                // Close sets CancellationPending and then the signal. WaitOne returns, the loop
                // ends and Stop runs. Stopping makes a still-pending accept complete with
                // ObjectDisposedException, which the callback absorbs.
                while (!backgroundWorker.CancellationPending)
                {
                    obj.BeginAcceptTcpClient(new AsyncCallback(HandleIncomingUnsecureRequest), obj);
                    unsecureSignal.WaitOne();
                }
                obj.Stop();
            };
            unsecureWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs the multi-round key exchange on a fresh socket and returns the agreed symmetric key
        /// as a Base64 SecureString, or null on any failure or cancellation. Both the accepting and
        /// the connecting side call it, so each writes its payload and then reads the peer's. The
        /// plain copy of the discovery secret lives only long enough to build the manager. A new
        /// GUID string is passed as this side's identity on every call.
        /// </summary>
        private SecureString SetupConnection(NetworkStream stream, BoolDelegate IsCancel)
        {
            string sharedKey = null;
            JPAKEManager jPAKEManager = null;
            try
            {
                sharedKey = SecureStringHelper.GetPlainStringFromSecureString(SecureShareKeyForDiscovery);
                jPAKEManager = new JPAKEManager(Guid.NewGuid().ToString(), sharedKey);
                SecureStringHelper.DestroyPlainString(sharedKey);
                sharedKey = null;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when Setting up jpake manager:{0}", ex.Message);
                return null;
            }
            try
            {
                // One reply is read per round into a 64 KiB buffer. A reply longer than 65536
                // bytes, or split across reads, reaches GetNextPayload only as the bytes of this
                // single Read.
                byte[] replyBuffer = new byte[65536];
                byte[] payload = jPAKEManager.GetFirstPayload();
                // The exchange ends when GetNextPayload returns null; only then is GetSymmetricKey
                // called. Any exception from the manager or the stream lands in the catch below
                // and yields null.
                while (payload != null)
                {
                    if (IsCancel != null && IsCancel())
                    {
                        return null;
                    }
                    stream.Write(payload, 0, payload.Length);
                    stream.Flush();
                    if (stream.CanRead == false)
                    {
                        LogHelper.LogError(LogHelper.Logger, "An error occur when Setting up jpake manager: reading of stream was not allow!");
                        return null;
                    }

                    int bytesRead = stream.Read(replyBuffer, 0, 65536);
                    // A zero-byte read gets exactly one second chance after a one-second pause.
                    // For example, 0 bytes, then 0 bytes again, returns null and the caller closes
                    // the socket.
                    if (bytesRead == 0)
                    {
                        Thread.Sleep(1000);
                        bytesRead = stream.Read(replyBuffer, 0, 65536);
                    }

                    if (bytesRead == 0)
                    {
                        LogHelper.LogError(LogHelper.Logger, "An error occur when Setting up jpake manager: no data was received");
                        return null;
                    }
                    payload = jPAKEManager.GetNextPayload(replyBuffer, 0, bytesRead);
                }
                return Convert.ToBase64String(jPAKEManager.GetSymmetricKey()).ToSecureString();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when Setup Connection with jpake:{0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Callback for one accepted socket. It runs on an I/O thread, not on the worker loop.
        /// </summary>
        private void HandleIncomingUnsecureRequest(IAsyncResult ar)
        {
            var listener = (TcpListener)ar.AsyncState;
            if (listener == null)
            {
                LogHelper.LogError(Logger, "HandleIncomingUnsecureRequest listenner socket is null");
                return;
            }
            TcpClient tcpClient;
            try
            {
                tcpClient = listener.EndAcceptTcpClient(ar);
                // The signal is set as soon as the socket is taken, so the worker posts the next
                // accept while this thread still performs the slower key agreement.
                unsecureSignal.Set();
            }
            catch (SocketException ex)
            {
                LogHelper.LogError(LogHelper.Logger, "HandleIncomingUnsecureRequest: Caught unexpected exception: {0}", ex.Message);
                unsecureSignal.Set();
                return;
            }
            catch (ObjectDisposedException)
            {
                unsecureSignal.Set();
                return;
            }
            // Without a discovery secret no key can be agreed, so the peer is dropped before
            // anything is read or written.
            if (SecureShareKeyForDiscovery == null)
            {
                LogHelper.LogError("An error occur when Setup Connection with jpake: secure key not set, ProcessID:{0}", Process.GetCurrentProcess().Id);
                tcpClient.Close();
                unsecureSignal.Set();
                return;
            }
            Logger.Trace<EndPoint>("HandleIncomingUnsecureRequest: New command channel accepted from: {0}", tcpClient.Client.RemoteEndPoint);
            NetworkStream stream = tcpClient.GetStream();
            SecureString secureString = SetupConnection(stream, null);
            if (secureString == null)
            {
                tcpClient.Close();
                LogHelper.LogError(LogHelper.Logger, "HandleIncomingUnsecureRequest: key agreement failed, close socket manually!");
                unsecureSignal.Set();
                return;
            }
            // The channel is built with the agreed key, and its MessageReceived event is routed to
            // MessageProcessor.MessageProcessing. No reference is kept in this class or in any
            // context here.
            var commandChannel = new CommandChannel(tcpClient, secureString);
            commandChannel.MessageReceived += new EventHandler<MessageReceivedEventArgs>(MessageProcessor.MessageProcessing);
        }
        #region New instance

        /// <summary>
        /// Instance of CoreManager, and there should be only one instance during the application life.
        /// </summary>
        public static CoreManager Instance
        {
            get
            {
                // The service's start and its first pipe command reach it from two threads.
                lock (InstanceLock)
                {
                    return instance ?? (instance = new CoreManager());
                }
            }
        }

        private static readonly object InstanceLock = new object();

        public bool IsPortOccupied { get; private set; }

        public int PortOccupied { get; private set; }

        #endregion

        #region Event

        public event Action<CoreContext> RemoteViewRequested;

        public event Action<CoreContext> RemoteViewPhoneCanceled;

        public event Action<CoreContext> PeerRequested;

        public event Action<CoreItemInfo, long> ItemBytesTransferredChanged;

        public event Action<CoreItemInfo, CoreItemStatus> ItemStatusChanged;

        public event Action<CoreItemInfo, long> ItemTransferRateChanged;

        public event Action<bool> BrowseImagesRequested;

        public event Action<CoreContext, CoreFileInfo> BrowseImagesIndexChanged;

        public event Action<int> TCPListenerPortOccupiedReported;

        public event Action<int, int> ConnectFailed;

        public event Action<long> RetryConnectCountChange;

        public event Action ReconnectionStarted;

        public event Action<bool> ServiceStartedCompleted;
        #endregion

        #region BeginAsync Method
        public IAsyncResult BeginConnect(CoreContext context, AsyncCallback callback, object state)
        {
            // Runs Connect on a thread-pool thread. Call EndConnect with the returned result to
            // observe completion.
            return connect.BeginInvoke(context, callback, state);
        }

       

        /// <summary>
        /// Cancelling has two effects. If a channel exists, it is torn down through Disconnect. In
        /// every case the status becomes CancelingConnection, which ConnectSocket, SetupConnection
        /// and the locked check in ConnectUnsecure all poll to abandon an attempt in progress.
        /// </summary>
        public void CancelConnect(CoreContext context)
        {
            if (context == null)
            {
                return;
            }
            if (context.CommandChannel != null)
            {
                BeginDisconnect(context, null, null);
            }
            CancelConnectAsync(context);
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            connect.EndInvoke(asyncResult);
        }

        public IAsyncResult BeginDisconnect(CoreContext context, AsyncCallback callback, object state)
        {
            return disconnect.BeginInvoke(context, callback, state);
        }

        public void EndDisconnect(IAsyncResult asyncResult)
        {
            disconnect.EndInvoke(asyncResult);
        }

        public IAsyncResult BeginAccept(CoreContext context, bool isRecovery, AsyncCallback callback, object state)
        {
            return accept.BeginInvoke(context, isRecovery, callback, state);
        }

        /// <summary>
        /// Runs Accept on the caller's thread, so it returns after the presence message has been
        /// queued and the status set.
        /// </summary>
        public void AcceptSync(CoreContext context, bool isRecovery = false)
        {
            Accept(context, isRecovery);
        }

        public void EndAccept(IAsyncResult asyncResult)
        {
            accept.EndInvoke(asyncResult);
        }

        public IAsyncResult BeginReject(CoreContext context, AsyncCallback callback, object state)
        {
            return reject.BeginInvoke(context, callback, state);
        }

        public void EndReject(IAsyncResult asyncResult)
        {
            reject.EndInvoke(asyncResult);
        }

        public IAsyncResult BeginAllowRemoteView(CoreContext context, AsyncCallback callback, object state)
        {
            return allowremoteview.BeginInvoke(context, callback, state);
        }

        public void EndAllowRemoteView(IAsyncResult asyncResult)
        {
            allowremoteview.EndInvoke(asyncResult);
        }

        public IAsyncResult BeginRejectRemoteView(CoreContext context, AsyncCallback callback, object state)
        {
            return rejectremoteview.BeginInvoke(context, callback, state);
        }

        public void EndRejectRemoteView(IAsyncResult asyncResult)
        {
            rejectremoteview.EndInvoke(asyncResult);
        }

        public IAsyncResult BeginSend(CoreContext context, IEnumerable<CoreItemInfo> items, string sessoinId, AsyncCallback callback, object state)
        {
            return send.BeginInvoke(context, items, sessoinId, callback, state);
        }

        public void EndSend(IAsyncResult asyncResult)
        {
            send.EndInvoke(asyncResult);
        }

        public IAsyncResult BeginCancel(CoreContext context, CoreItemInfo item, AsyncCallback callback, object state)
        {
            // Wraps the single item in a one-element list so both cancel entry points share the
            // list validation in Cancel.
            return cancel.BeginInvoke(context, new List<CoreItemInfo>
            {
                item
            }, callback, state);
        }

        public IAsyncResult BeginCancelRange(CoreContext context, IEnumerable<CoreItemInfo> items, AsyncCallback callback, object state)
        {
            return cancel.BeginInvoke(context, items, callback, state);
        }

        public void EndCancel(IAsyncResult asyncResult)
        {
            cancel.EndInvoke(asyncResult);
        }
        #endregion

        #region Public method
        /// <summary>
        /// Stops the listener by requesting cancellation and waking the worker loop. It does not
        /// disconnect existing contexts or channels.
        /// </summary>
        public void Close()
        {
            UnregisterMessages();
            unsecureWorker.CancelAsync();
            unsecureSignal.Set();
        }

        /// <summary>
        /// Returns null for a null device. Otherwise it returns a new context whose only preset
        /// value is the target device; its status and channel are filled in by later calls.
        /// </summary>
        public CoreContext Initialize(CoreDevice device)
        {
            if (device == null)
            {
                return null;
            }
            return new CoreContext
            {
                TargetDevice = device
            };
        }
        #endregion

        #region Synchronized Method

        private void Connect(CoreContext context)
        {
            if (context == null)
            {
                return;
            }
            // Marks this side as the one that opened the link before dialing. Incoming connections
            // never pass through here.
            context.IsConnectionInitiator = true;
            ConnectUnsecure(context, false);
        }

        /// <summary>
        /// Shared by first connects and by the recovery loop. On recovery, failures are not
        /// reported through ConnectFailed. A LosingConnection status is also never overwritten by
        /// UnableToConnect, so the recovery loop in OnRecoverCommandChannelToken keeps running
        /// until it succeeds or gives up.
        /// </summary>
        private void ConnectUnsecure(CoreContext context, bool isRecovery = false)
        {
            if (!isRecovery)
            {
                RetryCount = 0;
            }
            else
            {
                ReconnectionStarted?.Invoke();
            }

            TcpClient tcpClient = null;
            try
            {
                int systemErrcode = 0;
                // systemErrcode carries the last socket error out of ConnectSocket, or 0 once a
                // client was obtained. It is sent as the second ConnectFailed argument.
                tcpClient = ConnectUnsecureSocket(context, ref systemErrcode);
                if (tcpClient == null)
                {
                    LogHelper.LogError("ConnectUnsecure: tcp client is null");

                    if (!isRecovery)
                    {
                        ConnectFailed?.Invoke((int)ConnectCustomizedErrcode.connect_error, systemErrcode);
                    }
                }
                else if (tcpClient.Connected)
                {
                    Logger.Info("ConnectUnsecure: tcp client is Connected");
                }
                else
                {
                    LogHelper.LogError("ConnectUnsecure: tcp client is not Connected");
                    if (!isRecovery)
                    {
                        ConnectFailed?.Invoke((int)ConnectCustomizedErrcode.connect_error, systemErrcode);
                    }
                }

                if (tcpClient == null || !tcpClient.Connected)
                {
                    LogHelper.LogError("Connect: Unable to connect to {0}:{1}", context.TargetDevice.RemoteAddress, UnsecurePort);
                    if (context.Status != CoreContextStatus.LosingConnection)
                    {
                        context.Status = CoreContextStatus.UnableToConnect;
                    }
                    if (tcpClient != null)
                    {
                        LogHelper.LogInfo("Detected socket disconnect automaticly");
                        tcpClient.Close();
                    }
                    return;
                }
                Logger.Trace("Connect: Socket was established.");
                // Cancellation is checked before key agreement, then polled during it, and checked
                // again under the lock, so a cancel issued at any stage stops the context from
                // receiving a channel.
                if (context.Status == CoreContextStatus.CancelingConnection)
                {
                    if (tcpClient.Connected)
                    {
                        tcpClient.Close();
                    }
                    return;
                }
                NetworkStream stream = tcpClient.GetStream();
                SecureString secureString = SetupConnection(stream, delegate
                {
                    return context.Status == CoreContextStatus.CancelingConnection;
                });
                if (secureString == null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                    LogHelper.LogError(LogHelper.Logger, "ConnectUnsecure: key agreement failed!");
                    if (!isRecovery)
                    {
                        LogHelper.LogError("Connect failed: jpeke key negotiation failed.");
                        systemErrcode = 0;
                        ConnectFailed?.Invoke((int)ConnectCustomizedErrcode.jpake_error, systemErrcode);
                    }
                    if (context.Status != CoreContextStatus.LosingConnection)
                    {
                        context.Status = CoreContextStatus.UnableToConnect;
                    }
                    return;
                }

                lock (ConnectionLock)
                {
                    if (context.Status == CoreContextStatus.CancelingConnection)
                    {
                        secureString.Dispose();
                        if (tcpClient != null)
                        {
                            tcpClient.Close();
                        }
                        return;
                    }
                    // On recovery, the old channel's unsent commands are taken before the channel
                    // is replaced. They are appended only after the presence message is queued, so
                    // the peer sees the presence first and then the interrupted commands in their
                    // original order.
                    Queue queue = null;
                    CommandChannel commandChannel = new CommandChannel(tcpClient, secureString);
                    if (isRecovery && context.CommandChannel != null)
                    {
                        queue = context.CommandChannel.GetSendQueue();
                    }
                    context.CommandChannel = commandChannel;
                    // The context is registered with MessageProcessor before the presence message
                    // is queued, so a reply to that message can be routed to this context.
                    MessageProcessor.RegisterUnsecure(context);
                    PresenceMessage presenceMessage = new PresenceMessage(context.TargetDevice, true, PresenceStatus.SEND, false)
                    {
                        IsRecovery = isRecovery
                    };
                    context.CommandChannel.SendAsync(presenceMessage, null, true);
                    if (queue != null)
                    {
                        context.CommandChannel.AppendCommands(queue);
                    }
                }
            }
            catch (Exception)
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
            }
        }

        private TcpClient ConnectUnsecureSocket(CoreContext context, ref int SystemErrcode)
        {
            // A context in LosingConnection keeps that status so the recovery loop still
            // recognizes it; every other context shows InitiatingConnection while dialing.
            if (context.Status != CoreContextStatus.LosingConnection)
            {
                context.Status = CoreContextStatus.InitiatingConnection;
            }
            return ConnectSocket(context, UnsecurePort, ref SystemErrcode);
        }

        /// <summary>
        /// Makes up to three counted attempts, each waiting 5000 ms for the connect to complete,
        /// and stops early when the context is cancelled or marked UnableToConnect. For example, if
        /// attempt one times out, attempts becomes 1 and the error becomes 10060; if attempt two then
        /// completes, waitCompleted is set and the loop breaks. The finally block keeps that client, and the
        /// error is reset to 0 on return.
        /// </summary>
        private TcpClient ConnectSocket(CoreContext context, int port, ref int SystemErrcode)
        {
            int attempts = 0;
            TcpClient result = null;
            bool waitCompleted = false;
            string remoteAddress = context.TargetDevice.RemoteAddress;
            if (remoteAddress == null)
            {
                LogHelper.LogInfo("ConnectSocket: context.TargetDevice.RemoteAddress is null, connect failed.");
                return result;
            }

            while (attempts < 3 && context.Status != CoreContextStatus.CancelingConnection && context.Status != CoreContextStatus.UnableToConnect)
            {
                IAsyncResult asyncResult = null;
                try
                {
                    result = new TcpClient();
                    asyncResult = result.BeginConnect(remoteAddress, port, null, null);
                    if (asyncResult.AsyncWaitHandle == null)
                    {
                        LogHelper.LogError(Logger, "result.AsyncWaitHandle is null");
                        continue;
                    }

                    // A completed wait sets waitCompleted even when the client ended up unconnected. Such a
                    // client is still returned, and ConnectUnsecure reports it through its
                    // not-Connected branch.
                    if (asyncResult.AsyncWaitHandle.WaitOne(5000))
                    {
                        waitCompleted = true;
                        if (result.Connected)
                        {
                            Logger.Info("ConnectSocket: tcp client connected!{0}：{1}", result.SendTimeout, result.ReceiveTimeout);
                        }
                        else
                        {
                            LogHelper.LogInfo("ConnectSocket: tcp client doesn't connected!");
                        }
                        break;
                    }
                    else
                    {
                        LogHelper.LogInfo("ConnectSocket: Timed out...");
                        attempts++;
                        SystemErrcode = 10060;
                        continue;
                    }
                }
                catch (SocketException ex)
                {
                    // An unreachable network costs a five-second pause per counted attempt. A
                    // socket that reports it is already connected counts as success, and every
                    // other socket error simply counts an attempt.
                    switch (ex.SocketErrorCode)
                    {
                        case SocketError.NetworkUnreachable:
                            Thread.Sleep(5000);
                            attempts++;
                            break;
                        case SocketError.IsConnected:
                            waitCompleted = true;
                            break;
                        default:
                            attempts++;
                            break;
                    }
                    if (waitCompleted)
                    {
                        break;
                    }
                    SystemErrcode = (int)ex.SocketErrorCode;
                    Thread.Sleep(100);
                    continue;
                }
                catch (Exception)
                {
                    if (!waitCompleted)
                    {
                        continue;
                    }
                    break;
                }
                finally
                {
                    // Every attempt releases its wait handle. A client from an attempt that did
                    // not set waitCompleted is closed and cleared here, so only a successful attempt's
                    // client survives the loop.
                    if (asyncResult != null)
                    {
                        asyncResult.AsyncWaitHandle.Close();
                    }
                    if (!waitCompleted && result != null)
                    {
                        result.Close();
                        result = null;
                    }
                }
            }
            if (result != null)
            {
                SystemErrcode = 0;
            }
            return result;
        }

        private void CancelConnectAsync(CoreContext context)
        {
            context.Status = CoreContextStatus.CancelingConnection;
            Logger.Trace("CancelConnectAsync: User canceled connecting.");

        }

        /// <summary>
        /// Runs under ConnectionLock so it cannot interleave with a channel swap in
        /// ConnectUnsecure. The status first becomes CancelingConnection, which stops any connect
        /// in progress, and ends as DisconnectingConnection. The channel is marked as a manual
        /// disconnect, and it is closed only in the send-complete callback of the final presence
        /// message, so that message is written before the socket goes away.
        /// </summary>
        private void Disconnect(CoreContext context)
        {

            lock (ConnectionLock)
            {
                if (context == null)
                {
                    throw new ArgumentNullException("context");
                }
                context.Status = CoreContextStatus.CancelingConnection;
                CommandChannel commandChannel = context.CommandChannel;
                if (commandChannel == null)
                {
                    return;
                }
                commandChannel.ManualDisconnect = true;
                var presenceMessage = new PresenceMessage(CoreDevice.Empty, false, false);
                commandChannel.SendAsync(presenceMessage, delegate
                {
                    commandChannel.Close();
                }, false);
                context.Status = CoreContextStatus.DisconnectingConnection;
            }
        }

        /// <summary>
        /// Answers the peer's presence with a RECEIVE presence carrying the recovery flag, then
        /// moves the context to TransferringData. It requires an existing CommandChannel.
        /// </summary>
        private void Accept(CoreContext context, bool isRecover = false)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            var presenceMessage = new PresenceMessage(CoreDevice.Empty, true, false)
            {
                Status = PresenceStatus.RECEIVE,
                IsRecovery = isRecover
            };
            context.CommandChannel.SendAsync(presenceMessage, null, true);
            context.Status = CoreContextStatus.TransferringData;
        }

        private void Reject(CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // The channel is closed from the send-complete callback, so the reject message is sent
            // before the connection ends.
            context.CommandChannel.SendAsync(new RejectMessage(context.TargetDevice), delegate
            {
                context.CommandChannel.Close();
            }, false);
            context.Status = CoreContextStatus.CanceledTransferring;
        }

        private void AllowRemoteView(CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // The HTTP server is started before permission is sent, so the peer can reach it once
            // it reads the permit.
            if (context.HttpServer.Status != HttpServerStatus.Running)
            {
                context.HttpServer.Start();
            }
            context.IsRemoteViewAllowed = true;
            var controlMessage = new ControlMessage(context.TargetDevice, ControlMessageContent.PermitContent, Command.RESPOND_PERMIT);
            context.CommandChannel.SendAsync(controlMessage, null, false);
        }

        private void RejectRemoteView(CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            var controlMessage = new ControlMessage(context.TargetDevice, ControlMessageContent.RejectContent, Command.RESPOND_PERMIT);
            context.CommandChannel.SendAsync(controlMessage, null, false);
        }

        /// <summary>
        /// Depth-first reset of an item and, for folders, every descendant to Idle.
        /// </summary>
        private void UpdateTreeItemStatusToIdle(CoreItemInfo item)
        {
            item.Status = CoreItemStatus.Idle;
            var coreDirectoryInfo = item as CoreDirectoryInfo;
            if (coreDirectoryInfo != null)
            {
                foreach (var current in coreDirectoryInfo.Children)
                {
                    UpdateTreeItemStatusToIdle(current);
                }
            }
        }

        /// <summary>
        /// Sends one outgoing session. Every tree is reset to Idle, then its top items are set to
        /// Pending and bound to a new session. The messages go in a fixed order: a session header,
        /// then one FilesMessage with all top-level files, then each folder split into
        /// FolderMessage fragments. Items whose type is neither File nor Folder still count in the
        /// header but are not listed in any message.
        /// </summary>
        private void Send(CoreContext context, IEnumerable<CoreItemInfo> items, string sessionId)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }
            var list = items.ToList<CoreItemInfo>();
            if (list.Count == 0)
            {
                throw new ArgumentException("The count of items is 0.", "items");
            }
            foreach (var item in list)
            {
                UpdateTreeItemStatusToIdle(item);
            }
            var session = PrepareForOutgoingSession(context, list, sessionId);
            if (session != null)
            {
                // Count is the number of top-level items and Size the sum of their Length values.
                // For example, a 100-byte file plus a folder whose Length is 400 gives Count 2 and
                // Size 500.
                var sessionMessageContent = new SessionMessageContent
                {
                    SessionID = session.ID,
                    Count = list.Count,
                    Size = list.Sum(item => item.Length)
                };
                var controlMessage = new SessionMessage(context.TargetDevice, sessionMessageContent);
                context.CommandChannel.SendAsync(controlMessage, null, false);

                var files = list.Where(item => item.Type == CoreItemType.File).Select(item => item as CoreFileInfo).ToList<CoreFileInfo>();
                if (files.Count > 0)
                {
                    files.ForEach(new Action<CoreFileInfo>(session.AddTopItem));
                    var deviceName = context.TargetDevice.Name;
                    IEnumerable<FilesMessageContent> filesMessageContentList = files.Select(file => CoreItemManager.ToFilesMessageContent(file, session.ID, deviceName));
                    var filesMessage = new FilesMessage(context.TargetDevice, filesMessageContentList);
                    context.CommandChannel.SendAsync(filesMessage, null, false);
                }
                var folders = list.Where(item => item.Type == CoreItemType.Folder).Select(item => item as CoreDirectoryInfo).ToList<CoreDirectoryInfo>();
                if (folders.Count > 0)
                {
                    folders.ForEach(new Action<CoreDirectoryInfo>(session.AddTopItem));
                    folders.ForEach(delegate (CoreDirectoryInfo folder)
                    {
                        // SendInSmallFragement invokes the callback once per fragment, and each
                        // fragment becomes its own FolderMessage queued on the channel.
                        CoreItemManager.SendInSmallFragement(folder, session.ID, delegate (List<FolderMessageContent> item)
                        {
                            var folderMessage = new FolderMessage(context.TargetDevice, item);
                            context.CommandChannel.SendAsync(folderMessage, null, false);
                        });
                    });
                }
            }
            else
            {
                LogHelper.LogError(Logger, "can not prepare outgoing session");
            }
        }

        private CoreSession PrepareForOutgoingSession(CoreContext context, List<CoreItemInfo> list, string sessionId = null)
        {
            // An id passed in (a resumed session) is kept; otherwise a new GUID in "N" form, 32
            // hex digits without hyphens, is used. The session is registered with
            // OutGoingSessionHelper before its items point at it.
            var session = new CoreSession(context, sessionId != null ? sessionId : Guid.NewGuid().ToString("N"), list.Count<CoreItemInfo>());
            context.OutGoingSessionHelper.Add(session);
            foreach (var item in list)
            {
                item.Status = CoreItemStatus.Pending;
                item.UpdateWholeTreeSession(session);
            }
            // Starts the HTTP server if needed; Send relies on it running before the file and
            // folder messages are queued.
            if (context.HttpServer.Status != HttpServerStatus.Running)
            {
                context.HttpServer.Start();
            }
            return session;
        }

        /// <summary>
        /// Rebuilds the local session state of an outgoing transfer without sending any message and
        /// without resetting item statuses to Idle. Items become Pending and are bound to the
        /// session under the given id, with the same top-item registration that Send performs.
        /// </summary>
        public void CreateRecoverSession(CoreContext context, IEnumerable<CoreItemInfo> items, string sessionId = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }
            var list = items.ToList<CoreItemInfo>();
            if (list.Count == 0)
            {
                throw new ArgumentException("The count of items is 0.", "items");
            }
            var session = PrepareForOutgoingSession(context, list, sessionId);
            var fileList = list.Where(item => item.Type == CoreItemType.File).Select(item => item as CoreFileInfo).ToList<CoreFileInfo>();
            if (fileList.Count > 0)
            {
                fileList.ForEach(new Action<CoreFileInfo>(session.AddTopItem));
            }
            var folderList = list.Where(item => item.Type == CoreItemType.Folder).Select(item => item as CoreDirectoryInfo).ToList();
            if (folderList.Count > 0)
            {
                folderList.ForEach(new Action<CoreDirectoryInfo>(session.AddTopItem));
            }
        }

        private void Cancel(CoreContext context, IEnumerable<CoreItemInfo> items)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }
            var list = items.ToList<CoreItemInfo>();
            if (list.Count == 0)
            {
                throw new ArgumentException("The count of items is 0.", "items");
            }
            foreach (var item in list)
            {
                Cancel(context, item);
            }
        }

        /// <summary>
        /// Marks the item Canceled and tells the peer by its ID and share type. A Slave folder
        /// whose session status lies past Transferring in the enum order also has that session
        /// dropped from its own context's OutGoingSessionHelper.
        /// </summary>
        private void Cancel(CoreContext context, CoreItemInfo item)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            item.Status = CoreItemStatus.Canceled;
            var cancelMessageContent = new CancelMessageContent
            {
                ID = item.ID,
                ShareType = item.ShareType
            };
            var cancelMessage = new CancelMessage(context.TargetDevice, cancelMessageContent);
            context.CommandChannel.SendAsync(cancelMessage, null, false);
            if (item.ShareType == CoreShareType.Send && item.Type == CoreItemType.Folder && item.Session != null && item.Session.Status > CoreItemStatus.Transferring)
            {
                item.Context.OutGoingSessionHelper.Remove(item.Session);
            }
        }
        #endregion

        #region Message Handler
        /// <summary>
        /// Each token connects a messenger message to one handler below. Most handlers only
        /// re-raise the matching public event, while CryptoAcceptDirectly and
        /// RecoverCommandChannelToken start work of their own.
        /// </summary>
        private void RegisterMessages()
        {
            MvvmLightHelper.RegisterUniqueMessageHandler<PropertyChangedMessage<CoreItemStatus>>(Messenger.Default, this, "ItemStatusToken", new Action<PropertyChangedMessage<CoreItemStatus>>(OnItemStatusChanged));
            MvvmLightHelper.RegisterUniqueMessageHandler<PropertyChangedMessage<long>>(Messenger.Default, this, "BytesTransferredToken", new Action<PropertyChangedMessage<long>>(OnBytesTransferredChanged));
            MvvmLightHelper.RegisterUniqueMessageHandler<PropertyChangedMessage<long>>(Messenger.Default, this, "ItemTransferRateToken", new Action<PropertyChangedMessage<long>>(OnItemTransferRateChanged));
            MvvmLightHelper.RegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "PeerRequestToken", new Action<CoreContext>(OnPeerRequested));
            MvvmLightHelper.RegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "RemoteViewRequestToken", new Action<CoreContext>(OnRemoteViewRequested));
            MvvmLightHelper.RegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "RemoteViewPhoneCancelToken", new Action<CoreContext>(OnRemoteViewPhoneCancel));
            MvvmLightHelper.RegisterUniqueMessageHandler<bool>(Messenger.Default, this, "BrowseImagesRequestedToken", new Action<bool>(OnBrowseImagesRequested));
            MvvmLightHelper.RegisterUniqueMessageHandler<PropertyChangedMessage<CoreFileInfo>>(Messenger.Default, this, "BrowseImagesIndexChangedToken", new Action<PropertyChangedMessage<CoreFileInfo>>(OnBrowseImagesIndexChanged));
            MvvmLightHelper.RegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "CryptoAcceptDirectly", new Action<CoreContext>(OnCryptoAcceptDirectly));
            MvvmLightHelper.RegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "RecoverCommandChannelToken", new Action<CoreContext>(OnRecoverCommandChannelToken));
            MvvmLightHelper.RegisterUniqueMessageHandler<int>(Messenger.Default, this, "TCPListenerPortOccupiedToken", new Action<int>(OnTCPListenerPortOccupiedReported));
        }

        private void UnregisterMessages()
        {
            MvvmLightHelper.UnRegisterUniqueMessageHandler<PropertyChangedMessage<CoreItemStatus>>(Messenger.Default, this, "ItemStatusToken", new Action<PropertyChangedMessage<CoreItemStatus>>(OnItemStatusChanged));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<PropertyChangedMessage<long>>(Messenger.Default, this, "BytesTransferredToken", new Action<PropertyChangedMessage<long>>(OnBytesTransferredChanged));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<PropertyChangedMessage<long>>(Messenger.Default, this, "ItemTransferRateToken", new Action<PropertyChangedMessage<long>>(OnItemTransferRateChanged));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "PeerRequestToken", new Action<CoreContext>(OnPeerRequested));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "RemoteViewRequestToken", new Action<CoreContext>(OnRemoteViewRequested));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "RemoteViewPhoneCancelToken", new Action<CoreContext>(OnRemoteViewPhoneCancel));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<bool>(Messenger.Default, this, "BrowseImagesRequestedToken", new Action<bool>(OnBrowseImagesRequested));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<PropertyChangedMessage<CoreFileInfo>>(Messenger.Default, this, "BrowseImagesIndexChangedToken", new Action<PropertyChangedMessage<CoreFileInfo>>(OnBrowseImagesIndexChanged));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "CryptoAcceptDirectly", new Action<CoreContext>(OnCryptoAcceptDirectly));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<CoreContext>(Messenger.Default, this, "RecoverCommandChannelToken", new Action<CoreContext>(OnRecoverCommandChannelToken));
            MvvmLightHelper.UnRegisterUniqueMessageHandler<int>(Messenger.Default, this, "TCPListenerPortOccupiedToken", new Action<int>(OnTCPListenerPortOccupiedReported));
        }

        private void OnItemStatusChanged(PropertyChangedMessage<CoreItemStatus> message)
        {
            var coreItemInfo = message.Sender as CoreItemInfo;
            if (ItemStatusChanged != null && coreItemInfo != null)
            {
                // The status argument handed to listeners is the message's OldValue, the status
                // before the change.
                ItemStatusChanged(coreItemInfo, message.OldValue);
            }
        }

        private void OnBytesTransferredChanged(PropertyChangedMessage<long> message)
        {
            var coreItemInfo = message.Sender as CoreItemInfo;
            if (ItemBytesTransferredChanged != null && coreItemInfo != null)
            {
                ItemBytesTransferredChanged(coreItemInfo, message.NewValue);
            }
        }

        private void OnItemTransferRateChanged(PropertyChangedMessage<long> message)
        {
            var coreItemInfo = message.Sender as CoreItemInfo;
            if (ItemTransferRateChanged != null && coreItemInfo != null)
            {
                ItemTransferRateChanged(coreItemInfo, message.NewValue);
            }
        }

        private void OnPeerRequested(CoreContext context)
        {
            if (PeerRequested != null)
            {
                PeerRequested(context);
            }
        }

        private void OnRemoteViewRequested(CoreContext context)
        {
            if (RemoteViewRequested != null)
            {
                RemoteViewRequested(context);
            }
        }

        private void OnRemoteViewPhoneCancel(CoreContext context)
        {
            if (RemoteViewPhoneCanceled != null)
            {
                RemoteViewPhoneCanceled(context);
            }
        }

        private void OnCryptoAcceptDirectly(CoreContext context)
        {
            // Accepts immediately on the messenger's thread, without raising PeerRequested first.
            Accept(context, false);
        }

        private void OnBrowseImagesRequested(bool message)
        {
            if (BrowseImagesRequested != null)
            {
                BrowseImagesRequested(message);
            }
        }

        private void OnBrowseImagesIndexChanged(PropertyChangedMessage<CoreFileInfo> message)
        {
            var coreContext = message.Sender as CoreContext;
            if (BrowseImagesIndexChanged != null && coreContext != null)
            {
                BrowseImagesIndexChanged(coreContext, message.NewValue);
            }
        }

        private void OnServiceStartedCompleted(bool status)
        {
            if (ServiceStartedCompleted != null)
            {
                ServiceStartedCompleted(status);
            }
        }

        /// <summary>
        /// Blocks the thread that delivered the message and retries while the context stays in
        /// LosingConnection. A context that is not transferring retries every 3 s and is set to
        /// DisconnectingConnection once more than 15000 ms have passed since the loop began; the
        /// next pass then exits. A transferring context never times out here. It waits 13 s between
        /// passes, and it attempts a reconnect and increments RetryCount only while
        /// IsNetworkAvailable is true.
        /// </summary>
        private void OnRecoverCommandChannelToken(CoreContext context)
        {
            if (context.Status != CoreContextStatus.LosingConnection)
            {
                Logger.Trace("OnRecoverCommandChannelToken: Recovering command channel, but the status is not LosingConnection({0}).", context.Status);
                return;
            }
            Logger.Trace("OnRecoverCommandChannelToken: Recovering command channel...");
            double recoverTimeoutMs = 15000.0;
            var now = DateTime.Now;
            while (true)
            {
                if (context.Status != CoreContextStatus.LosingConnection)
                {
                    break;
                }
                Logger.Trace("trying to recover network connection...");
                if (context.IsTransferring)
                {
                    if (context.IsNetworkAvailable)
                    {
                        RetryCount += 1L;
                        ConnectUnsecure(context, true);
                    }
                }
                else
                {
                    ConnectUnsecure(context, true);
                }
                if (context.Status != CoreContextStatus.LosingConnection)
                {
                    break;
                }
                if (!context.IsTransferring)
                {
                    if ((DateTime.Now - now).TotalMilliseconds > recoverTimeoutMs)
                    {
                        context.Status = CoreContextStatus.DisconnectingConnection;
                    }
                }
                else
                {
                    Thread.Sleep(10000);
                }
                Thread.Sleep(3000);
            }
        }

        private void OnTCPListenerPortOccupiedReported(int port)
        {
            // Records the port before notifying. The event handlers are then cleared, so only the
            // first report reaches them, while IsPortOccupied and PortOccupied still update on
            // every report.
            IsPortOccupied = true;
            PortOccupied = port;
            if (TCPListenerPortOccupiedReported != null)
            {
                TCPListenerPortOccupiedReported(port);
                TCPListenerPortOccupiedReported = null;
            }
        }
        #endregion
        #region Sendcmd
        /// <summary>
        /// Queues SendCommand on a thread-pool thread and always returns true, whether or not the
        /// command was sent. The cast to TransferCmd is used only for the trace output.
        /// </summary>
        public bool SendCmd(CoreContext context, int Cmd, string param, AsyncCallback callback, Object state)
        {
            Logger.Trace<TransferCmd>("command Send========================================================:{0}", (TransferCmd)Cmd);
            sendcmd.BeginInvoke(context, Cmd, param, callback, state);
            return true;
        }

        private void SendCommand(CoreContext context, int cmd, string param)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            var cmdMessageContent = new CmdMessageContent
            {
                Command = cmd,
                Param = param
            };
            CmdMessage cmdMessage = new CmdMessage(context.TargetDevice, cmdMessageContent);
            // Like the other control sends, this needs a live CommandChannel on the context.
            context.CommandChannel.SendAsync(cmdMessage, null, false);
        }
        #endregion

        #region Singleton
        private static CoreManager instance;
        #endregion
    }
}
