/*
 * Hosts the background service that owns the named pipe to the desktop client and turns each
 * incoming pipe command into a call on the page singletons, view models, USB, update and metrics
 * services. Start creates the pipe server, wires its connect, receive, disconnect and status
 * events, starts it, then runs Init to protect the data folders and preload heavy components. Each
 * connecting process has its executable's signature checked before it may talk, and a client
 * disconnect resets discovery and transfer state. Commands arrive as an integer TransDataType plus
 * an argument object, usually a string with '|' separated fields or JSON. Replies go back through
 * the same static server with SendMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using NLog;
using DataMigration;
using DataMigration.OSSettings;
using DataMigration.NamedPipeProtocol;
using DMigration.NamedPipeProtocol;
using DataMigration.ViewModel;
using System.IO;
using DataMigration.Model;
using MigrationTool.Transfer;
using MigrationTool.Transfer.Helper;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities;
using MigrationTool.Transfer.Core;
using dmService.Pages;
using System.Security.Cryptography.X509Certificates;
using MigrationTool.Transfer.Services;
using CommonModel.Models;
using Newtonsoft.Json;
using dmService.Model;
using dmService.Pages.New;
using dmService.ViewModel.USB;
using MigrationTool.Discovery.Discovery;
using MigrationPipe;
using ProcessHelper = MigrationPipe.ProcessHelper;
using DataMigration.NativeAPI;
using dmService.Pages.Old;
using dmService.Services;
using dmService.Update;
using dmService.UserAccount;

namespace dmService
{
    public class ServiceMain : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Static so every handler, the lambdas in the dispatcher and OnStop share one server. It
        /// is null until Start runs, so OnStop and any reply path depend on Start having run first.
        /// </summary>
        public static CommandPipeServer namedPipeServerPort;
        /// <summary>
        /// 48 hours between update checks; it is only used by the arithmetic in the constructor.
        /// </summary>
        private const int updateCheckIntervalInHours = 48;
        /// <summary>
        /// Client id passed to MigrationManagerCaller and TransferSessionBackupService during
        /// authentication and backup-session setup.
        /// </summary>
        private const string LENOVOID_CLIENT_ID = "YOUR_CLIENT_ID";
        private System.ComponentModel.IContainer components;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Decides whether a pipe client's executable may connect, based only on the trust status
        /// reported by FileValidator.
        /// </summary>
        public class SignatureVerification
        {
            /// <summary>
            /// Null or empty paths return false without calling the validator; any status other
            /// than Trusted, including a failed lookup that yields another status, also returns
            /// false.
            /// </summary>
            public static bool IsEvritraSignature(string filePath)
            {
                if (String.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                var ts = Evritra.CertificateValidation.FileValidator.GetTrustStatus(filePath);
                if (ts != Evritra.CertificateValidation.TrustStatus.Trusted)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// InitializeComponent only sets ServiceName; the pipe and services are not created here
        /// but in Start, called from OnStart.
        /// </summary>
        public ServiceMain()
        {
            InitializeComponent();
            Convert.ToDouble(updateCheckIntervalInHours * 60 * 60 * 1000);
        }

        /// <summary>
        /// The service controller calls this; all real startup lives in Start so the
        /// Data_StartService command can run the same sequence.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Start();
        }


        /// <summary>
        /// Only logs the exception; the handler does not keep the process alive, since the runtime
        /// still ends it after an unhandled exception.
        /// </summary>
        protected void APP_Domain_UnHandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            LogHelper.LogError(e, "AppDomain.UnhandledException catch exception!!!!");
        }

        /// <summary>
        /// View models are cleaned up before the pipe stops, so no pipe traffic is refused while
        /// they shut down; namedPipeServerPort must have been set by Start or this throws.
        /// </summary>
        protected override void OnStop()
        {
            ViewModelLocator.Cleanup();
            namedPipeServerPort.Stop();
        }

        /// <summary>
        /// 每次有pipeClient进来时，运行此函数，进行签名验证。非法调用直接返回，不使用Pipe进行通信。
        /// </summary>
        /// <param name="connection"></param>
        public void NamedPipeServerPort_VerifyClientConnection(NamedPipeConnection<CommandMessage, CommandMessage> connection)
        {
            // Runs from the OnClientPreConnect event before any message is read. When
            // ClientProcessId is 0 the method changes nothing, so IsConnectionAllowed keeps
            // whatever value the pipe server gave it.
            LogHelper.Logger.Error("NamedPipeServerPort_VerifyClientConnection entered");
            uint nprocID = connection.ClientProcessId;
            if( nprocID != 0)
            {
                // The full image path of the client process is what gets signature-checked, so the
                // decision depends on the file on disk, not on the process name.
                string proFilePath = ProcessHelper.getFullNameByPid(nprocID);
                LogHelper.Logger.Error("proFilePath = {0};  nprocID = {1}", proFilePath, nprocID);
                connection.IsConnectionAllowed = SignatureVerification.IsEvritraSignature(proFilePath);
                if(!connection.IsConnectionAllowed)
                {
                    // A rejected client is reported as a halt reason with argument
                    // CertificateVerifyFailed and value 1; the last argument false is passed
                    // unchanged to EventReport.
                    MetricCollection.Instance.EventReport(MetricCollection.EventNames.MigrateHaultAndFailedReason.ToString(),
                      new Dictionary<string, string>() { { MetricCollection.KeyName.EventArgument.ToString(), "CertificateVerifyFailed" },
                                                            { MetricCollection.KeyName.EventValue.ToString(), "1" },
                                                            { MetricCollection.KeyName.AccountInfo.ToString(), "" },
                                                            { MetricCollection.KeyName.IsSuccess.ToString(), "success" } }, false);
                }
                LogHelper.Logger.Error(" connection.IsConnectionAllowed = {0}", connection.IsConnectionAllowed);
            }
        }

        public void Start()
        {
            // Each call adds another UnhandledException handler; Data_StartService calls Start only
            // while no pipe server exists.
            System.AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(APP_Domain_UnHandledException);
            // A second Start replaces this static reference with a new server; the earlier server
            // object is not stopped here.
            namedPipeServerPort = new CommandPipeServer("evritra.dmigration");
            // All four handlers are attached before Start so the first connection, the
            // verification hook and the pipe-creation status are never missed.
            namedPipeServerPort.OnReceiveMessage += new MessageReceivedHandler(NamedPipeServerPort_callbackToService);
            namedPipeServerPort.OnClientDisconnect += NamedPipeServerPort_OnClientDisconnect;
            namedPipeServerPort.OnClientPreConnect += NamedPipeServerPort_VerifyClientConnection;
            namedPipeServerPort.OnStartingServerStatus += NamedPipeServerPort_OnCreatePipeResult;
            namedPipeServerPort.Start();
            // Init runs after the pipe is listening, so commands can arrive while folders are
            // still being protected and DLLs preloaded.
            Init();
        }
        
        private void NamedPipeServerPort_OnClientDisconnect()
        {
            Logger.Trace("NamedPipeServerPort_OnClientDisconnect entered");
            // Other components get the global disconnect event first, then this class resets its
            // own pages and transfers.
            GlobalEvents.Instance.FirePipeDisconnectedEvent();
            OnPipeDisconnect();
        }

        private void NamedPipeServerPort_OnCreatePipeResult(bool success)
        {
            // Without the pipe the service can receive no commands, so a failed creation ends the
            // whole process with exit code -1 rather than running uselessly.
            if (!success)
            {
                Logger.Error("failed to create pipe in server side");
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Returns the service to an idle state after the client leaves: both new-PC pages are
        /// reset, the peer connection and any download are dropped, an old-PC transfer is stopped,
        /// and the LAN peer list is cleared so the next session starts with none.
        /// </summary>
        private void OnPipeDisconnect()
        {
            Page_NewPCDiscovery.Instance.Reset();
            Page_NewPCTransfer.Instance.Reset();
            ViewModelLocator.NewPCTransferEx.DisconnectCommand.Execute(null);
            ViewModelLocator.NewPCTransferEx.CancelDownloadCommand.Execute(null);
            ViewModelLocator.OldPCTransfer.StopCommand.Execute(null);
            LANDiscovery.Instance.PeerIpListInfo = null;
        }

        /// <summary>
        /// Single dispatcher for every pipe command. type is cast to TransDataType; args is usually
        /// a string and many cases call args.ToString() or cast it to string; the pipe hands a
        /// missing argument on as an empty string. Types without a case fall to USBRouter in the default branch.
        /// </summary>
        private void NamedPipeServerPort_callbackToService(int type, object args)
        {
            DMigration.NamedPipeProtocol.TransDataType receivedType = (DMigration.NamedPipeProtocol.TransDataType)type;
            // These four types carry keys, pin codes or passwords, so their arguments are logged
            // as *** instead of their text.
            bool isSecretArgs = receivedType == TransDataType.Data_Auth
                || receivedType == TransDataType.Data_USBEncryptKeyAndSalt
                || receivedType == TransDataType.Data_Discovery_PinCode
                || receivedType == TransDataType.Data_CheckPassword;
            Logger.Debug("maService received pipe command; type: {0}, args:{1}", receivedType, isSecretArgs ? "***" : args?.ToString());
            switch ((TransDataType)type)
            {
                case TransDataType.Data_MigrateAssisantVersion:
                    PublicData.Instance.AppVersion = args.ToString();
                    break;
                case TransDataType.Data_CollectMetricEvents:
                    // Expected form is EventName|Key:Value|Key:Value. For
                    // "Start|EventValue:1|AccountInfo:QUJD" the event is Start, EventValue maps to
                    // 1, and AccountInfo is Base64-decoded when that succeeds or kept raw when it
                    // does not. A string without '|' reports nothing.
                    Dictionary<string, string> eventRecord = new Dictionary<string, string>();

                    string receiveString = args.ToString();
                    if (receiveString.Contains("|"))
                    {
                        string[] sParams = receiveString.Split('|');

                        string eventName = sParams[0];
                        for (int i = 1; i < sParams.Length; i++)
                        {
                            // Pairs that do not split into exactly two parts, such as a value
                            // containing ':' or a bare key, are skipped. A repeated key makes
                            // Dictionary.Add throw ArgumentException.
                            string[] arr = sParams[i].Split(':');
                            if (arr.Length == 2)
                            {
                                if (arr[0] == MetricCollection.KeyName.AccountInfo.ToString())
                                {
                                    string tmpStr = null;
                                    if (MetricCollection.Instance.TryConvertBase64StringToString(arr[1], out tmpStr))
                                    {
                                        eventRecord.Add(arr[0], tmpStr);
                                    }
                                    else
                                    {
                                        eventRecord.Add(arr[0], arr[1]);
                                    }
                                }
                                else
                                {
                                    eventRecord.Add(arr[0], arr[1]);
                                }
                            }
                        }

                        MetricCollection.Instance.EventReport(eventName, eventRecord, false);
                    }
                    break;
                case TransDataType.Data_StartService:
                    if (namedPipeServerPort == null)
                    {
                        Start();
                    }
                    break;
                case TransDataType.Data_MigrateMode:
                    {
                        string s = args.ToString();
                        // Restore is the default, so "new" and any unknown string both pick
                        // restore mode; only "old" selects backup.
                        MIGRATE_MODE mm = MIGRATE_MODE.kMigrateModeRestore;
                        if (s == "new")
                        {
                            mm = MIGRATE_MODE.kMigrateModeRestore;
                        }
                        else if (s == "old")
                        {
                            mm = MIGRATE_MODE.kMigrateModeBackup;
                        }
                        Page_PCRecognition.Instance.SetMigrateMode(mm);
                        break;
                    }
                // Clears CryptoKeyUpdated, stores the shared key as a SecureString on CoreManager,
                // then runs HandleIdData on a background thread so the pipe callback returns
                // without waiting for MigrationManagerCaller.Init.
                case TransDataType.Data_Auth:
                    PublicData.Instance.CryptoKeyUpdated = false;
                    var savekey = SecureStringHelper.GetSecureStringFromPlaintring(args.ToString());
                    CoreManager.Instance.SecureShareKey = savekey;
                    var data = new Thread(new ParameterizedThreadStart(HandleIdData)) { IsBackground = true };
                    data.Start($"{args.ToString()}|{LENOVOID_CLIENT_ID}");
                    break;

                case TransDataType.Data_USBEncryptKeyAndSalt:
                    // args must be a JSON string here; the (string) cast throws for any other
                    // type. Key and Salt must both be non-empty, otherwise the stored USB key and
                    // salt are cleared to null, so an incomplete payload leaves no key from an
                    // earlier session.
                    EncryptKeyInfo keyAndSalt = JsonHelper.FromJson<EncryptKeyInfo>((string)args);
                    if (keyAndSalt != null)
                    {
                        if (!string.IsNullOrEmpty(keyAndSalt.Key) && !string.IsNullOrEmpty(keyAndSalt.Salt))
                        {
                            PublicData.Instance.USBEncryptKey = SecureStringHelper.GetSecureStringFromPlaintring(keyAndSalt.Key);
                            PublicData.Instance.Salt = keyAndSalt.Salt;
                            // The encrypted backup service is initialised with the SecureString
                            // just stored, not with the plain key text.
                            USBEncryptedMigrateTaskBackupService.Instance.Init(PublicData.Instance.USBEncryptKey);
                            SecureStringHelper.DestroyPlainString(args.ToString());
                        }
                        else
                        {
                            PublicData.Instance.USBEncryptKey = null;
                            PublicData.Instance.Salt = null;
                        }
                    }
                    else
                    {
                        PublicData.Instance.USBEncryptKey = null;
                        PublicData.Instance.Salt = null;
                    }
                    break;
                case TransDataType.Data_BackupSessionAndTargetMachineInfo:
                    // InitHelper runs before Init with the same argument string and client id;
                    // Init also gets the program data path and a callback.
                    TransferSessionBackupService.Instance.InitHelper(args.ToString(), LENOVOID_CLIENT_ID);
                    TransferSessionBackupService.Instance.Init(args.ToString(), LENOVOID_CLIENT_ID, PublicData.Instance.PCMProgramDataPath, canConnectedToDB =>
                    {
                        // The callback's flag is inverted: a database that can be connected passes
                        // false to SearchBackupSessionHeader, one that cannot passes true.
                        // isSearchInLoginEvent is set before the search starts.
                        bool isDBIntegrate = !canConnectedToDB;
                        PublicData.Instance.isSearchInLoginEvent = true;
                        Page_NewPCTransfer.Instance.SearchBackupSessionHeader(isDBIntegrate);
                    });
                    break;

                case TransDataType.Data_PeerConnectType:
                    // Only the exact string "pc" selects a PC peer; every other value, including
                    // an empty string, selects a mobile peer.
                    var pt = args.ToString() == "pc" ? MIGRATE_PEER_TYPE.kMigratePeerPC : MIGRATE_PEER_TYPE.kMigratePeerMobile;
                    Page_PCPeerChoose.Instance.SetPCPeerType(pt);
                    break;

                case TransDataType.Data_Discovery_PinCode:
                    Logger.Debug("DMService receive new Pincode");
                    // The pin code for discovery is kept separately from the shared key set by
                    // Data_Auth.
                    CoreManager.Instance.SecureShareKeyForDiscovery = SecureStringHelper.GetSecureStringFromPlaintring(args.ToString());
                    break;

                case TransDataType.Data_PageStateChanged:
                    // Compares args against each known page event in turn; the first match shows
                    // or hides one page and leaves the switch. An unmatched string reaches the
                    // final break and changes nothing.
                    if (args.ToString() == "PCRecognitionPage_Show")
                    {
                        Page_PCRecognition.Instance.ShowPage();
                        break;

                    }
                    if (args.ToString() == "OldPCDiscoveryPage_Show")
                    {
                        Page_OldPCDiscovery.Instance.ShowPage();
                        break;
                    }
                    if (args.ToString() == "OldPCDiscoveryPage_Hide")
                    {
                        Page_OldPCDiscovery.Instance.HidePage();
                        break;
                    }

                    if (args.ToString() == "OldPCReadyPage_Show")
                    {
                        Page_OldPCReady.Instance.ShowPage();
                        break;
                    }
                    if (args.ToString() == "OldPCReadyPage_Hide")
                    {
                        Page_OldPCReady.Instance.HidePage();
                        break;
                    }

                    if (args.ToString() == "NewPCDiscoveryPage_Show")
                    {
                        Page_NewPCDiscovery.Instance.ShowPage();
                        break;

                    }
                    if (args.ToString() == "NewPCDiscoveryPage_Hide")
                    {
                        Page_NewPCDiscovery.Instance.HidePage();
                        break;
                    }

                    if (args.ToString() == "NewPCScanPage_Show")
                    {
                        Page_NewPCScanPage.Instance.ShowPage();
                        break;

                    }
                    if (args.ToString() == "NewPCScanPage_Hide")
                    {
                        Page_NewPCScanPage.Instance.HidePage();
                        break;
                    }


                    if (args.ToString() == "NewPCFileChoose_Show")
                    {
                        Page_NewPCFileChoose.Instance.ShowPage();
                        break;

                    }
                    if (args.ToString() == "NewPCFileChoose_Hide")
                    {
                        Page_NewPCFileChoose.Instance.HidePage();
                        break;
                    }

                    if (args.ToString() == "NewPCTransferPage_Show")
                    {
                        // Showing the transfer page clears RetrySession and resets the result
                        // page, so a new transfer never starts with leftover retry state or an old
                        // result.
                        PublicData.Instance.RetrySession = false;
                        Page_NewPCTransfer.Instance.ShowPage();
                        Page_NewPCFileTransferResult.Instance.ResetPage();
                        break;

                    }
                    if (args.ToString() == "NewPCTransferPage_Hide")
                    {
                        Page_NewPCTransfer.Instance.HidePage();
                        break;
                    }

                    if (args.ToString() == "NewPCTransferResultPage_Show")
                    {
                        Page_NewPCFileTransferResult.Instance.ShowPage();
                        break;

                    }
                    if (args.ToString() == "NewPCTransferResultPage_Hide")
                    {
                        Page_NewPCFileTransferResult.Instance.HidePage();
                        break;
                    }

                    if (args.ToString() == "NewPCPeerChoosePage_Show")
                    {
                        Page_NewPCPeerChoose.Instance.ShowPage();
                        break;
                    }
                    if (args.ToString() == "NewPCPeerChoosePage_Hide")
                    {
                        Page_NewPCPeerChoose.Instance.HidePage();
                        break;
                    }
                    if (args.ToString() == "NewPCCloudSignInPage_Show")
                    {
                        Page_NewPCDropboxSignIn.Instance.ShowPage();
                        break;
                    }
                    if (args.ToString() == "NewPCCloudSignInPage_Hide")
                    {
                        Page_NewPCDropboxSignIn.Instance.HidePage();
                        break;
                    }
                    if (args.ToString() == "NewPCCloudGuidePage_Show")
                    {
                        Page_NewPCDropboxGuide.Instance.ShowPage();
                        break;
                    }
                    if (args.ToString() == "NewPCCloudGuidePage_Hide")
                    {
                        Page_NewPCDropboxGuide.Instance.HidePage();
                        break;
                    }
                    // These two events drive Page_NewPCDropboxGuide, the same page as the cloud
                    // guide events above.
                    if (args.ToString() == "DropboxFeedbackSelectionPage_Show")
                    {
                        Page_NewPCDropboxGuide.Instance.ShowPage();
                        break;
                    }
                    if (args.ToString() == "DropboxFeedbackSelectionPage_Hide")
                    {
                        Page_NewPCDropboxGuide.Instance.HidePage();
                        break;
                    }


                    break;

                case TransDataType.Data_StartChooseFile:
                    Page_NewPCFileChoose.Instance.ChooseFinish();
                    break;

                case TransDataType.Data_DataFilesList:
                    {
                        // Only ID and Category are copied into a fresh item, so any other fields
                        // in the JSON are not passed to GetFileList. args must be a string for the
                        // cast to succeed.
                        FileList_Item f = JsonHelper.FromJson<FileList_Item>((string)args);
                        FileList_Item par = new FileList_Item();
                        par.ID = f.ID;
                        par.Category = f.Category;
                        Page_NewPCFileChoose.Instance.GetFileList(par);
                    }
                    break;

                case TransDataType.Data_SelectFile:
                    {
                        // Same copy as the file-list case, plus Checked, so SelectFile sees only
                        // the item identity and its new check state.
                        FileList_Item f = JsonHelper.FromJson<FileList_Item>((string)args);
                        FileList_Item par = new FileList_Item();
                        par.ID = f.ID;
                        par.Category = f.Category;
                        par.Checked = f.Checked;
                        Page_NewPCFileChoose.Instance.SelectFile(par);
                    }
                    break;

                case TransDataType.Data_SelectedFilesSizeRequest:
                    Page_NewPCFileChoose.Instance.SelectedFilesSizeRequest();
                    break;

                case TransDataType.Data_SelectedSettingsSizeRequest:
                    Page_NewPCFileChoose.Instance.SelectedSettingsSizeRequest();
                    break;

                case TransDataType.Data_SpeedRequest:
                    Page_NewPCFileChoose.Instance.SpeedTestRequest();
                    break;

                case TransDataType.Data_SelectedFilesTotalSize:
                    // When a backup session is being recovered the custom-migration flag comes
                    // from that session and no size request is made; otherwise the file-choose
                    // page computes the total transfer size.
                    BackupSessionInfo lastBackupSession = PublicData.Instance.LastBackupSession;
                    if (lastBackupSession != null && lastBackupSession.IsRecover)
                    {
                        PublicData.Instance.FilesChosenInCustomMigration = lastBackupSession.IsCustomizeMigration;
                    }
                    else
                    {
                        Page_NewPCFileChoose.Instance.TransferTotalSizeRequest();
                    }
                    break;

                case TransDataType.Data_TransferResultData:
                case TransDataType.Data_ExceptionHandler:
                    Page_NewPCFileTransferResult.Instance.OnReceivePipeMessage(((TransDataType)type), args);
                    break;

                case TransDataType.Data_CreateRetrySessionOnTransferComplete:
                    Page_NewPCFileTransferResult.Instance.OnReceiveCreateRetrySession(args);
                    break;

                case TransDataType.Data_AbortRetryOnTransferComplete:
                    Page_NewPCFileTransferResult.Instance.OnReceiveAbortRetryCommand(args);
                    break;

                case TransDataType.Data_ResumeTransfer:
                    Page_NewPCTransfer.Instance.ResumeTransfer();
                    break;

                case TransDataType.Data_PauseTransfer:
                    Page_NewPCTransfer.Instance.PauseTransfer();
                    break;

                case TransDataType.Data_SummaryPageShowWithTransferMore:
                    Page_NewPCTransfer.Instance.TransferMore();
                    break;

                case TransDataType.Data_CancelTransferring:
                    Page_NewPCTransfer.Instance.CancelTransfer();
                    break;

                case TransDataType.Data_BackupSessionDecideToExecuteRecover:
                    Page_NewPCTransfer.Instance.OnUserChooseToRecoverBackupSessionCmd(args);
                    break;

                case TransDataType.Data_BackUpsessionUnmatchedTargetMachineResponse:
                    Page_NewPCDiscovery.Instance.OnBackupSessionUnmatchedTargetMachineResponse(args);
                    break;

                case TransDataType.Data_NewPC_RequestCheckSpace:
                    // A recovered session loads its saved file set and checks space through the
                    // transfer view model; a fresh migration checks space for the current
                    // selection on the file-choose page.
                    BackupSessionInfo lastSession = PublicData.Instance.LastBackupSession;
                    if (lastSession != null && lastSession.IsRecover)
                    {
                        ViewModelLocator.NewPCTransferEx.LoadBackupSessionAndCheckSpace();
                    }
                    else
                    {
                        Page_NewPCFileChoose.Instance.CheckSpace();
                    }
                    break;

                case TransDataType.Data_NewPC_SettingsChanged:
                    // int.Parse throws FormatException on non-numeric text, and the cast to
                    // SettingsType does not check that the number is a defined member.
                    PublicData.Settings = (SettingsType)int.Parse(args.ToString());
                    break;

                case TransDataType.Data_FastMigrationChosen:
                    // During recovery of a backup session the fast-migration choice is ignored
                    // entirely, so the recovered selection is not overwritten.
                    if (PublicData.Instance.LastBackupSession is { IsRecover: true })
                    {
                        break;
                    }

                    if (args != null)
                    {
                        // IsCustomizeMigration is set to false before the argument is validated,
                        // so it stays false even when the format check below fails.
                        PublicData.Instance.IsCustomizeMigration = false;
                        string s = args.ToString();
                        if (!string.IsNullOrEmpty(s))
                        {
                            string[] sTemp = s.Split('|');

                            // Expects exactly three yes/no fields: recent files, system folders,
                            // system settings. For "yes|no|yes" recent files and settings become
                            // true and system folders false; any value other than exactly "yes"
                            // counts as false.
                            if (sTemp != null && sTemp.Length == 3)
                            {
                                PublicData.Instance.RecentFilesChosenInFastMigration = !string.IsNullOrEmpty(sTemp[0]) && sTemp[0] == "yes";
                                PublicData.Instance.SystemFolderFilesChosenInFastMigration = !string.IsNullOrEmpty(sTemp[1]) && sTemp[1] == "yes";
                                PublicData.CheckedSetting = !string.IsNullOrEmpty(sTemp[2]) && sTemp[2] == "yes";
                                Logger.Info($"{nameof(ServiceMain)}.{nameof(NamedPipeServerPort_callbackToService)}: " +
                                    $"RecentFiles[{PublicData.Instance.RecentFilesChosenInFastMigration}], " +
                                    $"SystemFolderFiles[{PublicData.Instance.SystemFolderFilesChosenInFastMigration}], " +
                                    $"SystemSettings[{PublicData.CheckedSetting}]");
                                // The page gets the raw three-field string, not the parsed flags.
                                Page_NewPCScanPage.Instance.SendFastMigrationChosen(s);
                            }
                            else
                            {
                                LogHelper.LogError(Logger, $"{nameof(ServiceMain)}.{nameof(NamedPipeServerPort_callbackToService)} invalid args for mesage 'FastMigrationChosen'");
                            }
                        }
                        else
                        {
                            LogHelper.LogError(Logger, $"{nameof(ServiceMain)}.{nameof(NamedPipeServerPort_callbackToService)} args empty for mesage 'FastMigrationChosen'");
                        }
                    }
                    else
                    {
                        LogHelper.LogError(Logger, $"{nameof(ServiceMain)}.{nameof(NamedPipeServerPort_callbackToService)} args empty for mesage 'FastMigrationChosen'");
                    }
                    break;

                case TransDataType.Data_UpgradeByDownload:
                    // Four update commands: check against the server, check with local files only,
                    // launch an installer already on disk, or download and then launch.
                    AppUpdate.Instance.CheckUpdateFromServer();
                    break;

                case TransDataType.Data_UpgradeWithoutDownload:
                    AppUpdate.Instance.CheckUpdateLocally();
                    break;

                case TransDataType.Data_LaunchLastestInstall:
                    AppUpdate.Instance.LaunchUpdateLocally();
                    break;

                case TransDataType.Data_DowngradeWithAppDownload:
                    AppUpdate.Instance.DownloadAndLaunchUpdate();
                    break;

                case TransDataType.Data_ClearLocalInformation:
                    // A lighter reset than OnPipeDisconnect: only the new-PC discovery page and
                    // the peer connection are cleared; transfers and downloads are left alone.
                    Page_NewPCDiscovery.Instance.Reset();
                    ViewModelLocator.NewPCTransferEx.DisconnectCommand.Execute(null);
                    break;

                case TransDataType.Data_StartScan:
                    Page_NewPCFileChoose.Instance.Scan();
                    break;

                case TransDataType.Data_DropboxOauth:
                    // Expects exactly two '|' fields, which SetOauthInfo receives in order; other
                    // counts are ignored without a reply. The (string) cast throws if args is not
                    // a string.
                    string[] oauth = ((string)args).Split('|');
                    if (oauth.Length == 2)
                    {
                        Page_NewPCDropboxSignIn.Instance.SetOauthInfo(oauth[0], oauth[1]);
                    }
                    break;

                case TransDataType.Data_InstallDropboxClient:
                    Page_NewPCDropboxSignIn.Instance.DownloadAndInstallDropboxClient();
                    break;

                case TransDataType.Data_LaunchDropboxClient:
                    Page_NewPCDropboxGuide.Instance.LaunchDropboxClient();
                    break;

                case TransDataType.Data_RequestUserName:
                    // The reply reuses the request's type code and carries the user name of the
                    // account the service runs under.
                    namedPipeServerPort.SendMessage((int)TransDataType.Data_RequestUserName, System.Environment.UserName);
                    break;
                case TransDataType.Data_RequestPCInfo:
                    SendPCInfoToClient();
                    break;
                case TransDataType.Data_RetryInstallDropbox:
                    {
                        Page_NewPCDropboxGuide.Instance.RetryInstallDropbox();
                        break;
                    }

                case TransDataType.Data_CheckUpdateInNewPCApp:
                    AppUpdate.Instance.QueryUpdateStateInfo();
                    break;

                case TransDataType.Data_LANDiscoveryPeerList:
                    string peerIP = args.ToString();
                    // The argument is a JSON array of unsigned integers; it replaces the whole
                    // peer list that OnPipeDisconnect later sets to null.
                    LANDiscovery.Instance.PeerIpListInfo = JsonHelper.FromJson<List<uint>>(peerIP);
                    break;

                case TransDataType.Data_NewPCTransfer_CheckFileOccupied:
                    Page_NewPCTransfer.Instance.OnCheckFileOccupied(args.ToString());
                    break;

                case TransDataType.Data_NewPCTransfer_IsReady_StartDownload:
                    Page_NewPCTransfer.Instance.OnStartDownload(args.ToString());
                    break;
                case TransDataType.Data_StartSearch:
                    Page_NewPCDiscovery.Instance.StartSearch();
                    break;
                case TransDataType.Data_StopSearch:
                    Page_NewPCDiscovery.Instance.OnStopSearch();
                    break;
                case TransDataType.Data_IgnoreProtocolCheckOnce:
                    Page_NewPCDiscovery.Instance.IgnoreProtocolCheckOnce();
                    break;
                case TransDataType.Data_GetUseCount:
                    // The count is looked up by the argument string and returned as text under the
                    // separate Data_UseCount type, not under the request type.
                    int usecount = UserAccountInfo.Instance.GetUseCount(args.ToString());
                    namedPipeServerPort.SendMessage((int)TransDataType.Data_UseCount, Convert.ToString(usecount));
                    break;
                case TransDataType.Data_AddUseCount:
                    UserAccountInfo.Instance.AddUseCount(args.ToString());
                    break;
                case TransDataType.Data_RecordCloudDiscovery:
                    Page_NewPCDiscovery.Instance.RecordCloudDiscovery();
                    break;
                case TransDataType.Data_NetworkConnection:
                    // Only the exact string "true" reports the network as available; any other
                    // value reports it as unavailable.
                    if (args.ToString() == "true")
                    {
                        Page_NewPCTransfer.Instance.OnNetworkConnectionAvailable(true);
                    }
                    else
                    {
                        Page_NewPCTransfer.Instance.OnNetworkConnectionAvailable(false);
                    }
                    break;
                case TransDataType.Data_Update_USB_Info_Async:
                    USBDeviceManager.Instance.UpdateUSBList();
                    break;
                case TransDataType.Data_Select_USB_Device:
                    string guid = args.ToString();
                    // The device is looked up by its guid string and the result is passed to
                    // SelectUSBDevice as returned, including when no device matched.
                    USBDeviceInfo device = USBDeviceManager.Instance.GetUSBDevice(guid);
                    USBDeviceManager.Instance.SelectUSBDevice(device);
                    break;
                case TransDataType.Data_Get_USB_Size_Async:
                    // Expects fileCount|fileSize|usbGuid. The USB info is refreshed by the third
                    // field and sent back as JSON with the first two fields copied unparsed; a
                    // FormatException is swallowed and no reply is sent. Other field counts also
                    // send nothing.
                    string[] usbArr = args.ToString().Split('|');
                    if (usbArr.Length == 3)
                    {
                        try
                        {
                            string usbhash = usbArr[2];
                            USBDeviceInfoParam para = new USBDeviceInfoParam();
                            para.Info = USBDeviceManager.Instance.RefreshUSBInfoByGuid(usbhash);
                            para.FileCount = usbArr[0];
                            para.FileSize = usbArr[1];
                            namedPipeServerPort.SendMessage((int)TransDataType.Data_USB_Size_Info, JsonHelper.ToJson(para));
                        }
                        catch (FormatException)
                        {
                        }
                    }
                    break;
                case TransDataType.Data_Update_Folders_List_Async:
                    USBMigrateFolderManager.Instance.MannuallyUpdateFoldersList();
                    break;
                case TransDataType.Data_Select_User_Folder:
                    string folderid = args.ToString();
                    MigrateFolder folder = USBMigrateFolderManager.Instance.GetMigrateFolderByGuid(folderid);
                    USBMigrateFolderManager.Instance.SelectRestoreFolder(folder);
                    break;
                case TransDataType.Data_Check_Backup_Task_Async:

                    // Set by the unencrypted-task callback. The encrypted service is queried only
                    // if the flag is still false when the first call returns, so whether both
                    // checks run depends on when that callback fires.
                    bool isExistencyptedTask = false;

                    USBMigrateTaskBackupService.Instance.CheckIfExistUnfinishedTaskAsync((session, transferMode, usbname) =>
                    {
                        // The unencrypted reply carries the session, the transfer mode as its
                        // integer value and the USB name after the leading marker field.
                        string message = $"fasle|{session}|{(int)transferMode}|{usbname}";
                        namedPipeServerPort.SendMessage((int)TransDataType.Data_Check_Backup_Task_Result, message);
                        isExistencyptedTask = true;
                    });
                    if (!isExistencyptedTask)
                    {
                        USBEncryptedMigrateTaskBackupService.Instance.CheckIfExistUnfinishedTaskAsync((isExist) =>
                        
                        {
                            // The encrypted service replies with "true|true" when an unfinished
                            // encrypted task exists and "true|false" when not.
                            string message = string.Empty;
                            if (isExist)
                            {
                                message = "true|true";
                            }
                            else
                            {
                                message = "true|false";
                            }
                            namedPipeServerPort.SendMessage((int)TransDataType.Data_Check_Backup_Task_Result, message);
                        });
                    }
                    break;
                case TransDataType.Data_Delete_Backup_Task_Async:
                    string requestType = args.ToString();
                    // Exactly "true" removes the encrypted service's machine database; any other
                    // value removes the unencrypted one.
                    if ("true" == requestType)
                    {
                        USBEncryptedMigrateTaskBackupService.Instance.RemoveMachineDBAsync();
                    }
                    else
                    {
                        USBMigrateTaskBackupService.Instance.RemoveMachineDBAsync();
                    }
                    break;
                case TransDataType.Data_Get_Backup_PC_Size_Async:
                    // Adds free space across all drives returned by SpaceChecker; with no drives
                    // the reply is 0. The reply reuses the request's type code and sends a long,
                    // not a string.
                    long totalfreesize = 0;
                    foreach (var driveinfo in SpaceChecker.Instance.GetCurrDrivesInfo())
                    {
                        totalfreesize += driveinfo.TotalFreeSize;
                    }
                    namedPipeServerPort.SendMessage((int)TransDataType.Data_Get_Backup_PC_Size_Async, totalfreesize);
                    break;
                case TransDataType.Data_CheckSpaceBackup:
                    // The total size is passed on as text; parsing is left to CheckSpaceForBackup.
                    string totalsizestring = args.ToString();
                    USBToPCSpaceChecker.Instance.CheckSpaceForBackup(totalsizestring);
                    break;
                case TransDataType.Data_Update_Folder_Async:
                    USBMigrateFolderManager.Instance.UpdateFolders();
                    break;
                case TransDataType.Data_CompareSpaceBackup:
                    string totalFreespaceStr = args.ToString();
                    long totalFreeSize = 0;
                    // Text that is not a valid long is dropped with no reply; only a parsed value
                    // reaches CompareSpaceForBackup.
                    if (!long.TryParse(totalFreespaceStr, out totalFreeSize))
                    {
                        break;
                    }
                    else
                    {
                        USBToPCSpaceChecker.Instance.CompareSpaceForBackup(totalFreeSize);
                    }
                    break;
                case TransDataType.Data_ScanStatus:
                    Page_NewPCFileChoose.Instance.OnGetScanStatus();
                    break;
                case TransDataType.Data_getLoadInfo:
                    Page_NewPCFileChoose.Instance.GetLoadInfoRequest();
                    break;
                case TransDataType.Data_CheckPassword:
                    // Expects sessionKey|credential. Any other field count or an empty part
                    // replies "false" at once without asking the service; otherwise the reply is
                    // sent from the IsPasswordCorrectAsync callback as "true" or "false" under
                    // Data_CheckPassword_Return.
                    string[] result = args.ToString().Split('|');
                    string credential = string.Empty;
                    string sessionKey = string.Empty;
                    if (result.Length == 2)
                    {
                        sessionKey = result[0];
                        credential = result[1];
                    }

                    if (!string.IsNullOrEmpty(credential) && !string.IsNullOrEmpty(sessionKey))
                    {
                        USBEncryptedMigrateTaskBackupService.Instance.IsPasswordCorrectAsync(sessionKey, credential, (isCorrect) =>
                        {
                            if (isCorrect)
                            {
                                namedPipeServerPort.SendMessage((int)TransDataType.Data_CheckPassword_Return, "true");
                            }
                            else
                            {
                                namedPipeServerPort.SendMessage((int)TransDataType.Data_CheckPassword_Return, "false");
                            }
                        });
                    }
                    else
                    {
                        namedPipeServerPort.SendMessage((int)TransDataType.Data_CheckPassword_Return, "false");
                    }
                    
                    break;
                case TransDataType.Data_SendAccountInfo:
                    // Accepted and ignored, so this type never reaches USBRouter.
                    break;
                default:
                    // Every type without its own case, including the USB restore commands, is
                    // handed to USBRouter with the original argument.
                    USBRouter.Instance.HandleMessage((TransDataType)type, args);
                    break;
            }
        }

        /// <summary>
        /// This is executed in another thread (non-ui thread)
        /// </summary>
        /// <param name="obj"></param>
        private void HandleIdData(object obj)
        {
            // Runs on the background thread started by Data_Auth; the thread argument is not read,
            // only the client id constant is passed to Init.
            MigrationManagerCaller.Instance().Init(LENOVOID_CLIENT_ID);
        }

        private void SendMessage()
        {
        }

        private void Init()
        {
            // All five paths sit under CommonApplicationData, so they are shared by every user and
            // by the service account.
            string installLoggerPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant");
            string newPCDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Migration");
            string folderQualityStats = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\QualityStats");
            string updateFolder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Update");
            string logPathService = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Logs\\Service");

            //remove the UI created folder due to the permission issue
            if (Directory.Exists(installLoggerPath) && KnownFolders.ValidateDirPermission(installLoggerPath))
            {
                // Contents are cleared through CoreLongPathHelper before the recursive delete, and
                // this happens only when the directory exists and ValidateDirPermission accepts
                // it.
                CoreLongPathHelper.Instance.ClearDirectory(installLoggerPath);
                Directory.Delete(installLoggerPath, true);
            }

            if (!String.IsNullOrEmpty(newPCDir))
            {
                // Each service-owned folder (migration data, quality stats, update downloads,
                // service logs) is passed to ProtectFolder in turn.
                KnownFolders.ProtectFolder(newPCDir);
            }

            if (!String.IsNullOrEmpty(folderQualityStats))
            {
                KnownFolders.ProtectFolder(folderQualityStats);
            }

            if (!String.IsNullOrEmpty(updateFolder))
            {
                KnownFolders.ProtectFolder(updateFolder);
            }

            if (!string.IsNullOrEmpty(logPathService))
            {
                KnownFolders.ProtectFolder(logPathService);
            }

            // Heavy components load before the USB space checker starts, so the first pipe
            // commands do not pay the load cost.
            PreLoadDll();
            USBSpaceCheckerManager.Instance.Init();
        }

        private void PreLoadDll()
        {
            // Loads SQLite ahead of time and builds throwaway instances; reading
            // ViewModelLocator.NewPCTransferEx creates that view model now rather than on the
            // first transfer or disconnect, and USBRouter.Instance makes the USB handlers now, so
            // they hear the client's first drive or folder choice (each a case of its own here).
            var router = USBRouter.Instance;
            TransferSessionBackupService.Instance.PreloadSQLite();
            MigrationManager mgr = new MigrationManager(); //Add this line to slove the sensordll load very slow problem.
            var vm = ViewModelLocator.NewPCTransferEx;
        }

        private void SendPCInfoToClient()
        {
            // Replies user|model|OS version; a '|' inside any part would shift the fields for the
            // client.
            namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.Data_SendPCInfo, string.Format("{0}|{1}|{2}", System.Environment.UserName, ComputerSystemHelper.GetModel(), ComputerSystemHelper.GetOS_Version()));
        }

        /// <summary>
        /// Disposes the designer container only when called from Dispose, not from a finalizer,
        /// then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only sets ServiceName; no components are added to the container, so components stays
        /// null and Dispose skips it.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "Service1";
        }
    }
}
