/*
 * Connects the USB transfer engine to the UI process over the named pipe. Invoke dispatches pipe
 * messages such as start, pause, resume, cancel, mode change and session recovery.
 * ReceivedFromHandle takes file selections and retry lists from other handlers. Every start goes
 * through Start, which rewires the transfer manager's callbacks and announces the USB display name
 * first. The callbacks then drive the session: init prepares the USB root folder, the JSON config
 * and the saved task list; per-file callbacks store item status; completion updates the config and
 * sends a report to USBReportHandle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommonModel.Models;
using DataMigration.Model;
using DataMigration.Model.USB;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using dmService.helper;
using dmService.Services;
using dmService.USBEncryption;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Native;
using NLog;

namespace dmService.ViewModel.USB
{
    public class USBTransferProgressHandle : HandlerBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared singleton engine. Mode, session id, selected files, root folder and status are
        /// all read from and written to this object.
        /// </summary>
        private USBTransferManager usbTransManager = USBTransferManager.GetInstance();
        /// <summary>
        /// Created in TransferInitCallback for the current root folder and null before the first
        /// init. TransferEndFileCallback uses it without a null check, while
        /// TransferCompleteCallback and OnUSBUpdateFolders check for null.
        /// </summary>
        private USBConfigManager usbConfigManager;
        /// <summary>
        /// Set when USBReportHandle asks to resend files, and cleared on cancel and on completion.
        /// While it is true, TransferInitCallback skips folder, config and task setup.
        /// </summary>
        private bool isRetry;

        public USBTransferProgressHandle(string id = "USBTransferProgressHandle") : base(id)
        {
            USBDeviceManager.Instance.SelectUSBDeviceEvent -= OnUSBSelected;
            USBMigrateFolderManager.Instance.SelectRestoreFolderEvent -= OnUSBRestoreFolderSelected;
            USBMigrateFolderManager.Instance.UpdateFoldersEvent -= OnUSBUpdateFolders;
            USBToPCSpaceChecker.Instance.DestinationMappedEvent -= OnDstMapped;

            USBDeviceManager.Instance.SelectUSBDeviceEvent += OnUSBSelected;
            USBMigrateFolderManager.Instance.SelectRestoreFolderEvent += OnUSBRestoreFolderSelected;
            USBMigrateFolderManager.Instance.UpdateFoldersEvent += OnUSBUpdateFolders;
            USBToPCSpaceChecker.Instance.DestinationMappedEvent += OnDstMapped;
        }

        public override void Invoke(TransDataType messageType, object args)
        {
            switch (messageType)
            {
                case TransDataType.Transfer_Usb_Start:
                    // A start request that arrives while a transfer is running is ignored, not
                    // queued.
                    if (usbTransManager.IsBusy)
                        return;
                    // The argument is a JSON array of strings, which the manager receives as its
                    // filter.
                    var files = JsonHelper.FromJson<List<string>>(args.ToString());
                    Start(files);
                    break;
                case TransDataType.Transfer_Usb_Session_Id:
                    var idStr = args.ToString();
                    // Session ids are used only in the Restore and TransferRestore modes. In any
                    // other mode the id is dropped and nothing is loaded.
                    if (usbTransManager.TransferMode != USBTransferMode.Restore &&
                        usbTransManager.TransferMode != USBTransferMode.TransferRestore)
                        break;
                    usbTransManager.SessionId = idStr;
                    // The task items load asynchronously. LoadTaskCallback then either finds the
                    // matching USB folder and starts, or reports the drive as removed.
                    USBMigrateTaskBackupService.Instance.LoadTaskItemsAsync(idStr, "", LoadTaskCallback);
                    break;
                case TransDataType.Transfer_Usb_Pause:
                    usbTransManager.Pause();
                    break;
                case TransDataType.Transfer_Usb_Resume:
                    usbTransManager.Resume();
                    break;
                case TransDataType.Transfer_Usb_Cancel:
                    // Clearing isRetry before cancelling makes the next start run the full init
                    // path.
                    isRetry = false;
                    usbTransManager.Cancel();
                    break;
                case TransDataType.Transfer_Usb_Resend_Next_Peer_Name:
                    // Stores the current USB name for the session. A busy transfer is then resumed
                    // with the name sent to the UI again; otherwise a new transfer starts.
                    USBMigrateTaskBackupService.Instance.UpdateUSBNameAsync(usbTransManager.SessionId,
                        usbTransManager.UsbDisplayName, null);
                    if (usbTransManager.IsBusy)
                    {
                        ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_Usb_Next_Peer_Name,
                            usbTransManager.UsbDisplayName);
                        usbTransManager.Resume();
                    }
                    else
                        Start();

                    break;
                case TransDataType.Transfer_Usb_Mode_Change:
                    OnUSBModeChange(args);
                    break;
                case TransDataType.Transfer_Usb_Recover_Info:
                    OnUSBRecoverInfoReady(args);
                    break;
                case TransDataType.Transfer_Usb_Disconnect:
                    // Disconnect messages are accepted but need no action in this handler.
                    break;
            }
        }

        /// <summary>
        /// Resets StartTime, which the reports use to compute the duration. It then re-registers
        /// the callbacks, sends the USB name, and starts the manager. A null filteredFiles is
        /// passed through unchanged.
        /// </summary>
        public void Start(List<string> filteredFiles = null)
        {
            usbTransManager.StartTime = DateTime.Now;

            RegisterTransferCallback();
            ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_Usb_Next_Peer_Name, usbTransManager.UsbDisplayName);
            usbTransManager.Start(filteredFiles);
        }

        public override void ReceivedFromHandle(string fromHandelID, params object[] obj)
        {
            if (fromHandelID == "USBMigrateHandle")
            {
                // USBMigrateHandle must send the selected files first and the settings second. A
                // missing or null entry aborts without starting.
                if (obj.Length < 2 || obj[0] == null || obj[1] == null)
                {
                    Logger.Debug("USB ReceivedFromHandle error: first param is null");
                    return;
                }

                // The as-cast yields null if obj[0] is not a List<FileItem>. The SettingsType cast
                // throws if obj[1] has another type.
                usbTransManager.SelectedFiles = obj[0] as List<FileItem>;
                usbTransManager.UsbSettings = (SettingsType)obj[1];

                Start();
            }
            else if (fromHandelID == "USBReportHandle")
            {
                // USBReportHandle sends the files to retry. Each one is matched against
                // SelectedFiles by ID, and the match gets its error cleared, status 0 and
                // transferred size 0.
                var param = obj[0] as List<FileItem>;
                if (param == null)
                    return;

                foreach (var file in param)
                {
                    // retry
                    foreach (var f in usbTransManager.SelectedFiles.Where(f => f.ID == file.ID))
                    {
                        f.ErrorType = USBFileErrorType.None;
                        f.ErrorMsg = "";
                        f.FileStatus = 0;
                        f.TransferredSize = 0;
                    }
                }
                // Because isRetry is set, init skips setup, so RootFolderName and the session from
                // the previous run stay in use.
                isRetry = true;
                Start();
            }
        }

        /// <summary>
        /// Start calls this on every run. Removing each handler before adding it keeps exactly one
        /// subscription per event for this instance.
        /// </summary>
        private void RegisterTransferCallback()
        {
            usbTransManager.OnInit -= TransferInitCallback;
            usbTransManager.OnStart -= TransferStartCallback;
            usbTransManager.OnComplete -= TransferCompleteCallback;
            usbTransManager.OnBeginFile -= TransferBeginFileCallback;
            usbTransManager.OnEndFile -= TransferEndFileCallback;
            usbTransManager.OnError -= TransferErrorCallback;
            usbTransManager.OnProgressUpdate -= TransferProgressUpdateCallback;
            usbTransManager.OnSyncDBToUSBFailed -= SyncDBToUSBErrorCallback;

            usbTransManager.OnInit += TransferInitCallback;
            usbTransManager.OnStart += TransferStartCallback;
            usbTransManager.OnComplete += TransferCompleteCallback;
            usbTransManager.OnBeginFile += TransferBeginFileCallback;
            usbTransManager.OnEndFile += TransferEndFileCallback;
            usbTransManager.OnError += TransferErrorCallback;
            usbTransManager.OnProgressUpdate += TransferProgressUpdateCallback;
            usbTransManager.OnSyncDBToUSBFailed += SyncDBToUSBErrorCallback;
        }

        private void OnUSBModeChange(object args)
        {
            try
            {
                // The argument is the mode's integer as text, so "2" becomes (USBTransferMode)2.
                // int.Parse also accepts numbers with no named member. Non-numeric text throws,
                // and that is logged with the mode left unchanged.
                var mode = (USBTransferMode)int.Parse(args.ToString());
                usbTransManager.UpdateMode(mode);
                Logger.Debug("USB mode change: " + mode);
            }
            catch (Exception ex)
            {
                Logger.Debug("USB mode change error:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns whether setup succeeded. It returns false when the config folder cannot be
        /// created, when a new config cannot be saved, or when the retry sync fails.
        /// </summary>
        private bool TransferInitCallback(List<FileItem> files, long count, long size)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_In_Handle);
            if (isRetry)
            {
                // On a retry, work is done only for an encrypted backup. The USB database is
                // synced to this machine first, and the result of that sync becomes the return
                // value.
                if (PublicData.Instance.IsEncryptedUSBMigration && usbTransManager.TransferMode == USBTransferMode.Backup)
                {
                    var syncSuccess = false;
                    AutoResetEvent syncCompleteSignal = new AutoResetEvent(false);
                    
                    Logger.Debug("Start to retry for failed encrypted files");
                    USBEncryptedMigrateTaskBackupService.Instance.SyncUSBDBtoMachineAsync(usbTransManager.RootFolderPath, (success) =>
                    {
                        if (!success)
                        {
                            Logger.Error("Sync USB db to machine failed.");
                        }
                        else
                        {
                            Logger.Debug("Sync USB db completed");
                        }
                        syncSuccess = success;
                        syncCompleteSignal.Set();
                    });
                    // WaitOne has no timeout, so init holds the calling thread until the sync
                    // callback calls Set.
                    syncCompleteSignal.WaitOne();
                    syncCompleteSignal.Close();
                    return syncSuccess;

                }
                else
                {
                    return true;
                }
            }

            // In the other modes RootFolderName keeps whatever value the manager already holds, so
            // an existing folder is reopened.
            var mode = usbTransManager.TransferMode;
            if (mode == USBTransferMode.Backup)
            {
                // Every new backup gets its own folder named by the start time down to the second,
                // for example "Evritra_migration_2024-01-31_14-05-09".
                usbTransManager.RootFolderName = "Evritra_migration_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            }

            usbConfigManager = new USBConfigManager(usbTransManager.UsbDriver, usbTransManager.RootFolderName);
            if (!usbConfigManager.CreateConfigRootFolder())
                return false;

            // A folder that already has a config keeps its stored settings and task name. A config
            // is created only when none exists, and it is filled from the count and size passed
            // in.
            var config = usbConfigManager.LoadUSBJsonConfig();
            if (config == null)
            {
                config = usbConfigManager.CreateJsonConfig();
                config.BackupInfomation.FileCount = count;
                config.BackupInfomation.FileTotalSize = size;
                config.BackupInfomation.UsbSettings = usbTransManager.UsbSettings;
                config.BackupInfomation.isEncrypted = PublicData.Instance.IsEncryptedUSBMigration;
                config.BackupInfomation.Qwertasdfg = PublicData.Instance.Salt;
                if (mode == USBTransferMode.Restore || mode == USBTransferMode.TransferRestore)
                {
                    // Configs created in restore modes get IfEnableTaskResume = 1. Backups keep
                    // the default.
                    config.BackupInfomation.IfEnableTaskResume = 1;
                }

                if (!usbConfigManager.SaveUSBJsonConfig())
                {
                    Logger.Debug("USB json config file created failed.");
                    return false;
                }

                Logger.Debug("USB json config file created.");
            }
            else
            {
                usbTransManager.UsbSettings = config.BackupInfomation.UsbSettings;
                Logger.Debug("USB json config loaded.");
            }

            // Whether the config was created or loaded, its TaskName becomes the session id. That
            // id links the folder to its task records and is what FindTaskFolderBySessionId
            // matches on.
            usbTransManager.SessionId = config.BackupInfomation.TaskName;

            if (mode == USBTransferMode.Backup)
            {
                // In backup mode each file is stamped with the task name so its records belong to
                // this session.
                foreach (var file in files)
                {
                    file.SessionId = usbConfigManager.usbJsonConfig.BackupInfomation.TaskName;
                }
            }

            CoreLongPathHelper.Instance.ClearDirectory(USBPathHelper.Config.SavePath);

            // Encrypted migrations save the file list from EncryptedFileGroup.Current instead of
            // the files passed in. In both branches init waits for the save to complete, not for
            // its result, and then returns true.
            AutoResetEvent waitSignal = new AutoResetEvent(false);
            if (PublicData.Instance.IsEncryptedUSBMigration)
            {
                USBEncryptedMigrateTaskBackupService.Instance.SaveTaskAsync(EncryptedFileGroup.Current.FileList, usbTransManager.RootFolderPath, usbConfigManager.usbJsonConfig.BackupInfomation.TaskName, mode, usbTransManager.UsbDisplayName,
                    NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Profile), (result) =>
                    {
                        waitSignal.Set();
                    });
            }
            else
            {
                USBMigrateTaskBackupService.Instance.SaveTaskAsync(files, usbTransManager.RootFolderPath,
                    usbConfigManager.usbJsonConfig.BackupInfomation.TaskName, mode, usbTransManager.UsbDisplayName,
                    NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Profile), (result) =>
                    {
                        waitSignal.Set();
                    });
            }
            waitSignal.WaitOne();
            waitSignal.Close();

            return true;
        }

        private void TransferStartCallback()
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_In_Process);
        }

        /// <summary>
        /// DriveOffline pauses the manager and DriveRemoved disconnects it. Other error types
        /// change no state. Every error is logged and forwarded to the UI.
        /// </summary>
        private void TransferErrorCallback(USBTransferError err)
        {
            switch (err.errType)
            {
                case USBTransferErrorType.DriveOffline:
                    usbTransManager.Pause();
                    break;
                case USBTransferErrorType.DriveRemoved:
                    usbTransManager.Disconnect();
                    break;
            }

            Logger.Debug("USB backup transfer error:" + err.errType + "," + err.errMsg);
            ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_In_Error, err);
        }

        private void TransferBeginFileCallback(FileItem fileItem)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Trans_Begin_File, fileItem);
        }

        private void TransferEndFileCallback(FileItem fileItem)
        {
            try
            {
                // In the two combined transfer modes, finishing a settings item applies the USB
                // settings to this machine right away.
                if (usbTransManager.TransferMode == USBTransferMode.TransferBackup ||
                    usbTransManager.TransferMode == USBTransferMode.TransferRestore)
                {
                    if (fileItem.CategoryType == CoreCategoryType.Settings)
                    {
                        PublicData.Settings = usbTransManager.UsbSettings;
                        DataMigration.MigrationManagerCaller.Instance().ApplySettingsForUsb();
                    }
                }

                // In an encrypted backup, a file that did not end Ok updates its segments first.
                // In any encrypted run, the status stored is that of the EncryptedFileGroup entry
                // with the same ID, not the item passed in.
                if (PublicData.Instance.IsEncryptedUSBMigration)
                {
                    if (usbTransManager.TransferMode == USBTransferMode.Backup)
                    {
                        if (fileItem.FileStatus != USBFileStatus.Ok)
                        {
                            EncryptedFileGroup.Current.UpdateSegmentsForFailedFile(fileItem);
                        }
                    }
                    USBEncryptedMigrateTaskBackupService.Instance.UpdateTaskItemStatusAsync(EncryptedFileGroup.Current.FindFileByID(fileItem.ID), usbConfigManager.usbJsonConfig.BackupInfomation.TaskName, usbTransManager.RootFolderPath, null);
                    ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Trans_End_File, fileItem);
                }
                else
                {
                    USBMigrateTaskBackupService.Instance.UpdateTaskItemStatusAsync(fileItem,
                    usbConfigManager.usbJsonConfig.BackupInfomation.TaskName, usbTransManager.RootFolderPath, null);
                    ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Trans_End_File, fileItem);
                }
                
            }
            catch
                (Exception ex)
            {
                // Exceptions, including a null usbConfigManager when init never ran, are logged
                // here and not rethrown.
                Logger.Debug("TransferEndFileCallback error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Sends the same kind of report as completion, but does not touch the USB config. The UI
        /// therefore gets the file results even though syncing the database to the USB failed.
        /// </summary>
        private void SyncDBToUSBErrorCallback(List<FileItem> fileList)
        {
            var end = DateTime.Now;
            // TotalSeconds counts whole seconds since StartTime and is 0 if it was never set. A
            // start at 10:00:00 and an end at 10:02:30.8 give 150. IsBackup is also true for
            // BackupRecover.
            var report = new USBTransferReport
            {
                Files = fileList,
                TotalSeconds =
                    !usbTransManager.StartTime.HasValue ? 0 : (long)end.Subtract(usbTransManager.StartTime.Value).TotalSeconds,
                RootFolderPath = usbTransManager.RootFolderPath,
                IsBackup = usbTransManager.TransferMode == USBTransferMode.Backup ||
                           usbTransManager.TransferMode == USBTransferMode.BackupRecover
            };

            SendMsgToHandle("USBReportHandle", report);
            ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_Com_Handle);
            Logger.Error("Sync DB to USB failed");
        }

        private void TransferCompleteCallback(List<FileItem> fileList)
        {
            isRetry = false;
            var mode = usbTransManager.TransferMode;
            // Only Backup and Restore rewrite the config. The final count and size include files
            // with status Ok only: files of 10, 20 and 30 bytes with the 20-byte one failed give
            // count 2 and size 40.
            if (mode == USBTransferMode.Backup || mode == USBTransferMode.Restore)
            {
                if (usbConfigManager != null)
                {
                    long totalSize = 0;
                    long count = 0;
                    foreach (var item in fileList)
                    {
                        if (item.FileStatus == USBFileStatus.Ok)
                        {
                            totalSize += item.TransferredSize;
                            count++;
                        }
                    }

                    usbConfigManager.usbJsonConfig.BackupInfomation.FileTotalSize = totalSize;
                    usbConfigManager.usbJsonConfig.BackupInfomation.FileCount = count;
                    usbConfigManager.usbJsonConfig.BackupInfomation.IfEndBackup = 1;
                    usbConfigManager.usbJsonConfig.BackupInfomation.EndBackup =
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // A failed save is only logged. The report below is sent either way.
                    if (!usbConfigManager.SaveUSBJsonConfig())
                        Logger.Debug("USB transfer save USB json config failed. json:" +
                                     JsonHelper.ToJson(usbConfigManager.usbJsonConfig));
                    else
                        Logger.Debug("USB transfer save USB json config success. json:" +
                                     JsonHelper.ToJson(usbConfigManager.usbJsonConfig));
                }
            }

            var end = DateTime.Now;
            // Built the same way as in SyncDBToUSBErrorCallback.
            var report = new USBTransferReport
            {
                Files = fileList,
                TotalSeconds =
                    !usbTransManager.StartTime.HasValue ? 0 : (long)end.Subtract(usbTransManager.StartTime.Value).TotalSeconds,
                RootFolderPath = usbTransManager.RootFolderPath,
                IsBackup = usbTransManager.TransferMode == USBTransferMode.Backup ||
                           usbTransManager.TransferMode == USBTransferMode.BackupRecover
            };

            SendMsgToHandle("USBReportHandle", report);
            Logger.Debug("USB transfer complete");
            ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_Com_Handle);
        }

        private void TransferProgressUpdateCallback(USBTransferProgressInfo progressInfo)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Trans_Update_Progress, progressInfo);
        }

        private void OnUSBSelected(USBDeviceInfo device)
        {
            // Selecting a device sets the drive with an empty folder name and does not start a
            // transfer.
            usbTransManager.UpdateUSB(device.Name, "", GetUSBDisplayNameByDriver(device.Name));
        }

        private void OnUSBRestoreFolderSelected(MigrateFolder folder)
        {
            // A restore folder selection sets both drive and folder, then starts at once.
            usbTransManager.UpdateUSB(folder.DriveName, folder.FolderName,
                GetUSBDisplayNameByDriver(folder.DriveName));
            Start();
        }

        private void OnUSBUpdateFolders()
        {
            // Acts only while the transfer is in Disconnect status. It searches the current folder
            // list for the session's folder, because the drive may come back under a different
            // name.
            if (usbTransManager.TransferStatus == USBTransferStatus.Disconnect)
            {
                // if found restore folder by its session id
                var folder = FindTaskFolderBySessionId(usbTransManager.SessionId);
                if (folder == null)
                {
                    usbTransManager.Disconnect();
                    ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_In_Error,
                        new USBTransferError { errType = USBTransferErrorType.DriveRemoved });
                    // If a USB drive was recorded as added, its label is also sent as a WrongUSB
                    // error.
                    if (USBMigrateFolderManager.Instance.usb_added != null)
                    {
                        ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_In_Error,
                            new USBTransferError
                            {
                                errType = USBTransferErrorType.WrongUSB,
                                errMsg = GetUSBDisplayNameByDriver(USBMigrateFolderManager.Instance.usb_added.Name)
                            });
                    }
                    return;
                }
                // When the folder is found, both managers switch to its drive and folder. The UI
                // is then sent Transfer_Usb_Resend_Next_Peer_Name, the message type Invoke handles
                // by resuming or restarting.
                if (usbConfigManager != null)
                    usbConfigManager.UpdateUSB(folder.DriveName, folder.FolderName);
                usbTransManager.UpdateUSB(folder.DriveName, folder.FolderName,
                    GetUSBDisplayNameByDriver(folder.DriveName));
                ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_Usb_Resend_Next_Peer_Name);

            }
        }

        private void OnDstMapped(List<FileItem> files)
        {
            // Replaces the manager's selected files with the list delivered by the space checker.
            usbTransManager.SelectedFiles = files;
        }

        /// <summary>
        /// Returns the first listed folder whose JSON config TaskName equals the manager's current
        /// SessionId. Returns null when nothing matches or the list is empty. Every check loads a
        /// config from disk.
        /// </summary>
        private MigrateFolder FindTaskFolderBySessionId(string sessionId)
        {
            MigrateFolder folderPath = null;
            foreach (var folder in USBMigrateFolderManager.Instance.FoldersList)
            {
                var cfg = new USBConfigManager(folder.DriveName, folder.FolderName).LoadUSBJsonConfig();
                if (cfg != null && usbTransManager.SessionId == cfg.BackupInfomation.TaskName)
                {
                    folderPath = folder;
                    break;
                }

            }
            return folderPath;
        }

        private void LoadTaskCallback(List<FileItem> files)
        {
            // Runs once the restore task items have loaded. The loaded items become the selection
            // before the folder lookup.
            usbTransManager.SelectedFiles = files;
            var folder = FindTaskFolderBySessionId(usbTransManager.SessionId);
            if (folder != null)
            {
                usbTransManager.UpdateUSB(folder.DriveName, folder.FolderName,
                    GetUSBDisplayNameByDriver(folder.DriveName));
                Start();
            }
            else
            {
                // not find restore folder by its session id
                usbTransManager.Disconnect();
                // The stored display name is sent before the DriveRemoved error, so the UI can
                // show which USB it expects.
                ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_Usb_Next_Peer_Name, usbTransManager.UsbDisplayName);
                ServiceMain.namedPipeServerPort.SendMessage((int)TransDataType.Transfer_In_Error,
                    new USBTransferError { errType = USBTransferErrorType.DriveRemoved });
            }
        }

        private void OnUSBRecoverInfoReady(object args)
        {
            try
            {
                // The cast to string throws for non-string arguments. That exception and JSON
                // errors are only logged, and null JSON returns without change.
                var info = JsonHelper.FromJson<USBTransferSession>((string)args);
                if (info == null)
                    return;

                // The stored session mode picks the USB mode: Backup becomes Restore, Restore
                // becomes TransferRestore, and any other value becomes Transfer.
                switch (info.Mode)
                {
                    case TransferMode.Backup:
                        usbTransManager.TransferMode = USBTransferMode.Restore;
                        break;
                    case TransferMode.Restore:
                        usbTransManager.TransferMode = USBTransferMode.TransferRestore;
                        break;
                    default:
                        usbTransManager.TransferMode = USBTransferMode.Transfer;
                        break;
                }

                usbTransManager.SessionId = info.SessionID;
                usbTransManager.UsbDisplayName = info.USBName;
                // If no folder matches, nothing is reported and the manager keeps its current
                // drive.
                var folder = FindTaskFolderBySessionId(info.SessionID);
                if (folder != null)
                {
                    usbTransManager.UpdateUSB(folder.DriveName, folder.FolderName, GetUSBDisplayNameByDriver(folder.DriveName));
                }
            }
            catch (Exception e)
            {
                Logger.Debug("OnUSBRecoverInfoReady error:" + e.ToString());
            }

        }

        /// <summary>
        /// Builds a label from the first two characters of the device name plus its volume label. A
        /// device named "E:\" labelled "BACKUP" gives "(E:) BACKUP", and an unknown drive gives an
        /// empty string.
        /// </summary>
        private string GetUSBDisplayNameByDriver(string usbDriver)
        {
            var drive = USBDeviceManager.Instance.GetUSBDeviceByName(usbDriver);
            if (drive != null)
            {
                return string.Format("({0})", drive.Name.Substring(0, 2)) + " " + drive.VolumeLabel;
            }

            return "";
        }
    }
}
