using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using dmService.Services;
using dmService.USBEncryption;
using dmService.USBEncryption.Interface;
using dmService.USBEncryption.Model;
using MigrationTool.Transfer.Core;
using NLog;

namespace dmService.ViewModel.USB
{
    /// <summary>
    /// Copies the chosen files to the task folder on the USB drive (a backup) or from it back to
    /// this PC (a restore), one run at a time on a thread of its own, and tells of each step by
    /// its events. In a backup a file's SrcPath is its place on this PC and its DstPath its place
    /// in the task folder; in a restore SrcPath is the place in the task folder and DstPath the
    /// place on this PC. An encrypted transfer writes each piece of a file to the drive as AES-CTR
    /// ciphertext of its own (one segment) and reads it back by the file's segments.
    /// </summary>
    public class USBTransferManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly USBTransferManager instance = new USBTransferManager();

        /// <summary>
        /// The bytes of one read, and of one segment of an encrypted file.
        /// </summary>
        private const int BlockSize = 1024 * 1024;

        /// <summary>
        /// Progress is told at most this often, and at the end of each file.
        /// </summary>
        private const int ProgressIntervalMilliseconds = 500;

        private readonly ManualResetEvent running = new ManualResetEvent(true);
        private volatile bool canceled;
        private Thread worker;

        public static USBTransferManager GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Before the first file, with the files, their count and their total size; a handler that
        /// returns false stops the run.
        /// </summary>
        public event Func<List<FileItem>, long, long, bool> OnInit;
        public event Action OnStart;
        public event Action<FileItem> OnBeginFile;
        public event Action<FileItem> OnEndFile;
        public event Action<USBTransferProgressInfo> OnProgressUpdate;
        /// <summary>
        /// With every file of the selection when the run has gone through all of them.
        /// </summary>
        public event Action<List<FileItem>> OnComplete;
        /// <summary>
        /// The drive is gone (DriveRemoved), full (DiskFull; the run is paused) or the run could not
        /// begin (InitError). The run waits for Resume or Cancel and then goes on with the file it
        /// was at.
        /// </summary>
        public event Action<USBTransferError> OnError;
        /// <summary>
        /// In place of OnComplete at the end of an encrypted backup whose task records could not be
        /// copied to the drive.
        /// </summary>
        public event Action<List<FileItem>> OnSyncDBToUSBFailed;

        public USBTransferMode TransferMode { get; set; }

        public string SessionId { get; set; }

        public string UsbDriver { get; private set; }

        public string UsbDisplayName { get; set; }

        /// <summary>
        /// The task folder's name on the drive.
        /// </summary>
        public string RootFolderName { get; set; }

        public string RootFolderPath
        {
            get { return Path.Combine(UsbDriver, RootFolderName); }
        }

        public SettingsType UsbSettings { get; set; }

        public List<FileItem> SelectedFiles { get; set; }

        public DateTime? StartTime { get; set; }

        public USBTransferStatus TransferStatus { get; private set; }

        /// <summary>
        /// From Start until the run has ended, paused or waiting for the drive included.
        /// </summary>
        public bool IsBusy
        {
            get { return worker != null && worker.IsAlive; }
        }

        private bool ToUSB
        {
            get { return TransferMode != USBTransferMode.Restore && TransferMode != USBTransferMode.RestoreRecover && TransferMode != USBTransferMode.TransferRestore; }
        }

        public void UpdateMode(USBTransferMode mode)
        {
            TransferMode = mode;
        }

        /// <summary>
        /// The drive and task folder of the run, also when the drive came back under another name.
        /// </summary>
        public void UpdateUSB(string usbDriver, string rootFolderName, string usbDisplayName)
        {
            UsbDriver = usbDriver;
            RootFolderName = rootFolderName;
            UsbDisplayName = usbDisplayName;
        }

        /// <summary>
        /// Starts a run over the selected files (only those of filteredFiles' ids, when given) that
        /// this service has not copied already; none are selected before the first selection.
        /// Does nothing while a run is busy.
        /// </summary>
        public void Start(List<string> filteredFiles = null)
        {
            if (IsBusy)
            {
                return;
            }
            var selection = SelectedFiles ?? new List<FileItem>();
            var files = selection.Where(file => (filteredFiles == null || filteredFiles.Contains(file.ID))
                && !(file.FileStatus == USBFileStatus.Ok && file.RealDstPath != null)).ToList();
            canceled = false;
            running.Set();
            worker = new Thread(() => Run(selection, files)) { IsBackground = true };
            worker.Start();
        }

        public void Pause()
        {
            TransferStatus = USBTransferStatus.Pause;
            running.Reset();
        }

        public void Resume()
        {
            TransferStatus = USBTransferStatus.Transfer;
            running.Set();
        }

        public void Cancel()
        {
            canceled = true;
            running.Set();
        }

