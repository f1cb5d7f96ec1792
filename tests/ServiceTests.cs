using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DMigration.NamedPipeProtocol;
using MigrationPipe;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// The service started as the README starts it (mono-service), and the client's end of its
    /// pipe. The old PC's job runs the service in a network namespace, with a TransferPeer new PC
    /// in another. Needs root, as CI has.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string Pin = "365120";
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string id = Process.GetCurrentProcess().Id.ToString();
        private readonly string work = Path.Combine(Path.GetTempPath(), "dm-service-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> processes = new List<Process>();
        private readonly BlockingCollection<Tuple<int, object>> pushed = new BlockingCollection<Tuple<int, object>>();
        private readonly NamedPipeByteClient client = new NamedPipeByteClient(GlobalConstant.PipeName);

        public ServiceTests()
        {
            Directory.CreateDirectory(work);
            client.OnReceiveMessage += (type, args) => pushed.Add(Tuple.Create(type, args));
        }

        public void Dispose()
        {
            foreach (Process process in processes.Where(process => !process.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            Ip("netns delete dmsold" + id);
            Ip("netns delete dmsnew" + id);
            Directory.Delete(work, true);
        }

        private static void Ip(string arguments)
        {
            using (var ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                ip.WaitForExit();
            }
        }

        private Process Start(string netns, string command, string home)
        {
            Directory.CreateDirectory(home);
            var start = new ProcessStartInfo("ip", "netns exec " + netns + " " + command) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(start);
            processes.Add(process);
            return process;
        }

        /// <summary>
        /// The README's start, kept in the foreground so that the test can end it.
        /// </summary>
        private void StartService(string netns)
        {
            Start(netns, "mono-service --debug --no-daemon -l:" + Path.Combine(work, "lock") + " " + Path.Combine(Bin, "dmService.exe"), Path.Combine(work, "oldhome"));
        }

        /// <summary>
        /// Sends until the service answers with replyType (it may still be starting).
        /// </summary>
        private string Ask(TransDataType type, string args, TransDataType replyType)
        {
            for (int attempt = 0; attempt < 60; attempt++)
            {
                client.SendMessage(type, args);
                Tuple<int, object> reply;
                while (pushed.TryTake(out reply, 1000))
                {
                    if (reply.Item1 == (int)replyType)
                    {
                        return reply.Item2?.ToString();
                    }
                }
            }
            throw new TimeoutException(type + " got no " + replyType);
        }

        [Fact]
        public void ServiceAnswersItsClient()
        {
            Ip("netns add dmsold" + id);
            StartService("dmsold" + id);

            string user = Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);
            Assert.Equal(Environment.UserName, user);
            Assert.StartsWith(user + "|", Ask(TransDataType.Data_RequestPCInfo, string.Empty, TransDataType.Data_SendPCInfo));
            int before = int.Parse(Ask(TransDataType.Data_GetUseCount, "someone", TransDataType.Data_UseCount));
            client.SendMessage(TransDataType.Data_AddUseCount, "someone");
            Assert.Equal((before + 1).ToString(), Ask(TransDataType.Data_GetUseCount, "someone", TransDataType.Data_UseCount));
            // A page's push: the old PC's ready page tells the client what it knows of the new PC.
            Ask(TransDataType.Data_PageStateChanged, "OldPCReadyPage_Show", (TransDataType)eNamedMessage.NewPCInfoReceived);

            // A second start is refused while the first runs.
            Process second = Start("dmsold" + id, "mono-service --debug --no-daemon -l:" + Path.Combine(work, "lock") + " " + Path.Combine(Bin, "dmService.exe"), Path.Combine(work, "oldhome"));
            Assert.True(second.WaitForExit(30000));
            Assert.NotEqual(0, second.ExitCode);
        }

        [Fact]
        public void InstallRegistersTheStartTaskOnce()
        {
            Ip("netns add dmsold" + id);
            string home = Path.Combine(work, "home");
            Func<string[]> install = () =>
            {
                Process run = Start("dmsold" + id, "mono " + Path.Combine(Bin, "dmService.exe") + " Install", home);
                run.WaitForExit();
                return Directory.GetFiles(home, "*.xml", SearchOption.AllDirectories);
            };

            string task = install().Single();
            DateTime written = File.GetLastWriteTimeUtc(task);
            Assert.Contains("EvritraMigrationAssistant", File.ReadAllText(task));
            Assert.Equal(new[] { task }, install());
            Assert.Equal(written, File.GetLastWriteTimeUtc(task));
        }

        [Fact]
        public void OldPcOffersItsDocumentsAndSendsTheChosenOnes()
        {
            string documents = Path.Combine(work, "oldhome", "Documents");
            Directory.CreateDirectory(Path.Combine(documents, "letters"));
            File.WriteAllText(Path.Combine(documents, "letters", "to-ann.txt"), "Dear Ann");
            File.WriteAllBytes(Path.Combine(documents, "report.bin"), Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            Ip("netns add dmsold" + id);
            Ip("netns add dmsnew" + id);
            Ip("link add dmso" + id + " type veth peer name dmsn" + id);
            Ip("link set dmso" + id + " netns dmsold" + id);
            Ip("link set dmsn" + id + " netns dmsnew" + id);
            Ip("-n dmsold" + id + " addr add 10.78.0.1/24 dev dmso" + id);
            Ip("-n dmsnew" + id + " addr add 10.78.0.2/24 dev dmsn" + id);
            Ip("-n dmsold" + id + " link set dmso" + id + " up");
            Ip("-n dmsnew" + id + " link set dmsn" + id + " up");
            StartService("dmsold" + id);
            Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);

            // As the client does on the old PC: the key, the PIN it shows, then its discovery page.
            client.SendMessage(TransDataType.Data_Auth, "shared-key");
            client.SendMessage(TransDataType.Data_Discovery_PinCode, Pin);
            client.SendMessage(TransDataType.Data_PageStateChanged, "OldPCDiscoveryPage_Show");
            string newHome = Path.Combine(work, "newhome");
            Process newPc = Start("dmsnew" + id, "mono " + Path.Combine(Bin, "TransferPeer.exe") + " new " + Pin + " " + Path.Combine(work, "save") + " " + work + " ask", newHome);
            var lines = new List<string>();
            for (string line; (line = newPc.StandardOutput.ReadLine()) != null;)
            {
                lines.Add(line);
            }

            Assert.Contains(lines, line => line.StartsWith("INFO") && line.Contains("\"childcount\":0"));
            Assert.Contains(lines, line => line.StartsWith("SELECTED") && line.Contains("\"Code\":0"));
            Assert.Equal("DONE", lines.Last());
            foreach (string file in new[] { Path.Combine("letters", "to-ann.txt"), "report.bin" })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(documents, file)), File.ReadAllBytes(Path.Combine(newHome, "Documents", file)));
            }
        }
    }
}
