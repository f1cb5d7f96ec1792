/*
 * Runs the page where a new cloud account is created. ShowPage subscribes to the sign-up control's
 * events and the named pipe, pre-fills the control and logs a page view. HidePage removes the same
 * subscriptions and clears the pre-filled values, so the two calls must come in pairs or each
 * handler would fire more than once. On a sign-up result, SignUpEventHandler either passes the
 * account to the service and opens the guide page, or shows an error dialog.
 */
using DataMigration.Model;
using DataMigration.Properties;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using Evritra.DropboxAPI;
using Evritra.DropboxUI;
using NLog;
using System;
using System.Windows;

namespace DataMigration.Pages
{
    /// <summary>
    /// NewPCCloudSignUpPage.xaml 的交互逻辑
    /// </summary>
    public partial class NewPCCloudSignUpPage : PageBase
    {
        public NewPCCloudSignUpPage()
        {
            InitializeComponent();
            // Set here and again in LoginOut, so going back is allowed both on first use and after
            // a logout.
            CanGoBack = true;
        }

        private void SignUpEventHandler(DropboxAgent.SignUpResult result)
        {
            // Dispatcher.Invoke runs the body on the UI thread at Background priority and blocks
            // the raising thread until the dialog or navigation has been started.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if(result.Type == DropboxAgent.SignUpErrorType.SignUpSuccess)
                {
                    // Token and user ID travel as one pipe-separated string: token abc and ID 42
                    // become "abc|42". The account message is sent before the connect request
                    // below.
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.DropboxAccount, string.Format("{0}|{1}", result.AccessToken, result.UserID), null);
                    MetricsData.Instance.SendMetrics(MetricsData.MigrationMethod.Cloud);
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.ConnectToDropboxServer, -1, null);
                    PublicData.Instance.HasDropboxInstallActionDone = true;
                    DropboxWindow window = null;
                    // The cast expects MainWindow to be a DropboxWindow, as BackButton_Click also
                    // does; any other window type throws InvalidCastException.
                    window = (DropboxWindow)MainWindow;
                    // The reset and the logged-in flag are both set before GoToPage, so the guide
                    // page already sees them when it is shown.
                    window.newPCCloudGuidePage.ResetDropboxInstallStatus();
                    PublicData.Instance.IsDropboxLoggedIn = true;
                    GoToPage(window.newPCCloudGuidePage);
                }
                else if(result.Type == DropboxAgent.SignUpErrorType.NetFailed)
                {
                    // Network failures get a fixed notice. Other failures show the control's own
                    // message, or a generic one when that message is null or empty.
                    PublicData.MessageBox(Properties.Resources.NetFailedNotify, MsgDialogType.Ok, MainWindow, null, dialogCollection, null, true);
                }
                else
                {
                    if (!string.IsNullOrEmpty(result.ErrorMessage))
                    {
                        PublicData.MessageBox(result.ErrorMessage, MsgDialogType.Ok, MainWindow, null, dialogCollection, null, true);
                    }
                    else
                    {
                        PublicData.MessageBox(Properties.Resources.UnKnownError, MsgDialogType.Ok, MainWindow, null, dialogCollection, null, true);
                    }
                }
            }));
        }

        private void SignInEventHandler()
        {
            // Choosing sign-in returns to whatever page came before, rather than a named page.
            PrePage();
        }
        public override void LoginOut()
        {
            base.CanGoBack = true;
            // Typed input is cleared before the base logout runs.
            SignUpCtl.ClearInputInformation();
            base.LoginOut();
        }
        public override void ShowPage()
        {
            status = DMigration.NamedPipeProtocol.PageProgressStatus.Continue;
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.RecordCallBackLog, "NewPCCloudSignInPage_Show", null);

            SignUpCtl.SignUpEvent += SignUpEventHandler;
            SignUpCtl.SignInEvent += SignInEventHandler;
            SignUpCtl.SignUpClickEvent += SignUpCtl_SignUpClickEvent;
            SignUpCtl.SignUpStartEvent += SignUpCtl_SignUpStartEvent;
            // The space description is formatted with the cloud name. The email comes from the
            // current account, and SecurityText comes from DropboxAuthManager; HidePage blanks
            // both.
            SignUpCtl.DropboxSpaceDesc = string.Format(Properties.Resources.DropboxSpaceDesc, Properties.Resources.Cloud);
            SignUpCtl.Email = LoginOutDlgViewModel.Instance.EvritraIDAccountPlainText;
            SignUpCtl.SecurityText = DropboxAuthManager.Instance.GetAppKeyAndSecret();

            // Logs a page-view metric that names this page and the main window as its source.
            string content = MetricsData.Instance.GetEventContent("Pages.Dropbox.NewPCCloudSignUpPage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)CommonUI.RecordCallBackLogMsgType.InfoLog, content, null);


            base.ShowPage();
        }

        private void SignUpCtl_SignUpStartEvent()
        {
        }

        private void SignUpCtl_SignUpClickEvent(bool? termsChecked)
        {
            // Records a click metric for the sign-up button, with this page as the source.
            string content = MetricsData.Instance.GetEventContent("Features.Dropbox.NewPC.CloudSignUpButton", "Pages.Dropbox.NewPCCloudSignUpPage", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)CommonUI.RecordCallBackLogMsgType.InfoLog, content, null);
        }

        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.RecordCallBackLog, "NewPCReadyPage_Hide", null);

            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            SignUpCtl.SignInEvent -= SignInEventHandler;
            SignUpCtl.SignUpEvent -= SignUpEventHandler;
            SignUpCtl.SignUpClickEvent -= SignUpCtl_SignUpClickEvent;
            SignUpCtl.SignUpStartEvent -= SignUpCtl_SignUpStartEvent;
            SignUpCtl.Email = "";
            SignUpCtl.SecurityText = null;

            base.HidePage();
        }
        void namedPipeClient_CallBackTOUI(int type, object args)
        {

            TransDataType dataType = (TransDataType)type;

        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Back opens the sign-in page by name, unlike SignInEventHandler, which uses PrePage.
            Navigator.GoToPage(((DropboxWindow)MainWindow).newPCCloudSignInPage);
        }
    }
}