        /// <summary>
        /// The drive is gone: the run waits, until Resume (the drive is back) or Cancel.
        /// </summary>
        public void Disconnect()
        {
            TransferStatus = USBTransferStatus.Disconnect;
            running.Reset();
        }

        private void Run(List<FileItem> selection, List<FileItem> files)
        {
            try
            {
                bool encrypted = PublicData.Instance.IsEncryptedUSBMigration;
                // A retry or a resumed backup keeps the segments already written.
                if (encrypted && ToUSB && (EncryptedFileGroup.Current == null || files.Any(file => EncryptedFileGroup.Current.FindFileByID(file.ID) == null)))
                {
                    EncryptedFileGroup.Current = new EncryptedFileGroup(files.Select(file => (IEncryptedFileItem)new EncryptedFileItem(file, new List<FileSegment>())).ToList());
                }

                // A folder's size is its files', so only files count.
                var progress = new USBTransferProgressInfo { TotalCount = files.Count, TotalSize = files.Where(file => file.Type == CoreItemType.File).Sum(file => file.Size) };
                if (OnInit != null && !OnInit(files, progress.TotalCount, progress.TotalSize))
                {
                    TransferStatus = USBTransferStatus.Init;
                    OnError?.Invoke(new USBTransferError { errType = USBTransferErrorType.InitError });
                    return;
                }
                TransferStatus = USBTransferStatus.Transfer;
                OnStart?.Invoke();

                var clock = Stopwatch.StartNew();
                long bytesAtLastReport = 0;
                Action<bool> report = force =>
                {
                    if (!force && clock.ElapsedMilliseconds < ProgressIntervalMilliseconds)
                    {
                        return;
                    }
                    progress.CalculatingInterval = clock.Elapsed.TotalSeconds;
                    progress.Speed = progress.CalculatingInterval > 0 ? (progress.TransferredSize - bytesAtLastReport) / progress.CalculatingInterval : 0;
                    progress.RealTransferredSize = progress.TransferredSize;
                    bytesAtLastReport = progress.TransferredSize;
                    clock.Restart();
                    OnProgressUpdate?.Invoke(progress);
                };

                long bytesOfEndedFiles = 0;
                foreach (var file in files)
                {
                    OnBeginFile?.Invoke(file);
                    // A file is gone through again after its drive came back or got room.
                    while (!TransferFile(file, encrypted, bytes => { progress.TransferredSize = bytesOfEndedFiles + bytes; report(false); }))
                    {
                    }
                    if (canceled)
                    {
                        break;
                    }
                    bytesOfEndedFiles += file.Type == CoreItemType.File ? file.Size : 0;
                    progress.TransferredSize = bytesOfEndedFiles;
                    progress.TransferredCount++;
                    OnEndFile?.Invoke(file);
                    report(true);
                }

                if (canceled)
                {
                    TransferStatus = USBTransferStatus.Cancel;
                    return;
                }
                TransferStatus = USBTransferStatus.Complete;
                if (encrypted && ToUSB)
                {
                    // The task records go to the drive once the last status updates are written.
                    var done = new ManualResetEvent(false);
                    bool synced = false;
                    USBEncryptedMigrateTaskBackupService.Instance.OnFinishedTransferAsync(() =>
                        USBEncryptedMigrateTaskBackupService.Instance.SyncDBtoUSBAsync(RootFolderPath, success => { synced = success; done.Set(); }));
                    done.WaitOne();
                    if (!synced)
                    {
                        OnSyncDBToUSBFailed?.Invoke(selection);
                        return;
                    }
                }
                OnComplete?.Invoke(selection);
            }
            catch (Exception ex)
            {
                Logger.Error("USB transfer stopped: {0}", ex);
            }
        }

