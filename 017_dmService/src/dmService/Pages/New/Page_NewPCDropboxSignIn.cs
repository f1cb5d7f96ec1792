/*
 * Backs the new-PC Dropbox sign-in step. While the page is shown, it listens to the shared
 * transfer view model and sends each Dropbox install-status change to the pipe client as
 * SP_TransferStarting with the InstallPhase text. ShowPage subscribes and fetches the old PC's
 * status once, and HidePage unsubscribes. Sign-in results are stored in the shared Dropbox model,
 * and install requests go to the view model.
 */
using System.ComponentModel;
using DataMigration.ViewModel;
using dmService.Model;
using DataMigration.Utilities.Helper;
using Evritra.DropboxAPI;
using MigrationTool.Transfer.Helper;

namespace dmService.Pages.New
{
    public class Page_NewPCDropboxSignIn : Page_Base
    {
        #region singleton

        private static Page_NewPCDropboxSignIn _instance;
        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists, and the inner
        /// test prevents a second page.
        /// </summary>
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
            this.DataContext = ViewModelLocator.NewPCTransferEx;
        }

        public override void ShowPage()
        {
            // Subscribing before the fetch means any status change the fetch raises is already
            // heard. The subscription is removed in HidePage.
            ViewModelLocator.NewPCTransferEx.PropertyChanged += NewPCTransferEx_PropertyChanged;
            ViewModelLocator.NewPCTransferEx.FetchOldPCDropboxInstallStatus();
            base.ShowPage();
        }

        /// <summary>
        /// Only the status-change property is forwarded; the install-failure properties handled by
        /// the guide page are ignored here.
        /// </summary>
        void NewPCTransferEx_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NewPCTransferExViewModel vm = this.DataContext as NewPCTransferExViewModel;
            if (vm == null)
                return;

            if (e.PropertyName == "DropboxInstallStatusChanged")
            {
                DMigration.NamedPipeProtocol.InstallPhase status = vm.GetDropboxInstallStatus();
                ServiceMain.namedPipeServerPort.SendMessage(DMigration.NamedPipeProtocol.NamedPipeMessage.SP_TransferStarting, status.ToString());
            }
        }

        #endregion

        public override void ClosePage()
        {
        }

        public override void HidePage()
        {
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= NewPCTransferEx_PropertyChanged;
            base.HidePage();
        }

        /// <summary>
        /// The token and uid go into the shared EvritraDropboxModel instance, so every page sees
        /// the same sign-in.
        /// </summary>
        public void SetOauthInfo(string token, string uid)
        {
            EvritraDropboxModel.Instance.Token = token;
            EvritraDropboxModel.Instance.UID = uid;
        }

        public void DownloadAndInstallDropboxClient()
        {
            // Delegates to the view model, the same call the guide page makes for a retry.
            ViewModelLocator.NewPCTransferEx.DownloadAndInstallDropbox();
        }
    }
}
