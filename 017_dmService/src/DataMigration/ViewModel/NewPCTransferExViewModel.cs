/*
 * Drives the receiving side of a PC-to-PC migration: commands are sent with SendCmd, replies
 * arrive in OnCmdReceived, and status goes out to pipe clients through
 * ServiceMain.namedPipeServerPort. Two modules in m_Modules, system settings and recent files,
 * receive item lists, byte counts and status changes, routed either by Matched or by category. The
 * modules report back through messenger tokens, and those handlers raise property changes and
 * drive a completion handshake kept in _isTransferringFiles and _isTransferringSettings. Connect
 * must run first, because most actions do nothing while CurrentContext is null. A BackgroundWorker
 * polls the local Dropbox installer, and a pipe disconnect cancels it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DataMigration.Model;
using DataMigration.Model.CmdParam;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using DMigration.NamedPipeProtocol;
using DataMigration.NamedPipeProtocol;
using NLog;
using dmService.Model;
using dmService.helper;
using dmService;
using DataMigration.ViewModel.Module;
using Evritra.DropboxAPI;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Services;
using TransferCmd = DMigration.NamedPipeProtocol.TransferCmd;
using SettingsType = DMigration.NamedPipeProtocol.SettingsType;
using DropboxInstallStatus = Evritra.DropboxAPI.DropboxAgent.DropboxInstallStatus;

namespace DataMigration.ViewModel
{
    public class NewPCTransferExViewModel : TransferViewModel
    {
        private TransferItemEx m_TransferringItem;

        private ResultStatus loadBackupSessionResult;
        /// <summary>
        /// These two flags record which parts of the current run still need to finish before
        /// NewPCTransferFinished is sent. StartMigration, ResumeFailedTask and
        /// OnCurrentTransferSession set them, and NewPCTransferViewModel_Finished reads and clears
        /// them.
        /// </summary>
        private bool _isTransferringFiles;
        private bool _isTransferringSettings;

        /// <summary>
        /// Invoked by ResumeFailedTask just before the retry session is created, and only when at
        /// least one failed item was found.
        /// </summary>
        public Action ResumeFailedTaskEventObserver { get; set; }

        /// <summary>
        /// Receives the raw parameter of NewPCGetTransferTotalSizeResponse. OnCmdReceived invokes
        /// it without a null check, so it must be assigned before that response can arrive.
        /// </summary>
        public Action<string> TransferSizeResponseHandle { get; set; }

        /// <summary>
        /// Optional: OnCmdReceived skips it when null.
        /// </summary>
        public Action<string> FileSelectResponseHandle { get; set; }

        public Action<string> GetBatteryLeftTimeResponseHandle { get; set; }

        /// <summary>
        /// Receives the parameter of OldPcSendInfo and is invoked directly, so it must be set
        /// before the peer sends its info.
        /// </summary>
        public Action<string> PCInfoHandle { get; set; }

        /// <summary>
        /// Optional callback, run when the settings module posts the SysSettingScanFailed token.
        /// </summary>
        public Action ScanFailedHandle { get; set; }

        /// <summary>
        /// Assigned at the end of OnBackupSessionLoadCallback, after an exception has turned the
        /// status into Fail, so observers see the final status.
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

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The order of the entries matters: SystemSettings reads index 0 and RecentFilesMgr reads
        /// index 1. Only the constructor adds to this list, so it always holds exactly these two
        /// modules.
        /// </summary>
        private ArrayList m_Modules = new ArrayList();

        /// <summary>
        /// Built in OnItemListReceived with the session ID at index 0, followed by the IDs of any
        /// .pst or .ost files. OnCheckFilesOccupiedStatus replaces it with the reply list.
        /// </summary>
        private List<string> m_OccupiedFiles = new List<string>();

        public Dictionary<SettingsType, long> SettingsSize = new Dictionary<SettingsType, long>();

        /// <summary>
        /// Message handlers are registered before the modules are created. Every command is bound
        /// to a private method, and StartMigrationCommand is the only one with a CanExecute guard.
        /// </summary>
        public NewPCTransferExViewModel(IMessenger messenger)
            : base(messenger)
        {
            RegisterMessages();

            // Adding these in a different order would make the index-based SystemSettings and
            // RecentFilesMgr properties cast to null.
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
            TransferMoreCommand = new RelayCommand(TransferMoreEvent);
            StartDownloadCommand = new RelayCommand<string>(FireStartDownloadEvent);
            ResumeDownloadCommand = new RelayCommand(FireResumeDownloadEvent);
            CancelDownloadCommand = new RelayCommand(FireCancelDownloadEvent);
            ResumeFailedTaskCommand = new RelayCommand(ResumeFailedTask);

            GetTransferTotalSizeCommand = new RelayCommand(GetTransferTotalSize);
            GetSelectedSettingsSizeCommand = new RelayCommand(GetSelectedSettingsSize);
            GetBatteryTimeRequestCommand = new RelayCommand(GetBatteryTimeRequest);
            GetLoadInfoRequestCommand = new RelayCommand(GetLoadInfoRequest);
            UnCheckAllCommand = new RelayCommand(UnCheckAll);

            SendPCInfoCommand = new RelayCommand<string>(SendPCInfo);

            //dropbox install async
            GlobalEvents.Instance.PipeDisconnected += new GlobalEvents.PipeDisconnectedHandler(Instance_PipeDisconnected);
            // Without cancellation support, the CancelAsync call in Instance_PipeDisconnected
            // would throw InvalidOperationException.
            dropboxInstallStatusMonitor.WorkerSupportsCancellation = true;
            dropboxInstallStatusMonitor.DoWork += new DoWorkEventHandler(DropboxInstallStatusMonitor_DoWork);
        }

        public InstallPhase GetDropboxInstallStatus()
        {
            return EvritraDropboxModel.Instance.Phase;
        }

        /// <summary>
        /// The handler is subscribed before the install starts, so a finish raised during the call
        /// is still handled. Instance_InstallFinished removes itself, so each call gets a single
        /// notification. The installer token is then sent to the peer.
        /// </summary>
        public void DownloadAndInstallDropbox()
        {
            EvritraDropboxModel.Instance.InstallFinished += Instance_InstallFinished;
            EvritraDropboxModel.Instance.DownloadAndInstallDropboxClient();
            SendCmd((int)TransferCmd.NewPCDownloadApplication, EvritraDropboxModel.Instance.Token);
        }

        /// <summary>
        /// Ignored when no connection context exists yet, so the flag is not kept for a later
        /// connection.
        /// </summary>
        public void OnNetworkConnectionAvailable(bool isAvailable)
        {
            if (null != CurrentContext)
            {
                CurrentContext.IsNetworkAvailable = isAvailable;
            }
        }

        public void LaunchDropboxClientOnOldPC()
        {
            SendCmd((int)TransferCmd.NewPCLaunchDropBoxOnOldPC, null);
        }

        /// <summary>
        /// An install that ends while still in NotStart is reported as a failure; any other status
        /// is reported as a change. The handler then detaches itself, pairing with the single
        /// subscription in DownloadAndInstallDropbox.
        /// </summary>
        private void Instance_InstallFinished()
        {
            if (EvritraDropboxModel.Instance.GetDropboxInstallStatus() == DropboxInstallStatus.NotStart)
            {
                RaisePropertyChanged("NewPCDropboxInstallFailed");
            }
            else
            {
                RaisePropertyChanged("DropboxInstallStatusChanged");
            }
            EvritraDropboxModel.Instance.InstallFinished -= Instance_InstallFinished;
        }

        /// <summary>
        /// The parameter is the peer's status text. Only the exact literal "failed" counts as
        /// failure; any other text is stored as OldPCStatus.
        /// </summary>
        private void OnReceiveOldPCDropboxInstallStatus(string param)
        {        
            if (param != "failed")
            {
                EvritraDropboxModel.Instance.OldPCStatus = param;
                RaisePropertyChanged("DropboxInstallStatusChanged");
            }
            else
            {
                RaisePropertyChanged("OldPCDropboxInstallFailed");
            }
        }

        public void FetchOldPCDropboxInstallStatus()
        {
            SendCmd((int)TransferCmd.NewPCFetchDropboxInstallStatus, null);

            //New PC status is installing after Old PC get installer token
            //Monitor install process started by New PC
            if (EvritraDropboxModel.Instance.GetDropboxInstallStatus() == DropboxInstallStatus.Installing
                && !dropboxInstallStatusMonitor.IsBusy)
            {
                // The IsBusy check matters because RunWorkerAsync on a worker that is already
                // running throws InvalidOperationException, and this fetch can be repeated.
                dropboxInstallStatusMonitor.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Configured in the constructor, started by FetchOldPCDropboxInstallStatus and cancelled
        /// in Instance_PipeDisconnected; DropboxInstallStatusMonitor_DoWork is its only work.
        /// </summary>
        private BackgroundWorker dropboxInstallStatusMonitor = new BackgroundWorker();

        /// <summary>
        /// Polls the local install status every 1.5 seconds. It stops on cancellation, on
        /// InstallFinished or on Failed. While Installing, it waits on the installer process as
        /// described below, then resumes polling.
        /// </summary>
        private void DropboxInstallStatusMonitor_DoWork(object sender, DoWorkEventArgs e)
        {
            string status = string.Empty;

            while (!dropboxInstallStatusMonitor.CancellationPending)
            {
                string current = DropboxAgent.Instance.GetDropboxInstallStatus().ToString();
                if (current != status)
                {
                    status = current;
                }

                if (current == DropboxInstallStatus.InstallFinished.ToString())
                {
                    break;
                }

                if (current == DropboxInstallStatus.Failed.ToString())
                {
                    break;
                }

                //Check process installing
                if (current == DropboxInstallStatus.Installing.ToString())
                {
                    // Only a single matching process is waited on. With zero or several matches
                    // the code falls straight through to disposal and the sleep.
                    Process[] processForInstaller = Process.GetProcessesByName("DropboxInstaller");
                    if (processForInstaller.Length == 1)
                    {
                        while (!dropboxInstallStatusMonitor.CancellationPending)
                        {
                            // Waits in 800 ms slices rather than indefinitely, so a cancellation
                            // request is noticed within one slice.
                            if (processForInstaller[0].WaitForExit(800))
                            {
                                // Once the installer exits, a status other than NotStart ends the
                                // inner wait and polling continues. NotStart means the install
                                // failed, so the failure is raised and the worker ends.
                                if (DropboxAgent.Instance.GetDropboxInstallStatus() != DropboxInstallStatus.NotStart)
                                {
                                    break;
                                }
                                RaisePropertyChanged("NewPCDropboxInstallFailed");
                                return;
                            }
                        }
                    }
                    foreach (var process in processForInstaller)
                    {
                        process.Dispose();
                    }
                }
                // The sleep is reached after each pass that neither broke out nor returned, which
                // keeps the poll rate at about one check per 1.5 seconds.
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Resets the shared Dropbox model and asks the monitor to stop. The stop is cooperative:
        /// the worker ends at its next CancellationPending check.
        /// </summary>
        private void Instance_PipeDisconnected()
        {
            EvritraDropboxModel.Instance.Reset();

            if (dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.CancelAsync();
            }
        }

        public LDMSystemSettings SystemSettings
        {
            get
            {
                return (m_Modules[0] as LDMSystemSettings);
            }
        }

        public LDMRecentFilesMgr RecentFilesMgr
        {
            get
            {
                return (m_Modules[1] as LDMRecentFilesMgr);
            }
        }

        /// <summary>
        /// Sums each module's Progresss value rather than averaging them. For example, settings at
        /// 40 and files at 30 give 70.
        /// </summary>
        public int OverallProgress
        {
            get
            {
                int nProgress = 0;
                foreach (LDMModule module in m_Modules)
                {
                    nProgress = nProgress + module.Progresss;
                }
                return nProgress;
            }
        }

        /// <summary>
        /// True only when every module reports Scanned; the loop stops at the first module that has
        /// not.
        /// </summary>
        public bool Scanned
        {
            get
            {
                bool allScanned = true;
                foreach (LDMModule module in m_Modules)
                {
                    if (!module.Scanned)
                    {
                        allScanned = false;
                        break;
                    }
                }
                return allScanned;
            }
        }

        /// <summary>
        /// With no context this is false. In custom migration the file module counts only when
        /// files were chosen. In fast migration it counts when recent or system-folder files were
        /// chosen. The settings module counts whenever settings were chosen, in either mode. For
        /// example, a fast migration with only settings chosen depends on SystemSettings.Finished
        /// alone.
        /// </summary>
        public bool Finished
        {
            get
            {
                var context = CurrentContext;
                if (context == null)
                {
                    return false;
                }
                if (context.IsCustomizeMigration)
                {
                    if (context.FilesChosenInCustomMigration)
                    {
                        if (!RecentFilesMgr.Finished)
                            return false;
                    }
                }
                else if (context.RecentFilesChosenInFastMigration ||
                    context.SystemFolderFilesChosenInFastMigration)
                {
                    if (!RecentFilesMgr.Finished)
                        return false;
                }

                if (context.SystemSettingsChosenInFastMigration)
                {
                    if (!SystemSettings.Finished)
                        return false;
                }
                return true;
            }
        }

        public bool CanRemoveOldPC
        {
            get
            {
                //NOTE: 
                //Incoming session started imemdiately after connected.
                //All other outgoing sessions except sessions for recent document migration may already finished at that time.
                //The only thing we can be sure to rely on is SystemSettings.Finished.
                if (!SystemSettings.Finished)
                {
                    return false;
                }

                // Beyond the settings check, removal also needs the file module finished and every
                // recent-file entry fully successful.
                if (!RecentFilesMgr.Finished || HasAnyErrorDuringFileTransfer())
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns true at the first entry that is not IsAllSuccessful. An empty list yields false.
        /// </summary>
        private bool HasAnyErrorDuringFileTransfer()
        {
            foreach (RecentFileTransferItemEx item in RecentFilesMgr.RecentFiles)
            {
                if (!item.IsAllSuccessful)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removing with a new delegate instance works because delegate equality compares target
        /// and method.
        /// </summary>
        public override void Cleanup()
        {
            UnregisterMessages();
            GlobalEvents.Instance.PipeDisconnected -= new GlobalEvents.PipeDisconnectedHandler(Instance_PipeDisconnected);
            DownloadManager.Instance.OnTransferSessionFinish -= OnTransferSessionFinish;
            base.Cleanup();
        }

        #region Commands

        public RelayCommand<DeviceInfo> ConnectCommand { get; private set; }
        public RelayCommand DisconnectCommand { get; private set; }
        public RelayCommand ScanCommand { get; private set; }
        public RelayCommand<String> FastMigrationChosenCommand { get; private set; }
        public RelayCommand StartMigrationCommand { get; private set; }
        public RelayCommand ResetModulesCommand { get; private set; }
        public RelayCommand CancelCommand { get; private set; }
        public RelayCommand<FileList_Item> GetFileListCommand { get; private set; }
        public RelayCommand<FileList_Item> SelectFileCommand { get; private set; }
        public RelayCommand GetRecentFilesInfoCommand { get; private set; }
        public RelayCommand GetRootDrivesSelectedFilesSizeCommand { get; private set; }
        public RelayCommand RemoveOldPCCommand { get; private set; }
        public RelayCommand SpeedTestCommand { get; private set; }
        public RelayCommand PauseDownloadCommand { get; private set; }
        public RelayCommand TransferMoreCommand { get; private set; }
        public RelayCommand ResumeDownloadCommand { get; private set; }
        public RelayCommand<string> StartDownloadCommand { get; private set; }
        public RelayCommand ResumeFailedTaskCommand { get; private set; }    
        public RelayCommand CancelDownloadCommand { get; private set; }
        public RelayCommand GetTransferTotalSizeCommand { get; private set; }
        public RelayCommand GetSelectedSettingsSizeCommand { get; private set; }
        public RelayCommand UnCheckAllCommand { get; private set; }
        public RelayCommand<string> SendPCInfoCommand { get; private set; }
        public RelayCommand GetBatteryTimeRequestCommand { get; private set; }
        public RelayCommand GetLoadInfoRequestCommand { get; private set; }

        public void CleanTempFiles()
        {
            DownloadManager.CleanTempFiles();
        }
        public void SendRemoveSessionCommand()
        {
            SendCmd((int)TransferCmd.NewPCDropSession, null);
        }

        /// <summary>
        /// Does nothing when a context already exists, so a repeated connect while connected is
        /// ignored. It calls base Setup, creates the context for the device, and starts an
        /// asynchronous connect with no callback. It then attaches the context's events and choice
        /// delegates.
        /// </summary>
        private void Connect(DeviceInfo device)
        {
            if (null != CurrentContext)
                return;

            Setup();

            CurrentContext = m_Sharable.Initialize(device.Device);

            this.TargetDevice = device;
            m_Sharable.BeginConnect(CurrentContext, null, null);

            CurrentContext.BeforeTransferSpecialFileItem += OnBeforeTransferSpecialFileItem;
            CurrentContext.OnDiskFullEvent += this.OnDiskFullEventHandler;
            // These lambdas read PublicData each time they are called, so choices the user makes
            // after connecting are still seen by the context.
            CurrentContext.IsCustomizeDelegate = () => { return PublicData.Instance.IsCustomizeMigration; };
            CurrentContext.IsSystemFolderFilesChosenDelegate = () => { return PublicData.Instance.SystemFolderFilesChosenInFastMigration; };
            CurrentContext.IsRecentFilesChosenDelegate = () => { return PublicData.Instance.RecentFilesChosenInFastMigration; };
            CurrentContext.IsCustomFilesChosenDelegate = () => { return PublicData.Instance.FilesChosenInCustomMigration; };
            CurrentContext.IsSystemSettingsChosenDelegate = () => { return PublicData.CheckedSetting; };

            // Removing the handler before adding it keeps exactly one subscription on the shared
            // DownloadManager, even when Connect runs again for a new context.
            DownloadManager.Instance.OnTransferSessionFinish -= OnTransferSessionFinish;
            DownloadManager.Instance.OnTransferSessionFinish += OnTransferSessionFinish;

        }

        /// <summary>
        /// Forwards the drive name reported by the context to pipe clients as NotEnouchSpace.
        /// </summary>
        private void OnDiskFullEventHandler(string drive)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.NotEnouchSpace, drive);
        }

        /// <summary>
        /// Before a SystemSettings item transfers, deletes earlier settings*.gz files and the
        /// Settings folder under ApplyFilePath. Items in other categories are ignored.
        /// </summary>
        private void OnBeforeTransferSpecialFileItem(CoreFileInfo fileItem)
        {
          
            CoreCategoryType nCategoryId = fileItem.Category;
            if (nCategoryId == CoreCategoryType.SystemSettings)
            {
                try
                {
                    foreach (string fileName in Directory.GetFiles(PublicData.Instance.ApplyFilePath, "settings*.gz"))
                    {
                        File.Delete(fileName);
                    }
                }
                catch { }
                // Each cleanup step has its own empty catch, so a failure deleting the archives
                // does not stop the folder removal.
                try
                {
                    Directory.Delete(Path.Combine(PublicData.Instance.ApplyFilePath, "Settings"), true);
                }
                catch { }
                Logger.Debug("remove settings finished");

            }
        
        }

        /// <summary>
        /// Both modules are reset before any request goes out, so results from an earlier scan are
        /// not merged with the new ones.
        /// </summary>
        private void Scan()
        {
            RecentFilesMgr.Reset();
            SystemSettings.Reset();

            //Scan recent files
            SendCmd((int)TransferCmd.NewPCScanFiles, null);

            //Scan files in system folders
            FileListRequest param = new FileListRequest();
            // The request is sent as a default FileListRequest, with ID and Category left unset,
            // unlike GetFileListOfDirectory.
            SendCmd((int)TransferCmd.NewPCFileListRequest, param.ToJson());

            //Retrieve settings list
            SendCmd((int)TransferCmd.NewPCScanSystemSettings, null);
        }

        private void FastMigrationChosen(string selection)
        {
            SendCmd((int)TransferCmd.NewPCFastMigrationChosen, selection);
        }

        private void GetRecentFilesInfo()
        {
            SendCmd((int)TransferCmd.NewPCScanFiles, null);
        }

        private void GetRootDrivesSelectedFilesInfo()
        {
            LogHelper.LogInfo("Send check space command");
            SendCmd((int)TransferCmd.NewPCGetDrivesFreeSpace, null);
        }

        private void GetTransferTotalSize()
        {
            //TransferTotalSize
            LogHelper.LogInfo("Send check transfer size command");
            SendCmd((int)TransferCmd.NewPCGetTransferTotalSize, null);
        }

        private void GetSelectedSettingsSize()
        {
            //SettingsTotalSize
            LogHelper.LogInfo("Send check transfer size command");
            // The chosen settings in PublicData.Settings are serialized to JSON as the request
            // parameter.
            SendCmd((int)TransferCmd.NewPCSettingsTotalSize, JsonHelper.ToJson<SettingsType>(PublicData.Settings));
        }

        private void GetBatteryTimeRequest()
        {
            SendCmd((int)TransferCmd.GetBatteryLeftTime, null);
        }

        private void GetLoadInfoRequest()
        {
            SendCmd((int)TransferCmd.NewPCGetLoadInfo, null);
        }

        private void UnCheckAll()
        {
            SendCmd((int)TransferCmd.NewPCNotSelected, null);
        }

        private void SendPCInfo(string info)
        {
            SendCmd((int)TransferCmd.NewPCSendInfo, info);
        }

        #endregion

        #region
        /// <summary>
        /// When both modules have scanned, the result is true. Otherwise it falls back to Scanned,
        /// which also checks every module. With the two modules this class holds, both branches
        /// give true only when both have scanned.
        /// </summary>
        public bool CanStartMigration()
        {
            return SystemSettings.Scanned && RecentFilesMgr.Scanned ? true : Scanned;
        }

        #endregion

        /// <summary>
        /// Returns the TotalFreeSize of the last entry whose DriverLetter equals driveName by plain
        /// string equality, so both must use the same form. An unknown drive yields 0, and any
        /// positive need on it then counts as short.
        /// </summary>
        private long GetDriveFreeSpace(IEnumerable<RootDriveInfo> driveInfoList, string driveName)
        {
            long driveSize = 0;
            foreach (var driveInfo in driveInfoList)
            {
                if (driveInfo.DriverLetter == driveName)
                {
                    driveSize = driveInfo.TotalFreeSize;
                }
            }

            return driveSize;
        }

        /// <summary>
        /// Checks every drive instead of stopping at the first shortfall, so all short drives end
        /// up in driveList. For example, needs of C:\ 500 and D:\ 100 against free space of 1000
        /// and 50 return false with driveList holding D:\.
        /// </summary>
        private bool CheckSpaceForBackupSession(Dictionary<string, long> DiskDrive2SizeMap, List<string> driveList)
        {
            bool bHasEnoughSpace = true;

            IEnumerable<RootDriveInfo> rootDrivesInfo = SpaceChecker.Instance.GetCurrDrivesInfo();
            foreach (var item in DiskDrive2SizeMap)
            {
                if (GetDriveFreeSpace(rootDrivesInfo, item.Key) < item.Value)
                {
                    bHasEnoughSpace = false;
                    driveList.Add(item.Key);
                }
            }

            return bHasEnoughSpace;
        }

        /// <summary>
        /// LastBackupSession must be non-null, because its SessionId is read directly. The load
        /// runs asynchronously and ends in OnBackupSessionLoadCallback.
        /// </summary>
        public void LoadBackupSessionAndCheckSpace()
        {
            var session = PublicData.Instance.LastBackupSession;
            TransferSessionBackupService.Instance.LoadBackupSessionContentAsync(
                session.SessionId, OnBackupSessionLoadCallback);
        }

        /// <summary>
        /// Marks the context as transferring, then takes one of three paths. A recoverable backup
        /// session is resumed from its top-item info. A retry request goes through
        /// ResumeFailedTaskCommand. Otherwise a fresh migration is started with the chosen
        /// settings.
        /// </summary>
        private void StartMigration()
        {
            if (null != CurrentContext)
            {
                CurrentContext.IsTransferring = true;
            }

            var session = PublicData.Instance.LastBackupSession;
            if (session != null && session.IsRecover)
            {
                // Both flags are cleared here; OnCurrentTransferSession sets them once the peer
                // reports what it is sending.
                _isTransferringSettings = false;
                _isTransferringFiles = false;

                var task = RecoverSessionHelper.Instance.GetCategoryTopItemInfo();
                SendCmd((int)TransferCmd.NewPCRecoverBackupSession, JsonHelper.ToJson(task));
            }
            else if (PublicData.Instance.RetrySession)
            {
                ResumeFailedTaskCommand.Execute(null);
            }
            else
            {
                // Sending runs on the thread pool, so the command returns without waiting for the
                // send.
                System.Threading.ThreadPool.QueueUserWorkItem(state =>
                    {
                        _isTransferringSettings = false;
                        _isTransferringFiles = false;
                        SendCmd((int)TransferCmd.NewPCStartMigration, JsonHelper.ToJson(PublicData.Settings));
                        RaisePropertyChanged("Finished");
                    });
            }
        }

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

        /// <summary>
        /// Requests the children of one directory, identified by its ID and category.
        /// </summary>
        private void GetFileListOfDirectory(FileList_Item parentItem)
        {
            FileListRequest param = new FileListRequest();
            param.ID = parentItem.ID;
            param.Category = parentItem.Category;

            SendCmd((int)TransferCmd.NewPCFileListRequest, param.ToJson());
        }

        private void SelectFile(FileList_Item fileItem)
        {
            FileSelectRequest request = new FileSelectRequest();
            request.ID = fileItem.ID;
            request.Category = fileItem.Category;
            // An unset (indeterminate) check state is sent as unchecked.
            request.Checked = fileItem.Checked.HasValue ? fileItem.Checked.Value : false;

            SendCmd((int)TransferCmd.NewPCFileSelectRequest, request.ToJson());
        }

        private void SendRemoveOldPC()
        {
            SendCmd((int)TransferCmd.NewPCRemoveOldPC, null);
        }

        /// <summary>
        /// Runs an asynchronous speed test and forwards the result to pipe clients as Speedtest.
        /// Without a context nothing runs and no reply is sent.
        /// </summary>
        private void DoSpeedTestTask()
        {
            CoreContext context = CurrentContext;
            if (context != null)
            {
                Action<string> setSpeedTestResultDelegate = (string result) =>
                    {
                        ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.Speedtest, result);
                    };

                context.DownloadManager.DoSpeedTest(setSpeedTestResultDelegate);
            }
        }

        /// <summary>
        /// The blocking variant of the speed test; it returns 0 when not connected.
        /// </summary>
        public double DoSpeedTest()
        {
            CoreContext context = CurrentContext;
            if (context != null)
            {
                return context.DownloadManager.DoSpeedTest();
            }
            return 0;
        }

        /// <summary>
        /// Pauses locally before telling the peer. Without a context, neither step happens.
        /// </summary>
        private void FirePauseDownloadEvent()
        {
            CoreContext context = CurrentContext;
            if (context != null)
            {
                context.DownloadManager.PauseAsync();
                SendCmd((int)TransferCmd.Pause, null);
            }
        }

        private void TransferMoreEvent()
        {
            SendCmd((int) TransferCmd.TransferMore, null);
        }

        private void FireResumeDownloadEvent()
        {
            CoreContext context = CurrentContext;
            if (context != null)
            {
                context.DownloadManager.ResumeAsync();
                SendCmd((int)TransferCmd.Resume, null);
            }
        }

        /// <summary>
        /// The JSON list uses the layout built in OnItemListReceived: element 0 is the session ID
        /// and the remaining elements are file IDs reported as occupied. The list must hold at
        /// least the session ID, because element 0 is read unconditionally. When the session is
        /// missing, nothing starts.
        /// </summary>
        private void FireStartDownloadEvent(string args)
        {
            CoreContext context = CurrentContext;
            List<string> occupiedFiles = JsonHelper.FromJson<List<string>>(args.ToString());

            if (context != null)
            {
                var session = context.IncomingSessionsHelper.GetSession(occupiedFiles[0]);
                var topItems = session?.TopItems.ToList();
                if (topItems != null)
                {
                    foreach (var item in topItems)
                    {
                        // Occupied files are marked before the transfer session is created, so
                        // those files are recorded as skipped errors instead of being downloaded.
                        MarkOccupiedFilesAsFailed(occupiedFiles, item);
                    }

                    context.DownloadManager.CreateTransferSession(topItems);
                }
            }
        }

        /// <summary>
        /// Walks the item tree recursively. Files whose ID is in the list become Error, Skipped and
        /// FileOccupied. Directories are never marked themselves; the walk only descends into their
        /// children.
        /// </summary>
        private void MarkOccupiedFilesAsFailed(List<string> occupiedFiles, CoreItemInfo item)
        {
            var dirItem = item as CoreDirectoryInfo;
            if (dirItem == null)
            {
                if (occupiedFiles.Contains(item.ID))
                {
                    item.Status = CoreItemStatus.Error;
                    item.Error = ErrorType.Skipped;
                    item.TransferError = CoreTransferErrorType.FileOccupied;
                }
            }
            else
            {
                foreach (var child in dirItem.Children)
                {
                    MarkOccupiedFilesAsFailed(occupiedFiles, child);
                }
            }
        }

        /// <summary>
        /// OnTransferSessionFinish runs even without a context, so the file module is marked
        /// finished locally. The null argument means NewPCTransferFinished is not sent to the peer.
        /// </summary>
        private void FireCancelDownloadEvent()
        {
            CoreContext context = CurrentContext;
            if (context != null)
            {
                context.DownloadManager.CancelAsync();
                SendCmd((int)TransferCmd.Cancel, null);
            }

            OnTransferSessionFinish(null);
        }

        /// <summary>
        /// Collects items with status Fail from recent-file entries that are not fully successful;
        /// items in other error states are not retried. Entries are read through
        /// ViewModelLocator.NewPCTransferEx rather than through this instance. With nothing to
        /// retry, the method logs and returns before the observer runs or any flags change.
        /// </summary>
        private void ResumeFailedTask()
        {
            CoreContext context = CurrentContext;
            if (context != null)
            {
                List<CoreItemInfo> failedItemList = new List<CoreItemInfo>();
                foreach (var item in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
                {
                    if (item.IsAllSuccessful)
                    {
                        continue;
                    }

                    failedItemList.AddRange(item.Files.Values.Where(fileItem => fileItem.Status == CoreItemStatus.Fail));
                }

                if (failedItemList.Count == 0)
                {
                    Logger.Error("Fail to create retry session, no transfer item is found.");
                    return;
                }

                ResumeFailedTaskEventObserver?.Invoke();

                // Sets up a files-only run and clears Finished on the file module, so
                // NewPCTransferViewModel_Finished waits for the retry to finish before sending
                // NewPCTransferFinished.
                _isTransferringFiles = true;
                _isTransferringSettings = false;
                RecentFilesMgr.Finished = false;
                context.CreateRetryFolderMessageSession(failedItemList);
            }
            else
            {
                Logger.Error("Fail to create retry session, current context is null.");
            }
        }

        protected override void OnConnectFailed(int CustomizedErrcode, int SystemErrcode)
        {
            Logger.Trace("NewPCTransferExViewModel::OnConnectFailed enter!");
            // Both error codes are sent as one "custom|system" string; codes 5 and 2, for example,
            // become "5|2".
            ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.Customized_Error, string.Format("{0}|{1}", CustomizedErrcode, SystemErrcode));
        }

        /// <summary>
        /// Each top item goes to the first module that matches it. The occupied-file request is
        /// then rebuilt from scratch. For example, session S1 with a nested mail.pst produces the
        /// list S1 followed by the path of mail.pst, and the reply is handled by
        /// OnCheckFilesOccupiedStatus.
        /// </summary>
        protected override void OnItemListReceived(CoreContext context, string sessionID, IEnumerable<CoreItemInfo> coreItems)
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

            m_OccupiedFiles.Clear();
            FindMayOccupiedFiles(coreItems);
            // The session ID is inserted at the front after the search, so the file IDs found keep
            // their order behind it.
            m_OccupiedFiles.Insert(0, sessionID);
            RequestFilesOccupiedStatus(m_OccupiedFiles);
        }

        public void RequestFilesOccupiedStatus(List<string> files)
        {
            Logger.Debug("RequestFilesOccupiedStatus: " + JsonHelper.ToJson<List<string>>(files));
            SendCmd((int)TransferCmd.NewPCGetDocsOccupiedStatusRequest, JsonHelper.ToJson<List<string>>(files));
        }

        public void ResetReconnectTimes()
        {
            if (null != m_Sharable)
            {
                m_Sharable.ResetReconnectTimes();
            }
        }

        /// <summary>
        /// Collects file IDs ending in .pst or .ost at any depth. The extension comparison is
        /// case-sensitive, so ".PST" does not match. Every non-file item is treated as a directory,
        /// and only non-empty child lists are searched.
        /// </summary>
        private void FindMayOccupiedFiles(IEnumerable<CoreItemInfo> coreItems)
        {
            foreach (CoreItemInfo coreItem in coreItems)
            {
                CoreFileInfo fileItem = coreItem as CoreFileInfo;
                if (fileItem != null)
                {
                    string extendName = Path.GetExtension(coreItem.ID);
                    if (extendName == ".pst" || extendName == ".ost")
                    {
                        Logger.Debug("FindMayOccupiedFiles: find file " + coreItem.ID);
                        m_OccupiedFiles.Add(coreItem.ID);
                    }
                    
                }
                else
                {
                    CoreDirectoryInfo dirItem = coreItem as CoreDirectoryInfo;
                    if (dirItem.Children != null && dirItem.Children.Count() > 0)
                    {
                        FindMayOccupiedFiles(dirItem.Children);
                    }
                }
            }
        }

        /// <summary>
        /// The switch handles view-model-level commands first. Apart from OldPCRecoveryReady, which
        /// returns early, every command, including ones already handled there, is then offered to
        /// the modules in order until one returns true.
        /// </summary>
        protected override void OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            TransferCmd theCmd = (TransferCmd)cmd;

            Logger.Error(
                String.Format("New PC Command Received==================={0}================", theCmd.ToString()));

            switch (cmd)
            {
                case (int)(TransferCmd.OldPCRecoveryReady):
                    // The stored backup session is cleared before the peer's session map is handed
                    // to RecoverSessionHelper.
                    PublicData.Instance.LastBackupSession = null;

                    var sessions = JsonHelper.FromJson<Dictionary<string, string>>(param);
                    RecoverSessionHelper.Instance.OnRemoteReadyForRecoverSession(CurrentContext, sessions);
                    return;

                case (int)TransferCmd.OldPCFastMigrationOptionAck:
                    // Only the token carries meaning here; the message body is an empty string.
                    MessengerInstance?.Send(string.Empty, "Token_NewPCTransferViewModel_FastMigrationChosenResponse");
                    break;

                case (int)TransferCmd.NewPCGetTransferTotalSizeResponse:
                {
                    TransferSizeResponseHandle(param);
                }
                    break;

                case (int)TransferCmd.NewPCFileSelectResponse:
                    if (FileSelectResponseHandle != null)
                    {
                        FileSelectResponseHandle(param);
                    }
                    break;

                case (int)TransferCmd.OldPcSendInfo:
                    PCInfoHandle(param);
                    break;

                case (int)TransferCmd.NewPCGetBatteryLeftTimeResponse:
                    if (GetBatteryLeftTimeResponseHandle != null)
                    {
                        GetBatteryLeftTimeResponseHandle(param);
                    }
                    break;

                case (int)TransferCmd.OldPCOnCurrentTransferRequest:
                    OnCurrentTransferSession(param);
                    break;

                case (int)TransferCmd.NewPCDropboxInstallStatusResponse:
                    OnReceiveOldPCDropboxInstallStatus(param);
                    break;

                case (int)TransferCmd.NewPCGetCompressProgressResponse:
                    // The compression replies use the context passed in with the command, not
                    // CurrentContext.
                    context.DownloadManager.OnReceivedCompressionRequestAck(param);
                    break;

                case (int)TransferCmd.NewPCStartCompressProgressResponse:
                    context.DownloadManager.OnReceivedCompressionResponse(param);
                    break;

                case (int)TransferCmd.StartRetrySession:
                    StartRetrySession(param);
                    break;

                case (int)TransferCmd.NewPCGetDocsOccupiedStatusResponse:
                    OnCheckFilesOccupiedStatus(param);
                    break;

                case (int)TransferCmd.NewPCGetLoadInfoResponse:
                    GetLoadInfoResponseHandle(param);
                    break;

                default:
                    // do nothing
                    break;
            }

            foreach (LDMModule module in m_Modules)
            {
                if (module.OnCmdReceived(context, messageid, cmd, param))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Recognizes only "both", "settings" and "files"; any other value leaves both flags
        /// unchanged.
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
        /// A missing session is logged and ends the transferring state. A session that is found is
        /// started on the shared DownloadManager.Instance with its top items.
        /// </summary>
        protected void StartRetrySession(string sessionId)
        {
            CoreSession session = CurrentContext.IncomingSessionsHelper.GetSession(sessionId);
            if (session == null)
            {
                LogHelper.Logger.Error("recover session not exist: {0}", sessionId);
                if (CurrentContext != null)
                {
                    CurrentContext.IsTransferring = false;
                }
                return;
            }

            if (CurrentContext != null)
            {
                CurrentContext.IsTransferring = true;
            }
            DownloadManager.Instance.CreateTransferSession(session.TopItems);
        }

        /// <summary>
        /// Replaces the pending list with the peer's reply, then forwards that list to pipe clients
        /// as NewPCGetDocsOccupiedStatus.
        /// </summary>
        protected void OnCheckFilesOccupiedStatus(string param)
        {
            Logger.Debug("Receive-OnCheckFilesOccupiedStatus: " + param);
            m_OccupiedFiles = JsonHelper.FromJson<List<string>>(param);
            ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.NewPCGetDocsOccupiedStatus, JsonHelper.ToJson<List<string>>(m_OccupiedFiles));
        }

        /// <summary>
        /// Passes the load information through to pipe clients unchanged.
        /// </summary>
        protected void GetLoadInfoResponseHandle(string param)
        {
            Logger.Debug("Receive-GetLoadInfo_Response: " + param);
            ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.NewPCResponseLoadInfo, param);
        }

        /// <summary>
        /// First records the new state with the backup service. Then only top-level items are
        /// routed: directories with a parent stop here, while files with a parent are still routed
        /// by category. Ruler items take the category of their root directory.
        /// </summary>
        protected override void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
            // Relies on the declaration order of CoreItemStatus. Every status from Skip upward is
            // saved, and Success is saved only when it follows Transferring or a later status.
            if (coreItem.Status >= CoreItemStatus.Skip ||
                (CoreItemStatus.Success == coreItem.Status && oldStatus >= CoreItemStatus.Transferring))
            {
                TransferSessionBackupService.Instance.UpdateSessionItemStateAsync(coreItem);
            }

            if ((coreItem is CoreDirectoryInfo) && coreItem.Parent != null)
            {
                return;
            }

            CoreCategoryType categoryId = coreItem.Category;
            if (categoryId == CoreCategoryType.Ruler)
            {
                CoreDirectoryInfo root = coreItem.Root;
                if (root != null)
                {
                    categoryId = root.Category;
                }
            }
            switch (categoryId)
            {
                case CoreCategoryType.SystemSettings:
                    SystemSettings.OnItemStatusChanged(coreItem, oldStatus);
                    break;

                case CoreCategoryType.Documents:
                case CoreCategoryType.Pictures:
                case CoreCategoryType.Music:
                case CoreCategoryType.Videos:
                case CoreCategoryType.Desktop:
                case CoreCategoryType.Downloads:
                case CoreCategoryType.RecentFiles:
                    RecentFilesMgr.OnItemStatusChanged(coreItem, oldStatus);              
                    break;

                default:
                    break;
            }
        }

        private long retryCount;


        /// <summary>
        /// Raises "RetryConnectCountChange" rather than the property's own name, and only when the
        /// value actually changes.
        /// </summary>
        public long RetryCount
        {
            get { return retryCount; }
            set
            {
                if (value != retryCount)
                {
                    retryCount = value;
                    RaisePropertyChanged("RetryConnectCountChange");
                }
            }
        }

        protected override void OnRetryConnectCountChange(long obj)
        {
            RetryCount = obj;
        }
        protected override void OnReconnectionStarted()
        {
            RaisePropertyChanged("ReconnectionStarted");
        }

        protected override void OnItemTransferRateChanged(CoreItemInfo coreItem, long speed)
        {
            // do nothing
        }

        /// <summary>
        /// The byte count goes to the first module that matches the item, the same routing rule as
        /// in OnItemListReceived.
        /// </summary>
        protected override void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
            // check the category of the details to find the right place to put it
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
        /// Sets every file entry of every recent-file item to Complete, whatever its earlier
        /// outcome. Any exception is logged rather than thrown.
        /// </summary>
        private void SetTopItemsToFinishStatus()
        {
            try
            {
                ObservableCollection<RecentFileTransferItemEx> items = RecentFilesMgr.RecentFiles;
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        Dictionary<string,CoreItemInfo>.ValueCollection coll = item.Files.Values;
                        if (coll != null)
                        {
                            foreach (CoreItemInfo i in coll)
                            {
                                i.Status = CoreItemStatus.Complete;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError("An error occur when setting top item status: {0}", e.Message);
            }
        }

        /// <summary>
        /// The order matters. CheckSuccessfull runs on a snapshot of the entries before
        /// SetTopItemsToFinishStatus overwrites their statuses, so success is judged on the real
        /// outcomes. The backup session is dropped only when every entry succeeded. The peer is
        /// told only for a real session, and the transferring state is cleared last.
        /// </summary>
        public void OnTransferSessionFinish(TransferSession session)
        {
            foreach (var item in RecentFilesMgr.RecentFiles.ToList())
            {
                item.CheckSuccessfull();
            }

            SetTopItemsToFinishStatus();
            RecentFilesMgr.Finished = true;
            RaisePropertyChanged("Finished");

            if (RecentFilesMgr.IsAllSuccessful())
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }

            if (session != null)
            {
                SendCmd((int)TransferCmd.NewPCTransferFinished, null);
            }

            if (CurrentContext != null)
            {
                CurrentContext.IsTransferring = false;
            }
        }

        /// <summary>
        /// Only Success is parsed. It marks settings finished, converts the stored groups to core
        /// items, recomputes the backup's file count and total size from untransferred bytes, and
        /// checks free space per path root. An exception becomes Fail.
        /// </summary>
        protected void OnBackupSessionLoadCallback(ResultStatus resultStatus,
            Dictionary<string, List<ItemContent>> itemListGroup)
        {
            bool sufficientSpace = false;
            string ret;
            List<string> driveList = new List<string>();

            try
            {
                switch (resultStatus)
                {
                    case ResultStatus.Success:
                    {
                        SystemSettings.Finished = true;

                        RecoverSessionHelper.Instance.ToCoreItemInfo(CurrentContext, itemListGroup);
                        List<CoreItemInfo> coreItemInfoList = RecoverSessionHelper.Instance.CoreItemInfoList;
                        if (null == coreItemInfoList)
                            throw new ArgumentNullException("coreItemInfoList");

                        var backup = PublicData.Instance.LastBackupSession;
                        backup.FileCount = 0;
                        backup.TotalSize = 0;
                        Dictionary<string, long> root2Size = new Dictionary<string, long>();
                        foreach (CoreItemInfo item in coreItemInfoList)
                        {
                            // GetPathRoot turns a path such as C:\Users\a.txt into C:\, so needed
                            // sizes are totalled per drive.
                            string drive = Path.GetPathRoot(item.FullName);
                            if (!root2Size.ContainsKey(drive))
                            {
                                root2Size[drive] = 0;
                            }
                            long size = item.GetNoneTransferedItemSize();
                            root2Size[drive] += size;
                            backup.TotalSize += size;
                            CoreDirectoryInfo dir = item as CoreDirectoryInfo;
                            if (dir == null)
                            {
                                backup.FileCount += 1;
                            }
                            else
                            {
                                // A file adds 1 to the count; a directory adds its FileCount.
                                backup.FileCount += dir.FileCount;
                            }
                        }

                        sufficientSpace = CheckSpaceForBackupSession(root2Size, driveList);
                        break;
                    }
                    case ResultStatus.PartialCompleted:
                        break;
                    case ResultStatus.Fail:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("parse backup sesssion failed: {0}", e.Message);
                sufficientSpace = false;
                resultStatus = ResultStatus.Fail;
            }

            // The reply is "yes" or "no". Any non-success status replaces it with "error" and
            // drops the stored session. A list of short drives replaces either, for example
            // "C:\,D:\".
            ret = sufficientSpace ? "yes" : "no";
            if (resultStatus != ResultStatus.Success)
            {
                ret = "error";
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }

            if (driveList.Count > 0)
            {
                ret = string.Join(",", driveList.ToArray());
            }
            LoadBackupSessionResult = resultStatus;
            ServiceMain.namedPipeServerPort.SendMessage((int)TransferCmd.CheckBackupFinished, ret);

            // A battery-time request always follows the reply, whatever the outcome.
            GetBatteryTimeRequest();
        }

        private bool CanConnect()
        {
            switch (ContextStatus)
            {
                case CoreContextStatus.NotStart:
                case CoreContextStatus.APPDeny:
                case CoreContextStatus.CancelledBySender:
                case CoreContextStatus.CancelledByReceiver:
                case CoreContextStatus.ConnectError:
                    return true;

                default:
                    return false;
            }
        }

        private void NewPCTransferViewModel_ItemCount(LDMModule module)
        {
            RaisePropertyChanged("TotalTaskCount");
        }

        private void NewPCTransferViewModel_Scanned(LDMModule module)
        {
            Logger.Debug("NewPCTransferExViewModel::NewPCTransferViewModel_Scanned entered");
            RaisePropertyChanged("Scanned");
        }

        private void NewPCTransferViewModel_SysSettingScanFailed(LDMModule module)
        {
            if (ScanFailedHandle != null)
            {
                ScanFailedHandle();
            }
        }

        /// <summary>
        /// Raises Finished, then drops the backup session once both modules are finished and all
        /// files succeeded. With both parts in flight, NewPCTransferFinished is sent after both
        /// report TransferFinished; with files only, after files alone. A settings-only run clears
        /// its state without sending anything. Every reset clears the flags and both
        /// TransferFinished markers, so later notifications do not send the command again.
        /// </summary>
        private void NewPCTransferViewModel_Finished(LDMModule module)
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
                    SendCmd((int)TransferCmd.NewPCTransferFinished, null);

                    _isTransferringSettings = false;
                    _isTransferringFiles = false;
                    SystemSettings.TransferFinished = false;
                    RecentFilesMgr.TransferFinished = false;
                }
            }
            else if (_isTransferringFiles)
            {
                if (RecentFilesMgr.TransferFinished)
                {
                    SendCmd((int)TransferCmd.NewPCTransferFinished, null);

                    _isTransferringSettings = false;
                    _isTransferringFiles = false;
                    SystemSettings.TransferFinished = false;
                    RecentFilesMgr.TransferFinished = false;
                }
            }
            else if (_isTransferringSettings && SystemSettings.TransferFinished)
            {
                _isTransferringSettings = false;
                _isTransferringFiles = false;
                SystemSettings.TransferFinished = false;
                RecentFilesMgr.TransferFinished = false;
            }
        }

        private void NewPCTransferViewModel_Progress(LDMModule module)
        {
            RaisePropertyChanged("OverallProgress");
        }

        private void NewPCTransferViewModel_SysSettings_Progress(LDMModule module)
        {
            RaisePropertyChanged("SysSettingsProgress");
        }

        /// <summary>
        /// Registers the six module tokens. UnregisterMessages must list the same token and handler
        /// pairs, or Cleanup leaves handlers attached.
        /// </summary>
        private void RegisterMessages()
        {
            var messenger = MessengerInstance;

            messenger.RegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_ItemCount", NewPCTransferViewModel_ItemCount);

            messenger.RegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_Scanned", NewPCTransferViewModel_Scanned);

            messenger.RegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_SysSettingScanFailed", NewPCTransferViewModel_SysSettingScanFailed);

            messenger.RegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_Finished", NewPCTransferViewModel_Finished);

            messenger.RegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_Progress", NewPCTransferViewModel_Progress);

            messenger.RegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_SysSettings_Progress", NewPCTransferViewModel_SysSettings_Progress);
        }

        private void UnregisterMessages()
        {
            var messenger = MessengerInstance;

            messenger.UnRegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_ItemCount", NewPCTransferViewModel_ItemCount);

            messenger.UnRegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_Scanned", NewPCTransferViewModel_Scanned);

            messenger.UnRegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_SysSettingScanFailed", NewPCTransferViewModel_SysSettingScanFailed);

            messenger.UnRegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_Finished", NewPCTransferViewModel_Finished);

            messenger.UnRegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_Progress", NewPCTransferViewModel_Progress);

            messenger.UnRegisterUniqueMessageHandler<LDMModule>(
                this, "Token_NewPCTransferViewModel_SysSettings_Progress", NewPCTransferViewModel_SysSettings_Progress);
        }
    }
}
