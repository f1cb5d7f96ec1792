/*
 * Backs the new-PC Dropbox sign-up step, a page with no event wiring of its own. Show and hide
 * defer to the base page, a received OAuth token and uid are written to the shared Dropbox model,
 * and install requests go to the transfer view model.
 */
using DataMigration.ViewModel;
using dmService.Model;
using DataMigration.Utilities.Helper;
using Evritra.DropboxAPI;
using MigrationTool.Transfer.Helper;

namespace dmService.Pages.New
{
    public class Page_NewPCDropboxSignUp : Page_Base
    {
        #region singleton

        private static Page_NewPCDropboxSignUp _instance;
        /// <summary>
        /// Double-checked lazy creation, the same as on the other pages.
        /// </summary>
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

        #endregion

        public override void ClosePage()
        {
        }

        public override void HidePage()
        {
            base.HidePage();
        }

        /// <summary>
        /// Overwrites any token and uid stored earlier, including ones set by the sign-in page,
        /// since both write the same shared instance.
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
