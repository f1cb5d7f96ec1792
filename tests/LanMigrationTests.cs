/*
 * Runs a whole LAN migration. Two service processes run in separate network namespaces joined by a
 * veth pair, and the old one is seeded with random files and a screen saver value. The test then
 * sends the new PC's pipe messages in the order its pages would, and checks the copied bytes, the
 * copied setting and the transfer report. Every wait goes through Ask or WaitFor, so a push that
 * never comes ends the test with a TimeoutException instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DMigration.NamedPipeProtocol;
using Newtonsoft.Json;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// The new PC's LAN migration as the client's pages drive it: two services, the old PC's and
    /// the new PC's, each in a network namespace of its own on one LAN (root needed, as CI has),
    /// and through the new PC's pipe the messages its pages send, in their order.
    /// </summary>
    [Collection("Services")]
    public class LanMigrationTests : IDisposable
    {
        /// <summary>
        /// The old PC offers this PIN and the new PC connects with it, so both sides must use the
        /// same string.
        /// </summary>
        private const string Pin = "482913";
        /// <summary>
        /// Namespace and interface names end with this test process's id, for example dmlold1234.
        /// </summary>
        private readonly string id = Process.GetCurrentProcess().Id.ToString();
        private readonly string work = Path.Combine(Path.GetTempPath(), "dm-lan-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every service StartService created, so Dispose can kill each one before the
        /// namespaces they run in are deleted.
        /// </summary>
        private readonly List<ServiceProcess> started = new List<ServiceProcess>();

        public LanMigrationTests()
        {
            ServiceProcess.Ip("netns add dmlold" + id);
            ServiceProcess.Ip("netns add dmlnew" + id);
            ServiceProcess.Link("dml", id, "10.79.0");
        }

        public void Dispose()
        {
            // Services are killed first, then their namespaces and then their folders are removed.
            started.ForEach(service => service.Dispose());
            ServiceProcess.Ip("netns delete dmlold" + id);
            ServiceProcess.Ip("netns delete dmlnew" + id);
            Directory.Delete(work, true);
        }

        /// <summary>
        /// The name picks both the folder under work and the namespace, so "old" runs in dmlold
        /// plus the id. The before callback runs after the paths are known but before the process
        /// starts, so files it writes exist from the service's start. The service is added to
        /// started before Start, so Dispose covers it even if Start throws.
        /// </summary>
        private ServiceProcess StartService(string name, Action<ServiceProcess> before = null)
        {
            var service = new ServiceProcess(Path.Combine(work, name));
            started.Add(service);
            before?.Invoke(service);
            return service.Start("dml" + name + id);
        }

        /// <summary>
        /// The screen saver values of a service's user, as Mono keeps them (HKCU\Control Panel\Desktop).
        /// </summary>
        private static string DesktopValues(ServiceProcess service)
        {
            return Path.Combine(service.Home, ".mono", "registry", "CurrentUser", "control panel", "desktop", "values.xml");
        }

        /// <summary>
        /// All four are under Documents or Pictures, and their file names differ, which the report
        /// check relies on because it compares names only. The last entry is a file named letters
        /// inside the folder letters.
        /// </summary>
        private static readonly string[] Files = { Path.Combine("Documents", "letters", "to-ann.txt"), Path.Combine("Documents", "report.bin"), Path.Combine("Pictures", "beach.jpg"), Path.Combine("Documents", "letters", "letters") };

        [Fact]
        public void NewPcTakesTheChosenFilesAndSettingAsItsPagesAsk()
        {
            ServiceProcess oldPc = StartService("old", service =>
            {
                // The fixed seed gives the same sizes and bytes on every run; Next(10, 400000)
                // gives 10 to 399999 bytes per file.
                var random = new Random(5);
                foreach (string file in Files)
                {
                    var bytes = new byte[random.Next(10, 400000)];
                    random.NextBytes(bytes);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(service.Home, file)));
                    File.WriteAllBytes(Path.Combine(service.Home, file), bytes);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(DesktopValues(service)));
                // 600 is the value the last setting check looks for in the new PC's copy.
                File.WriteAllText(DesktopValues(service), "<values><value name=\"ScreenSaveTimeOut\" type=\"string\">600</value></values>");
            });
            // The old PC has its PIN and discovery page before the new PC starts searching for it.
            oldPc.OfferPin(Pin);
            // The new PC's recognition page: the backup session key, the page, the role.
            ServiceProcess newPc = StartService("new");
            // Ask repeats until the service answers, so it also waits for the new service to be
            // up; the page messages after it are sent only once.
            newPc.Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);
            newPc.Client.SendMessage(TransDataType.SEARCH_BACKUPSESSION_ON_DROPBOX, "session-key");
            newPc.Client.SendMessage(TransDataType.LOG_TO_MAINUI, "PCRecognitionPage_Show");
            newPc.Client.SendMessage(TransDataType.PC_MODE_SET, "new");
            newPc.ConnectWithPin(Pin);

            // The file choice page: the scan, the roots it sends, the old PC's documents and
            // pictures ticked, the screen saver, the space check (no argument).
            newPc.Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCFileChoose_Show");
            newPc.Client.SendMessage(TransDataType.Data_StartScan);
            List<FileList_Item> roots;
            // A push may carry an empty root list, so the loop waits for the first non-empty one,
            // each wait bounded by WaitFor's 60 seconds.
            do
            {
                roots = JsonConvert.DeserializeObject<List<FileList_Item>>(newPc.WaitFor((TransDataType)NamedPipeMessage.Server_ResponseRemoteSystemFileRoot));
            }
            while (roots.Count == 0);
            // Only documents and pictures are ticked, which covers all of Files.
            foreach (FileList_Item root in roots.Where(root => root.Category == CoreCategoryType.MyDocument || root.Category == CoreCategoryType.MyPicture))
            {
                newPc.Client.SendMessage(TransDataType.Data_SelectFile, JsonConvert.SerializeObject(new FileList_Item { ID = root.ID, Category = root.Category, Checked = true }));
            }
            newPc.Client.SendMessage(TransDataType.Data_NewPC_SettingsChanged, (int)SettingsType.ScreenSaver);
            newPc.Client.SendMessage(TransDataType.Data_NewPC_RequestCheckSpace);
            Assert.Equal("yes", newPc.WaitFor((TransDataType)NamedPipeMessage.Server_ResponseCheckSpace));
            newPc.Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCFileChoose_Hide");

            // The transfer page: the preparation, the page shown, the occupied files skipped.
            newPc.Client.SendMessage(TransDataType.SETUP_TRANSFER_ENVIRONMENT, string.Empty);
            newPc.Client.SendMessage(TransDataType.SHOW_NEWPCTRANSFERPAGE, "NewPCTransferPage_Show");
            // The occupied-file check's result goes back unchanged as the skip request.
            newPc.Client.SendMessage(TransDataType.SKIP_OCCUPIED_FILE, newPc.WaitFor(TransDataType.FILE_OCCUPIED_CHECK_FINISH));
            string[] progress;
            // Overall cap on the progress loop, on top of each WaitFor's own timeout.
            DateTime end = DateTime.Now.AddMinutes(2);
            do
            {
                // The loop stops when the first two '|' fields are equal, for example
                // "300000|1200000" goes on and "1200000|1200000" stops.
                progress = newPc.WaitFor(TransDataType.TRANSFER_PROGRESS_RECEIVE).Split('|');
            }
            while (progress[0] != progress[1] && DateTime.Now < end);
            // Both progress fields must reach the sum of the old PC's four file sizes.
            long total = Files.Sum(file => new FileInfo(Path.Combine(oldPc.Home, file)).Length);
            Assert.Equal(new[] { total.ToString(), total.ToString() }, progress.Take(2));
            foreach (string file in Files)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(oldPc.Home, file)), File.ReadAllBytes(Path.Combine(newPc.Home, file)));
            }
            // The setting arrives apart from the files, so the file is polled once a second for up
            // to 60 seconds.
            for (int wait = 0; wait < 60 && !File.Exists(DesktopValues(newPc)); wait++)
            {
                Thread.Sleep(1000);
            }
            Assert.Contains(">600<", File.ReadAllText(DesktopValues(newPc)));

            // The result page: shown, then its detail request lists every file.
            newPc.Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCTransferResultPage_Show");
            newPc.Client.SendMessage(TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REQUEST, string.Empty);
            var reported = new List<string>();
            TransferReportFragment fragment;
            do
            {
                // The report comes in fragments until IsEndPackage; names are kept only from
                // successful fragments and only for files, not folders.
                fragment = JsonConvert.DeserializeObject<TransferReportFragment>(newPc.WaitFor(TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REPLY));
                reported.AddRange(fragment.FileItems.Where(item => fragment.IsSuccess && !item.isFolder).Select(item => item.fileName));
                // The full path must be the new folder path joined to the name with no separator
                // added, so filePath_New has to end with one.
                Assert.All(fragment.FileItems, item => Assert.Equal(item.filePath_Full, item.filePath_New + item.fileName));
            }
            while (!fragment.IsEndPackage);
            // Both lists are sorted, so the order of fragments and items does not matter, while a
            // duplicate or missing name fails.
            Assert.Equal(Files.Select(Path.GetFileName).OrderBy(name => name), reported.OrderBy(name => name));
        }
    }
}
