/*
 * Drives the new PC's cloud sign-in screen. ShowPage either skips straight to the cloud guide page
 * when an account is already signed in, or shows a loading dialog and subscribes to the sign-in
 * control's events and to named-pipe messages. Pipe messages reporting certain install phases
 * close the loading dialog and sometimes navigate on. A successful sign-in sends the access token
 * to the pipe peer, sets the shared sign-in flags and moves to the guide page. HidePage removes
 * the subscriptions that ShowPage added and clears the control's secret text.
 */
using DataMigration.Model;
using DataMigration.Pages.Comm;
using DataMigration.Properties;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using Evritra.DropboxAPI;
using Evritra.DropboxAPI.Utilitiy;
using Evritra.DropboxUI;
using MigrationPipe;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static Evritra.DropboxAPI.DropboxAgent;
using static MigrationPipe.NamedPipeByteClient;

namespace DataMigration.Pages
{
    /// <summary>
    /// NewPCCloudSignInPage.xaml 的交互逻辑
    /// </summary>
    public partial class NewPCCloudSignInPage : PageBase
    {
        /// <summary>
        /// Kept in a field only while the dialog is open, so HidePage can close it if the page is
        /// left during a failed sign-in.
        /// </summary>
        private InvalidDropboxAccountOrPasswordDlg _invalidCredentialDlg;
        /// <summary>
        /// Non-null only while the modal loading dialog is up. ShowLoading checks it so at most one
        /// dialog opens, and close requests with no dialog open do nothing.
        /// </summary>
        private LoadingDlg loadingDlg;
        private bool needLogin = true;
        public NewPCCloudSignInPage()
        {
            InitializeComponent();
            CanGoBack = true;
        }

        /// <summary>
        /// Every branch runs through Dispatcher.Invoke. The page's dialogs and navigation then run
        /// on its dispatcher thread, whatever thread raises the event.
        /// </summary>
        private void SignInEventHandler(DropboxAgent.SignInResult result)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(
                    delegate
                    {
                        if (result.Type == SignInErrorType.Ok)
                        {
                            // Token and user ID go out as one pipe string joined by "|". For
                            // example, token "abc" and user "42" become "abc|42".
                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.PostAnonymousToken, result.AccessToken + "|" + result.UserID);
                            MetricsData.Instance.SendMetrics(MetricsData.MigrationMethod.Cloud);
                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.StartOrStopSSM, -1);
                            // The flags are set before navigating. On later visits,
                            // IsDropboxLoggedIn makes ShowPage go straight to the guide page
                            // without showing the form.
                            PublicData.Instance.HasDropboxInstallActionDone = true;
                            ((DropboxWindow)MainWindow).newPCCloudGuidePage.ResetDropboxInstallStatus();
                            PublicData.Instance.IsDropboxLoggedIn = true;
                            GoToPage(((DropboxWindow)MainWindow).newPCCloudGuidePage);
                            return;
                        }

                        if (result.Type == SignInErrorType.NetFailed)
                        {
                            PublicData.MessageBox(Properties.Resources.NetFailedNotify, MsgDialogType.Ok, MainWindow, null, dialogCollection);
                            return;
                        }

