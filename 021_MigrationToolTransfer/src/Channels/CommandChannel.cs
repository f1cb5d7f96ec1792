/*
 * Runs an encrypted, framed command connection over an already-connected TcpClient, with one
 * background worker sending and another receiving. Callers and a 10-second heartbeat timer put
 * packets on a high-priority or a normal queue and set an AutoResetEvent. The send worker wakes on
 * that event, drains high-priority items first, encrypts each packet and writes it out. The
 * receive worker reads a 6-byte encrypted header and, for General packets, a body of the length
 * the header gives, then raises MessageReceived. Socket errors, remote close and timeouts all go
 * through OnFaulted, which closes the channel once and raises Faulted unless ManualDisconnect is
 * set.
 */
using DataMigration.Utilities;

using Evritra.Security.KeyAgreement;

using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Helper;

using NLog;

using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Timers;

using Timer = System.Timers.Timer;

namespace MigrationTool.Transfer.Channels
{
    /// <summary>
    /// The constructor starts both workers and the heartbeat, so the channel is live once built;
    /// nothing here sets the state back to Running after Close.
    /// </summary>
    public class CommandChannel
    {
        #region Fields

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly TcpClient client;

        // thread1 : receive data from network
        private readonly BackgroundWorker readWorker;

        // thread2 : sending data to network
        private readonly BackgroundWorker sendWorker;
        /// <summary>
        /// Both queues hold Helper.Tuple&lt;PacketBase, Action&gt; items and are synchronized
        /// because SendAsync, AppendCommands and the heartbeat timer enqueue from threads other
        /// than the send worker.
        /// </summary>
        private readonly Queue sendQueue;
        private readonly Queue highPrioritySendQueue;

        private readonly System.Timers.Timer heartbeatTimer;
        /// <summary>
        /// Both intervals are in milliseconds: 10 s between heartbeats and 20 s before a timeout.
        /// </summary>
        private const double HeartbeatInterval = 10 * 1000;
        private Timer timeoutTimer;
        private const double TimeoutInterval = 20 * 1000;
        /// <summary>
        /// Caps the first receive buffer at 64 KiB; larger bodies grow it by doubling inside
        /// Receive.
        /// </summary>
        private const int InitialReceiveBufferSize = 64 * 1024;
        /// <summary>
        /// Moves Running -&gt; Closing -&gt; Closed in Close, and OnFaulted then overwrites Closed
        /// with Faulted.
        /// </summary>
        private State state;

        /// <summary>
        /// One Set releases one WaitOne in the send loop, and a Set with no waiter stays pending
        /// until the next WaitOne.
        /// </summary>
        private readonly AutoResetEvent signal = new AutoResetEvent(false);
        /// <summary>
        /// Guards only the Running-to-Closing switch, so exactly one caller of Close runs the
        /// teardown.
        /// </summary>
        private readonly object closeLock = new object();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The key must hold Base64 text; Convert.FromBase64String throws FormatException
        /// otherwise, and its decoded bytes become the cipher key.
        /// </summary>
        internal CommandChannel(TcpClient client, SecureString key)
        {
            ManualDisconnect = false;

            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            EncryptKey = key;
            this.client = client;
            RemoteIPEndPoint = client.Client.RemoteEndPoint as IPEndPoint;

            string k1 = key.ToUnsecureString();
            if (k1 == null)
            {
                throw new ArgumentNullException("client");
            }
            AESEncryptor = new AESCTR(Convert.FromBase64String(k1));
            // The plain copy of the key is handed to DestroyPlainString as soon as the key bytes
            // have been taken from it.
            SecureStringHelper.DestroyPlainString(k1);

            sendQueue = Queue.Synchronized(new Queue());
            highPrioritySendQueue = Queue.Synchronized(new Queue());

            readWorker = new BackgroundWorker
                             {
                                 WorkerSupportsCancellation = true
                             };
            readWorker.DoWork += ReceiveMessage;

            sendWorker = new BackgroundWorker
                             {
                                 WorkerSupportsCancellation = true
                             };
            sendWorker.DoWork += SendMessage;

            heartbeatTimer = new Timer(HeartbeatInterval);
            heartbeatTimer.Elapsed += SendHeartbeat;
            heartbeatTimer.Start();

            // Created without Start; Receive calls Restart on it after every socket read.
            timeoutTimer = new Timer(TimeoutInterval);
            timeoutTimer.Elapsed += OnTimeout;

            // Set before the workers start, because SendHeartbeat, OnTimeout and Close all act
            // only while the state is Running.
            state = State.Running;

            readWorker.RunWorkerAsync();
            sendWorker.RunWorkerAsync();
        }