        /// <summary>
        /// Copies one file (a folder is only made) and sets its status, error and transferred
        /// size. When the drive went away or is full the run waits for Resume or Cancel, and after
        /// a Resume the result is false: the file is to be gone through again. transferred is told
        /// of the file's bytes so far.
        /// </summary>
        private bool TransferFile(FileItem file, bool encrypted, Action<long> transferred)
        {
            string source = ToUSB ? file.SrcPath : Path.Combine(RootFolderPath, file.SrcPath);
            string destination = ToUSB ? Path.Combine(RootFolderPath, file.DstPath) : file.DstPath;
            file.RealSrcPath = source;
            file.RealDstPath = destination;
            file.TransferredSize = 0;
            file.ErrorType = USBFileErrorType.None;
            file.ErrorMsg = "";
            try
            {
                if (file.Type != CoreItemType.File)
                {
                    Directory.CreateDirectory(destination);
                }
                else
                {
                    var encryptedFile = encrypted ? EncryptedFileGroup.Current?.FindFileByID(file.ID) : null;
                    if (encrypted && encryptedFile == null)
                    {
                        SetFailed(file, USBFileErrorType.FileMetadataLost, "No segments are known of " + source);
                        return true;
                    }
                    Stream input;
                    try
                    {
                        input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                    {
                        SetFailed(file, USBFileErrorType.FileNotFound, ex.Message);
                        return true;
                    }
                    catch (IOException ex) when (ToUSB)
                    {
                        SetFailed(file, USBFileErrorType.FileOccupied, ex.Message);
                        return true;
                    }
                    using (input)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            if (!encrypted)
                            {
                                CopyBlocks(file, input, output, null, transferred);
                            }
                            else if (ToUSB)
                            {
                                encryptedFile.Segments.Clear();
                                CopyBlocks(file, input, output, encryptedFile, transferred);
                            }
                            else
                            {
                                DecryptSegments(file, input, output, encryptedFile, transferred);
                            }
                        }
                    }
                    if (canceled)
                    {
                        return true;
                    }
                    if (file.LastWriteTime != default(DateTime))
                    {
                        CoreLongPathHelper.SetFileTimes(destination, file.LastWriteTime, true);
                    }
                }
                file.FileStatus = USBFileStatus.Ok;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                int code = ex.HResult & 0xFFFF;
                USBTransferError error = null;
                if (!Environment.GetLogicalDrives().Contains(UsbDriver))
                {
                    error = new USBTransferError { errType = USBTransferErrorType.DriveRemoved, errMsg = UsbDisplayName };
                }
                else if (code == 39 || code == 112)
                {
                    // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
                    error = new USBTransferError { errType = USBTransferErrorType.DiskFull, errMsg = ToUSB ? UsbDisplayName : Path.GetPathRoot(destination) };
                }
                if (error == null)
                {
                    SetFailed(file, USBFileErrorType.Unknown, ex.Message);
                    return true;
                }
                Logger.Debug("USB transfer waits: {0}, {1}", error.errType, ex.Message);
                Pause();
                OnError?.Invoke(error);
                running.WaitOne();
                return canceled;
            }
        }

        private void SetFailed(FileItem file, USBFileErrorType errorType, string message)
        {
            Logger.Debug("USB transfer of {0} failed: {1}", file.SrcPath, message);
            file.FileStatus = USBFileStatus.Failed;
            file.ErrorType = errorType;
            file.ErrorMsg = message;
        }

        /// <summary>
        /// Waits while the run is paused; false when it is canceled.
        /// </summary>
        private bool GoOn()
        {
            running.WaitOne();
            return !canceled;
        }

        /// <summary>
        /// Copies the file block by block; with encryptedFile each block is encrypted on its own
        /// and becomes one of the file's segments.
        /// </summary>
        private void CopyBlocks(FileItem file, Stream input, Stream output, IEncryptedFileItem encryptedFile, Action<long> transferred)
        {
            var block = new byte[BlockSize];
            var cipher = encryptedFile == null ? null : new byte[BlockSize];
            var encryption = encryptedFile == null ? null : new AESEncryption(PublicData.Instance.USBEncryptKey);
            int read;
            while (GoOn() && (read = input.Read(block, 0, block.Length)) > 0)
            {
                if (encryptedFile == null)
                {
                    output.Write(block, 0, read);
                }
                else
                {
                    encryption.Encrypt(block, 0, read, cipher, 0);
                    output.Write(cipher, 0, read);
                    encryptedFile.AddSegment(new FileSegment { SourceFileOffset = file.TransferredSize, Size = read });
                }
                file.TransferredSize += read;
                transferred(file.TransferredSize);
            }
        }

        /// <summary>
        /// Writes each segment of the file on the drive back as plain bytes at its offset.
        /// </summary>
        private void DecryptSegments(FileItem file, Stream input, Stream output, IEncryptedFileItem encryptedFile, Action<long> transferred)
        {
            var encryption = new AESEncryption(PublicData.Instance.USBEncryptKey);
            foreach (var segment in encryptedFile.Segments)
            {
                if (!GoOn())
                {
                    return;
                }
                var cipher = new byte[segment.Size];
                input.Seek(segment.SourceFileOffset, SeekOrigin.Begin);
                int read = 0;
                while (read < cipher.Length)
                {
                    int count = input.Read(cipher, read, cipher.Length - read);
                    if (count == 0)
                    {
                        throw new EndOfStreamException("The encrypted file ends before its segment at " + segment.SourceFileOffset);
                    }
                    read += count;
                }
                var plain = new byte[segment.Size];
                encryption.Decrypt(cipher, 0, cipher.Length, plain, 0);
                output.Seek(segment.SourceFileOffset, SeekOrigin.Begin);
                output.Write(plain, 0, plain.Length);
                file.TransferredSize += segment.Size;
                transferred(file.TransferredSize);
            }
        }
    }
}
