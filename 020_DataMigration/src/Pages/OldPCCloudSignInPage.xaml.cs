/*
 * Hosts the cloud sign-in control and turns what it reports into pipe messages and navigation.
 * ShowPage subscribes to the pipe and to the control's events, fills the control with display
 * text, app credentials and the account email, and logs a metrics event; HidePage removes the
 * subscriptions and clears the credentials. After a successful sign-in, the access token and user
 * ID go to the background service, an upload start is requested when the local install status is
 * NotAvailable, and the wizard moves to the guide page. A failed sign-in shows a message box, and
 * a sign-up request moves to the next page.
 */
using DataMigration.Model;
using DataMigration.Properties;
using DMigration.NamedPipeProtocol;
using Evritra.DropboxAPI;
using Evritra.DropboxUI;
using MigrationPipe;
using System;
using System.Windows.Threading;

namespace DataMigration.Pages
{
    public partial class OldPCCloudSignInPage : PageBase
    {
        public OldPCCloudSignInPage()
        {
            InitializeComponent();
            this.CanGoBack = true;
            pageTitle.Text = string.Format(Properties.Resources.CloudPageTitle, Properties.Resources.Cloud);
        }

        private void SignInEventHandler(DropboxAgent.SignInResult result)
        {
            // The whole result is handled on the page's dispatcher, because the body touches
            // controls and navigates; Invoke makes the caller wait until it finishes.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                // Controls are re-enabled for every outcome, which undoes the
                // DisableControls(true) in SignInCtl_SignInStartEvent.
                this.DisableControls(false);

                if (result.Type ==   DropboxAgent.SignInErrorType.Success)
                {
                    // The payload joins the token and the user ID with a bar, so token "abc" and
                    // ID "42" are sent as "abc|42".
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.OnHandleDropboxAccessToken, result.AccessToken + "|" + result.UserID);
                    // The upload start, with -1 as its argument, is sent only when the install
                    // status is NotAvailable; for any other status, only the token is sent.
                    if(DropboxAgent.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.NotAvailable)
                    {
                        PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TransDataCMD_UploadDropboxStart, -1);
                    }
                    GoToPage(((MainWindow)this.MainWindow).oldPCCloudGuidePage);
                }
                else if(result.Type == DropboxAgent.SignInErrorType.NetError)
                {
                    // Error text is chosen in this order: a network error always gets the fixed
                    // network message, then the control's own message if it is not empty, and
                    // otherwise the generic unknown-error text.
                    PublicData.MessageBox(Properties.Resources.NetFailedNotify, MsgDialogType.Ok, MainWindow);
                }
                else if (!string.IsNullOrEmpty(result.ErrorMessage))
                    PublicData.MessageBox(result.ErrorMessage, MsgDialogType.Ok, MainWindow);
                else
                    PublicData.MessageBox(Properties.Resources.UnKnownError, MsgDialogType.Ok, MainWindow);                
            }));
        }

        private void SignUpEventHandler()
        {
            // The control's sign-up link moves forward to the next page in the navigator.
            NextPage();
        }

        public override void LoginOut()
        {
            // On logout, going back is allowed again and the typed input is cleared before the
            // base logout runs.
            CanGoBack = true;
            SignInCtl.ClearInputInformation();
            base.LoginOut();
        }

        public override void GoBack()
        {
             Navigator.Back();
        }

        public override void ShowPage()
        {
            this.status = PageProgressStatus.DoNotingProcess;
            PublicData.Instance.namedPipeClient.OnReceiveMessage += new MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.OnShowPage, "OldPCCloudSignInPage_Show");
            SignInCtl.SignInEvent += new SignInUserControl.SignInEventHandler(SignInEventHandler);
            SignInCtl.SignUpEvent += new SignInUserControl.EventHandler(SignUpEventHandler);
            SignInCtl.SignInClickEvent += new SignInUserControl.SignInClickEventhandler(SignInCtl_SignInClickEvent);
            SignInCtl.SignInStartEvent += new SignInUserControl.EventHandler(SignInCtl_SignInStartEvent);
            SignInCtl.DropboxSpaceDesc = string.Format(Properties.Resources.DropboxSpaceDesc, Properties.Resources.Cloud);
            // The app key and secret are handed to the control on every show, and HidePage sets
            // them back to null.
            SignInCtl.SecurityText = DropboxAuthManager.Instance.GetAppKeyAndSecret();
            // The email field is prefilled with the plain-text account name of the signed-in user.
            SignInCtl.Email = ViewModel.LoginOutDlgViewModel.Instance.EvritraIDAccountPlainText;

            string content = DataMigration.Model.MetricsData.Instance.GetEventContent("Pages.Dropbox.OldPCCloudSignInPage", "Page.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TransDataCMD_MetricsLog, content);
            base.ShowPage();
        }

        private void SignInCtl_SignInStartEvent()
        {
           // Controls are disabled when the sign-in attempt starts and are re-enabled in
           // SignInEventHandler whatever the result.
           DisableControls(true);
        }

        private void SignInCtl_SignInClickEvent(bool? termsChecked)
        {
            // Only logs a metrics event for the sign-in button; the terms-checked flag is not
            // used.
            string content = DataMigration.Model.MetricsData.Instance.GetEventContent("Features.Dropbox.OldPC.CloudSignInButton",
                "Pages.Dropbox.OldPCCloudSignInPage", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TransDataCMD_MetricsLog, content);
        }

        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.OnShowPage, "OldPCReadyPage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= new MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            SignInCtl.SignInEvent -= new SignInUserControl.SignInEventHandler(SignInEventHandler);
            SignInCtl.SignUpEvent -= new SignInUserControl.EventHandler(SignUpEventHandler);
            SignInCtl.SignInClickEvent -= new SignInUserControl.SignInClickEventhandler(SignInCtl_SignInClickEvent);
            SignInCtl.SignInStartEvent -= new SignInUserControl.EventHandler(SignInCtl_SignInStartEvent);
            SignInCtl.SecurityText = null;
            base.HidePage();
        }

        void namedPipeClient_CallBackTOUI(int type, object args)
        {
            // Every message type falls to the default branch and is ignored.
            TransDataType eventType = (TransDataType)type;
            switch (eventType)
            {
                default:
                    break;
            }
        }
    }
}
