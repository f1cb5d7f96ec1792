using System;
using System.IO.Pipes;
using DataMigration.Utilities;

namespace MigrationPipe
{
    /// <summary>
    /// The client's end of the pipe. It connects on the first SendMessage (and again after the
    /// service went away); commands the service pushes reach OnReceiveMessage.
    /// </summary>
    public class NamedPipeByteClient
    {
        /// <summary>
        /// How long SendMessage waits for the service's pipe.
        /// </summary>
        private const int ConnectTimeout = 5000;

        private readonly string pipeName;
        private readonly object connectLock = new object();
        private NamedPipeConnection<CommandMessage, CommandMessage> connection;

        public event MessageReceivedHandler OnReceiveMessage;

        public event Action<NamedPipeConnection<CommandMessage, CommandMessage>> Disconnected;

        public NamedPipeByteClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// state is not sent; it is taken so that the callers' three-argument form compiles.
        /// </summary>
        public void SendMessage(int type, object args = null, object state = null)
        {
            try
            {
                Connect().PushMessage(new CommandMessage(type, args));
            }
            catch (Exception e)
            {
                LogHelper.LogError("cannot send pipe message {0}: {1}", type, e.Message);
            }
        }

        public void SendMessage(Enum type, object args = null, object state = null)
        {
            SendMessage(CommandMessage.ToType(type), args, state);
        }

        private NamedPipeConnection<CommandMessage, CommandMessage> Connect()
        {
            lock (connectLock)
            {
                if (connection != null && connection.IsConnected)
                {
                    return connection;
                }
                var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                stream.Connect(ConnectTimeout);
                connection = new NamedPipeConnection<CommandMessage, CommandMessage>(stream);
                connection.ReceiveMessage += (c, message) => OnReceiveMessage?.Invoke(message.Type, message.Args);
                connection.Disconnected += c => Disconnected?.Invoke(c);
                connection.Open();
                return connection;
            }
        }
    }
}
