/*
 * Runs the page where the user marks this computer as the old one (backup) or the new one
 * (restore). ShowPage loads or creates a backup session key and asks the pipe client to search for
 * a saved session with it. It also subscribes namedPipeClient_CallBackTOUI to pipe messages,
 * reports metrics and restores the last stored choice; HidePage unsubscribes. A confirmed choice
 * is stored under pcType, sent as PC_MODE_SET, raises End and moves to the next page. When the
 * search reply carries a session id, a Yes/No dialog offers to resume the interrupted transfer as
 * the new computer.
 */
namespace DataMigration.Pages
{
    using DataMigration.Helper;
    using DataMigration.Model;
    using DataMigration.NamedPipeProtocol;
    using DataMigration.Pages;
    using DataMigration.Utilities;
    using DataMigration.Utilities.Helper;
    using DataMigration.ViewModel;
    using norrevex.WpfControls;
    using DMigration.NamedPipeProtocol;
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using DataMigration.Helper.Discovery;
    using Evritra.Security.KeyAgreement;

    public partial class PCRecognitionPage : PageBase
    {
        /// <summary>
        /// A shared view model instance; its CurPCType holds the selection that choose_Click
        /// commits.
        /// </summary>
        private PCRecognitionViewModel recognitionViewModel = PCRecognitionViewModel.GetInstance();

        public event Action End;

        public event Action ShowSignIn;

        public PCRecognitionPage()
        {
            this.InitializeComponent();

            this.status = PageProgressStatus.kMigrationAssistantMainWinDisplayed;
        }

        /// <summary>
        /// When true, the next ShowPage skips resubscribing to pipe messages and clears the flag,
        /// so it affects one show only.
        /// </summary>
        public bool ShowPageFromLogin { get; set; } = false;

        /// <summary>
        /// The key is read from the BackupSessionKey entry and unprotected. If the entry is absent
        /// or unprotects to an empty string, a new key is derived from a fresh numeric string,
        /// stored protected and reused on later runs. The log lines record only the event, not the
        /// key.
        /// </summary>
        private void SearchBackupSession()
        {
            string backupSessionKey = string.Empty;
            byte[] protectedSessionKey = RegisterHelper.Instance.ReadKeyEx("BackupSessionKey", null) as byte[];

            // If no protected session key found, generate new session key and encrypt it for future use.
            if (protectedSessionKey == null ||
                string.IsNullOrEmpty(backupSessionKey = ProtectedDataManager.Unprotect(protectedSessionKey)))
            {
                backupSessionKey = GenerateKey(PinCodeHelper.GenerateNumericString());
                RegisterHelper.Instance.WriteKey("BackupSessionKey", ProtectedDataManager.Protect(backupSessionKey));
                PageBase.Logger.Debug("Update BackupSessionKey in register");
            }

            PageBase.Logger.Debug("Current BackupSessionKey loaded");
            // The reply comes back as GET_BACKUPSESSION_ON_DROPBOX_RESULT through
            // namedPipeClient_CallBackTOUI.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SEARCH_BACKUPSESSION_ON_DROPBOX, backupSessionKey, null);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of pin with SHA-256, then hashes each 32-byte digest again, for
        /// 10000 digests in all. The final 32 bytes become a 44-character Base64 string, and the
        /// same pin always yields the same key.
        /// </summary>
        private string GenerateKey(string pin)
        {
            var workHash = new SHA256Managed();
            byte[] hash = null;
            byte[] pwdBytes = Encoding.UTF8.GetBytes(pin);
            for (int i = 0; i < 10000; ++i)
            {
                if (i == 0)
                {
                    hash = workHash.ComputeHash(pwdBytes);
                }
                else if (hash != null)
                {
                    hash = workHash.ComputeHash(hash);
                }
            }
            return Convert.ToBase64String(hash);
        }

        public override void ShowPage()
        {
            // The view model data is reset first, then the backup session search starts, then the
            // transfer is marked as not started.
            recognitionViewModel.InitData.Execute(null);

            this.SearchBackupSession();

            PublicData.Instance.TransferStatus = TransferStatuses.NotStart;
            if (this.ShowPageFromLogin)
            {
                this.ShowPageFromLogin = false;
            }
            else
            {
                // Removing the handler before adding it keeps exactly one subscription if the page
                // is shown again without being hidden.
                PublicData.Instance.namedPipeClient.OnReceiveMessage -= new MigrationPipe.MessageReceivedHandler(this.namedPipeClient_CallBackTOUI);
                PublicData.Instance.namedPipeClient.OnReceiveMessage += new MigrationPipe.MessageReceivedHandler(this.namedPipeClient_CallBackTOUI);
            }

            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.LOG_TO_MAINUI, "PCRecognitionPage_Show", null);

            string content = MetricsData.Instance.GetEventContent("Pages.PCRecognitionPage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((Int32)TransDataType.METRICS_WRITE_EVENT, content, null);

            base.ShowPage();
            // A launch from FRE is handled once: the flag is cleared and the stored choice is not
            // restored on this show.
            if (PublicData.Instance.IsLaunchedFromFRE)
            {
                PublicData.Instance.IsLaunchedFromFRE = false;
                return;
            }
            this.initPcType();
        }

        /// <summary>
        /// The choice is stored as the decimal value of PCType, the form that initPcType compares
        /// against. End is raised before navigating, and only the old computer (backup) reports the
        /// pending pairing result here.
        /// </summary>
        private void OnFinishChoice()
        {
            RegisterHelper.Instance.WriteKey("pcType", ((int)PublicData.Instance.PCType).ToString());
            if (this.End != null)
            {
                this.End();
            }

            if (PublicData.Instance.PCType == MIGRATE_MODE.kMigrateModeBackup)
            {
                this.ReportNewPairingResult();
            }

            this.NextPage();
        }

        /// <summary>
        /// Resuming an interrupted transfer also calls this, so a resume always continues as the
        /// new computer.
        /// </summary>
        private void OnChooseNew()
        {
            PublicData.Instance.PCType = MIGRATE_MODE.kMigrateModeRestore;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.PC_MODE_SET, "new", null);
            this.OnFinishChoice();
        }

