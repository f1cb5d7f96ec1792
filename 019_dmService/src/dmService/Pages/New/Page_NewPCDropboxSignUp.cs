/*
 * Backs the new-PC Dropbox sign-up step, which keeps no state of its own. It writes the OAuth
 * token and user id into the shared Dropbox model singleton and passes install requests on to the
 * new-PC transfer view model. Show and hide only call the base page.
 */
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

using dmService.Model;


namespace dmService.Pages.New
{
    public class Page_NewPCDropboxSignUp : Page_Base
    {
        private static Page_NewPCDropboxSignUp _instance = null;

        public static Page_NewPCDropboxSignUp Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new Page_NewPCDropboxSignUp();
                        }
                    }
                }
                return _instance;
            }
        }

        public override void ShowPage()
        {
            base.ShowPage();
        }

        public override void ClosePage()
        {

        }

        public override void HidePage()
        {
            base.HidePage();
        }

        /// <summary>
        /// Overwrites any token and user id stored earlier, for example by the sign-in page.
        /// </summary>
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
