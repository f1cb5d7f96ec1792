using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommonModel.Models;
using DMigration.NamedPipeProtocol;
using Evritra.Security.KeyAgreement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// USB backup and restore through the pipe of a running service, as its client asks: the drive
    /// is a folder bind-mounted under /media, which the removable-drive stand-in counts as a USB
    /// drive (root needed, as CI has); the old PC's service backs up a folder of its documents to
    /// it, and a new PC's service restores it into its own documents. Each service runs in a
    /// network namespace of its own (one per PC: each listens on the LAN transfer port). With the
    /// other services' tests one at a time: an old PC captures its settings into the machine's
    /// common application data.
    /// </summary>
    [Collection("Services")]
    public class USBTests : IDisposable
    {
        private readonly string work = Path.Combine(Path.GetTempPath(), "dm-usb-" + Guid.NewGuid().ToString("N"));
        private readonly string mount = "/media/dm-usb-" + Guid.NewGuid().ToString("N");
        private readonly string id = Process.GetCurrentProcess().Id.ToString();
        private readonly List<ServiceProcess> started = new List<ServiceProcess>();

        public USBTests()
        {
            Directory.CreateDirectory(Path.Combine(work, "stick"));
            Directory.CreateDirectory(mount);
            Run("mount", "--bind " + Path.Combine(work, "stick") + " " + mount);
            Run("ip", "netns add dmuold" + id);
            Run("ip", "netns add dmunew" + id);
        }

        public void Dispose()
        {
            started.ForEach(service => service.Dispose());
            Run("ip", "netns delete dmuold" + id);
            Run("ip", "netns delete dmunew" + id);
            Run("umount", mount);
            Directory.Delete(mount);
            Directory.Delete(work, true);
        }

        private static void Run(string command, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        private ServiceProcess StartService(string name)
        {
            var service = new ServiceProcess(Path.Combine(work, name));
            started.Add(service);
            return service.Start("dmu" + name + id);
        }

        private static string Folder(ServiceProcess service)
        {
            return Path.Combine(service.Home, "Documents", "chosen");
        }

        /// <summary>
        /// The old PC: a folder of its documents the backup takes.
        /// </summary>
        private ServiceProcess StartOldPc()
        {
            ServiceProcess oldPc = StartService("old");
            string folder = Folder(oldPc);
            Directory.CreateDirectory(Path.Combine(folder, "sub", "empty"));
            var bytes = new byte[2 * 1024 * 1024 + 4321];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(folder, "big.bin"), bytes);
            File.WriteAllText(Path.Combine(folder, "sub", "note.txt"), "a note");
            File.WriteAllBytes(Path.Combine(folder, "sub", "zero.bin"), new byte[0]);
            oldPc.Ask(TransDataType.Data_RequestUserName, string.Empty, TransDataType.Data_RequestUserName);
            return oldPc;
        }

        /// <summary>
        /// Data_Update_USB_Info_Async lists the drives; the test's guid.
        /// </summary>
        private string Drive(ServiceProcess service)
        {
            var drives = JsonConvert.DeserializeObject<List<JObject>>(service.Ask(TransDataType.Data_Update_USB_Info_Async, string.Empty, TransDataType.UpdateUSBList));
            return (string)drives.Single(d => (string)d["Name"] == mount)["Guid"];
        }

        /// <summary>
        /// In the client's order: the drive chosen (Data_Select_USB_Device, the first USB message
        /// on a fresh service), the local files loaded (USBLoadLocalFiles), and a backup of the
        /// test's folder begun by its mode and the items' ids (USBBeginMigrate), with a file picked
        /// in a disk root's tree if given; the first progress and the end report.
        /// </summary>
        private USBTransferReport Backup(ServiceProcess oldPc, Action beforeBegin = null, string fromDiskTree = null)
        {
            Assert.Contains(mount, oldPc.Ask(TransDataType.Data_Select_USB_Device, Drive(oldPc), TransDataType.USB_DEVICES_SELECT_EVENT));
            oldPc.Client.SendMessage(TransDataType.USBLoadLocalFiles, string.Empty);
            var roots = JsonConvert.DeserializeObject<List<HierarchicalFileItem>>(oldPc.WaitFor(TransDataType.USBGetLocalFilesResponse));
            Func<IEnumerable<HierarchicalFileItem>, IEnumerable<HierarchicalFileItem>> all = null;
            all = items => items.SelectMany(item => new[] { item }.Concat(all(item.Children)));
            var chosen = all(roots).Where(f => f.CategoryType == CoreCategoryType.Documents && f.SrcPath.StartsWith(Folder(oldPc) + "/")).ToList();
            Assert.Equal(5, chosen.Count);
            chosen.AddRange(all(roots).Where(f => f.CategoryType == CoreCategoryType.Disk && f.SrcPath == fromDiskTree).Take(1));
            oldPc.Client.SendMessage(TransDataType.Transfer_Usb_Mode_Change, (int)USBTransferMode.Backup);
            beforeBegin?.Invoke();
            oldPc.Client.SendMessage(TransDataType.USBBeginMigrate, chosen.Select(f => f.ID).ToList());
            var progress = JsonConvert.DeserializeObject<USBTransferProgressInfo>(oldPc.WaitFor(TransDataType.Trans_Update_Progress));
            Assert.Equal(chosen.Sum(f => f.Type == CoreItemType.File ? f.Size : 0), progress.TotalSize);
            return JsonConvert.DeserializeObject<USBTransferReport>(oldPc.WaitFor(TransDataType.TransferProgress));
        }

        /// <summary>
        /// The names of the report's files that did not go through, in order.
        /// </summary>
        private static IEnumerable<string> Failed(USBTransferReport report)
        {
            return report.Files.Where(f => f.FileStatus != USBFileStatus.Ok).Select(f => f.Name).OrderBy(name => name);
        }

        /// <summary>
        /// The new PC lists its drives and the task folders on them (Data_Update_Folders_List_Async);
        /// the test's, its guid.
        /// </summary>
        private string FindTaskFolder(ServiceProcess newPc)
        {
            Drive(newPc);
            var folders = JsonConvert.DeserializeObject<List<MigrateFolder>>(newPc.Ask(TransDataType.Data_Update_Folders_List_Async, string.Empty, TransDataType.MannuallyUpdateMigrateFolderList));
            return folders.Single(f => f.DriveName == mount).Guid;
        }

        [Fact]
        public void FolderIsBackedUpThroughThePipeRetriedAndRestoredOnANewPc()
        {
            ServiceProcess oldPc = StartOldPc();
            string note = Path.Combine(Folder(oldPc), "sub", "note.txt");
            // A file picked in the disk root's tree gets no path in the backup: it fails, here and
            // in the restore. The note is gone when the backup reaches it: that item fails too.
            string loose = Path.Combine(oldPc.Home, "loose.txt");
            File.WriteAllText(loose, "outside the libraries");
            USBTransferReport report = Backup(oldPc, () => File.Move(note, note + ".away"), loose);
            Assert.True(report.IsBackup);
            Assert.StartsWith(Path.Combine(mount, "Evritra_migration_"), report.RootFolderPath);
            Assert.Equal(new[] { "loose.txt", "note.txt" }, Failed(report));
            oldPc.WaitFor(TransDataType.Transfer_Com_Handle);

            // A retry of the failed items (USBRetry) sends only them.
            File.Move(note + ".away", note);
            var begun = new List<int>();
            oldPc.Client.SendMessage(TransDataType.USBRetry, report.Files.Where(f => f.FileStatus != USBFileStatus.Ok).Select(f => f.ID).ToList());
            report = JsonConvert.DeserializeObject<USBTransferReport>(oldPc.WaitFor(TransDataType.TransferProgress, 60, type => begun.Add(type)));
            Assert.Equal(2, begun.Count(type => type == (int)TransDataType.Trans_Begin_File));
            Assert.Equal(new[] { "loose.txt" }, Failed(report));

            // The new PC checks its space for the backup (Data_CheckSpaceBackup), which maps each
            // item into its own documents, and restores the chosen task folder: its mode, then the
            // folder (Data_Select_User_Folder), as the client sends them.
            ServiceProcess newPc = StartService("new");
            string guid = FindTaskFolder(newPc);
            newPc.Client.SendMessage(TransDataType.Data_CheckSpaceBackup, guid);
            Assert.True((bool)JObject.Parse(newPc.WaitFor(TransDataType.USB_BACKUP_SPACE_CHECK_END))["SpaceEnough"]);
            newPc.Client.SendMessage(TransDataType.Transfer_Usb_Mode_Change, (int)USBTransferMode.Restore);
            newPc.Client.SendMessage(TransDataType.Data_Select_User_Folder, guid);
            report = JsonConvert.DeserializeObject<USBTransferReport>(newPc.WaitFor(TransDataType.TransferProgress));
            Assert.False(report.IsBackup);
            Assert.Equal(new[] { "loose.txt" }, Failed(report));
            Assert.False(File.Exists(Path.Combine(newPc.Home, "loose.txt")));
            foreach (string file in new[] { "big.bin", Path.Combine("sub", "note.txt"), Path.Combine("sub", "zero.bin") })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(Folder(oldPc), file)), File.ReadAllBytes(Path.Combine(Folder(newPc), file)));
            }
            Assert.True(Directory.Exists(Path.Combine(Folder(newPc), "sub", "empty")));
        }

        [Fact]
        public void EncryptedBackupIsCiphertextAndItsRestoreStopsAtThePasswordDatabase()
        {
            var key = new byte[32];
            new Random(11).NextBytes(key);
            string keyAndSalt = JsonConvert.SerializeObject(new EncryptKeyInfo { Key = Convert.ToBase64String(key), Salt = "salt" });
            ServiceProcess oldPc = StartOldPc();
            oldPc.Client.SendMessage(TransDataType.Data_USBEncryptKeyAndSalt, keyAndSalt);
            USBTransferReport report = Backup(oldPc);
            Assert.All(report.Files, f => Assert.Equal(USBFileStatus.Ok, f.FileStatus));

            // Each 1 MiB piece of a file is AES-CTR ciphertext of its own (a new counter).
            string task = report.RootFolderPath;
            byte[] plain = File.ReadAllBytes(Path.Combine(Folder(oldPc), "big.bin"));
            byte[] cipher = File.ReadAllBytes(Path.Combine(task, "Documents", "chosen", "big.bin"));
            Assert.NotEqual(plain, cipher);
            var decrypted = new byte[cipher.Length];
            for (int at = 0; at < cipher.Length; at += 1 << 20)
            {
                new AESCTR(key).Decrypt(cipher, at, Math.Min(1 << 20, cipher.Length - at), decrypted, at);
            }
            Assert.Equal(plain, decrypted);
            // The task records go into a database opened with Password=, which the SQLite package
            // cannot apply: the drive gets the empty file its open leaves.
            Assert.Equal(0, new FileInfo(Path.Combine(task, ".lma", "USBEncryptedMigrateTaskSessionContent")).Length);

            // The new PC: the password check opens that database with the key, its password, and
            // answers false; the space check reads it too, finds no record and answers for none.
            ServiceProcess newPc = StartService("new");
            string guid = FindTaskFolder(newPc);
            newPc.Client.SendMessage(TransDataType.Data_USBEncryptKeyAndSalt, keyAndSalt);
            Assert.Equal("false", newPc.Ask(TransDataType.Data_CheckPassword, Convert.ToBase64String(key) + "|" + task, TransDataType.Data_CheckPassword_Return));
            newPc.Client.SendMessage(TransDataType.Transfer_Usb_Mode_Change, (int)USBTransferMode.Restore);
            newPc.Client.SendMessage(TransDataType.Data_CheckSpaceBackup, guid);
            Assert.True((bool)JObject.Parse(newPc.WaitFor(TransDataType.USB_BACKUP_SPACE_CHECK_END, 10))["SpaceEnough"]);
        }
    }
}