        private void OnChooseOld()
        {
            PublicData.Instance.PCType = MIGRATE_MODE.kMigrateModeBackup;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.PC_MODE_SET, "old", null);
            this.OnFinishChoice();
        }

        /// <summary>
        /// Both click handlers ignore which panel was clicked; choose_Click commits CurPCType,
        /// which the focus and key handlers have already set.
        /// </summary>
        private void oldPcChecked_Click(object sender, MouseButtonEventArgs e)
        {
            this.choose_Click(null, null);
        }

        private void newPcChecked_Click(object sender, MouseButtonEventArgs e)
        {
            this.choose_Click(null, null);
        }

        /// <summary>
        /// Undoes the subscription made in ShowPage, so pipe replies stop reaching this page while
        /// it is hidden.
        /// </summary>
        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= new MigrationPipe.MessageReceivedHandler(this.namedPipeClient_CallBackTOUI);
            base.HidePage();
        }

        /// <summary>
        /// Sends a metrics event for the chosen button, then commits the choice. When CurPCType is
        /// none, nothing happens.
        /// </summary>
        private void choose_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPCType.old_pc == recognitionViewModel.CurPCType)
            {
                string content = MetricsData.Instance.GetEventContent("Features.Recognition.OldPCButton", "Pages.PCRecognitionPage", "");
                PublicData.Instance.namedPipeClient.SendMessage((Int32)TransDataType.METRICS_WRITE_EVENT, content, null);

                this.OnChooseOld();
            }
            else if (CurrentPCType.new_pc == recognitionViewModel.CurPCType)
            {
                string content = MetricsData.Instance.GetEventContent("Features.Recognition.NewPCButton", "Pages.PCRecognitionPage", "");
                PublicData.Instance.namedPipeClient.SendMessage((Int32)TransDataType.METRICS_WRITE_EVENT, content, null);

                this.OnChooseNew();
            }
        }

        /// <summary>
        /// 回调函数
        /// </summary>
        public void namedPipeClient_CallBackTOUI(Int32 type, Object args)
        {
            // Dispatches pipe messages by type; every other type is ignored.
            TransDataType msgType = (TransDataType)type;

            switch (msgType)
            {
                case TransDataType.RESET_UI5:
                    {
                        string transmitResult = args.ToString();
                        // A RESET_UI5 result that contains "Connected," asks the pipe side to show
                        // the error page, passing -1.
                        if (transmitResult != null && transmitResult.Contains("Connected,"))
                        {
                            PublicData.Instance.namedPipeClient.SendMessage((Int32)TransDataType.SHOW_GUI_ERR_PAGE, -1, null);
                        }
                        break;
                    }
                case TransDataType.GET_BACKUPSESSION_ON_DROPBOX_RESULT:
                    this.OnReceiveBackupSessionSearchResult(type, args);
                    break;

            }
        }

        /// <summary>
        /// Dispatcher.Invoke waits for the dispatcher to run its action, so GetBackupSessionResult
        /// is set before the reply is parsed. CurrentSession is replaced on every reply, even one
        /// without a session, so it reflects the latest search.
        /// </summary>
        private void OnReceiveBackupSessionSearchResult(Int32 type, Object args)
        {
            LogHelper.LogInfo("Get backup session notification");
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                recognitionViewModel.GetBackupSessionResult = true;
            }));
            BackupSessionInfo sessionInfo = JsonHelper.FromJson<BackupSessionInfo>(args.ToString());
            // The client session instance will be used in case of connection broken during transfer
            PublicData.Instance.CurrentSession = new ClientSession(sessionInfo);

            if (sessionInfo != null && sessionInfo.SessionId != null)
            {
                bool? mboxResult = null;
                // BeginInvoke only queues the dialog and returns at once, so this handler does not
                // wait for the user's answer.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    PCMsgDlg c = new PCMsgDlg(Properties.Resources.WarnMsg_BrokenTransfer, MsgDialogType.YesNo, Properties.Resources.WinTitle_Warnning);
                    c.Owner = this.MainWindow;
                    c.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    mboxResult = c.ShowDialog();

                    // Yes asks the pipe side to recover, marks the peer as a PC and commits this
                    // computer as the new one.
                    if (mboxResult == true)
                    {
                        PublicData.Instance.namedPipeClient.SendMessage((Int32)TransDataType.RECOVER_BROKEN_MIGRATION, "recover", null);
                        PublicData.Instance.PeerType = MIGRATE_PEER_TYPE.kMigratePeerPC;
                        this.OnChooseNew();
                    }
                    else
                    {
                        // Any other result, including closing the dialog, resets the saved
                        // session.
                        ClientSessionHelper.Reset(PublicData.Instance.CurrentSession, null);
                    }
                }));
            }
        }

        /// <summary>
        /// The pcType entry defaults to 0 when it is absent. Values are compared with the enum's
        /// decimal form, as OnFinishChoice writes them, and an unknown value leaves CurPCType
        /// unchanged.
        /// </summary>
        private void initPcType()
        {
            String pcType = RegisterHelper.Instance.ReadKey("pcType", "0");
            if (pcType == MIGRATE_MODE.kMigrateModeFirstRun.ToString("d"))
            {
                this.recognitionViewModel.CurPCType = CurrentPCType.none;
            }
            else if (pcType == MIGRATE_MODE.kMigrateModeBackup.ToString("d"))
            {
                this.recognitionViewModel.CurPCType = CurrentPCType.old_pc;
            }
            else if (pcType == MIGRATE_MODE.kMigrateModeRestore.ToString("d"))
            {
                this.recognitionViewModel.CurPCType = CurrentPCType.new_pc;
            }
        }

        /// <summary>
        /// Enter or Space on a panel only selects it; the Checked key handlers confirm the current
        /// selection.
        /// </summary>
        private void oldPc_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter) || (e.Key == Key.Space))
            {
                this.recognitionViewModel.CurPCType = CurrentPCType.old_pc;
            }
        }

        private void oldPcChecked_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter) || (e.Key == Key.Space))
            {
                this.oldPcChecked_Click(null, null);
            }
        }

        private void newPc_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter) || (e.Key == Key.Space))
            {
                this.recognitionViewModel.CurPCType = CurrentPCType.new_pc;
            }
        }

        private void newPcChecked_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter) || (e.Key == Key.Space))
            {
                this.newPcChecked_Click(null, null);
            }
        }

        /// <summary>
        /// Focusing a panel selects it, so keyboard navigation alone changes CurPCType.
        /// </summary>
        private void OldPcPanel_OnGotFocus(object sender, RoutedEventArgs e)
        {
            this.recognitionViewModel.CurPCType = CurrentPCType.old_pc;
        }

        private void NewPcPanel_OnGotFocus(object sender, RoutedEventArgs e)
        {
            this.recognitionViewModel.CurPCType = CurrentPCType.new_pc;
        }

        /// <summary>
        /// Unlike the other metrics on this page, this event goes through MetricsData.Send rather
        /// than the pipe client.
        /// </summary>
        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.PCRecognitionPage", "");
            base.ClosePage();
        }

        private void back_Click(object sender, RoutedEventArgs e)
        {
            this.ReportNewPairingResult();
            this.PrePage();
        }

        /// <summary>
        /// The result is reported only while the status is 1, which is then set to 2. So the
        /// pending pairing result is sent once, whether the user goes back or confirms the old
        /// computer.
        /// </summary>
        private void ReportNewPairingResult()
        {
            if (PublicData.Instance.New_PairingResult_ReportStatus == 1)
            {
                String content = MetricsData.Instance.GetEventContent(PublicData.Instance.New_PairingResult_EventName, "1", "",
                    PublicData.Instance.New_Pairing_LastResult);
                PublicData.Instance.namedPipeClient.SendMessage((Int32)TransDataType.METRICS_WRITE_EVENT, content, null);

                PublicData.Instance.New_PairingResult_ReportStatus = 2;
            }
        }
    }
}
