/*
 * Hosts the migration back end as a Windows service, with Start public so it can also be driven
 * outside the service control manager. Start attaches an unhandled-exception logger, tries to
 * register a scheduled task, opens a named pipe command server and then runs Init, which tidies
 * and protects data folders, preloads components and starts a periodic update check. Messages from
 * the pipe client arrive at NamedPipeServerPort_callbackToService, which casts the integer type to
 * TransDataType and forwards the argument to singleton pages, view models and shared PublicData
 * state. The static namedPipeServerPort is shared by Start, OnStop and the handlers that send
 * replies, so they all depend on Start having run first.
 */
using DataMigration;
using DataMigration.Model;
using DataMigration.ShareComponent;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using dmService.helper;
using dmService.Model;
using dmService.Pages;
using dmService.Pages.New;
using dmService.Pages.Old;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace dmService
{
    /// <summary>
    /// OnStart and OnStop wrap Start and the cleanup, so the same startup path serves both service
    /// mode and a direct call to Start.
    /// </summary>
    public class ServiceMain : ServiceBase
    {
        /// <summary>
        /// Static and null until Start creates it; the Start pipe command uses that null check to
        /// avoid a second startup, and OnStop, the UserName reply and SendPCInfoToClient all
        /// dereference it.
        /// </summary>
        public static MigrationPipe.CommandPipeServer namedPipeServerPort;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in the constructor but only given its Elapsed handler and started in Init; it is
        /// stopped and closed only when pipe creation fails.
        /// </summary>
        private System.Timers.Timer updateCheckTimer;
        private const int updateCheckIntervalInHours = 48;

        private IContainer components = null;

        public ServiceMain()
        {
            InitializeComponent();

            // 48 hours times 3,600,000 ms per hour gives 172,800,000 ms; System.Timers.Timer
            // repeats by default, so the check recurs every two days after Init starts it.
            double interval = Convert.ToDouble(48) * (60 * 60 * 1000); // interval is in milliseconds
            this.updateCheckTimer = new System.Timers.Timer(interval);
        }

        /// <summary>
        /// Service start arguments are ignored; all startup work lives in Start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Start();
        }

        /// <summary>
        /// Only records the exception; subscribing to AppDomain.UnhandledException does not stop
        /// the runtime from ending the process afterwards.
        /// </summary>
        protected void APP_Domain_UnHandledException(object sender, UnhandledExceptionEventArgs args)
        {
            LogHelper.LogError((Exception)args.ExceptionObject, "AppDomain.UnhandledException catch exception!!!!");
        }

        /// <summary>
        /// View models are cleaned up before the pipe closes, so nothing they tear down can still
        /// be driven by incoming pipe commands once OnStop returns.
        /// </summary>
        protected override void OnStop()
        {
            //should not be higher than 20 seconds.
            DataMigration.ViewModel.ViewModelLocator.Cleanup();

            //pipe server stop
            namedPipeServerPort.Stop();
        }

        /// <summary>
        /// Pre-connect hook: maps the client's process id to its executable path and allows the
        /// connection only if that file passes the signature check; with a process id of 0 the flag
        /// is left as the connection already had it.
        /// </summary>
        public void NamedPipeServerPort_VerifyClientConnection(MigrationPipe.NamedPipeConnection<MigrationPipe.CommandMessage, MigrationPipe.CommandMessage> connection)
        {
            uint nProcessId = connection.ClientProcessId;
            if(nProcessId != 0)
            {
                //get process file path
                string strProcessFilePath = ProcessHelper.getFullNameByPid(nProcessId);
                LogHelper.Logger.Error("proFilePath = {0};  nprocID = {1}", strProcessFilePath, nProcessId);
                //check file signature
                connection.IsConnectionAllowed = SignatureVerification.IsEvritraSignature(strProcessFilePath);
                LogHelper.Logger.Error($" connection.IsConnectionAllowed = {connection.IsConnectionAllowed}");
            }
        }

        /// <summary>
        /// Reports true only when the validator returns Trusted for the file; any other trust
        /// status gives false.
        /// </summary>
        public class SignatureVerification
        {
            public static bool IsEvritraSignature(string filePath)
            {
                // A null or empty path, for example when the process path could not be resolved,
                // is rejected without calling the validator.
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                var result = Evritra.CertificateValidation.FileValidator.GetTrustStatus(filePath);
                if (result != Evritra.CertificateValidation.TrustStatus.Trusted)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Order matters: exception logging first, then the scheduled task, then the pipe, then
        /// Init, so data folders and the update timer are prepared only after the pipe server has
        /// been started.
        /// </summary>
        public void Start()
        {
            // Each call adds another subscription, which is one reason the Start pipe command only
            // calls this method while the pipe field is still null.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(APP_Domain_UnHandledException);

            //create task in Evritra's subfolder in TaskSchedulers
            try
            {
                // A failure here is logged and swallowed, so the service keeps starting without
                // the scheduled task.
                SchtasksHelper schtasksHelper = new SchtasksHelper();
                schtasksHelper.AddSchtask();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, ex, "Create Schtask Exception:\r\n" + ex.Message);
            }

            //pipe prepare
            namedPipeServerPort = new MigrationPipe.CommandPipeServer("evritra.dmigration");
            // All four handlers are attached before Start so that the creation status, the first
            // pre-connect check and early messages cannot be raised with no listener.
            namedPipeServerPort.OnReceiveMessage += NamedPipeServerPort_callbackToService;
            namedPipeServerPort.OnClientDisconnect += NamedPipeServerPort_OnClientDisconnect;
            namedPipeServerPort.OnClientPreConnect += NamedPipeServerPort_VerifyClientConnection;
            namedPipeServerPort.OnStartingServerStatus += NamedPipeServerPort_OnCreatePipeResult;
            // The server reports its creation result through OnStartingServerStatus; a false
            // result ends the process from NamedPipeServerPort_OnCreatePipeResult.
            namedPipeServerPort.Start();

            // Init runs after the pipe is up, so the folder cleanup, DLL preload and first update
            // check happen while clients can already connect.
            Init();
        }

        /// <summary>
        /// Raises the shared disconnected event for other listeners before resetting this service's
        /// own migration state.
        /// </summary>
        private void NamedPipeServerPort_OnClientDisconnect()
        {
            GlobalEvents.Instance.FirePipeDisconnectedEvent();

            OnPipeDisconnect();
        }

        /// <summary>
        /// Without a pipe the service has no way to receive commands, so it stops the update timer
        /// and exits with code -1 instead of running idle.
        /// </summary>
        private void NamedPipeServerPort_OnCreatePipeResult(bool success)
        {
            if (!success)
            {
                Logger.Error($"failed to create pipe in server side");
                if (updateCheckTimer != null)
                {
                    updateCheckTimer.Stop();
                    updateCheckTimer.Close();
                }
                Environment.Exit(-1);
            }
        }
        /// <summary>
        /// Resets the discovery and transfer pages, then runs the disconnect, cancel-download and
        /// old-PC stop commands with a null parameter, so an abandoned client leaves no transfer or
        /// discovery running.
        /// </summary>
        private void OnPipeDisconnect()
        {
            Page_NewPCDiscovery.Instance.Reset();
            Page_NewPCTransfer.Instance.Reset();
            ViewModelLocator.NewPCTransferEx.DisconnectCommand.Execute(null);
            ViewModelLocator.NewPCTransferEx.CancelDownloadCommand.Execute(null);
            ViewModelLocator.OldPCTransfer.StopCommand.Execute(null);
        }

        /// <summary>
        /// Central dispatcher for pipe messages: type selects the case and args, usually a string,
        /// carries the payload; unknown types fall to default and are ignored.
        /// </summary>
        private void NamedPipeServerPort_callbackToService(int type, object args)
        {
            // Messages that carry a share key or discovery pin are logged as asterisks so the
            // secret never reaches the debug log.
            bool isSecretArgs = (TransDataType)type == TransDataType.GetShareKey || (TransDataType)type == TransDataType.SharedKeyForDiscovery;
            Logger.Debug("maService received pipe command; type: {0}, args:{1}", (TransDataType)type, isSecretArgs ? "******" : args?.ToString());

            TransDataType pipeType = (TransDataType)type;
            switch (pipeType)
            {
                // Expects "event|key:value|key:value"; for example "Launch|page:home|ms:12"
                // reports event "Launch" with {page: home, ms: 12}. A payload without '|' reports
                // nothing.
                case TransDataType.Quality:
                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    string argsString = args.ToString();
                    if (argsString.Contains("|"))
                    {
                        string[] argsList = argsString.Split('|');
                        string eventName = argsList[0];
                        for (int i = 1; i < argsList.Length; i++)
                        {
                            // Pairs that do not split into exactly two parts, such as "a:b:c" or
                            // "flag", are skipped; a repeated key makes Dictionary.Add throw.
                            var index = argsList[i].Split(':');
                            if (index.Length == 2)
                            {
                                dic.Add(index[0], index[1]);
                            }
                        }
                        MetricCollection.Instance.EventReport(eventName, dic, false);
                    }
                    break;

                // Lets a client start the service work only if the pipe server has not been
                // created yet.
                case TransDataType.Start:
                    {
                        if (namedPipeServerPort == null)
                        {
                            Start();
                        }
                        break;
                    }
                // "old" selects backup mode; "new" and any other string fall back to restore mode.
                case TransDataType.OldNewMode:
                    {
                        string strTemp = args.ToString();
                        MIGRATE_MODE migrate_mode = MIGRATE_MODE.kMigrateModeRestore;
                        if (strTemp == "new")
                        {
                            migrate_mode = MIGRATE_MODE.kMigrateModeRestore;
                        }
                        else if (strTemp == "old")
                        {
                            migrate_mode = MIGRATE_MODE.kMigrateModeBackup;
                        }
                        Page_PCRecognition.Instance.SetMigrateMode(migrate_mode);
                        break;
                    }

                // Keeps the key as a SecureString, initialises the backup session service with it
                // and then starts a background thread for the slower manager setup so the
                // dispatcher returns promptly.
                case TransDataType.GetShareKey:
                    CoreManager.Instance.SecureShareKey = SecureStringHelper.GetSecureStringFromPlaintring(args.ToString());
                    TransferSessionBackupService.Instance.Init(args.ToString(), DataMigration.Model.PublicData.RestoreAppId, DataMigration.Model.PublicData.Instance.PCMProgramDataPath,
                        (bool canConnectedToDB) =>
                    {
                        //init success
                        bool isSessionWillPersistent = !canConnectedToDB;
                        PublicData.Instance.isSearchInLoginEvent = true;
                        Page_NewPCTransfer.Instance.SearchBackupSessionHeader(isSessionWillPersistent);   //refreshbackup session data
                    });

                    // A background thread does not keep the process alive at shutdown;
                    // HandleIdData receives the key and app id joined as "key|appId".
                    System.Threading.Thread idThread = new System.Threading.Thread(HandleIdData);
                    idThread.IsBackground = true;
                    idThread.Start($"{args.ToString()}|{DataMigration.Model.PublicData.RestoreAppId}");
                    break;

                // Same teardown as a disconnect plus stopping discovery, so the client can start a
                // fresh new-PC discovery from a clean state.
                case TransDataType.RetriveNewPCDiscoverList:
                    ViewModelLocator.NewPCTransferEx.CancelDownloadCommand.Execute(null);
                    Page_NewPCDiscovery.Instance.Reset();
                    ViewModelLocator.NewPCTransferEx.DisconnectCommand.Execute(null);
                    ViewModelLocator.Discover.StopCommand.Execute(null);
                    ViewModelLocator.OldPCTransfer.StopCommand.Execute(null);
                    break;
                case TransDataType.OldPCShareKey:
                    // "pc" maps to enum value 0; every other string maps to value 1.
                    DataMigration.MIGRATE_PEER_TYPE type1 = (DataMigration.MIGRATE_PEER_TYPE)((args.ToString() == "pc") ? 0 : 1);
                    Page_PCPeerChoose.Instance.SetPCPeerType(type1);
                    break;
                case TransDataType.SharedKeyForDiscovery:
                    Logger.Debug("DMService receive new Pincode");
                    CoreManager.Instance.SecureShareKeyForDiscovery = SecureStringHelper.GetSecureStringFromPlaintring(args.ToString());
                    break;
                // Maps each "PageName_Show" or "PageName_Hide" string to the matching singleton
                // page; unrecognised strings are ignored.
                case TransDataType.PageDisplay:
                    if (args.ToString() == "PCRecognitionPage_Show")
                    {
                        Page_PCRecognition.Instance.ShowPage();
                    }
                    else if (args.ToString() == "OldPCReadyPage_Show")
                    {
                        Page_OldPCReady.Instance.ShowPage();
                    }
                    else if (args.ToString() == "OldPCReadyPage_Hide")
                    {
                        Page_OldPCReady.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCDiscoveryPage_Show")
                    {
                        Page_NewPCDiscovery.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCDiscoveryPage_Hide")
                    {
                        Page_NewPCDiscovery.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCScanPage_Show")
                    {
                        Page_NewPCScanPage.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCScanPage_Hide")
                    {
                        Page_NewPCScanPage.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCFileChoose_Show")
                    {
                        Page_NewPCFileChoose.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCFileChoose_Hide")
                    {
                        Page_NewPCFileChoose.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCTransferPage_Show")
                    {
                        // Clears the retry flag before showing the transfer page and resets the
                        // result page, so a new transfer does not inherit results from an earlier
                        // retry.
                        PublicData.Instance.RetrySession = false;
                        Page_NewPCTransfer.Instance.ShowPage();
                        Page_NewPCFileTransferResult.Instance.ResetPage();
                    }
                    else if (args.ToString() == "NewPCTransferPage_Hide")
                    {
                        Page_NewPCTransfer.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCTransferResultPage_Show")
                    {
                        Page_NewPCFileTransferResult.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCTransferResultPage_Hide")
                    {
                        Page_NewPCFileTransferResult.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCPeerChoosePage_Show")
                    {
                        Page_NewPCPeerChoose.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCPeerChoosePage_Hide")
                    {
                        Page_NewPCPeerChoose.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCCloudSignInPage_Show")
                    {
                        Page_NewPCDropboxSignIn.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCCloudSignInPage_Hide")
                    {
                        Page_NewPCDropboxSignIn.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCCloudGuidePage_Show")
                    {
                        Page_NewPCDropboxGuide.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCCloudGuidePage_Hide")
                    {
                        Page_NewPCDropboxGuide.Instance.HidePage();
                    }
                    break;
                case TransDataType.FileChooseFinished:
                    Page_NewPCFileChoose.Instance.ChooseFinish();
                    break;
                case TransDataType.FileListRequest:
                    // Only ID and Category are copied into a fresh item, so any other fields in
                    // the client's JSON do not reach the file choose page.
                    FileList_Item fileItem = JsonHelper.FromJson<FileList_Item>((string)args);
                    FileList_Item param = new FileList_Item();
                    param.ID = fileItem.ID;
                    param.Category = fileItem.Category;
                    Page_NewPCFileChoose.Instance.GetFileList(param);
                    break;
                case TransDataType.FileChooseChanged:
                    // Same pattern as FileListRequest but also carries the Checked state for the
                    // selection change.
                    FileList_Item fileChoose = JsonHelper.FromJson<FileList_Item>((string)args);
                    FileList_Item param2 = new FileList_Item();
                    param2.ID = fileChoose.ID;
                    param2.Category = fileChoose.Category;
                    param2.Checked = fileChoose.Checked;
                    Page_NewPCFileChoose.Instance.SelectFile(param2);
                    break;
                case TransDataType.TransferTotalSize:
                    Page_NewPCScanPage.Instance.SpeedTestRequest();
                    break;
                case TransDataType.RecoverSessionTotalSizeRequest:
                    DataMigration.NamedPipeProtocol.BackupSessionInfo lastBackupSession = DataMigration.Model.PublicData.Instance.LastBackupSession;
                    // For a recovered session the total is not recomputed; the
                    // customised-migration flag is taken from the saved session instead.
                    if (lastBackupSession != null && lastBackupSession.IsRecover)
                    {
                        //Retry session, get the backed file list in session
                        DataMigration.Model.PublicData.Instance.FilesChosenInCustomMigration = lastBackupSession.IsCustomizeMigration;
                    }
                    else
                    {
                        Page_NewPCScanPage.Instance.TransferTotalSizeRequest();
                    }
                    break;
                // Both report types share one handler, which tells them apart by the pipeType it
                // is passed.
                case TransDataType.NewPCTransferProgressReport:
                case TransDataType.NewPCTransferFailureReport:
                    Page_NewPCFileTransferResult.Instance.OnReceivePipeMessage(pipeType, args);
                    break;
                case TransDataType.CreateRetrySessionByResult:
                    Page_NewPCFileTransferResult.Instance.OnReceiveCreateRetrySession(args);
                    break;
                case TransDataType.AbortRetryRequest:
                    Page_NewPCFileTransferResult.Instance.OnReceiveAbortRetryCommand(args);
                    break;
                case TransDataType.ResumeTransfer:
                    Page_NewPCTransfer.Instance.ResumeTransfer();
                    break;
                case TransDataType.PauseTransfer:
                    Page_NewPCTransfer.Instance.PauseTransfer();
                    break;
                case TransDataType.CancelTransfer:
                    Page_NewPCTransfer.Instance.CancelTransfer();
                    break;
                case TransDataType.UserChoseBackupSession:
                    Page_NewPCTransfer.Instance.OnUserChooseToRecoverBackupSessionCmd(args);
                    break;
                case TransDataType.BackupSessionUnMatchedTargetMachine:
                    Page_NewPCDiscovery.Instance.OnBackupSessionUnmatchedTargetMachineResponse(args);
                    break;
                // Picks the space check: a recovered session checks via its loaded backup session,
                // a customised migration via the file choose page, and a fast migration via the
                // scan page.
                case TransDataType.CMCheckAppStorage:
                    DataMigration.NamedPipeProtocol.BackupSessionInfo lastBackupSession1 = DataMigration.Model.PublicData.Instance.LastBackupSession;
                    if (lastBackupSession1 != null && lastBackupSession1.IsRecover)
                    {
                        ViewModelLocator.NewPCTransferEx.LoadBackupSessionAndCheckSpace();
                    }
                    else
                    {
                        if (DataMigration.Model.PublicData.Instance.IsCustomizeMigration)
                        {
                            Page_NewPCFileChoose.Instance.CheckSpace();
                        }
                        else
                        {
                            Page_NewPCScanPage.Instance.CheckSpace();
                        }
                    }
                    break;
                case TransDataType.DelegateSharekey:
                    // bool.Parse accepts only "True" or "False" in any letter case and throws on
                    // any other payload.
                    DataMigration.Model.PublicData.CheckedSetting = bool.Parse(args.ToString());
                    break;
                // Ignored while a backup session is being recovered; otherwise marks the migration
                // as fast, not customised, before validating the payload.
                case TransDataType.FastMigrationChosen:
                    if ((DataMigration.Model.PublicData.Instance.LastBackupSession != null) && (DataMigration.Model.PublicData.Instance.LastBackupSession.IsRecover))
                    {
                        break;
                    }
                    if (args != null)
                    {
                        DataMigration.Model.PublicData.Instance.IsCustomizeMigration = false;
                        string fastMigrationConfiguration = args.ToString();
                        if (!string.IsNullOrEmpty(fastMigrationConfiguration))
                        {
                            string[] fastMigrationConfigurationList = fastMigrationConfiguration.Split('|');
                            // Needs exactly three fields, each "yes" for true; "yes|no|yes"
                            // selects recent files, skips system folder files and selects system
                            // settings.
                            if ((fastMigrationConfigurationList != null) && (fastMigrationConfigurationList.Length == 3))
                            {
                                DataMigration.Model.PublicData.Instance.RecentFilesChosenInFastMigration = !string.IsNullOrEmpty((fastMigrationConfigurationList[0]))
                                    && (fastMigrationConfigurationList[0] == "yes") ? true : false;
                                DataMigration.Model.PublicData.Instance.SystemFolderFilesChosenInFastMigration = !string.IsNullOrEmpty((fastMigrationConfigurationList[1]))
                                    && (fastMigrationConfigurationList[1] == "yes") ? true : false;
                                DataMigration.Model.PublicData.CheckedSetting = !string.IsNullOrEmpty((fastMigrationConfigurationList[2]))
                                    && (fastMigrationConfigurationList[2] == "yes") ? true : false;

                                Logger.Info($"ServiceMain.NamedPipeServerPort_callbackToService: RecentFiles[{DataMigration.Model.PublicData.Instance.RecentFilesChosenInFastMigration}], SystemFolderFiles[{DataMigration.Model.PublicData.Instance.SystemFolderFilesChosenInFastMigration}], SystemSettings[{DataMigration.Model.PublicData.CheckedSetting}]");

                                // The original, unparsed string is forwarded to the scan page.
                                Page_NewPCScanPage.Instance.SendFastMigrationChosen(fastMigrationConfiguration);
                            }
                            else
                            {
                                LogHelper.LogError(Logger, "ServiceMain.NamedPipeServerPort_callbackToService invalid args for mesage 'FastMigrationChosen'");
                            }
                        }
                        else
                        {
                            LogHelper.LogError(Logger, "ServiceMain.NamedPipeServerPort_callbackToService args empty for mesage 'FastMigrationChosen'");
                        }
                    }
                    else
                    {
                        LogHelper.LogError(Logger, "ServiceMain.NamedPipeServerPort_callbackToService args empty for mesage 'FastMigrationChosen'");
                    }
                    break;
                case TransDataType.CheckUpdate:
                    Update.AppUpdate.Instance.CheckUpdateFromServer();
                    break;
                case TransDataType.GetServerUpdateLocally:
                    Update.AppUpdate.Instance.CheckUpdateLocally();
                    break;
                case TransDataType.InstallApp:
                    Update.AppUpdate.Instance.LaunchInstaller(args.ToString());
                    break;
                case TransDataType.DownloadNewServer:
                    {
                        string serverDownloadUrl = args.ToString();
                        // The Uri constructor throws on a malformed URL; the file name comes from
                        // the path part, so ".../pkg/setup.exe?v=2" gives "setup.exe".
                        var u = new Uri(serverDownloadUrl);
                        String fileName = Path.GetFileName(u.LocalPath);
                        string localDirForServer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            @"Evritra\MigrationAssistant\Update");
                        // The download target is a fixed Update folder under the common
                        // application data folder; a URL whose path ends in '/' yields an empty
                        // file name and reaches the throw below.
                        if (!string.IsNullOrEmpty(localDirForServer) && !string.IsNullOrEmpty(fileName))
                        {
                            string serverDownloadedFile = Path.Combine(localDirForServer, fileName);
                            Update.AppUpdate.Instance.LaunchUpdateFromServer(serverDownloadUrl, serverDownloadedFile);
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }
                    }
                    break;

                // Lighter than RetriveNewPCDiscoverList: only discovery is reset and the new-PC
                // connection dropped.
                case TransDataType.NewPCCancelDownload:
                    Page_NewPCDiscovery.Instance.Reset();
                    ViewModelLocator.NewPCTransferEx.DisconnectCommand.Execute(null);
                    break;
                case TransDataType.ShowPCSpeedTestView:
                    Page_NewPCScanPage.Instance.Scan();
                    break;
                case TransDataType.SendDropboxToken:
                    // Expects exactly two '|' fields passed in order to SetOauthInfo; any other
                    // count is ignored without a reply.
                    string[] accountInfo = ((string)args).Split('|');
                    if (accountInfo.Length != 2)
                    {
                        break;
                    }
                    Page_NewPCDropboxSignIn.Instance.SetOauthInfo(accountInfo[0], accountInfo[1]);
                    break;
                case TransDataType.DownloadDropboxClient:
                    Page_NewPCDropboxSignIn.Instance.DownloadAndInstallDropboxClient();
                    break;
                case TransDataType.StartDropboxClient:
                    Page_NewPCDropboxGuide.Instance.LaunchDropboxClient();
                    break;
                case TransDataType.UserName:
                    // Replies with the user name of the account this process runs under.
                    namedPipeServerPort.SendMessage((int)TransDataType.UserName, Environment.UserName);
                    break;
                case TransDataType.PCInfo:
                    SendPCInfoToClient();
                    break;
                case TransDataType.InstallRetryDropbox:
                    Page_NewPCDropboxGuide.Instance.RetryInstallDropbox();
                    break;
                case TransDataType.CheckUpdateStateRequest:
                    Update.AppUpdate.Instance.QueryUpdateStateInfo();
                    break;
                case TransDataType.PeerIpListInfo:
                    // Payload is a JSON array of unsigned integers that replaces the discovery's
                    // peer IP list.
                    MigrationTool.Discovery.Discovery.LANDiscovery.Instance.PeerIpListInfo = JsonHelper.FromJson<List<uint>>(args.ToString());
                    break;
                default:
                    break;
            }
            return;
        }

        /// <summary>
        /// Runs on the background thread started for GetShareKey; paras[0] is the key and paras[1]
        /// the app id, and the migration manager is initialised before the backup helper that uses
        /// them.
        /// </summary>
        private void HandleIdData(object obj)
        {
            string[] paras = obj.ToString().Split('|');
            DataMigration.MigrationManagerCaller.Instance().Init(DataMigration.Model.PublicData.RestoreAppId);
            TransferSessionBackupService.Instance.InitHelper(paras[0], paras[1]);
        }

        private void SendMessage()
        {
        }

        /// <summary>
        /// Removes the legacy working folder, protects the current data and quality-stats folders,
        /// preloads components, then checks for updates once immediately and again on every timer
        /// tick.
        /// </summary>
        private void Init()
        {
            string oldDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Evritra\MigrationAssistant");
            string newDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Evritra\MigrationAssistant\Migration");
            string newDataPathForQualityTest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Evritra\MigrationAssistant\QualityStats");
            //Remove migration working directory if it exists in old version
            if (Directory.Exists(oldDataPath))
            {
                //we need check the permission, otherwise, we may clear out Process Monitor log file, which will block monitoring log writing
                if (KnownFolders.ValidateDirPermission(oldDataPath))
                {
                    CoreLongPathHelper.Instance.ClearDirectory(oldDataPath);
                    Directory.Delete(oldDataPath, true);
                }
            }
            if (!string.IsNullOrEmpty(newDataPath))
            {
                KnownFolders.ProtectFolder(newDataPath);
            }
            if (!string.IsNullOrEmpty(newDataPathForQualityTest))
            {
                KnownFolders.ProtectFolder(newDataPathForQualityTest);
            }
            //Pre load third part Dll
            PreLoadDll();

            //checkupdate
            Update.AppUpdate.Instance.CheckUpdateFromServerAndSave();
            // Elapsed runs on a thread-pool thread; calling Init again would attach a second
            // handler and double the checks.
            updateCheckTimer.Elapsed +=
                (sender, args) =>
                {
                    Update.AppUpdate.Instance.CheckUpdateFromServerAndSave();
                };
            updateCheckTimer.Start();
        }

        /// <summary>
        /// Touches SQLite support, the OS settings manager and the NewPCTransferEx view model only
        /// for their side effects, so loading and construction cost is paid at startup rather than
        /// on the first pipe command; the created objects are discarded.
        /// </summary>
        private void PreLoadDll()
        {
            TransferSessionBackupService.Instance.PreloadSQLite();

            DataMigration.OSSettings.MigrationManager tempMgr = new DataMigration.OSSettings.MigrationManager();
            var x = ViewModelLocator.NewPCTransferEx;
        }

        private void SendPCInfoToClient()
        {
            // Reply format is "user|model|osVersion", three '|'-separated fields the client splits
            // in that order.
            namedPipeServerPort.SendMessage((int)TransDataType.PCInfoResponse,
                $"{Environment.UserName}|{ComputerSystemHelper.GetModel()}|{ComputerSystemHelper.GetOS_Version()}");
        }

        /// <summary>
        /// Disposes designer components only on an explicit dispose, then lets ServiceBase release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName is the name ServiceBase reports to the service control manager.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }
    }
}
