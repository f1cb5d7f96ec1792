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
    /// in a network namespace of their own; and the install on both PCs, the old PC's service
    /// and the download server in a second namespace, on one LAN with the new PC's. Needs root,
    /// as CI has. Not run alongside ServiceTests, whose services' events file its services write.
    /// </summary>
    [Collection("Services")]
    public class DropboxTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string work = Path.Combine(Path.GetTempPath(), "dm-dropbox-" + Guid.NewGuid().ToString("N"));
        private readonly string id = "d" + Process.GetCurrentProcess().Id;
        private readonly string netns;

        public DropboxTests()
        {
            netns = "dmsnew" + id;
            ServiceProcess.Ip("netns add " + netns);
            ServiceProcess.Ip("netns add dmsold" + id);
            ServiceProcess.Ip("-n " + netns + " link set lo up");
            ServiceProcess.Ip("-n dmsold" + id + " link set lo up");
        }

        public void Dispose()
        {
            ServiceProcess.Ip("netns delete " + netns);
            ServiceProcess.Ip("netns delete dmsold" + id);
            Directory.Delete(work, true);
        }

        /// <summary>
        /// A folder the download server serves the test installer from, and the setting
        /// DropboxDownloadAddress, in Mono's registry of the service's home.
        /// </summary>
        private string Serve(ServiceProcess service, string address)
        {
            string served = Path.Combine(work, "served");
            Directory.CreateDirectory(served);
            File.Copy(Path.Combine(Bin, "DropboxInstaller.exe"), Path.Combine(served, "DropboxInstaller.exe"), true);
            string values = Path.Combine(service.Home, ".mono", "registry", "CurrentUser", "software", "evritra", "migrationassistant");
            Directory.CreateDirectory(values);
            File.WriteAllText(Path.Combine(values, "values.xml"), "<values>\n<value name=\"DropboxDownloadAddress\"\ntype=\"string\">" + address + "DropboxInstaller.exe</value>\n</values>\n");
            return served;
        }

        private static string Client(ServiceProcess service)
        {
            return Path.Combine(service.Home, ".local", "share", "Dropbox", "Client", "Dropbox.exe");
        }

        [Fact]
        public void InstallerFromTheDownloadServerRunsOnlyForItsToken()
        {
            var service = new ServiceProcess(Path.Combine(work, "service"));
            string served = Serve(service, "http://127.0.0.1:39993/dropbox/");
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

                string client = Client(service);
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

        /// <summary>
        /// The new PC, connected to the old one with the PIN, installs and sends the token: both
        /// PCs install from the download server on the old PC's address, and the new PC's pushed
        /// phase tells both installed.
        /// </summary>
        [Fact]
        public void BothPcsInstallWithTheNewPcsToken()
        {
            ServiceProcess.Link("dms", id, "10.78.0");
            var oldPc = new ServiceProcess(Path.Combine(work, "old"));
            var newPc = new ServiceProcess(Path.Combine(work, "new"));
            string served = Serve(oldPc, "http://10.78.0.1:39993/dropbox/");
            Serve(newPc, "http://10.78.0.1:39993/dropbox/");
            Process server = oldPc.Run("dmsold" + id, "mono " + Path.Combine(Bin, "UpdateServer.exe") + " " + served + " http://10.78.0.1:39993/dropbox/ good-token");
            try
            {
                Assert.Equal("LISTENING", server.StandardOutput.ReadLine());
                oldPc.Start("dmsold" + id).OfferPin("365120");
                newPc.Start(netns).ConnectWithPin("365120");

                newPc.Client.SendMessage(TransDataType.Data_DropboxOauth, "good-token|uid-1");
                newPc.Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCCloudSignInPage_Show");
                newPc.Client.SendMessage(TransDataType.Data_InstallDropboxClient, string.Empty);
                while (newPc.WaitFor((TransDataType)NamedPipeMessage.SP_TransferStarting) != InstallPhase.Installed_Installed.ToString())
                {
                }
                Assert.True(File.Exists(Client(oldPc)));
                Assert.True(File.Exists(Client(newPc)));
            }
            finally
            {
                newPc.Dispose();
                oldPc.Dispose();
                server.Kill();
            }
        }
    }
}
