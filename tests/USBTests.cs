using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CommonModel.Models;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using dmService.helper;
using dmService.Services;
using dmService.USBEncryption;
using dmService.ViewModel.USB;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Native;
using Evritra.Security.KeyAgreement;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>
    /// USB backup and restore: the drive (a folder bind-mounted under /media, which the
    /// removable-drive stand-in counts as a USB drive; root needed, as CI has), the local files, a
    /// backup into a new task folder on it, and a restore into another folder. The USB router and
    /// its handlers wait, out of the build, for ServiceMain (their way to the pipe); the test takes
    /// their steps with the classes they call.
    /// </summary>
    public class USBTests : IDisposable
    {
        private readonly string stick = Path.Combine(Path.GetTempPath(), "dm-usb-" + Guid.NewGuid().ToString("N"));
        private readonly string mount = "/media/dm-usb-" + Guid.NewGuid().ToString("N");
        private readonly string source = Path.Combine(NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Documents), "dm-usb-" + Guid.NewGuid().ToString("N"));
        private readonly string newPc = Path.Combine(Path.GetTempPath(), "dm-usb-newpc-" + Guid.NewGuid().ToString("N"));
        private readonly USBTransferManager manager = USBTransferManager.GetInstance();

        public USBTests()
        {
            // The task services' BackgroundWorker runs for the life of the process. Made on a
            // thread under xunit's synchronization context (the service's threads have none), it
            // counts there as an async operation that the test waits for, and the test never ends.
            var services = new Thread(() => { var plain = USBMigrateTaskBackupService.Instance; var encrypted = USBEncryptedMigrateTaskBackupService.Instance; });
            services.Start();
            services.Join();
            Directory.CreateDirectory(stick);
            Directory.CreateDirectory(mount);
            Run("mount", "--bind " + stick + " " + mount);
            Directory.CreateDirectory(PublicData.Instance.PCMProgramDataPath);
            Directory.CreateDirectory(Path.Combine(source, "sub", "empty"));
            var bytes = new byte[2 * 1024 * 1024 + 4321];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(source, "big.bin"), bytes);
            File.WriteAllText(Path.Combine(source, "sub", "note.txt"), "a note");
            File.WriteAllBytes(Path.Combine(source, "sub", "zero.bin"), new byte[0]);
        }

        public void Dispose()
        {
            Run("umount", mount);
            Directory.Delete(mount);
            Directory.Delete(stick, true);
            Directory.Delete(source, true);
            if (Directory.Exists(newPc))
            {
                Directory.Delete(newPc, true);
            }
            USBMigrateTaskBackupService.Instance.RemoveMachineDB(null);
            USBEncryptedMigrateTaskBackupService.Instance.RemoveMachineDB(null);
            foreach (var folder in new[] { Path.GetDirectoryName(source), PublicData.Instance.PCMProgramDataPath, Path.GetDirectoryName(PublicData.Instance.PCMProgramDataPath) })
            {
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
            PublicData.Instance.IsEncryptedUSBMigration = false;
            PublicData.Instance.USBEncryptKey = null;
            PublicData.Instance.Salt = null;
        }

        private static void Run(string command, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>
        /// Update_USB_Info and Select_USB_Device: the drives USBDeviceManager lists, and the run
        /// told of the chosen one.
        /// </summary>
        private void SelectDrive()
        {
            var disks = SpaceChecker.Instance.GetListDisk();
            var drive = DriveInfo.GetDrives().Single(d => d.IsReady && d.DriveType == DriveType.Fixed && disks.Contains(d.Name.TrimEnd('\\')));
            var device = USBDeviceInfo.FromDriveInfo(drive, Guid.NewGuid().ToString());
            Assert.Equal(mount, device.Name);
            Assert.False(SpaceChecker.Instance.IsExternalDisk("/"));
            manager.UpdateUSB(device.Name, "", device.VolumeLabel);
        }

        /// <summary>
        /// USBLoadLocalFiles and USBBeginMigrate: the test folder's items of the local file tree,
        /// each with its place in the task folder.
        /// </summary>
        private List<FileItem> ChooseFiles()
        {
            var loader = new LocalFileLoader();
            loader.LoadData();
            var files = loader.FileItemMap.Values.Where(f => f.CategoryType == CoreCategoryType.Documents && f.SrcPath.StartsWith(source + "/")).ToList();
            Assert.Equal(5, files.Count);
            foreach (var file in files)
            {
                file.DstPath = USBPathHelper.GetRelativePath(file.CategoryType, file.SrcPath);
            }
            return files;
        }

        /// <summary>
        /// One run of the transfer manager; the end report's files, the progress seen, and
        /// whether it ended with OnSyncDBToUSBFailed.
        /// </summary>
        private Tuple<List<FileItem>, List<long>, bool> Transfer(USBTransferMode mode, List<FileItem> files, Func<List<FileItem>, long, long, bool> init)
        {
            var progress = new List<long>();
            List<FileItem> report = null;
            bool syncFailed = false;
            var ended = new ManualResetEventSlim();
            Action<USBTransferProgressInfo> onProgress = p => { lock (progress) progress.Add(p.TransferredSize); };
            Action<List<FileItem>> onComplete = list => { report = list; ended.Set(); };
            Action<List<FileItem>> onSyncFailed = list => { report = list; syncFailed = true; ended.Set(); };
            manager.OnProgressUpdate += onProgress;
            manager.OnComplete += onComplete;
            manager.OnSyncDBToUSBFailed += onSyncFailed;
            if (init != null)
            {
                manager.OnInit += init;
            }
            manager.UpdateMode(mode);
            manager.SelectedFiles = files;
            manager.Start();
            Assert.True(ended.Wait(60000));
            Assert.True(SpinWait.SpinUntil(() => !manager.IsBusy, 5000));
            manager.OnProgressUpdate -= onProgress;
            manager.OnComplete -= onComplete;
            manager.OnSyncDBToUSBFailed -= onSyncFailed;
            if (init != null)
            {
                manager.OnInit -= init;
            }
            Assert.All(report, f => Assert.Equal(USBFileStatus.Ok, f.FileStatus));
            Assert.Equal(files.Where(f => f.Type == CoreItemType.File).Sum(f => f.Size), progress.Last());
            return Tuple.Create(report, progress, syncFailed);
        }

        /// <summary>
        /// The progress handle's start of a backup: a new task folder with its config, and the
        /// task record saved (true when it was).
        /// </summary>
        private bool BeginBackup(Action<string, Action<bool>> saveTask)
        {
            manager.RootFolderName = "Evritra_migration_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var config = new USBConfigManager(manager.UsbDriver, manager.RootFolderName);
            Assert.True(config.CreateConfigRootFolder());
            config.CreateJsonConfig().BackupInfomation.isEncrypted = PublicData.Instance.IsEncryptedUSBMigration;
            Assert.True(config.SaveUSBJsonConfig());
            manager.SessionId = config.usbJsonConfig.BackupInfomation.TaskName;
            bool saved = false;
            var done = new ManualResetEventSlim();
            saveTask(manager.SessionId, result => { saved = result; done.Set(); });
            Assert.True(done.Wait(30000));
            return saved;
        }

        /// <summary>
        /// What USBToPCSpaceChecker makes of a backed-up item: read from the task folder, written
        /// to the new PC's folder.
        /// </summary>
        private FileItem ToNewPc(FileItem item)
        {
            return new FileItem(item.ID)
            {
                Name = item.Name, Size = item.Size, Type = item.Type, CategoryType = item.CategoryType, LastWriteTime = item.LastWriteTime,
                SrcPath = item.DstPath, DstPath = Path.Combine(newPc, item.DstPath),
            };
        }

        private void AssertRestored(List<FileItem> restored)
        {
            foreach (var file in restored.Where(f => f.Type == CoreItemType.File))
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, file.Name == "big.bin" ? "" : "sub", file.Name)), File.ReadAllBytes(file.DstPath));
            }
            Assert.Contains(restored, f => f.Name == "empty" && Directory.Exists(f.DstPath));
        }

        [Fact]
        public void FolderIsBackedUpToTheDriveAndRestoredByteForByte()
        {
            SelectDrive();
            var files = ChooseFiles();
            var backup = Transfer(USBTransferMode.Backup, files, (list, count, size) =>
                BeginBackup((session, done) => USBMigrateTaskBackupService.Instance.SaveTaskAsync(list, manager.RootFolderPath, session, manager.TransferMode, manager.UsbDisplayName, NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Profile), done)));
            Assert.False(backup.Item3);
            Assert.True(backup.Item2.Count >= files.Count);
            var big = files.Single(f => f.Name == "big.bin");
            Assert.Equal(File.ReadAllBytes(big.SrcPath), File.ReadAllBytes(Path.Combine(stick, manager.RootFolderName, big.DstPath)));

            // Check_Backup_Task and the restore's space check read the task record on the drive.
            List<FileItem> recorded = null;
            var loaded = new ManualResetEventSlim();
            USBMigrateTaskBackupService.Instance.LoadSessionContentByTaskFolderAsync(manager.RootFolderPath, (list, userFolder) => { recorded = list; loaded.Set(); });
            Assert.True(loaded.Wait(30000));
            Assert.Equal(files.Select(f => f.ID).OrderBy(id => id), recorded.Select(f => f.ID).OrderBy(id => id));

            var restore = Transfer(USBTransferMode.Restore, recorded.Select(ToNewPc).ToList(), null);
            AssertRestored(restore.Item1);
        }

        [Fact]
        public void EncryptedBackupHoldsCiphertextAndStopsAtTheTaskDatabase()
        {
            var key = new byte[32];
            new Random(11).NextBytes(key);
            PublicData.Instance.USBEncryptKey = SecureStringHelper.GetSecureStringFromPlaintring(Convert.ToBase64String(key));
            PublicData.Instance.Salt = "salt";
            PublicData.Instance.IsEncryptedUSBMigration = true;
            Assert.True(USBEncryptedMigrateTaskBackupService.Instance.Init(PublicData.Instance.USBEncryptKey));

            SelectDrive();
            var files = ChooseFiles();
            bool saved = true;
            var backup = Transfer(USBTransferMode.Backup, files, (list, count, size) =>
            {
                saved = BeginBackup((session, done) => USBEncryptedMigrateTaskBackupService.Instance.SaveTaskAsync(EncryptedFileGroup.Current.FileList, manager.RootFolderPath, session, manager.TransferMode, manager.UsbDisplayName, NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Profile), done));
                return true;
            });
            // The task database takes a password, which the SQLite package cannot apply: opening it
            // fails and leaves an empty file, and that is what goes to the drive.
            Assert.False(saved);
            Assert.False(backup.Item3);
            Assert.Equal(0, new FileInfo(Path.Combine(manager.RootFolderPath, ".lma", "USBEncryptedMigrateTaskSessionContent")).Length);

            var big = files.Single(f => f.Name == "big.bin");
            byte[] plain = File.ReadAllBytes(big.SrcPath);
            byte[] cipher = File.ReadAllBytes(Path.Combine(stick, manager.RootFolderName, big.DstPath));
            Assert.Equal(plain.Length, cipher.Length);
            Assert.NotEqual(plain, cipher);
            var segments = EncryptedFileGroup.Current.FindFileByID(big.ID).Segments;
            Assert.True(segments.Count > 1);
            var second = new byte[segments[1].Size];
            new AESCTR(key).Decrypt(cipher, (int)segments[1].SourceFileOffset, second.Length, second, 0);
            Assert.Equal(plain.Skip((int)segments[1].SourceFileOffset).Take(second.Length), second);

            // The restore's space check gets no answer from that database; with the segments the
            // backup left, the files come back.
            var loaded = new ManualResetEventSlim();
            USBEncryptedMigrateTaskBackupService.Instance.LoadSessionContentByTaskFolderAsync(manager.RootFolderPath, (list, userFolder) => loaded.Set());
            Assert.False(loaded.Wait(2000));
            var restore = Transfer(USBTransferMode.Restore, files.Select(ToNewPc).ToList(), null);
            AssertRestored(restore.Item1);
        }
    }
}
