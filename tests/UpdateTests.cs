/*
 * Runs the updater against a local update server process that the constructor starts with a fresh
 * temporary folder as its root and that Dispose kills. Each test writes what that server hands out
 * into the folder: ServeInfo writes info.xml (the offered version and package address), optionally
 * with an enveloped XML signature from the test key, and ServePackage writes setup.exe, optionally
 * Authenticode-signed and then altered. The installed version the checks compare against comes
 * from DisplayVersion in the LocalMachine registry. The tests share UpdateChecker.Instance, so the
 * download test subscribes to its events only for its own run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using DataMigration.AutoUpdate;
using DMigration.NamedPipeProtocol;
using Microsoft.Win32;
using Mono.Security.Authenticode;
using Mono.Security.X509;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// The updater against the update server stand-in on this machine, with the information file
    /// and the packages signed by the stand-in trust root's test key (data/test-signer.pfx).
    /// </summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Test data and the helper executables are looked up next to the test assembly.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Signer = Path.Combine(Bin, "data", "test-signer.pfx");
        /// <summary>
        /// A new name per test instance, so one test's served files never show up in another's;
        /// Dispose deletes it.
        /// </summary>
        private readonly string served = Path.Combine(Path.GetTempPath(), "dm-update-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public UpdateTests()
        {
            Directory.CreateDirectory(served);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\Evritra Migration Assistant").SetValue("DisplayVersion", "1.2.3.4");
            server = Process.Start(new ProcessStartInfo("mono", Path.Combine(Bin, "UpdateServer.exe") + " " + served) { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the server prints its first line, so no request is sent before
            // it listens; any other first line fails the constructor.
            Assert.Equal("LISTENING", server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(served, true);
        }

        /// <summary>
        /// afterSigning changes the document after the signature is computed, so the saved file
        /// carries a signature that no longer matches its content.
        /// </summary>
        private void ServeInfo(string version, bool sign, Action<XmlDocument> afterSigning = null)
        {
            // Whitespace is kept so that the saved file has the same content that was signed.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<update><version>" + version + "</version><packageurl>http://127.0.0.1:39990/update/setup.exe</packageurl></update>");
            if (sign)
            {
                var signed = new SignedXml(doc) { SigningKey = new X509Certificate2(Signer, "test").PrivateKey };
                // An empty URI with the enveloped transform signs the whole document except the
                // Signature element, which is why the element can be appended afterwards.
                var reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signed.AddReference(reference);
                signed.ComputeSignature();
                doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            }
            afterSigning?.Invoke(doc);
            doc.Save(Path.Combine(served, "info.xml"));
        }

        private string ServePackage(bool sign, bool tamper)
        {
            string package = Path.Combine(served, "setup.exe");
            // A copy of an existing executable serves as the package, since Authenticode signing
            // needs a PE file.
            File.Copy(Path.Combine(Bin, "TransferPeer.exe"), package, true);
            if (sign)
            {
                PKCS12 key = PKCS12.LoadFromFile(Signer, "test");
                // The pfx's first key signs with SHA-256, and its first certificate is added so
                // that the signature carries the signer's certificate.
                var formatter = new AuthenticodeFormatter { Hash = "SHA256", RSA = (System.Security.Cryptography.RSA)key.Keys[0] };
                formatter.Certificates.Add(key.Certificates[0]);
                Assert.True(formatter.Sign(package));
            }
            if (tamper)
            {
                byte[] bytes = File.ReadAllBytes(package);
                // Flips every bit of byte 300 after signing, so the file's contents no longer
                // match its signature; an unsigned package simply stays unsigned.
                bytes[300] ^= 0xFF;
                File.WriteAllBytes(package, bytes);
            }
            return package;
        }

        [Fact]
        public void ServerUpdateIsFoundOnlyWhenItsInformationIsSignedAndNewer()
        {
            ServeInfo("1.2.10.0", true);
            UpdateCheckResult found = UpdateChecker.Instance.IsUpdationRequired();
            Assert.True(found.IsUpdationRequired);
            Assert.Equal("http://127.0.0.1:39990/update/setup.exe", found.UpdatePackageAddr);

            ServeInfo("1.2.10.0", false);
            Assert.False(UpdateChecker.Instance.IsUpdationRequired().IsUpdationRequired);

            ServeInfo("1.2.0.0", true, doc => doc.DocumentElement["version"].InnerText = "1.2.10.0");
            Assert.False(UpdateChecker.Instance.IsUpdationRequired().IsUpdationRequired);

            // An equal version is not an update.
            ServeInfo("1.2.3.4", true);
            Assert.False(UpdateChecker.Instance.IsUpdationRequired().IsUpdationRequired);
        }

        [Theory]
        [InlineData("1.2.10.0", -1)]
        [InlineData("2.0.0.0", -1)]
        [InlineData("1.2.3.4", 0)]
        [InlineData("1.2.3.3", 1)]
        [InlineData("1.2.3", 0)]
        [InlineData("1.2.x.9", 0)]
        public void VersionsCompareNumberByNumber(string offered, int expected)
        {
            Assert.Equal(expected, UpdateChecker.Instance.CompareVersions(offered));
        }

        /// <summary>
        /// Cases: signed and intact is kept; unsigned is dropped; signed but altered is dropped.
        /// </summary>
        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, false, false)]
        [InlineData(true, true, false)]
        public void DownloadedPackageIsKeptOnlyWhenItsSignatureHolds(bool sign, bool tamper, bool kept)
        {
            ServePackage(sign, tamper);
            string target = Path.Combine(served, "downloaded", "setup.exe");
            string succeeded = null;
            // Either handler sets it, so the wait ends on success or failure, within 30 seconds.
            var ended = new ManualResetEventSlim();
            PackageDownloadSuccessEventHandler success = path => { succeeded = path; ended.Set(); };
            PackageDownloadFailureEventHandler failure = () => ended.Set();
            UpdateChecker.Instance.PackageDownloadSuccess += success;
            UpdateChecker.Instance.PackageDownloadFailure += failure;
            try
            {
                // The outcome is taken from the events, not from this return value.
                Assert.True(UpdateChecker.Instance.DownloadUpdatePackage("http://127.0.0.1:39990/update/setup.exe", target));
                Assert.True(ended.Wait(30000));
            }
            finally
            {
                // Removed in finally so later tests on the shared instance never call this test's
                // handlers.
                UpdateChecker.Instance.PackageDownloadSuccess -= success;
                UpdateChecker.Instance.PackageDownloadFailure -= failure;
            }
            // succeeded stays null unless the success event fired, and then it holds the target
            // path.
            Assert.Equal(kept ? target : null, succeeded);
            Assert.Equal(kept, File.Exists(target));
        }
        /// <summary>
        /// The update jobs through the service's pipe, the service and the update server in a
        /// network namespace of their own: the server's update is found, downloaded and launched,
        /// and then found in the local update folder.
        /// </summary>
        [Fact]
        public void ServiceFindsDownloadsAndLaunchesTheUpdate()
        {
            ServeInfo("2.0.0.0", true);
            string package = ServePackage(true, false);
            string netns = "dmsupd" + Process.GetCurrentProcess().Id;
            // The local update folder in common application data where the service is expected to
            // store the downloaded package; deleted at the end.
            string update = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "MigrationAssistant", "Update", "setup.exe");
            // The service gets the test's Mono registry location, so it reads the DisplayVersion
            // written just below.
            var service = new ServiceProcess(Path.Combine(served, "service")) { RegistryPath = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") };
            using (RegistryKey installed = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\Evritra Migration Assistant"))
            {
                installed.SetValue("DisplayVersion", "0.0.0.1");
                installed.Flush();
            }
            Run("ip", "netns add " + netns);
            Run("ip", "-n " + netns + " link set lo up");
            // A network for the host's InternetGetConnectedState: an interface besides loopback.
            Run("ip", "-n " + netns + " link add dmlan type veth peer name dmpeer");
            Run("ip", "-n " + netns + " link set dmlan up");
            Run("ip", "-n " + netns + " link set dmpeer up");
            // A second server inside the namespace, since the constructor's server listens in the
            // host's network and cannot be reached from there.
            Process inNetns = service.Run(netns, "mono " + Path.Combine(Bin, "UpdateServer.exe") + " " + served);
            try
            {
                Assert.Equal("LISTENING", inNetns.StandardOutput.ReadLine());
                service.Start(netns);

                Assert.Contains("\"IsUpdationRequired\":true", service.Ask(TransDataType.Data_UpgradeByDownload, string.Empty, (TransDataType)eNamedMessage.CheckUpdateFromServerResponse));
                service.Client.SendMessage(TransDataType.Data_DowngradeWithAppDownload, string.Empty);
                // The updating status comes after the download, so the file can be compared with
                // the served package.
                service.WaitFor((TransDataType)eNamedMessage.DisplayUpdatingStatus);
                Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(update));
                Assert.EndsWith("setup.exe", service.Ask(TransDataType.Data_UpgradeWithoutDownload, string.Empty, (TransDataType)eNamedMessage.CheckLocalUpdateResponse));
            }
            finally
            {
                // The service and the server stop before their namespace is deleted.
                service.Dispose();
                inNetns.Kill();
                Run("ip", "netns delete " + netns);
                File.Delete(update);
            }
        }

        /// <summary>
        /// Waits for the command to end; its exit code is not inspected.
        /// </summary>
        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }
}