        #endregion Constructors

        #region Enumerations

        private enum State
        {
            Running,
            Closing,
            Closed,
            Faulted
        }

        #endregion Enumerations

        #region Events

        /// <summary>
        /// Raised on the receive worker thread, once per General packet.
        /// </summary>
        internal event EventHandler<MessageReceivedEventArgs> MessageReceived;

        #endregion Events

        #region Properties

        internal IPEndPoint RemoteIPEndPoint { get; set; }
        internal SecureString EncryptKey { get; set; }
        private AESCTR AESEncryptor { get; set; }

        internal IPEndPoint LocalIPEndPoint
        {
            get
            {
                if (client != null && client.Client != null)
                {
                    return client.Client.LocalEndPoint as IPEndPoint;
                }
                return null;
            }
        }

        /// <summary>
        /// When true, OnFaulted still closes the channel but skips the Faulted state and the
        /// Faulted handler.
        /// </summary>
        public bool ManualDisconnect { get; set; }
        /// <summary>
        /// OnFaulted swaps this field to null before calling it, so the handler runs at most once
        /// even if both workers fault.
        /// </summary>
        internal EventHandler Faulted;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns a shallow copy of the pending normal-priority items; high-priority items are not
        /// included.
        /// </summary>
        public Queue GetSendQueue() { return this.sendQueue.Clone() as Queue; }
        /// <summary>
        /// Appends without setting the signal, so a waiting send worker only picks these up on its
        /// next wake-up (SendAsync, heartbeat or Close).
        /// </summary>
        public void AppendCommands(Queue queue)
        {
            if (queue != null && this.sendQueue != null)
            {
                foreach (var q in queue)
                {
                    this.sendQueue.Enqueue(q);
                }
            }
        }

        /// <summary>
        /// The callback runs on the send worker thread after the whole packet has been written and
        /// dequeued.
        /// </summary>
        internal void SendAsync(Message message, Action callback = null, bool isHighPriority = false)
        {
            GeneralPacket packet = new GeneralPacket(message);
            if (isHighPriority)
            {
                highPrioritySendQueue.Enqueue(new Helper.Tuple<PacketBase, Action>(packet, callback));
            }
            else
            {
                sendQueue.Enqueue(new Helper.Tuple<PacketBase, Action>(packet, callback));
            }
            signal.Set();
        }

        /// <summary>
        /// Skips the heartbeat whenever normal-priority items are already pending, since those keep
        /// the connection busy anyway; the high-priority queue is not checked.
        /// </summary>
        private void SendHeartbeat(object sender, ElapsedEventArgs args)
        {
            if (state != State.Running)
            {
                return;
            }

            if (sendQueue.Count > 0)
            {
                return;
            }

            HeartBeatPacket heartbeat = new HeartBeatPacket();
            sendQueue.Enqueue(new Helper.Tuple<PacketBase, Action>(heartbeat, null));
            Logger.Trace("Heartbeat Enqueued");
            signal.Set();
        }

        private void SendMessage(object sender, DoWorkEventArgs args)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker == null)
            {
                return;
            }

