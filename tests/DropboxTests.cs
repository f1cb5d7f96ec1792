using System;
using System.Diagnostics;
using System.IO;
using DMigration.NamedPipeProtocol;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// The new PC's Dropbox client install through the service's pipe, the service and the
    /// Dropbox download server stand-in (UpdateServer with a token, serving the test installer)
    /// in a network namespace of their own. Needs root, as CI has.
    /// </summary>
    public class DropboxTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string work = Path.Combine(Path.GetTempPath(), "dm-dropbox-" + Guid.NewGuid().ToString("N"));
        private readonly string netns = "dmsdbx" + Process.GetCurrentProcess().Id;

        public DropboxTests()
        {
            Run("ip", "netns add " + netns);
            Run("ip", "-n " + netns + " link set lo up");
        }

        public void Dispose()
        {
            Run("ip", "netns delete " + netns);
            Directory.Delete(work, true);
        }

        [Fact]
        public void InstallerFromTheDownloadServerRunsOnlyForItsToken()
        {
            string served = Path.Combine(work, "served");
            Directory.CreateDirectory(served);
            File.Copy(Path.Combine(Bin, "DropboxInstaller.exe"), Path.Combine(served, "DropboxInstaller.exe"));
            var service = new ServiceProcess(Path.Combine(work, "service"));
            // The setting DropboxDownloadAddress, in Mono's registry of the service's home.
            string values = Path.Combine(service.Home, ".mono", "registry", "CurrentUser", "software", "evritra", "migrationassistant");
            Directory.CreateDirectory(values);
            File.WriteAllText(Path.Combine(values, "values.xml"), "<values>\n<value name=\"DropboxDownloadAddress\"\ntype=\"string\">http://127.0.0.1:39993/dropbox/DropboxInstaller.exe</value>\n</values>\n");
            Process server = service.Run(netns, "mono " + Path.Combine(Bin, "UpdateServer.exe") + " " + served + " http://127.0.0.1:39993/dropbox/ good-token");
            try
            {
                Assert.Equal("LISTENING", server.StandardOutput.ReadLine());
                service.Start(netns);
                service.Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);

                service.Client.SendMessage(TransDataType.Data_DropboxOauth, "bad-token|uid-1");
                service.Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCCloudGuidePage_Show");
                service.Client.SendMessage(TransDataType.Data_InstallDropboxClient, string.Empty);
                Assert.Equal("new", service.WaitFor((TransDataType)NamedPipeMessage.Server_DropboxInstallFailed));
                service.Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCCloudGuidePage_Hide");

                string client = Path.Combine(service.Home, ".local", "share", "Dropbox", "Client", "Dropbox.exe");
                Assert.False(File.Exists(client));
                service.Client.SendMessage(TransDataType.Data_DropboxOauth, "good-token|uid-1");
                service.Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCCloudSignInPage_Show");
                service.Client.SendMessage(TransDataType.Data_InstallDropboxClient, string.Empty);
                service.WaitFor((TransDataType)NamedPipeMessage.SP_TransferStarting);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "DropboxInstaller.exe")), File.ReadAllBytes(client));
            }
            finally
            {
                service.Dispose();
                server.Kill();
            }
        }

        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.WaitForExit();
            }
        }
    }
}
