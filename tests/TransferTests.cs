/*
 * Runs two TransferPeer processes under mono, each inside its own network namespace: one serves a
 * source folder as the old PC and the other downloads it into a target folder as the new PC. The
 * tests then check the lines the new PC printed and compare the copied tree byte for byte. The
 * constructor builds the source tree and the namespaces, and Dispose removes them and kills any
 * old PC still running. Transfer must see the old PC print ADVERTISING before it starts the new
 * one. The last three facts test single pieces in process: a folder's status flags, a failed
 * decryption and how a request body is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// Two engine processes (TransferPeer), an old PC and a new PC, each in its own network
    /// namespace joined by a veth pair, as two PCs on one LAN. Needs root, as CI has.
    /// </summary>
    public class TransferTests : IDisposable
    {
        /// <summary>
        /// The old PC is always started with this pin, so a different value passed to Transfer
        /// gives the new PC a pin that does not match.
        /// </summary>
        private const string Pin = "482913";
        private static readonly string Peer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransferPeer.exe");
        /// <summary>
        /// The process id is added to the namespace names, so test runs in different processes do
        /// not clash.
        /// </summary>
        private readonly string id = Process.GetCurrentProcess().Id.ToString();
        /// <summary>
        /// xUnit creates a new instance for each fact, so each test gets its own work folder.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "dm-transfer-" + Guid.NewGuid().ToString("N"));
        private readonly string source;
        private readonly string target;
        private Process oldPc;

        public TransferTests()
        {
            source = Path.Combine(work, "source");
            target = Path.Combine(work, "target");
            Directory.CreateDirectory(Path.Combine(source, "sub", "deeper"));
            Directory.CreateDirectory(target);
            // A fixed seed gives the same file contents on every run.
            var random = new Random(7);
            // Six MiB plus 123 bytes, so the length is not a whole number of MiB; the resume test
            // relies on the first MiB already being on disk.
            WriteRandom(Path.Combine(source, "big.bin"), 6 * 1024 * 1024 + 123, random);
            for (int i = 1; i <= 5; i++)
            {
                WriteRandom(Path.Combine(source, "sub", "small" + i + ".txt"), i * 1000, random);
            }
            File.WriteAllText(Path.Combine(source, "sub", "deeper", "tiny.txt"), "tiny");
            ServiceProcess.Ip("netns add dmold" + id);
            ServiceProcess.Ip("netns add dmnew" + id);
            ServiceProcess.Link("dm", id, "10.77.0");
        }

        public void Dispose()
        {
            // Transfer's using block disposes the new PC, but the old PC may still be advertising
            // after the new PC has exited.
            if (oldPc != null && !oldPc.HasExited)
            {
                oldPc.Kill();
            }
            ServiceProcess.Ip("netns delete dmold" + id);
            ServiceProcess.Ip("netns delete dmnew" + id);
            Directory.Delete(work, true);
        }

        private static void WriteRandom(string path, int length, Random random)
        {
            var bytes = new byte[length];
            random.NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
        }

        private static Process StartPeer(string netns, string arguments)
        {
            // Standard output is redirected so the tests can read the peer's status lines.
            var start = new ProcessStartInfo("ip", "netns exec " + netns + " mono " + Peer + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // With Mono's IOMAP set to all, file paths are matched case-insensitively and
            // backslashes are translated.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        /// <summary>
        /// Starts the old PC, runs the new PC with pin to its end and returns the lines it printed.
        /// </summary>
        private List<string> Transfer(string pin)
        {
            oldPc = StartPeer("dmold" + id, "old " + Pin + " " + source);
            // This blocks until the old PC prints its first line, so it is advertising before the
            // new PC starts looking for it.
            Assert.Equal("ADVERTISING", oldPc.StandardOutput.ReadLine());
            using (var newPc = StartPeer("dmnew" + id, "new " + pin + " " + target + " " + work))
            {
                var lines = new List<string>();
                // Reads until the new PC closes its output, which collects every line up to and
                // including DONE or PINERROR.
                for (string line; (line = newPc.StandardOutput.ReadLine()) != null;)
                {
                    lines.Add(line);
                }
                newPc.WaitForExit();
                return lines;
            }
        }

        private void AssertSameTree(Func<string, byte[]> expected)
        {
            // Each path keeps its leading separator, for example "/sub/small1.txt", so target +
            // file gives the matching target path.
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(f => f.Substring(source.Length)).ToList();
            // Comparing sorted lists ignores enumeration order and fails on any extra file, such
            // as a leftover big.bin.$tmp.
            Assert.Equal(files.OrderBy(f => f), Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => f.Substring(target.Length)).OrderBy(f => f));
            foreach (var file in files)
            {
                Assert.True(expected(file).SequenceEqual(File.ReadAllBytes(target + file)), file);
            }
        }

        [Fact]
        public void NewPcFindsOldPcWithThePinAndDownloadsTheFolder()
        {
            List<string> lines = Transfer(Pin);

            Assert.Contains("FOUND 10.77.0.1", lines);
            Assert.Contains("LIST 1", lines);
            // DONE must be the final line, not just present somewhere in the output.
            Assert.Equal("DONE", lines.Last());
            AssertSameTree(file => File.ReadAllBytes(source + file));
        }

        [Fact]
        public void WrongPinRaisesThePinError()
        {
            List<string> lines = Transfer("111111");

            Assert.Contains("PINERROR", lines);
            Assert.DoesNotContain(lines, line => line.StartsWith("FOUND"));
        }

        [Fact]
        public void InterruptedDownloadResumesFromItsTempFile()
        {
            const int done = 1024 * 1024;
            // A partial download of one MiB of zeros; the expected result keeps those zeros and
            // takes the rest from the source, which shows the peer appended to the file instead of
            // starting over.
            File.WriteAllBytes(Path.Combine(target, "big.bin.$tmp"), new byte[done]);

            List<string> lines = Transfer(Pin);

            Assert.Equal("DONE", lines.Last());
            AssertSameTree(file => file.EndsWith("big.bin")
                ? new byte[done].Concat(File.ReadAllBytes(source + file).Skip(done)).ToArray()
                : File.ReadAllBytes(source + file));
        }

        [Fact]
        public void AFolderNotYetListedKeepsItsFlagAndFailsWhenItsTransferFailed()
        {
            var folder = new MigrationTool.Transfer.Core.CoreDirectoryInfo(Path.Combine(source, "sub", "deeper"), "id") { Status = MigrationTool.Transfer.Core.CoreItemStatus.Error };

            Assert.False(folder.Checked);
            Assert.False(folder.IsAllSuccessful());
        }

        [Fact]
        public void AFileThatDoesNotDecryptKeepsItsContent()
        {
            string file = Path.Combine(source, "sub", "small1.txt");
            byte[] content = File.ReadAllBytes(file);

            // small1.txt holds random plaintext, so decryption must throw, and the assertion after
            // it checks the file was left unchanged.
            Assert.ThrowsAny<Exception>(() => MigrationTool.Transfer.Security.CryptoHelper.Decrypt(file, new MigrationTool.Transfer.Security.SymmetricKey(Pin, "appid")));

            Assert.Equal(content, File.ReadAllBytes(file));
        }

        [Fact]
        public void ARequestBodySentWithItsHeadersIsRead()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port))
            using (var accepted = listener.AcceptTcpClient())
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes("POST /download HTTP/1.1\r\nContent-Length: 4\r\n\r\ntiny");
                client.GetStream().Write(bytes, 0, bytes.Length);
                // The body goes out in the same write as the headers, and shutting down the send
                // side marks the end of the request.
                client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);

                var request = new MigrationTool.Transfer.HttpServer.HttpContext(accepted).Request;

                Assert.Equal("tiny", System.Text.Encoding.ASCII.GetString(((MemoryStream)request.InputStream).ToArray()));
            }
            listener.Stop();
        }
    }
}
