/*
 * Hosts the cloud sign-up control and mirrors the sign-in page: a successful sign-up hands the
 * token to the background service and moves to the guide page. ShowPage subscribes to the pipe and
 * to the control's events, fills in display text, the account email and app credentials, and logs
 * a metrics event; HidePage removes the subscriptions and clears the email and credentials. When
 * the local install status is NotAvailable, a successful sign-up also asks the service to start
 * the upload. A failed sign-up shows a message box, and the control's sign-in link moves back to
 * the previous page.
 */
using DataMigration.Model;
using DataMigration.Properties;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using Evritra.DropboxAPI;
using Evritra.DropboxUI;
using MigrationPipe;
using System;
using System.Windows.Threading;

namespace DataMigration.Pages
{
    public partial class OldPCCloudSignUpPage : PageBase
    {
        public OldPCCloudSignUpPage()
        {
            InitializeComponent();
            this.CanGoBack = true;
            pageTitle.Text = string.Format(Properties.Resources.CloudPageTitle, Properties.Resources.Cloud);
        }

        private void SignUpEventHandler(DropboxAgent.SignUpResult result)
        {
            // The result is handled on the dispatcher, because the body updates controls and
            // navigates; Invoke blocks the caller until it is done.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                // Re-enabling runs for every outcome and undoes the DisableControls(true) from
                // SignUpCtl_SignUpStartEvent.
                this.DisableControls(false);

                if (result.Type == DropboxAgent.SignUpErrorType.Success)
                {
                    // The same "token|userID" payload as after sign-in, so the background service
                    // gets one format from both pages.
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.OnHandleDropboxAccessToken, result.AccessToken + "|" + result.UserID);
                    // An install status of NotAvailable adds an upload start request with -1 as
                    // its argument; any other status sends only the token.
                    if (DropboxAgent.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.NotAvailable)
                    {
                        PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TransDataCMD_UploadDropboxStart, -1);
                    }
                    GoToPage(((MainWindow)this.MainWindow).oldPCCloudGuidePage);
                }
                else if (result.Type == DropboxAgent.SignUpErrorType.NetError)
                {
                    // Failure text is chosen in this order: the fixed network message for
                    // NetError, then the control's message if it is not empty, and otherwise the
                    // generic unknown-error text.
                    PublicData.MessageBox(Properties.Resources.NetFailedNotify, MsgDialogType.Ok, MainWindow);
                }
                else if (!string.IsNullOrEmpty(result.ErrorMessage))
                    PublicData.MessageBox(result.ErrorMessage, MsgDialogType.Ok, MainWindow);
                else
                    PublicData.MessageBox(Properties.Resources.UnKnownError, MsgDialogType.Ok, MainWindow);
            }));
        }

        private void SignInEventHandler()
        {
            // The sign-in link moves back to the previous page in the navigator.
            PrePage();
        }

        public override void LoginOut()
        {
            // On logout, going back is allowed again and the sign-up fields are cleared before the
            // base logout runs.
            CanGoBack = true;
            SignUpCtl.ClearInputInformation();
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
            SignUpCtl.SignUpEvent += new SignUpUserControl.SignUpEventHandler(SignUpEventHandler);
            SignUpCtl.SignInEvent += new SignUpUserControl.EventHandler(SignInEventHandler);
            SignUpCtl.SignUpClickEvent += new SignUpUserControl.SignUpClickEventHandler(SignUpCtl_SignUpClickEvent);
            SignUpCtl.SignUpStartEvent += new SignUpUserControl.EventHandler(SignUpCtl_SignUpStartEvent);
            SignUpCtl.DropboxSpaceDesc = string.Format(Properties.Resources.DropboxSpaceDesc, Properties.Resources.Cloud);
            // The account email is prefilled on each show; HidePage empties it, so it does not
            // stay in the control while the page is hidden.
            SignUpCtl.Email = ViewModel.LoginOutDlgViewModel.Instance.EvritraIDAccountPlainText;
            // The app key and secret are set on each show and set to null in HidePage.
            SignUpCtl.SecurityText = DropboxAuthManager.Instance.GetAppKeyAndSecret();

            string content = DataMigration.Model.MetricsData.Instance.GetEventContent("Pages.Dropbox.OldPCCloudSignUpPage", "Page.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TransDataCMD_MetricsLog, content);
            base.ShowPage();
        }

        private void SignUpCtl_SignUpStartEvent()
        {
           // Controls stay disabled from the start of the sign-up until SignUpEventHandler runs.
           DisableControls(true);
        }

        private void SignUpCtl_SignUpClickEvent(bool? termsChecked)
        {
            // Only logs a metrics event for the sign-up button; the terms-checked flag is not
            // used.
            string content = DataMigration.Model.MetricsData.Instance.GetEventContent("Features.Dropbox.OldPC.CloudSignUpButton",
                "Pages.Dropbox.OldPCCloudSignUpPage", "");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TransDataCMD_MetricsLog, content);
        }

        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.OnShowPage, "OldPCReadyPage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= new MessageReceivedHandler(namedPipeClient_CallBackTOUI);
            SignUpCtl.SignInEvent -= new SignUpUserControl.EventHandler(SignInEventHandler);
            SignUpCtl.SignUpEvent -= new SignUpUserControl.SignUpEventHandler(SignUpEventHandler);
            SignUpCtl.SignUpStartEvent -= new SignUpUserControl.EventHandler(SignUpCtl_SignUpStartEvent);
            SignUpCtl.SignUpClickEvent -= new SignUpUserControl.SignUpClickEventHandler(SignUpCtl_SignUpClickEvent);
            SignUpCtl.Email = "";
            SignUpCtl.SecurityText = null;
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