                        if (result.Type == SignInErrorType.PasswordError)
                        {
                            // ShowDialog blocks until the dialog closes. Only a true DialogResult
                            // moves on to the next page. Any other result leaves the user on this
                            // page to try again.
                            _invalidCredentialDlg = new InvalidDropboxAccountOrPasswordDlg
                            {
                                Owner = MainWindow,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner
                            };
                            _invalidCredentialDlg.ShowDialog();
                            bool? invalidPasswordDlgResult = _invalidCredentialDlg.DialogResult;
                            _invalidCredentialDlg = null;
                            if (invalidPasswordDlgResult == true)
                            {
                                NextPage();
                            }
                        }
                        else
                        {
                            // A message supplied by the sign-in result takes precedence; the
                            // generic unknown-error text is used only when it is null or empty.
                            if (!String.IsNullOrEmpty(result.ErrorMessage))
                            {
                                PublicData.MessageBox(result.ErrorMessage, MsgDialogType.Ok, MainWindow, null, dialogCollection);
                                return;
                            }
                            PublicData.MessageBox(Properties.Resources.UnKnownError, MsgDialogType.Ok, MainWindow, null, dialogCollection);
                        }
                    }));
        }

        /// <summary>
        /// Signing up is handled outside this page, so the page just advances.
        /// </summary>
        private void SignUpEventHandler()
        {
            NextPage();
        }

        /// <summary>
        /// Restores back navigation and wipes typed credentials before the base class handles the
        /// logout.
        /// </summary>
        public override void LoginOut()
        {
            CanGoBack = true;
            SignInCtl.ClearInputInformation();
            base.LoginOut();
        }

        /// <summary>
        /// Queued with BeginInvoke, so callers return at once. ShowDialog runs a nested message
        /// loop inside the queued callback. A later queued ShowLoading(false) can still run there,
        /// close the dialog and clear the field.
        /// </summary>
        private void ShowLoading(bool show)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(
                delegate
                {
                    if (show)
                    {
                        if (loadingDlg == null)
                        {
                            loadingDlg = new LoadingDlg
                            {
                                Owner = this.MainWindow
                            };
                            loadingDlg.ShowDialog();
                        }
                    }
                    else
                    {
                        if (loadingDlg != null)
                        {
                            loadingDlg.Close();
                            loadingDlg = null;
                        }
                    }
                }));
        }

        public override void ShowPage()
        {
            // Already signed in: no handlers are attached on this path. HidePage later removes
            // handlers that were never added, which has no effect in C#.
            if (PublicData.Instance.IsDropboxLoggedIn)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.StartOrStopSSM, -1);
                needLogin = true;
                GoToPage(((DropboxWindow)MainWindow).newPCCloudGuidePage);
                return;
            }
            needLogin = true;
            // The loading dialog stays up until namedPipeClient_CallBackTOUI receives one of the
            // listed install phases.
            ShowLoading(true);
            // Each subscription here has a matching removal in HidePage. Without it, repeated
            // visits would stack handlers and run them more than once.
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.ShowDebugMessage, "NewPCCloudSignInPage_Show");
            SignInCtl.SignInEvent += SignInEventHandler;
            SignInCtl.SignUpEvent += SignUpEventHandler;
            SignInCtl.SignInStartEvent += SignInCtl_SignInStartEvent;
            SignInCtl.SignInClickEvent += SignInCtl_SignInClickEvent;
            SignInCtl.DropboxSpaceDesc = String.Format(Properties.Resources.DropboxSpaceDesc, Properties.Resources.Cloud);
            // The app key and secret are given to the control only while the page is shown;
            // HidePage sets the text back to null.
            SignInCtl.SecurityText = DropboxAuthManager.Instance.GetAppKeyAndSecret();
            // Prefills the email field with the account's plain-text ID from the logout view
            // model.
            SignInCtl.Email = LoginOutDlgViewModel.Instance.EvritraIDAccountPlainText;
            // Builds the page-view metrics event and sends it through the pipe peer rather than
            // reporting it directly.
            string networkType = MetricsData.Instance.GetEventContent("Pages.Dropbox.NewPCCloudSignInPage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SendMetricsBridgeEvent, networkType);
            base.ShowPage();
        }

        /// <summary>
        /// Subscribed and unsubscribed along with the other control events; it performs no work.
        /// </summary>
        private void SignInCtl_SignInStartEvent()
        {
        }

        /// <summary>
        /// Each press of the sign-in button sends one click metrics event through the pipe.
        /// </summary>
        private void SignInCtl_SignInClickEvent(bool? termsChecked)
        {
            string content = MetricsData.Instance.GetEventContent("Features.Dropbox.NewPC.CloudSignInButton", "Pages.Dropbox.NewPCCloudSignInPage", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SendMetricsBridgeEvent, content);
        }

        public override void HidePage()
        {
            // Closing the dialog here ends its modal loop, so ShowDialog in SignInEventHandler
            // returns and that handler finishes.
            if (_invalidCredentialDlg != null)
            {
                _invalidCredentialDlg.Close();
            }
            // needLogin is set to true on both paths of ShowPage. When it is false, the handlers
            // and base hide are skipped.
            if (!needLogin)
            {
                return;
            }
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.ShowDebugMessage, "NewPCReadyPage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            SignInCtl.SignInEvent -= SignInEventHandler;
            SignInCtl.SignInStartEvent -= SignInCtl_SignInStartEvent;
            SignInCtl.SignUpEvent -= SignUpEventHandler;
            SignInCtl.SignInClickEvent -= SignInCtl_SignInClickEvent;
            SignInCtl.SecurityText = null;
            base.HidePage();
        }


        /// <summary>
        /// Handles pipe messages for this page. Progress messages are ignored, and only
        /// StateTransferDone is acted on.
        /// </summary>
        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            TransDataType iType = (TransDataType)type;
            switch (iType)
            {
                case TransDataType.TransferProgress:
                    break;
                case TransDataType.StateTransferDone:
                    {
                        // Invoke blocks the calling thread until the UI work is done. Each phase
                        // is compared to an InstallPhase name through args.ToString(), so args
                        // must not be null.
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(
                            delegate
                            {
                                // Phases in this group close the loading dialog and go to the
                                // guide page. For example, args of "TransferSucceed" take this
                                // branch.
                                if (args.ToString() == InstallPhase.BackupSettingRestoreSucceed.ToString() || args.ToString() == InstallPhase.RegistryRestoreSucceed.ToString() ||
                                    args.ToString() == InstallPhase.MenuSnapshootDeleteSucceed.ToString() ||
                                    args.ToString() == InstallPhase.RestoreDisableSucceed.ToString() || args.ToString() == InstallPhase.SelectMigrationSucceed.ToString() ||
                                    args.ToString() == InstallPhase.SettingRestored.ToString() || args.ToString() == InstallPhase.SettingSucceed.ToString() ||
                                    args.ToString() == InstallPhase.StartTransferFiles.ToString() || args.ToString() == InstallPhase.TransferDesktopFileDone.ToString() ||
                                    args.ToString() == InstallPhase.TransferDesktopFileDoneV.ToString() ||
                                    args.ToString() == InstallPhase.TransferEasyToReadFileDone.ToString() ||
                                    args.ToString() == InstallPhase.TransferFilesSucceed.ToString() ||
                                    args.ToString() == InstallPhase.TransferFirewallSettingSucceed.ToString() ||
                                    args.ToString() == InstallPhase.TransferScanThemesSucceed.ToString() ||
                                    args.ToString() == InstallPhase.TransferStickyNotesSucceed.ToString() || args.ToString() == InstallPhase.TransferSucceed.ToString())
                                {
                                    ShowLoading(false);
                                    GoToPage(((DropboxWindow)MainWindow).newPCCloudGuidePage);
                                }
                                else if (args.ToString() == InstallPhase.CreateTransferPackFailed.ToString() || args.ToString() == InstallPhase.CreateTransferPackSucceed.ToString() ||
                                    args.ToString() == InstallPhase.ReadPackFailed.ToString() || args.ToString() == InstallPhase.RequestTokenReady.ToString() ||
                                    args.ToString() == InstallPhase.TransferCleanupFilesSucceed.ToString() || args.ToString() == InstallPhase.TransferFilesDone.ToString() ||
                                    args.ToString() == InstallPhase.TransferProfileSucceedV.ToString() || args.ToString() == InstallPhase.TransferSafeListSucceed.ToString() ||
                                    args.ToString() == InstallPhase.TransferWindowsThemesSucceed.ToString())
                                {
                                    ShowLoading(false);
                                }
                            }));
                        break;
                    }
            }
        }
    }
}