            while (!worker.CancellationPending)
            {
                while (!worker.CancellationPending && (sendQueue.Count > 0 || highPrioritySendQueue.Count > 0))
                {
                    Helper.Tuple<PacketBase, Action> nextItem = null;
                    bool forHighPriority = false;
                    // The choice is remade for every packet, so a newly queued high-priority item
                    // goes ahead of the remaining normal items but never interrupts a write in
                    // progress.
                    if (highPrioritySendQueue.Count > 0)
                    {
                        nextItem = highPrioritySendQueue.Peek() as Helper.Tuple<PacketBase, Action>;
                        forHighPriority = true;
                        // Entries that are not Helper.Tuple<PacketBase, Action>, such as wrong
                        // items passed to AppendCommands, are dropped here.
                        if (nextItem == null)
                        {
                            highPrioritySendQueue.Dequeue();
                            continue;
                        }
                    }
                    else
                    {
                        if (sendQueue.Count > 0)
                        {
                            nextItem = sendQueue.Peek() as Helper.Tuple<PacketBase, Action>;
                            forHighPriority = false;
                            if (nextItem == null)
                            {
                                sendQueue.Dequeue();
                                continue;
                            }
                        }
                        else
                        {
                            // Reached only if the queues emptied after the loop condition was
                            // checked; continue re-tests that condition.
                            continue;
                        }
                    }

                    PacketBase packet = nextItem.Item1;
                    Action callback = nextItem.Item2;

                    try
                    {
                        byte[] data = packet.ToBytes();
                        Logger.Trace("SendMessage: Next: {0}, Callback? {1}", data.Length > 500 ? "big package" : packet.ToString(), callback != null);
                        // Encrypts in place, so data holds ciphertext from here on; the log line
                        // above is written before this step.
                        AESEncryptor.Encrypt(data, 0, data.Length, data, 0);
                        int sent = 0;
                        // Socket.Send may write fewer bytes than requested, so this keeps writing
                        // from the offset reached until the whole buffer is out.
                        while (sent < data.Length)
                        {
                            sent += client.Client.Send(data, sent, data.Length - sent, SocketFlags.None);
                        }
                        Logger.Trace("SendMessage: finished");
                        // The item was only peeked, so it stays at the head of its queue until
                        // fully written, which keeps the send order.
                        if (sent == data.Length)
                        {
                            if (!forHighPriority)
                            {
                                sendQueue.Dequeue();
                            }
                            else
                            {
                                highPrioritySendQueue.Dequeue();
                            }
                        }
                        else
                        {
                            Logger.Trace("SendMessage: sent byte not equal to the data length");
                        }

                        // The callback is inside the try, so an exception it throws also faults
                        // the channel.
                        if (callback != null)
                        {
                            callback();
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.LogError(LogHelper.Logger, "SendMessage: Caught expected exception: {0}", e.Message);
                        // After a fault the loop keeps running until Close has set
                        // CancellationPending through CancelAsync.
                        OnFaulted();
                    }

                    Thread.Sleep(1);
                }

                if (!worker.CancellationPending)
                {
                    // Close sets the signal after CancelAsync, so a worker blocked here wakes up,
                    // sees the cancellation and leaves the loop.
                    signal.WaitOne();
                }
            }
            Logger.Trace("SendMessage: Thread is exiting...");
            if (worker.CancellationPending)
            {
                sendQueue.Clear();
            }
        }

