/*
 * Starts dmService under mono-service through ServiceProcess and checks it through its pipe. The
 * tests cover answers to single requests, a second start refused over the same lock file, events
 * written to a shared log, and the install's start task. Two tests cover the old PC's service
 * meeting a new PC, either a TransferPeer process or a second service in the other namespace.
 * Services go into started and are killed in Dispose before the namespaces and the work folder are
 * deleted. Only tests that call Link join the two namespaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DMigration.NamedPipeProtocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// The service started as the README starts it, asked through its pipe. The old PC's job runs
    /// the service in a network namespace, with a TransferPeer new PC in another. Needs root, as
    /// CI has.
    /// </summary>
    [Collection("Services")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Passed to OfferPin on the old PC and to ConnectWithPin or TransferPeer on the new one.
        /// </summary>
        private const string Pin = "365120";
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string id = Process.GetCurrentProcess().Id.ToString();
        private readonly string work = Path.Combine(Path.GetTempPath(), "dm-service-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only ServiceProcess instances are added here.
        /// </summary>
        private readonly List<IDisposable> started = new List<IDisposable>();

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets both namespaces whether it uses
        /// them or not.
        /// </summary>
        public ServiceTests()
        {
            ServiceProcess.Ip("netns add dmsold" + id);
            ServiceProcess.Ip("netns add dmsnew" + id);
        }

        public void Dispose()
        {
            started.ForEach(process => process.Dispose());
            ServiceProcess.Ip("netns delete dmsold" + id);
            ServiceProcess.Ip("netns delete dmsnew" + id);
            Directory.Delete(work, true);
        }

        /// <summary>
        /// The service is added to started only after Start returns.
        /// </summary>
        private ServiceProcess StartService(string name, string netns)
        {
            var service = new ServiceProcess(Path.Combine(work, name)).Start(netns);
            started.Add(service);
            return service;
        }

        /// <summary>
        /// As the client does on the old PC: the key, the PIN it shows, then its discovery page.
        /// </summary>
        private ServiceProcess StartOldPc(string documents)
        {
            ServiceProcess oldPc = StartService("old", "dmsold" + id);
            Directory.CreateDirectory(Path.Combine(oldPc.Home, "Documents"));
            // Copies keep their path relative to documents: documents/letters/to-ann.txt becomes
            // Home/Documents/letters/to-ann.txt. The Substring drops the folder and its separator.
            foreach (string file in Directory.GetFiles(documents, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(oldPc.Home, "Documents", file.Substring(documents.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return oldPc.OfferPin(Pin);
        }

        private string MakeDocuments()
        {
            // The two files hold 8 bytes ("Dear Ann") and 300000 bytes, 300008 in all, which the
            // estimate check expects.
            string documents = Path.Combine(work, "documents");
            Directory.CreateDirectory(Path.Combine(documents, "letters"));
            File.WriteAllText(Path.Combine(documents, "letters", "to-ann.txt"), "Dear Ann");
            // i * 7 is cast to byte, so only its low 8 bits are kept.
            File.WriteAllBytes(Path.Combine(documents, "report.bin"), Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            return documents;
        }

        [Fact]
        public void ServiceAnswersItsClient()
        {
            ServiceProcess service = StartService("one", "dmsold" + id);

            // The service is started by the test, so the user it reports must be the test's own.
            string user = service.Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);
            Assert.Equal(Environment.UserName, user);
            Assert.StartsWith(user + "|", service.Ask(TransDataType.Data_RequestPCInfo, string.Empty, TransDataType.Data_SendPCInfo));
            // Comparing with the count read first makes the check hold whatever the count was
            // before.
            int before = int.Parse(service.Ask(TransDataType.Data_GetUseCount, "someone", TransDataType.Data_UseCount));
            service.Client.SendMessage(TransDataType.Data_AddUseCount, "someone");
            Assert.Equal((before + 1).ToString(), service.Ask(TransDataType.Data_GetUseCount, "someone", TransDataType.Data_UseCount));
            // A page's push: the old PC's ready page tells the client what it knows of the new PC.
            service.Ask(TransDataType.Data_PageStateChanged, "OldPCReadyPage_Show", (TransDataType)eNamedMessage.NewPCInfoReceived);
            // The start command to a running service leaves it and its pipe as they are.
            service.Client.SendMessage(TransDataType.Data_StartService);
            // After the start command the same pipe must still answer with the same user.
            Assert.Equal(user, service.Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName));

            // A second start is refused while the first runs.
            Process second = service.Run(null, string.Format(ServiceProcess.StartCommand, Path.Combine(service.Folder, "lock")));
            // The second run uses the same lock file, so it must exit on its own within 30 seconds
            // with a non-zero code.
            Assert.True(second.WaitForExit(30000));
            Assert.NotEqual(0, second.ExitCode);
        }

        [Fact]
        public void ServiceRecordsTheClientsEvents()
        {
            ServiceProcess service = StartService("metrics", "dmsold" + id);
            // The events file is shared by runs, so a GUID in the name picks out this test's line.
            string eventName = "Test" + Guid.NewGuid().ToString("N");
            // The path comes from the test process's environment, not from the service's own
            // folders.
            string events = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "MigrationAssistant", "QualityStats", "events.log");
            service.Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);

            // The account is sent in Base64 and recorded as text; a pair that is not Key:Value is left out.
            service.Client.SendMessage(TransDataType.Data_CollectMetricEvents, eventName + "|EventValue:1|AccountInfo:QUJD|odd");
            // This round trip after the event gives the service time to handle it before the file
            // is read, assuming pipe messages are handled in order.
            service.Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);

            // The assertion expects the account as text and no trace of the pair odd.
            Assert.Contains(eventName + "|EventValue:1|AccountInfo:ABC", ReadShared(events));
        }

        /// <summary>
        /// The lines of a file other services may be appending to.
        /// </summary>
        private static string[] ReadShared(string path)
        {
            // FileShare.ReadWrite lets the file be opened while a service still has it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Splitting on '\n' and trimming '\r' gives the same lines for either line ending;
                // a final newline leaves an empty last entry.
                return reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            }
        }

        [Fact]
        public void InstallRegistersTheStartTaskOnce()
        {
            // This service is never started: Run is only used to execute the install with this
            // home.
            var service = new ServiceProcess(Path.Combine(work, "install"));
            Func<string[]> install = () =>
            {
                service.Run(null, "mono " + Path.Combine(Bin, "dmService.exe") + " Install").WaitForExit();
                // The install's result is taken as every XML file under Home.
                return Directory.GetFiles(service.Home, "*.xml", SearchOption.AllDirectories);
            };

            // Single fails unless the first install wrote exactly one XML file.
            string task = install().Single();
            DateTime written = File.GetLastWriteTimeUtc(task);
            Assert.Contains("EvritraMigrationAssistant", File.ReadAllText(task));
            // A second install must leave that one file and must not rewrite it, as the unchanged
            // write time shows.
            Assert.Equal(new[] { task }, install());
            Assert.Equal(written, File.GetLastWriteTimeUtc(task));
        }

        [Fact]
        public void OldPcOffersItsDocumentsAndSendsTheChosenOnes()
        {
            string documents = MakeDocuments();
            ServiceProcess.Link("dms", id, "10.78.0");
            ServiceProcess oldPc = StartOldPc(documents);
            string newHome = Path.Combine(work, "newhome");
            Directory.CreateDirectory(newHome);
            // TransferPeer runs as the new PC in the other namespace with the PIN, a save folder,
            // the work folder and "ask".
            var start = new ProcessStartInfo("ip", "netns exec dmsnew" + id + " mono " + Path.Combine(Bin, "TransferPeer.exe") + " new " + Pin + " " + Path.Combine(work, "save") + " " + work + " ask")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The peer's home is newHome, where the copied Documents are checked afterwards.
            start.EnvironmentVariables["HOME"] = newHome;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            var lines = new List<string>();
            using (Process newPc = Process.Start(start))
            {
                // Reads until the peer's output closes, which ends the loop.
                for (string line; (line = newPc.StandardOutput.ReadLine()) != null;)
                {
                    lines.Add(line);
                }
            }

            // Each of INFO and SELECTED must appear on some line with the given JSON value, and
            // DONE must be the last line.
            Assert.Contains(lines, line => line.StartsWith("INFO") && line.Contains("\"childcount\":0"));
            Assert.Contains(lines, line => line.StartsWith("SELECTED") && line.Contains("\"Code\":0"));
            Assert.Equal("DONE", lines.Last());
            foreach (string file in new[] { Path.Combine("letters", "to-ann.txt"), "report.bin" })
            {
                // Each copied file must match the original byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(documents, file)), File.ReadAllBytes(Path.Combine(newHome, "Documents", file)));
            }
        }
        /// <summary>
        /// The new PC's view model and the old PC's, each in a service of its own, through the
        /// engine: the new PC finds the old one with the PIN, lists its files, chooses the
        /// documents and gets their size and the free-space check.
        /// </summary>
        [Fact]
        public void NewPcListsChoosesAndChecksTheOldPcsFiles()
        {
            string documents = MakeDocuments();
            ServiceProcess.Link("dms", id, "10.78.0");
            // The old PC offers the PIN before the new service starts searching for it.
            StartOldPc(documents);
            ServiceProcess newPc = StartService("new", "dmsnew" + id);
            newPc.ConnectWithPin(Pin);

            newPc.Client.SendMessage(TransDataType.Data_PageStateChanged, "NewPCFileChoose_Show");
            newPc.Client.SendMessage(TransDataType.Data_StartScan, string.Empty);
            JObject category;
            do
            {
                // File-list pushes are read until one whose Data_Children mentions letters; a
                // missing value counts as empty.
                category = JObject.Parse(newPc.WaitFor((TransDataType)NamedPipeMessage.Server_ResponseFileList));
            }
            while (!((string)category["Data_Children"] ?? string.Empty).Contains("letters"));
            // Data_Children holds JSON as a string, so it is parsed a second time.
            JArray children = JArray.Parse((string)category["Data_Children"]);
            Assert.Equal(new[] { "letters", "report.bin" }, children.Select(child => (string)child["Name"]).OrderBy(name => name));

            newPc.Client.SendMessage(TransDataType.Data_SelectedFilesSizeRequest, string.Empty);
            // The selection reuses the ID of the category read from the list.
            var select = new JObject { ["ID"] = category["ID"], ["Category"] = (int)CoreCategoryType.MyDocument, ["Checked"] = true };
            newPc.Client.SendMessage(TransDataType.Data_SelectFile, select.ToString());
            string[] estimate = newPc.WaitFor((TransDataType)NamedPipeMessage.Server_SelectedFilesTransferTime).Split('|');
            // Field 1 must equal 300008, the 8 + 300000 bytes of the two files.
            Assert.Equal("300008", estimate[1]);
            Assert.Equal("2", estimate[2]);
            Assert.Equal("yes", estimate[8]);

            newPc.Client.SendMessage(TransDataType.Data_NewPC_RequestCheckSpace, string.Empty);
            Assert.Equal("yes", newPc.WaitFor((TransDataType)NamedPipeMessage.Server_ResponseCheckSpace));
        }
    }
}
