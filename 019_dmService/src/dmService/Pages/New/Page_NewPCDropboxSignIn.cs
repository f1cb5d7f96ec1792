/*
 * Backs the new-PC Dropbox sign-in step. Showing it refreshes the old PC's Dropbox install status
 * once, then forwards install status changes from the shared new-PC transfer view model to the
 * pipe client until the page is hidden. It also stores the OAuth token and user id in the shared
 * Dropbox model and can start the Dropbox download and install.
 */
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;


using dmService.Model;

namespace dmService.Pages.New
{
    public class Page_NewPCDropboxSignIn : Page_Base
    {
        private static Page_NewPCDropboxSignIn _instance = null;

        public static Page_NewPCDropboxSignIn Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new Page_NewPCDropboxSignIn();
                        }
                    }
                }
                return _instance;
            }
        }

        private Page_NewPCDropboxSignIn()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        public override void ShowPage()
        {
            ViewModelLocator.NewPCTransferEx.FetchOldPCDropboxInstallStatus();

            // There is no polling worker here, so later status changes arrive only when the view
            // model raises them itself.
            ViewModelLocator.NewPCTransferEx.PropertyChanged += NewPCTransferEx_PropertyChanged;

            base.ShowPage();
        }

        private void NewPCTransferEx_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (transferViewModel == null)
                return;

            // Only the install status change is relayed here; install failures are not forwarded
            // from this page.
            if (e.PropertyName == "DropboxInstallStatusChanged")
            {
                InstallPhase Status = transferViewModel.GetDropboxInstallStatus();
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.DropboxInstallStatusChanged, Status.ToString());
            }
        }

        public override void ClosePage()
        {

        }

        public override void HidePage()
        {
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= NewPCTransferEx_PropertyChanged;
            base.HidePage();
        }

        public void SetOauthInfo(string token, string uid)
        {
            EvritraDropboxModel.Instance.Token = token;
            EvritraDropboxModel.Instance.UID = uid;
        }

        public void DownloadAndInstallDropboxClient()
        {
            ViewModelLocator.NewPCTransferEx.DownloadAndInstallDropbox();

        }

    }
}