        private void ReceiveMessage(object sender, DoWorkEventArgs args)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker == null)
            {
                return;
            }

            Logger.Trace("ReceiveMessage: Receiving thread start...");
            while (!worker.CancellationPending)
            {
                Thread.Sleep(1);

                if (client.Client == null)
                {
                    Logger.Warn("ReceiveMessage: The underlying socket is null.");
                    break;
                }
                
                // A null header means the read failed; if the socket still reports connected the
                // loop retries, otherwise the channel faults.
                byte[] headerBuffer = Receive(6);
                if (headerBuffer == null)
                {
                    if (client.Client != null && client.Connected)
                    {
                        continue;
                    }
                    OnFaulted();
                    break;
                }

                try
                {
                    AESEncryptor.Decrypt(headerBuffer, 0, headerBuffer.Length, headerBuffer, 0);
                    Logger.Trace("ReceiveMessage: headerData received: {0}", StringHelper.ByteArrayToHexString(headerBuffer, " "));
                    PacketHeader header = PacketHeader.Parse(headerBuffer);
                    Logger.Trace("ReceiveMessage: Header type: {0}", header.Type);
                    // Other packet types are consumed as a header only: no body is read and no
                    // event is raised.
                    if (header.Type == PacketType.General)
                    {
                        // Receive returns null for a length below 1, so a General header with
                        // BodyLength 0 takes the same path as a failed read.
                        byte[] body = Receive(header.BodyLength);
                        if (body == null)
                        {
                            if (client.Client != null && client.Connected)
                            {
                                continue;
                            }
                            OnFaulted();
                            break;
                        }

                        AESEncryptor.Decrypt(body, 0, body.Length, body, 0);
                        GeneralPacket packet = new GeneralPacket(header, body);
                        if (MessageReceived != null)
                        {
                            // Handlers run synchronously on this worker, so a slow handler delays
                            // the next read, and a throwing one lands in the catch below and
                            // faults the channel.
                            MessageReceived.Invoke(this, new MessageReceivedEventArgs(
                                packet.Body,
                                client.Client.RemoteEndPoint as IPEndPoint));
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.LogError(LogHelper.Logger, "An error occur when receiving message from command channel:{0}", e.Message);
                    OnFaulted();
                }
            }

            Logger.Trace("ReceiveMessage: Receiving thread end...");
        }

        /// <summary>
        /// Helper method for receiving multiple-length date
        /// </summary>
        private byte[] Receive(int length)
        {
            // Returns exactly length bytes, or null on a bad length, a socket error, a remote
            // close or a disconnect.
            if (length < 1)
            {
                return null;
            }

            // the buffer grows with the data actually received instead of being sized up front
            byte[] buffer = new byte[Math.Min(length, InitialReceiveBufferSize)];
            Socket socket = client.Client; // to avoid client being Disposed
            int received = 0;
            while (received < length)
            {
                if (socket == null)
                {
                    Logger.Warn("Receive({0}): socket is null.", received);
                    return null;
                }
                if (received == buffer.Length)
                {
                    // For example, with length 200000 the buffer starts at 65536, grows to 131072,
                    // then to min(262144, 200000) = 200000; the long cast keeps the doubling from
                    // overflowing int.
                    Array.Resize(ref buffer, (int)Math.Min((long)buffer.Length * 2, length));
                }
                try
                {
                    SocketError error;
                    // This overload reports socket errors through error rather than throwing a
                    // SocketException.
                    int count = socket.Receive(buffer, received, buffer.Length - received, SocketFlags.None, out error);
                    received += count;
                    if (timeoutTimer != null)
                    {
                        timeoutTimer.Restart();
                    }
                    if (error != SocketError.Success)
                    {
                        Logger.Error("Receive({0}): error: {1}", received, error);
                        return null;
                    }
                    // A zero-byte read means the peer shut down the connection, so the channel
                    // faults here instead of retrying.
                    if (count == 0)
                    {
                        Logger.Warn("Receive({0}): connection closed by remote peer.", received);
                        OnFaulted();
                        return null;
                    }
                }
                catch (Exception e)
                {
                    // A disconnected socket ends the read; if the socket is still connected, the
                    // exception is only logged and the loop retries.
                    if (!socket.Connected)
                    {
                        Logger.Debug(e, string.Format("Receive({0}): socket was disconnected.", received));
                        return null;
                    }
                    Logger.Error("Receive({0}): socket.Available: {1}", received, socket.Available);
                }
                
                Thread.Sleep(1);
            }
            // Growth stops at length and each read asks for at most the free space, so the buffer
            // length equals length here.
            return buffer;
        }

        private void OnTimeout(object send, ElapsedEventArgs args)
        {
            LogHelper.LogError(LogHelper.Logger, "OnTimeout: Timed out!");
            // Checking Running keeps a timer tick that fires during or after Close from faulting
            // an already closed channel.
            if (state == State.Running)
            {
                OnFaulted();
            }
        }


        private void OnFaulted()
        {
            // The handler is taken before Close so that only the first of concurrent faults gets a
            // non-null handler.
            EventHandler faulted = Interlocked.Exchange(ref Faulted, null);

            Close();

            if (ManualDisconnect)
            {
                return;
            }

            Logger.Trace("OnFaulted: Channel was faulted.");
            // Overwrites the Closed state that Close just set.
            state = State.Faulted;
            if (faulted != null)
            {
                faulted(this, EventArgs.Empty);
            }
        }

        internal void Close()
        {
            // Callers that find the state already Closing, Closed or Faulted return at once, which
            // makes repeated or concurrent calls harmless.
            lock (closeLock)
            {
                if (state != State.Running)
                {
                    return;
                }

                state = State.Closing;
            }
            sendQueue.Clear();
            highPrioritySendQueue.Clear();
            if (timeoutTimer != null)
            {
                timeoutTimer.Stop();
                timeoutTimer.Close();
                timeoutTimer = null;
            }
            heartbeatTimer.Stop();
            heartbeatTimer.Close();
            // CancelAsync only sets the flag the loops poll, so closing the client below is what
            // ends a read blocked in socket.Receive.
            readWorker.CancelAsync();
            sendWorker.CancelAsync();
            signal.Set();
            try
            {
                // The stack trace is logged to show which path closed the channel.
                var stackTrace = new StackTrace();
                Logger.Trace("Command Channel: Channel closed:{0}.", stackTrace);
                client.Close();
            }
            catch
            {
                // Do nothing.
            }
            // Reached even if client.Close threw, because its exception is swallowed above.
            state = State.Closed;
        }

        #endregion Methods
    }

    /// <summary>
    /// Carries one decoded message body and the remote endpoint it came from; private setters keep
    /// both fixed once the args are built.
    /// </summary>
    internal class MessageReceivedEventArgs : EventArgs
    {
        internal MessageReceivedEventArgs(Message message, IPEndPoint remoteIP)
        {
            Message = message;
            RemoteIPEndPoint = remoteIP;
        }

        internal Message Message { get; private set; }
        internal IPEndPoint RemoteIPEndPoint { get; private set; }
    }
}
