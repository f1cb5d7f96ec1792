/*
 * Drives the new-PC side of a PC-to-PC migration. UI commands become TransferCmd messages sent to
 * the old PC through SendCmd. Replies reaching OnCmdReceived go to a few local handlers and then
 * to the settings and recent-files modules in m_Modules. Item lists, status changes and byte
 * counts from the transfer core go to whichever module matches the item. Module messenger
 * notifications become property changes and, once every expected part is done, a
 * FinishedTransferring message. Connect must run first, since most commands read CurrentContext;
 * Dropbox installs and the space check for a saved backup session are coordinated here too.
 */
using DataMigration.Model;
using DataMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel.Module;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Evritra.DropboxAPI;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Services;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DataMigration.ViewModel
{
    public class NewPCTransferExViewModel : TransferViewModel
    {
        private TransferItemEx m_TransferringItem;
        /// <summary>
        /// The order is fixed: index 0 must hold the system settings module and index 1 the
        /// recent-files module, because SystemSettings and RecentFilesMgr read those slots by
        /// position. Item and command dispatch also tries the modules in this order and stops at
        /// the first match.
        /// </summary>
        private ArrayList m_Modules = new ArrayList();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Invoked, when set, by ResumeFailedTask after failed items have been found and right
        /// before the retry session is created.
        /// </summary>
        public Action ResumeFailedTaskEventObserver { get; set; }
        /// <summary>
        /// Receives the raw param of GetTransferPacketSizeResponse; OnCmdReceived calls it without
        /// a null check, so it needs to be assigned before GetTransferTotalSizeCommand is used.
        /// </summary>
        public Action<string> TransferSizeResponseHandle { get; set; }
        /// <summary>
        /// Called only when assigned, with the param of GetBatteryLeftTimeResponse.
        /// </summary>
        public Action<string> GetBatteryLeftTimeResponseHandle { get; set; }

        /// <summary>
        /// Receives the param of an incoming SendPCInfo command; like TransferSizeResponseHandle it
        /// is called without a null check.
        /// </summary>
        public Action<string> PCInfoHandle { get; set; }

        private ResultStatus loadBackupSessionResult;

        /// <summary>
        /// Set at the end of OnBackupSessionLoadCallback to the load status, or to Unavailable when
        /// rebuilding the loaded session threw, and raises a change notification.
        /// </summary>
        public ResultStatus LoadBackupSessionResult
        {
            get { return loadBackupSessionResult; }
            set
            {
                loadBackupSessionResult = value; 
                RaisePropertyChanged("LoadBackupSessionResult");
            }
        }

        /// <summary>
        /// Wires every command to a private method, with StartMigrationCommand gated by
        /// CanStartMigration; the pipe-disconnect subscription made here is removed again in
        /// Cleanup.
        /// </summary>
        public NewPCTransferExViewModel(IMessenger messenger)
            : base(messenger)
        {
            RegisterMessages();

            // Insertion order here sets the index contract used by SystemSettings and
            // RecentFilesMgr.
            m_Modules.Add(new LDMSystemSettings(messenger));
            m_Modules.Add(new LDMRecentFilesMgr(messenger));

            ConnectCommand = new RelayCommand<DeviceInfo>(Connect);
            DisconnectCommand = new RelayCommand(Disconnect);
            ScanCommand = new RelayCommand(Scan);
            FastMigrationChosenCommand = new RelayCommand<string>(FastMigrationChosen);
            StartMigrationCommand = new RelayCommand(StartMigration, CanStartMigration);
            ResetModulesCommand = new RelayCommand(ResetAllModules);
            CancelCommand = new RelayCommand(Cancel);
            GetFileListCommand = new RelayCommand<FileList_Item>(GetFileListOfDirectory);
            SelectFileCommand = new RelayCommand<FileList_Item>(SelectFile);
            GetRecentFilesInfoCommand = new RelayCommand(GetRecentFilesInfo);
            GetRootDrivesSelectedFilesSizeCommand = new RelayCommand(GetRootDrivesSelectedFilesInfo);
            RemoveOldPCCommand = new RelayCommand(SendRemoveOldPC);
            SpeedTestCommand = new RelayCommand(DoSpeedTestTask);
            PauseDownloadCommand = new RelayCommand(FirePauseDownloadEvent);
            ResumeDownloadCommand = new RelayCommand(FireResumeDownloadEvent);
            CancelDownloadCommand = new RelayCommand(FireCancelDownloadEvent);
            ResumeFailedTaskCommand = new RelayCommand(ResumeFailedTask);
            GetTransferTotalSizeCommand = new RelayCommand(GetTransferTotalSize);
            GetBatteryTimeRequestCommand = new RelayCommand(GetBatteryTimeRequest);
            UnCheckAllCommand = new RelayCommand(UnCheckAll);
            SendPCInfoCommand = new RelayCommand<string>(SendPCInfo);
            dmService.Model.GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;
            // Cancellation support lets Instance_PipeDisconnected stop the install monitor through
            // CancelAsync, which the DoWork loop polls through CancellationPending.
            dropboxInstallStatusMonitor.WorkerSupportsCancellation = true;
            dropboxInstallStatusMonitor.DoWork += DropboxInstallStatusMonitor_DoWork;
        }

        public InstallPhase GetDropboxInstallStatus()
        {
            return dmService.Model.EvritraDropboxModel.Instance.Phase;
        }

        /// <summary>
        /// Starts the local client download and install, then asks the old PC to install as well,
        /// passing the model's token. InstallFinished is subscribed before the install starts so an
        /// early completion still reaches the handler, which removes itself after one call.
        /// </summary>
        public void DownloadAndInstallDropbox()
        {
            dmService.Model.EvritraDropboxModel.Instance.InstallFinished += Instance_InstallFinished;
            dmService.Model.EvritraDropboxModel.Instance.DownloadAndInstallDropboxClient();

            SendCmd((int)TransferCmd.InstallDropboxClient, dmService.Model.EvritraDropboxModel.Instance.Token);
        }

        public void LaunchDropboxClientOnOldPC()
        {
            SendCmd((int)TransferCmd.LaunchDropboxClient, null);
        }

        /// <summary>
        /// One-shot handler: raises NewPCDropboxInstallFailed when the local install reports
        /// Failed, otherwise DropboxInstallStatusChanged, then unsubscribes so the next
        /// DownloadAndInstallDropbox starts with a single subscription.
        /// </summary>
        void Instance_InstallFinished()
        {
            if (dmService.Model.EvritraDropboxModel.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.Failed)
            {
                RaisePropertyChanged("NewPCDropboxInstallFailed");
            }
            else
            {
                RaisePropertyChanged("DropboxInstallStatusChanged");
            }
            dmService.Model.EvritraDropboxModel.Instance.InstallFinished -= Instance_InstallFinished;
        }

        /// <summary>
        /// Handles the old PC's DropboxInstallStatus reply. Only the literal "failed" raises
        /// OldPCDropboxInstallFailed; any other text is stored as OldPCStatus before
        /// DropboxInstallStatusChanged is raised.
        /// </summary>
        void OnReceiveOldPCDropboxInstallStatus(string param)
        {
            if (param != "failed")
            {
                dmService.Model.EvritraDropboxModel.Instance.OldPCStatus = param;
                RaisePropertyChanged("DropboxInstallStatusChanged");
            }
            else
            {
                RaisePropertyChanged("OldPCDropboxInstallFailed");
            }
        }

        /// <summary>
        /// Asks the old PC for its status, which is answered later through OnCmdReceived, and
        /// starts the monitor while the local install is still Installing. The IsBusy check matters
        /// because BackgroundWorker.RunWorkerAsync throws InvalidOperationException on a worker
        /// that is already running.
        /// </summary>
        public void FetchOldPCDropboxInstallStatus()
        {
            SendCmd((int)TransferCmd.GetDropboxInstallStatus, null);

            if (dmService.Model.EvritraDropboxModel.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.Installing)
            {
                if (!dropboxInstallStatusMonitor.IsBusy)
                {
                    dropboxInstallStatusMonitor.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// One worker per view model; the DoWork handler and cancellation support are attached in
        /// the constructor.
        /// </summary>
        BackgroundWorker dropboxInstallStatusMonitor = new BackgroundWorker();
        /// <summary>
        /// Polls the local installer every 1.5 s until Success, Canceled, a failed install or
        /// cancellation. While Installing, if exactly one DropboxInstaller process exists, it waits
        /// on that process in 800 ms slices so cancellation is still checked.
        /// </summary>
        void DropboxInstallStatusMonitor_DoWork(object sender, DoWorkEventArgs e)
        {
            var status = string.Empty;
            while (!dropboxInstallStatusMonitor.CancellationPending)
            {
                var currentStatus = DropboxAgent.Instance.GetDropboxInstallStatus().ToString();
                if (currentStatus != status)
                {
                    status = currentStatus;
                }
                // Only Success and Canceled end the outer loop here; any other status, including
                // Failed, sleeps and polls again until cancellation.
                if (currentStatus == DropboxAgent.DropboxInstallStatus.Success.ToString())
                {
                    break;
                }
                else if (currentStatus == DropboxAgent.DropboxInstallStatus.Canceled.ToString())
                {
                    break;
                }
                else if (currentStatus == DropboxAgent.DropboxInstallStatus.Installing.ToString())
                {
                    //check the process status
                    var processes = Process.GetProcessesByName("DropboxInstaller");
                    // With zero or several installer processes there is no single process to wait
                    // on, so the loop only disposes them, sleeps and re-reads the status. Example:
                    // two DropboxInstaller processes skip the wait entirely.
                    if (processes.Length == 1)
                    {
                        while (!dropboxInstallStatusMonitor.CancellationPending)
                        {
                            // WaitForExit(800) returns false on timeout, so the inner loop
                            // re-checks CancellationPending about every 0.8 s while the installer
                            // is still running.
                            if (processes[0].WaitForExit(800))
                            {
                                // Once the installer has exited, any status but Failed breaks out
                                // to the normal 1.5 s poll, which reads the new status and decides
                                // whether to stop.
                                if (DropboxAgent.Instance.GetDropboxInstallStatus() != DropboxAgent.DropboxInstallStatus.Failed)
                                {
                                    break;
                                }
                                else
                                {
                                    // This notification is raised on the worker's thread-pool
                                    // thread, not the caller's thread.
                                    RaisePropertyChanged("NewPCDropboxInstallFailed");
                                    return;
                                }
                            }
                        }
                    }
                    // Process objects hold OS handles, so each one returned by GetProcessesByName
                    // is disposed once the wait is over.
                    foreach (var process in processes)
                    {
                        process.Dispose();
                    }
                }
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Raised when the named pipe to the old PC drops: clears the Dropbox model state and asks
        /// the monitor to stop. CancelAsync only sets CancellationPending, so the worker ends at
        /// its next check, up to one 1.5 s sleep or 800 ms wait later.
        /// </summary>
        void Instance_PipeDisconnected()
        {
            dmService.Model.EvritraDropboxModel.Instance.Reset();

            if (dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.CancelAsync();
            }
        }

        /// <summary>
        /// Relies on m_Modules[0]; the as cast gives null if another type sits in that slot.
        /// </summary>
        public LDMSystemSettings SystemSettings
        {
            get { return m_Modules[0] as LDMSystemSettings; }
        }

        public LDMRecentFilesMgr RecentFilesMgr
        {
            get { return m_Modules[1] as LDMRecentFilesMgr; }
        }

        /// <summary>
        /// A plain sum of each module's Progresss, not an average. Example: settings at 40 and
        /// recent files at 25 give 65.
        /// </summary>
        public int OverallProgress
        {
            get
            {
                int progress = 0;
                foreach (LDMModule module in m_Modules)
                {
                    progress += module.Progresss;
                }
                return progress;
            }
        }

        /// <summary>
        /// True only when every module reports Scanned; the loop stops at the first module that
        /// does not.
        /// </summary>
        public bool Scanned
        {
            get
            {
                bool scanned = true;
                foreach (LDMModule module in m_Modules)
                {
                    if (!module.Scanned)
                    {
                        scanned = false;
                        break;
                    }
                }
                return scanned;
            }
        }

        /// <summary>
        /// False with no connection. In custom mode recent files are waited on only when files were
        /// chosen; in fast mode only when recent or system-folder files were chosen. Settings are
        /// waited on whenever SystemSettingsChosenInFastMigration is set, in either mode. Example:
        /// custom mode, no files chosen, settings chosen and finished gives true even if
        /// RecentFilesMgr is not finished.
        /// </summary>
        public bool Finished
        {
            get
            {
                CoreContext ctx = CurrentContext;
                if (ctx == null) {
                    return false;
                }
                if (ctx.IsCustomizeMigration)
                {
                    if (ctx.FilesChosenInCustomMigration)
                    {
                        if (!RecentFilesMgr.Finished)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    if (ctx.RecentFilesChosenInFastMigration || ctx.SystemFolderFilesChosenInFastMigration)
                    {
                        if (!RecentFilesMgr.Finished)
                        {
                            return false;
                        }
                    }
                }
                if (ctx.SystemSettingsChosenInFastMigration)
                {
                    if (!SystemSettings.Finished)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Unlike Finished, this ignores what was chosen: both modules must be finished and every
        /// recent-file group must be fully successful.
        /// </summary>
        public bool CanRemoveOldPC
        {
            get
            {
                if (!SystemSettings.Finished)
                {
                    return false;
                }
                if (!RecentFilesMgr.Finished || HasAnyErrorDuringFileTransfer())
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True as soon as any recent-file group has IsAllSuccessful false; an empty list gives
        /// false.
        /// </summary>
        private bool HasAnyErrorDuringFileTransfer()
        {
            foreach (var item in RecentFilesMgr.RecentFiles)
            {
                if (!item.IsAllSuccessful)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Undoes the messenger registrations, the pipe subscription and the DownloadManager
        /// subscription made in the constructor and in Connect, then runs the base cleanup.
        /// </summary>
        public override void Cleanup()
        {
            UnregisterMessages();
            dmService.Model.GlobalEvents.Instance.PipeDisconnected -= Instance_PipeDisconnected;
            DownloadManager.Instance.OnTransferSessionFinish -= this.OnTransferSessionFinish;
            base.Cleanup();
        }
        public RelayCommand<DeviceInfo> ConnectCommand { private set; get; }
        public RelayCommand DisconnectCommand { private set; get; }
        public RelayCommand ScanCommand { private set; get; }
        public RelayCommand<String> FastMigrationChosenCommand { private set; get; }
        public RelayCommand StartMigrationCommand { private set; get; }
        public RelayCommand ResetModulesCommand { private set; get; }
        public RelayCommand CancelCommand { private set; get; }
        public RelayCommand<FileList_Item> GetFileListCommand { private set; get; }
        public RelayCommand<FileList_Item> SelectFileCommand { private set; get; }
        public RelayCommand GetRecentFilesInfoCommand { private set; get; }
        public RelayCommand GetRootDrivesSelectedFilesSizeCommand { private set; get; }
        public RelayCommand RemoveOldPCCommand { private set; get; }
        public RelayCommand SpeedTestCommand { get; private set; }
        public RelayCommand PauseDownloadCommand { get; private set; }
        public RelayCommand ResumeDownloadCommand { get; private set; }
        public RelayCommand ResumeFailedTaskCommand { get; private set; }
        public RelayCommand CancelDownloadCommand { get; private set; }
        public RelayCommand GetTransferTotalSizeCommand { get; private set; }
        public RelayCommand UnCheckAllCommand { get; private set; }
        public RelayCommand<string> SendPCInfoCommand { get; private set; }
        public RelayCommand GetBatteryTimeRequestCommand { private set; get; }

        public void CleanTempFiles()
        {
            DownloadManager.CleanTempFiles();
        }

        public void SendRemoveSessionCommand()
        {
            SendCmd((int)TransferCmd.RemoveSession, null);
        }

        /// <summary>
        /// Ignored while a CurrentContext exists, so a second Connect does nothing until the
        /// context is cleared; the context comes from m_Sharable for the chosen device and the
        /// connection starts at once.
        /// </summary>
        private void Connect(DeviceInfo device)
        {
            if (CurrentContext != null)
            {
                return;
            }

            Setup();
            CurrentContext = m_Sharable.Initialize(device.Device);
            TargetDevice = device;
            m_Sharable.BeginConnect(CurrentContext, null, null);
            CurrentContext.BeforeTransferSpecialFileItem += OnBeforeTransferSpecialFileItem;
            CurrentContext.OnDiskFullEvent += OnDiskFullEventHandler;
            // Each delegate reads PublicData at the moment the context calls it, so selections
            // changed after connecting are still seen.
            CurrentContext.IsCustomizeDelegate = () =>
            {
                return PublicData.Instance.IsCustomizeMigration;
            };
            CurrentContext.IsSystemFolderFilesChosenDelegate = () =>
            {
                return PublicData.Instance.SystemFolderFilesChosenInFastMigration;
            };
            CurrentContext.IsRecentFilesChosenDelegate = () =>
            {
                return PublicData.Instance.RecentFilesChosenInFastMigration;
            };
            CurrentContext.IsCustomFilesChosenDelegate = () =>
            {
                return PublicData.Instance.FilesChosenInCustomMigration;
            };
            CurrentContext.IsSystemSettingsChosenDelegate = () =>
            {
                return PublicData.CheckedSetting;
            };

            // Removing before adding keeps exactly one subscription of this instance even when
            // Connect runs again after the context was cleared.
            DownloadManager.Instance.OnTransferSessionFinish -= this.OnTransferSessionFinish;
            DownloadManager.Instance.OnTransferSessionFinish += this.OnTransferSessionFinish;
        }

        /// <summary>
        /// Forwards the drive name reported by the context straight to the pipe client as
        /// DiskFullNotice.
        /// </summary>
        void OnDiskFullEventHandler(string drive)
        {
            dmService.ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.DiskFullNotice, drive, null);
        }

        // clean the settings data
        private void OnBeforeTransferSpecialFileItem(CoreFileInfo fileItem)
        {
            // Only System-category items trigger the cleanup; items of other categories pass
            // through untouched.
            if (fileItem.Category == CoreCategoryType.System)
            {
                // remove all the system settings
                try
                {
                    // Matches only files directly in ApplyFilePath, not in subfolders, since
                    // GetFiles is called without a search option.
                    foreach (var packedSettingsFile in Directory.GetFiles(PublicData.Instance.ApplyFilePath, "settings*.gz"))
                    {
                        File.Delete(packedSettingsFile);
                    }
                }
                catch
                {
                }

                // A separate try block lets the folder deletion run even if deleting a .gz file
                // failed. Directory.Delete throws when the folder does not exist, and that is
                // ignored here as well.
                try
                {
                    Directory.Delete(Path.Combine(PublicData.Instance.ApplyFilePath, "Settings"), true);
                }
                catch
                {
                }
                Logger.Debug("remove settings finished");
            }
        }

        /// <summary>
        /// Resets both modules before asking the old PC for app names, the root file list and
        /// settings information, so the replies fill modules that start empty. The FileListRequest
        /// goes out with default fields, unlike GetFileListOfDirectory, which sets ID and Category.
        /// </summary>
        private void Scan()
        {
            RecentFilesMgr.Reset();
            SystemSettings.Reset();
            SendCmd((int)TransferCmd.GetInstallAppName, null);

            CmdParam.FileListRequest param = new CmdParam.FileListRequest();
            SendCmd((int)TransferCmd.FileList_Request, param.ToJson());

            SendCmd((int)TransferCmd.GetSettingInformationForOldPC, null);
        }

        /// <summary>
        /// Passes the selection string through unchanged; the old PC answers with
        /// FastMigrationChosenResponse, which OnCmdReceived rebroadcasts on the messenger with an
        /// empty payload.
        /// </summary>
        private void FastMigrationChosen(string selection)
        {
            SendCmd((int)TransferCmd.FastMigrationChosen, selection);
        }

        /// <summary>
        /// Sends the same GetInstallAppName request that Scan sends, but without resetting the
        /// modules.
        /// </summary>
        private void GetRecentFilesInfo()
        {
            SendCmd((int)TransferCmd.GetInstallAppName, null);
        }
        private void GetRootDrivesSelectedFilesInfo()
        {
            LogHelper.LogInfo("Send check space command");
            SendCmd((int)TransferCmd.CheckSpaceForOldPC, null);
        }
        private void GetTransferTotalSize()
        {
            LogHelper.LogInfo("Send check transfer size command");
            SendCmd((int)TransferCmd.GetTransferPacketSize, null); 
        }
        private void GetBatteryTimeRequest()
        {
            SendCmd((int)TransferCmd.GetBatteryLeftTime, null);
        }

        private void UnCheckAll()
        {
            SendCmd((int)TransferCmd.UnCheckAll, null);
        }
        private void SendPCInfo( string info )
        {
            SendCmd((int)TransferCmd.SendPCInfo, info);
        }
        /// <summary>
        /// Both branches check the same two modules, since Scanned walks m_Modules, which holds
        /// exactly these two.
        /// </summary>
        public bool CanStartMigration()
        {
            if (SystemSettings.Scanned && RecentFilesMgr.Scanned)
            {
                return true;
            }
            return Scanned;
        }

        /// <summary>
        /// Linear search: if a drive letter appears twice the last entry wins, and an unknown drive
        /// yields 0, so any positive need on it fails the space check.
        /// </summary>
        private long GetDriveFreeSpace(IEnumerable<RootDriveInfo> driveInfoList, string driveName)
        {
            long freeSpace = 0;
            foreach (var drive in driveInfoList)
            {
                if (drive.DriverLetter == driveName)
                {
                    freeSpace = drive.TotalFreeSize;
                }
            }
            return freeSpace;
        }

        /// <summary>
        /// Checks every drive rather than stopping at the first shortfall, so driveList ends up
        /// naming each drive that is short. Example: needs C:\ 500 and D:\ 100 with free space C
        /// 300 and D 200 give false and a list holding only C:\.
        /// </summary>
        bool CheckSpaceForBackupSession(Dictionary<string, long> DiskDrive2SizeMap, List<string> driveList)
        {
            bool result = true;
            var driveInfoList = SpaceChecker.Instance.GetCurrDrivesInfo();
            foreach (var driveItem in DiskDrive2SizeMap)
            {
                long driveFreeSpace = GetDriveFreeSpace(driveInfoList, driveItem.Key);
                if (driveFreeSpace < driveItem.Value)
                {
                    result = false;
                    driveList.Add(driveItem.Key);
                }
            }
            return result;
        }

        /// <summary>
        /// Expects LastBackupSession to be set; the loaded content arrives later in
        /// OnBackupSessionLoadCallback, which answers the pipe client with the space result.
        /// </summary>
        public void LoadBackupSessionAndCheckSpace()
        {
            BackupSessionInfo info = PublicData.Instance.LastBackupSession;
            TransferSessionBackupService.Instance.LoadBackupSessionContentAsync(info.SessionId,
                OnBackupSessionLoadCallback);
        }

        /// <summary>
        /// Three paths, checked in order: an interrupted session is resumed by sending
        /// RecoverFromInterrupt with the category top-item info as JSON; a retry session reruns
        /// ResumeFailedTaskCommand; otherwise a fresh transfer starts. The first and last paths
        /// clear both _isTransferring flags, so NewPCTransferViewModel_Finished sends nothing until
        /// OnCurrentTransferSession sets them again.
        /// </summary>
        private void StartMigration()
        {
            BackupSessionInfo info = PublicData.Instance.LastBackupSession;
            if (info != null && info.IsRecover)
            {
                _isTransferringSettings = false;
                _isTransferringFiles = false;
                var param = dmService.helper.RecoverSessionHelper.Instance.GetCategoryTopItemInfo();
                SendCmd((int)TransferCmd.RecoverFromInterrupt, JsonHelper.ToJson(param));
                return;
            }

            if (PublicData.Instance.RetrySession)
            {
                ResumeFailedTaskCommand.Execute(null);
                return;
            }

            // Runs on a thread-pool thread, so the Transferring send and the Finished notification
            // happen off the caller's thread.
            ThreadPool.QueueUserWorkItem(state =>
            {
                _isTransferringSettings = false;
                _isTransferringFiles = false;
                SendCmd((int)TransferCmd.Transferring, null);
                RaisePropertyChanged("Finished");
            });
        }

        /// <summary>
        /// Forwards to each module in m_Modules order; Cancel below does the same with Cancel.
        /// </summary>
        private void ResetAllModules()
        {
            foreach (LDMModule module in m_Modules)
            {
                module.Reset();
            }
        }

        private void Cancel()
        {
            foreach (LDMModule module in m_Modules)
            {
                module.Cancel();
            }
        }

        private void GetFileListOfDirectory(FileList_Item parentItem)
        {
            CmdParam.FileListRequest param = new CmdParam.FileListRequest();
            param.ID = parentItem.ID;
            param.Category = parentItem.Category;
            SendCmd((int)TransferCmd.FileList_Request, param.ToJson());
        }

        /// <summary>
        /// An indeterminate (null) Checked state is sent as false.
        /// </summary>
        private void SelectFile(FileList_Item fileItem)
        {
            CmdParam.FileSelectRequest param = new CmdParam.FileSelectRequest();
            param.ID = fileItem.ID;
            param.Category = fileItem.Category;
            param.Checked = fileItem.Checked.HasValue ? fileItem.Checked.Value : false;
            SendCmd((int)TransferCmd.FileList_SelectOne, param.ToJson());
        }

        private void SendRemoveOldPC()
        {
            SendCmd((int)TransferCmd.RemoveOldPC, null);
        }
        /// <summary>
        /// Does nothing without a context; otherwise the speed test result string reaches the pipe
        /// client as SpeedTestClient through the callback.
        /// </summary>
        private void DoSpeedTestTask()
        {
            CoreContext currentContext = this.CurrentContext;
            if (currentContext != null)
            {
                Action<string> resultCallback = new Action<string>((result) =>
                {
                    dmService.ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.SpeedTestClient, result, null);
                });
                currentContext.DownloadManager.DoSpeedTest(resultCallback);
            }
        }

        /// <summary>
        /// netspeed test
        /// </summary>
        /// <returns>speed</returns>
        public double DoSpeedTest()
        {
            // Passes no callback and returns the measured speed directly, or 0 when there is no
            // context.
            CoreContext currentContext = this.CurrentContext;
            if (currentContext != null)
            {
                return currentContext.DownloadManager.DoSpeedTest(null);
            }
            return 0;
        }

        /// <summary>
        /// Pauses the local download first, then tells the old PC; without a context neither step
        /// happens, and resume below follows the same pattern.
        /// </summary>
        private void FirePauseDownloadEvent()
        {
            CoreContext currentContext = this.CurrentContext;
            if (currentContext != null)
            {
                currentContext.DownloadManager.PauseAsync();
                SendCmd((int)TransferCmd.PauseTransfer, null);
            }
        }

        private void FireResumeDownloadEvent()
        {
            CoreContext currentContext = this.CurrentContext;
            if (currentContext != null)
            {
                currentContext.DownloadManager.ResumeAsync();
                SendCmd((int)TransferCmd.ResumeTransfer, null);
            }
        }

        /// <summary>
        /// Unlike pause and resume, OnTransferSessionFinish runs even without a context, so recent
        /// files are still marked finished and FinishedTransferring is still sent.
        /// </summary>
        private void FireCancelDownloadEvent()
        {
            CoreContext currentContext = this.CurrentContext;
            if (currentContext != null)
            {
                currentContext.DownloadManager.CancelAsync();
                SendCmd((int)TransferCmd.CancelTransfer, null);
            }
            OnTransferSessionFinish(null);
        }

        /// <summary>
        /// Collects Failed file items only from recent-file groups that are not all successful,
        /// read through ViewModelLocator.NewPCTransferEx. With none found it logs and stops,
        /// leaving state untouched. Otherwise it sets the flags so only the file part is awaited,
        /// reopens RecentFilesMgr.Finished and builds the retry session from those items.
        /// </summary>
        private void ResumeFailedTask()
        {
            CoreContext currentContext = this.CurrentContext;
            if (currentContext != null)
            {
                List<CoreItemInfo> failedItems = new List<CoreItemInfo>();
                foreach (var item in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
                {
                    if (!item.IsAllSuccessful)
                    {
                        failedItems.AddRange(item.Files.Values.Where(fileItem => fileItem.Status == CoreItemStatus.Failed));
                    }
                }

                if (failedItems.Count == 0)
                {
                    Logger.Error("Fail to create retry session, no transfer item is found.");
                    return;
                }

				if(ResumeFailedTaskEventObserver != null)
				{
					ResumeFailedTaskEventObserver();
				}
                _isTransferringFiles = true;
                _isTransferringSettings = false;
                RecentFilesMgr.Finished = false;
                currentContext.CreateRetryFolderMessageSession(failedItems);
            }
            else
            {
                Logger.Error("Fail to create retry session, current context is null.");
            }
        }

        /// <summary>
        /// Each item goes to the first module whose Matched accepts it, system settings first; an
        /// item that no module matches is dropped.
        /// </summary>
        protected override void OnItemListReceived(CoreContext context, IEnumerable<CoreItemInfo> coreItems)
        {
            foreach (CoreItemInfo coreItem in coreItems)
            {
                foreach (LDMModule module in m_Modules)
                {
                    if (module.Matched(coreItem))
                    {
                        module.OnItemListReceived(context, coreItem);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Logs every command at Error level. Recover_Request returns before the modules see it.
        /// Every other command, whether handled in the switch or not, is then offered to the
        /// modules in order until one returns true.
        /// </summary>
        protected override void OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            TransferCmd cmdEnum = (TransferCmd)cmd;
            Logger.Error(string.Format("New PC Command Received==================={0}================", cmdEnum.ToString()));
            switch (cmd)
            {
                // Clears the saved backup session before handing the parsed string map to the
                // recover helper.
                case (int)TransferCmd.Recover_Request:
                    PublicData.Instance.LastBackupSession = null;
                    var dict = JsonHelper.FromJson<Dictionary<string, string>>(param);
                    dmService.helper.RecoverSessionHelper.Instance.OnRemoteReadyForRecoverSession(CurrentContext, dict);
                    return;
                case (int)TransferCmd.FastMigrationChosenResponse:
                    MessengerInstance?.Send<string>(string.Empty, "Token_NewPCTransferViewModel_FastMigrationChosenResponse");
                    break;
                case (int)TransferCmd.GetTransferPacketSizeResponse:
                    TransferSizeResponseHandle(param);
                    break;
                case (int)TransferCmd.SendPCInfo:
                    PCInfoHandle(param);
                    break;
                case (int)TransferCmd.GetBatteryLeftTimeResponse:
                    // Unlike the two handlers above, the battery handler is invoked only when it
                    // is assigned.
                    GetBatteryLeftTimeResponseHandle?.Invoke(param);
                    break;
                case (int)TransferCmd.GetCurrentTransferSession:
                    OnCurrentTransferSession(param);
                    break;
                case (int)TransferCmd.DropboxInstallStatus:
                    OnReceiveOldPCDropboxInstallStatus(param);
                    break;
                // Compression acknowledgements and results go to the download manager of the
                // context the command arrived on.
                case (int)TransferCmd.InitiateCompression:
                    context.DownloadManager.OnReceivedCompressionRequestAck(param);
                    break;
                case (int)TransferCmd.CompressionFinished:
                    context.DownloadManager.OnReceivedCompressionResponse(param);
                    break;
                case (int)TransferCmd.RetrySession:
                    StartRetrySession(param);
                    break;
            }
            foreach (LDMModule module in m_Modules)
            {
                if (module.OnCmdReceived(context, messageid, cmd, param))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Maps the old PC's answer onto the two flags; any value other than both, settings or
        /// files leaves them unchanged.
        /// </summary>
        private void OnCurrentTransferSession(string param)
        {
            if (param == "both")
            {
                _isTransferringFiles = true;
                _isTransferringSettings = true;
            }
            else if (param == "settings")
            {
                _isTransferringSettings = true;
                _isTransferringFiles = false;
            }
            else if (param == "files")
            {
                _isTransferringSettings = false;
                _isTransferringFiles = true;
            }
        }

        /// <summary>
        /// Looks the id up among the context's incoming sessions; an unknown id is logged and
        /// ignored, otherwise a transfer session is created from that session's top items.
        /// </summary>
        protected void StartRetrySession(string sessionId)
        {
            CoreSession newSession = CurrentContext.IncomingSessionsHelper.GetSession(sessionId);
            if (newSession == null)
            {
                LogHelper.Logger.Error("recover session not exist: {0}", sessionId);
                return;
            }
            DownloadManager.Instance.CreateTransferSession(newSession.TopItems);
        }

        /// <summary>
        /// First persists the item's state when its status is beyond Skipped in enum order, or when
        /// it drops to Failed from a higher status. Then a directory nested under another item
        /// returns early, while files are routed at any depth. An Unknown category is taken from
        /// the root item, and categories not listed below go to no module.
        /// </summary>
        protected override void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
            if (coreItem.Status > CoreItemStatus.Skipped ||
                (coreItem.Status == CoreItemStatus.Failed && oldStatus > CoreItemStatus.Failed))
            {
                TransferSessionBackupService.Instance.UpdateSessionItemStateAsync(coreItem);
            }

            if (coreItem is CoreDirectoryInfo && coreItem.Parent != null)
            {
                return;
            }

            CoreCategoryType category = coreItem.Category;
            if (category == CoreCategoryType.Unknown)
            {
                var root = coreItem.Root;
                if (root != null)
                {
                    category = root.Category;
                }
            }
            switch (category)
            {
                case CoreCategoryType.System:
                    SystemSettings.OnItemStatusChanged(coreItem, oldStatus);
                    break;
                case CoreCategoryType.Document:
                case CoreCategoryType.Music:
                case CoreCategoryType.Video:
                case CoreCategoryType.Picture:
                case CoreCategoryType.Email:
                case CoreCategoryType.Favorite:
                    RecentFilesMgr.OnItemStatusChanged(coreItem, oldStatus);
                    break;
            }
        }

        /// <summary>
        /// Rate updates are not forwarded to any module.
        /// </summary>
        protected override void OnItemTransferRateChanged(CoreItemInfo coreItem, long speed)
        {
        }

        /// <summary>
        /// Uses the same first-match routing as OnItemListReceived.
        /// </summary>
        protected override void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
            foreach (LDMModule module in m_Modules)
            {
                if (module.Matched(coreItem))
                {
                    module.OnItemBytesTransferredUpdated(coreItem, size);
                    break;
                }
            }
        }

        /// <summary>
        /// Overwrites the status of every file in every recent-file group with Finished; an
        /// exception is logged and the remaining items are skipped.
        /// </summary>
        void SetTopItemsToFinishStatus()
        {
            try
            {
                var items = RecentFilesMgr.RecentFiles;
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        var files = item.Files.Values;
                        if (files != null)
                        {
                            foreach (var file in files)
                            {
                                file.Status = CoreItemStatus.Finished;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("An error occur when setting top item status: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The session argument is not read, so the null passed by FireCancelDownloadEvent is
        /// accepted. CheckSuccessfull runs on each group while statuses are still as the session
        /// left them, before SetTopItemsToFinishStatus overwrites them. The saved backup session is
        /// dropped only when every recent file succeeded; otherwise it stays saved.
        /// </summary>
        public void OnTransferSessionFinish(TransferSession session)
        {
            // ToList takes a snapshot of the collection before iterating it.
            RecentFilesMgr.RecentFiles.ToList().ForEach(item =>
            {
                item.CheckSuccessfull();
            });
            SetTopItemsToFinishStatus();
            RecentFilesMgr.Finished = true;
            RaisePropertyChanged("Finished");
            if (RecentFilesMgr.IsAllSuccessful())
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }
            SendCmd((int)TransferCmd.FinishedTransferring, null);
        }

        /// <summary>
        /// Turns the load result into the SpaceReadyCheckResponse text: yes or no for enough space,
        /// error when loading failed or rebuilding threw, or a comma-joined list of short drives,
        /// which overrides the other values. Example: short on C:\ and D:\ gives "C:\,D:\".
        /// </summary>
        protected void OnBackupSessionLoadCallback(ResultStatus resultStatus, Dictionary<string, List<ItemContent>> itemListGroup)
        {
            bool ready = false;
            string result ;
            List<string> needMoreSpaceList = new List<string>();

            try
            {
                switch (resultStatus)
                {
                    case ResultStatus.Success:
                        {
                            // Settings are marked finished before the file items are rebuilt from
                            // the saved content.
                            SystemSettings.Finished = true;
                            dmService.helper.RecoverSessionHelper.Instance.ToCoreItemInfo(CurrentContext, itemListGroup);
                            var coreItemInfoList = dmService.helper.RecoverSessionHelper.Instance.CoreItemInfoList;
                            if (coreItemInfoList == null)
                            {
                                throw new ArgumentNullException("coreItemInfoList");
                            }

                            BackupSessionInfo backupSessionInfo = PublicData.Instance.LastBackupSession;
                            backupSessionInfo.FileCount = 0;
                            backupSessionInfo.TotalSize = 0;

                            Dictionary<string, long> DiskDrive2SizeMap = new Dictionary<string, long>();
                            // Sizes count only what is not yet transferred, grouped by path root.
                            // Example: a file on C:\ with 10 MB remaining plus a directory on C:\
                            // with 5 files and 40 MB remaining give C:\ 50 MB, TotalSize 50 MB and
                            // FileCount 6.
                            foreach (var item in coreItemInfoList)
                            {
                                var rootPath = Path.GetPathRoot(item.FullName);

                                if (!DiskDrive2SizeMap.ContainsKey(rootPath))
                                {
                                    DiskDrive2SizeMap[rootPath] = 0;
                                }

                                var fileSize = item.GetNoneTransferedItemSize();

                                DiskDrive2SizeMap[rootPath] += fileSize;
                                backupSessionInfo.TotalSize += fileSize;

                                var dirItem = item as CoreDirectoryInfo;
                                if(dirItem == null)
                                {
                                    backupSessionInfo.FileCount += 1;
                                }
                                else
                                {
                                    backupSessionInfo.FileCount += dirItem.FileCount;
                                }
                            }

                            ready = CheckSpaceForBackupSession(DiskDrive2SizeMap, needMoreSpaceList);
                            break;
                        }
                    case ResultStatus.Failed:
                    case ResultStatus.Unavailable:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception while rebuilding turns the status into Unavailable, which leads to
                // the error reply and drops the saved session.
                Logger.Error("parse backup sesssion failed: {0}" , ex.Message);
                ready = false;
                resultStatus = ResultStatus.Unavailable;
            }

            result = ready ? "yes" : "no";
            if (resultStatus != ResultStatus.Success)
            {
                result = "error";
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }

            if (needMoreSpaceList.Count > 0)
            {
                result = String.Join(",", needMoreSpaceList.ToArray());
            }

            LoadBackupSessionResult = resultStatus;
            dmService.ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.SpaceReadyCheckResponse, result, null);

            // Battery time is requested after every reply, including error replies.
            GetBatteryTimeRequest();
        }

        /// <summary>
        /// True only for Idle and the listed end states; any other ContextStatus gives false.
        /// </summary>
        private bool CanConnect()
        {
            bool result = false;
            switch (ContextStatus)
            {
                case CoreContextStatus.Idle:
                case CoreContextStatus.Finished:
                case CoreContextStatus.Failed:
                case CoreContextStatus.Canceled:
                case CoreContextStatus.ResumeInterruptCanceled:
                    result = true;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Each of these handlers turns a module broadcast into a change notification for one
        /// property name.
        /// </summary>
        void NewPCTransferViewModel_ItemCount(LDMModule module)
        {
            RaisePropertyChanged("TotalTaskCount");
        }

        void NewPCTransferViewModel_Scanned(LDMModule module)
        {
            RaisePropertyChanged("Scanned");
        }

        /// <summary>
        /// Record which parts of the current transfer must report TransferFinished before
        /// FinishedTransferring is sent; StartMigration, ResumeFailedTask and
        /// OnCurrentTransferSession set them.
        /// </summary>
        private bool _isTransferringFiles = false;
        private bool _isTransferringSettings = false;
        /// <summary>
        /// Runs on each module Finished broadcast. Drops the saved backup session once both modules
        /// are finished and all recent files succeeded. Then, if every part named by the flags has
        /// TransferFinished set, it sends FinishedTransferring and clears the flags and both
        /// TransferFinished values, so later broadcasts send nothing until a new transfer sets
        /// them. Example: files only with RecentFilesMgr.TransferFinished true sends it even while
        /// SystemSettings.TransferFinished is false; with neither flag set nothing is sent.
        /// </summary>
        void NewPCTransferViewModel_Finished(LDMModule module)
        {
            RaisePropertyChanged("Finished");
            if (SystemSettings.Finished && RecentFilesMgr.Finished && RecentFilesMgr.IsAllSuccessful())
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }

            if (_isTransferringSettings && _isTransferringFiles)
            {
                if (SystemSettings.TransferFinished && RecentFilesMgr.TransferFinished)
                {
                    SendCmd((int)TransferCmd.FinishedTransferring, null);
                    _isTransferringSettings = false;
                    _isTransferringFiles = false;
                    SystemSettings.TransferFinished = false;
                    RecentFilesMgr.TransferFinished = false;
                    return;
                }
            }
            else if (_isTransferringFiles)
            {
                if (RecentFilesMgr.TransferFinished)
                {
                    SendCmd((int)TransferCmd.FinishedTransferring, null);
                    _isTransferringSettings = false;
                    _isTransferringFiles = false;
                    SystemSettings.TransferFinished = false;
                    RecentFilesMgr.TransferFinished = false;
                    return;
                }
            }
            else if (_isTransferringSettings)
            {
                if (SystemSettings.TransferFinished)
                {
                    SendCmd((int)TransferCmd.FinishedTransferring, null);
                    _isTransferringSettings = false;
                    _isTransferringFiles = false;
                    SystemSettings.TransferFinished = false;
                    RecentFilesMgr.TransferFinished = false;
                    return;
                }
            }
        }

        void NewPCTransferViewModel_Progress(LDMModule module)
        {
            RaisePropertyChanged("OverallProgress");
        }

        void NewPCTransferViewModel_SysSettings_Progress(LDMModule module)
        {
            RaisePropertyChanged("SysSettingsProgress");
        }

        /// <summary>
        /// Binds each module broadcast token to its handler; UnregisterMessages lists the same
        /// token and handler pairs so Cleanup can remove them.
        /// </summary>
        private void RegisterMessages()
        {
            MvvmLightHelper.RegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_ItemCount", NewPCTransferViewModel_ItemCount);
            MvvmLightHelper.RegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_Scanned", NewPCTransferViewModel_Scanned);
            MvvmLightHelper.RegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_Finished", NewPCTransferViewModel_Finished);
            MvvmLightHelper.RegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_Progress", NewPCTransferViewModel_Progress);
            MvvmLightHelper.RegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_SysSettings_Progress", NewPCTransferViewModel_SysSettings_Progress);
        }

        private void UnregisterMessages()
        {
            MvvmLightHelper.UnRegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_ItemCount", NewPCTransferViewModel_ItemCount);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_Scanned", NewPCTransferViewModel_Scanned);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_Finished", NewPCTransferViewModel_Finished);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_Progress", NewPCTransferViewModel_Progress);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<LDMModule>(MessengerInstance, this, "Token_NewPCTransferViewModel_SysSettings_Progress", NewPCTransferViewModel_SysSettings_Progress); 
        }
    }
}
