/*
 * Tests CommandPipeServer and NamedPipeByteClient directly, each on a pipe name of its own. The
 * tests cover a command and its reply in both directions, the disconnect event when a raw client
 * closes, and a connection refused before any command. Each test stops its server in finally, so
 * the pipe is closed even when an assertion fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using DMigration.NamedPipeProtocol;
using MigrationPipe;
using Newtonsoft.Json;
using Xunit;

namespace DataMigration.Tests
{
    public class PipeTests
    {
        /// <summary>
        /// A new GUID per call keeps tests that run at the same time off each other's pipes.
        /// </summary>
        private static string NewPipeName()
        {
            return "dm.test." + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void CommandAndReplyTravelBothWays()
        {
            string name = NewPipeName();
            var server = new CommandPipeServer(name);
            var atServer = new BlockingCollection<Tuple<int, object>>();
            // Stays null unless OnStartingServerStatus is raised, so the Assert.True after Start
            // needs that event raised with true during Start.
            bool? started = null;
            server.OnStartingServerStatus += ok => started = ok;
            server.OnReceiveMessage += (type, args) =>
            {
                atServer.Add(Tuple.Create(type, args));
                // The reply is sent from inside the receive handler. Its list arrives at the
                // client as JSON text, which is why the check deserializes reply.Item2.ToString().
                server.SendMessage(TransDataType.USBLoadLocalFiles, new List<string> { "a", (string)args });
            };
            server.Start();
            Assert.True(started);
            try
            {
                var client = new NamedPipeByteClient(name);
                var atClient = new BlockingCollection<Tuple<int, object>>();
                client.OnReceiveMessage += (type, args) => atClient.Add(Tuple.Create(type, args));

                // The argument must arrive as the same string, '|' included.
                client.SendMessage(TransDataType.AbortUSBLoadLocalFiles, "hello|1");

                Tuple<int, object> command;
                Assert.True(atServer.TryTake(out command, 5000));
                Assert.Equal((int)TransDataType.AbortUSBLoadLocalFiles, command.Item1);
                Assert.Equal("hello|1", command.Item2);
                Tuple<int, object> reply;
                Assert.True(atClient.TryTake(out reply, 5000));
                Assert.Equal((int)TransDataType.USBLoadLocalFiles, reply.Item1);
                Assert.Equal(new List<string> { "a", "hello|1" }, JsonConvert.DeserializeObject<List<string>>(reply.Item2.ToString()));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ClientThatLeavesRaisesDisconnect()
        {
            string name = NewPipeName();
            var server = new CommandPipeServer(name);
            var disconnected = new ManualResetEventSlim();
            server.OnClientDisconnect += () => disconnected.Set();
            server.Start();
            try
            {
                // A raw NamedPipeClientStream connects without sending anything, so only its
                // closing can raise the disconnect.
                using (var raw = new NamedPipeClientStream(".", name, PipeDirection.InOut))
                {
                    raw.Connect(5000);
                    // The pause shows that connecting alone does not raise the event; disposing
                    // the stream at the end of the block must.
                    Thread.Sleep(200);
                    Assert.False(disconnected.IsSet);
                }
                Assert.True(disconnected.Wait(5000));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void RefusedClientIsClosedBeforeAnyCommand()
        {
            string name = NewPipeName();
            var server = new CommandPipeServer(name);
            int received = 0;
            // Every connection is refused in the pre-connect step.
            server.OnClientPreConnect += connection => connection.IsConnectionAllowed = false;
            server.OnReceiveMessage += (type, args) => Interlocked.Increment(ref received);
            server.Start();
            try
            {
                var client = new NamedPipeByteClient(name);
                var dropped = new ManualResetEventSlim();
                client.Disconnected += c => dropped.Set();
                // Sending makes the client connect; being refused, it must raise Disconnected.
                client.SendMessage(1, "x");
                Assert.True(dropped.Wait(5000));
                // The pause gives a late message time to reach the handler before the count is
                // checked; the handler counts with Interlocked because it runs on the server's
                // side.
                Thread.Sleep(200);
                Assert.Equal(0, received);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
