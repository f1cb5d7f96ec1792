using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using DataMigration.Utilities;

namespace MigrationPipe
{
    /// <summary>
    /// One open pipe between the service and a client. Each message travels as a 4-byte
    /// little-endian length followed by the UTF-8 JSON of the message. A reader thread raises
    /// ReceiveMessage for every message and Disconnected once, when the other end goes away or
    /// Close is called.
    /// </summary>
    public class NamedPipeConnection<TRead, TWrite> where TRead : class where TWrite : class
    {
        private readonly PipeStream stream;
        private readonly object writeLock = new object();
        private int closed;

        /// <summary>
        /// Process id of the client at the other end, where the operating system reports it
        /// (GetNamedPipeClientProcessId on Windows); 0 where it does not.
        /// </summary>
        public uint ClientProcessId { get; private set; }

        /// <summary>
        /// Set to false by an OnClientPreConnect handler to refuse the client; the server then
        /// closes the connection before reading anything from it.
        /// </summary>
        public bool IsConnectionAllowed { get; set; } = true;

        public bool IsConnected { get { return closed == 0 && stream.IsConnected; } }

        public event Action<NamedPipeConnection<TRead, TWrite>, TRead> ReceiveMessage;

        public event Action<NamedPipeConnection<TRead, TWrite>> Disconnected;

        internal NamedPipeConnection(PipeStream stream)
        {
            this.stream = stream;
            if (stream is NamedPipeServerStream)
            {
                ClientProcessId = GetClientProcessId(stream.SafePipeHandle);
            }
        }

        private static uint GetClientProcessId(SafePipeHandle handle)
        {
            try
            {
                uint pid;
                return PipeNativeMethods.GetNamedPipeClientProcessId(handle, out pid) ? pid : 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Starts the reader thread.
        /// </summary>
        public void Open()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "NamedPipeConnection reader" }.Start();
        }

        public void PushMessage(TWrite message)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            lock (writeLock)
            {
                stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                stream.Write(body, 0, body.Length);
                stream.Flush();
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }
            try
            {
                stream.Dispose();
            }
            catch (Exception e)
            {
                LogHelper.LogDebug("closing pipe: {0}", e.Message);
            }
            Disconnected?.Invoke(this);
        }

        private void ReadLoop()
        {
            try
            {
                byte[] header = new byte[4];
                while (ReadExactly(header))
                {
                    byte[] body = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadExactly(body))
                    {
                        break;
                    }
                    TRead message = JsonConvert.DeserializeObject<TRead>(Encoding.UTF8.GetString(body));
                    try
                    {
                        ReceiveMessage?.Invoke(this, message);
                    }
                    catch (Exception e)
                    {
                        LogHelper.LogError(e, "pipe message handler failed");
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is JsonException)
            {
                LogHelper.LogDebug("pipe read ended: {0}", e.Message);
            }
            Close();
        }

        private bool ReadExactly(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }
    }

    internal static class PipeNativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
    }
}
