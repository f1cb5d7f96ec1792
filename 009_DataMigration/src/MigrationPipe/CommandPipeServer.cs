/*
 * Hosts the service side of a named pipe. Start creates one server stream, and a background thread
 * waits for a client on it, hands the connected stream to a new connection, then creates a fresh
 * stream for the next client. A connection stays in the shared list only when it is still allowed
 * after OnClientPreConnect. Its commands are forwarded as a type and argument text, and its
 * disconnection removes it from the list. SendMessage and Stop copy the list under its lock and
 * work on the copy.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using DataMigration.Utilities;

namespace MigrationPipe
{
    /// <summary>
    /// The service's end of the pipe. Start creates the pipe and accepts clients on a background
    /// thread; every accepted client is first offered to OnClientPreConnect, then its commands
    /// reach OnReceiveMessage. SendMessage writes to every connected client.
    /// </summary>
    public class CommandPipeServer
    {
        private readonly string pipeName;
        /// <summary>
        /// Guarded by locking on itself. The accept thread, the disconnect handlers and the senders
        /// all touch it.
        /// </summary>
        private readonly List<NamedPipeConnection<CommandMessage, CommandMessage>> connections = new List<NamedPipeConnection<CommandMessage, CommandMessage>>();
        /// <summary>
        /// Cancelled by Stop; this ends both the pending wait and the accept loop.
        /// </summary>
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        public event MessageReceivedHandler OnReceiveMessage;

        public event Action OnClientDisconnect;

        public event Action<NamedPipeConnection<CommandMessage, CommandMessage>> OnClientPreConnect;

        /// <summary>
        /// Raised once by Start: true when the pipe was created, false when it could not be.
        /// </summary>
        public event Action<bool> OnStartingServerStatus;

        public CommandPipeServer(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public void Start()
        {
            NamedPipeServerStream listener;
            try
            {
                listener = CreateListener();
            }
            catch (Exception e)
            {
                LogHelper.LogError(e, "cannot create pipe {0}", pipeName);
                OnStartingServerStatus?.Invoke(false);
                return;
            }
            OnStartingServerStatus?.Invoke(true);
            // A background thread, so it does not keep the process alive.
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "CommandPipeServer" }.Start();
        }

        public void Stop()
        {
            // Cancelling first lets the accept loop see a requested stop, and the aborted wait is
            // not logged as an error.
            stopping.Cancel();
            NamedPipeConnection<CommandMessage, CommandMessage>[] open;
            lock (connections)
            {
                // Closing works on a copy, because Close may raise Disconnected, and that handler
                // takes this same lock.
                open = connections.ToArray();
            }
            foreach (var connection in open)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// state is not sent; it is taken so that the callers' three-argument form compiles.
        /// </summary>
        public void SendMessage(int type, object args = null, object state = null)
        {
            // Built once and pushed to each client; with no clients nothing is written.
            var message = new CommandMessage(type, args);
            NamedPipeConnection<CommandMessage, CommandMessage>[] open;
            lock (connections)
            {
                open = connections.ToArray();
            }
            foreach (var connection in open)
            {
                try
                {
                    // A client that fails is logged and skipped, so the others still receive the
                    // message.
                    connection.PushMessage(message);
                }
                catch (Exception e)
                {
                    LogHelper.LogError("cannot send pipe message {0}: {1}", type, e.Message);
                }
            }
        }

        public void SendMessage(Enum type, object args = null, object state = null)
        {
            SendMessage(CommandMessage.ToType(type), args, state);
        }

        private NamedPipeServerStream CreateListener()
        {
            // MaxAllowedServerInstances lets a new instance with the same name exist while earlier
            // ones still serve their clients. Asynchronous mode lets the wait for a client be
            // cancelled.
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void AcceptLoop(NamedPipeServerStream listener)
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    // Wait turns a cancellation or a pipe failure into an exception, which ends
                    // the loop in the catch below.
                    listener.WaitForConnectionAsync(stopping.Token).Wait();
                }
                catch (Exception e)
                {
                    listener.Dispose();
                    // A cancellation is the normal way to stop, so only other failures are logged.
                    if (!stopping.IsCancellationRequested)
                    {
                        LogHelper.LogError("pipe {0} stopped accepting: {1}", pipeName, e.Message);
                    }
                    return;
                }
                Accept(listener);
                // The next instance is created only after the connected one has been handed over.
                listener = CreateListener();
            }
            // Reached when a stop is requested right after a client was accepted; the unused fresh
            // instance is released.
            listener.Dispose();
        }

        private void Accept(NamedPipeServerStream stream)
        {
            var connection = new NamedPipeConnection<CommandMessage, CommandMessage>(stream);
            // Handlers may refuse the client, which is checked through IsConnectionAllowed right
            // after.
            OnClientPreConnect?.Invoke(connection);
            if (!connection.IsConnectionAllowed)
            {
                LogHelper.LogError("pipe client refused, process id {0}", connection.ClientProcessId);
                connection.Close();
                return;
            }
            // If Open raises events at once, these handlers and the list entry are already in
            // place.
            connection.ReceiveMessage += (c, message) => OnReceiveMessage?.Invoke(message.Type, message.Args);
            connection.Disconnected += c =>
            {
                lock (connections)
                {
                    connections.Remove(c);
                }
                OnClientDisconnect?.Invoke();
            };
            lock (connections)
            {
                connections.Add(connection);
            }
            connection.Open();
        }
    }
}
