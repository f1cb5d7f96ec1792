/*
 * Relays Dropbox install events from the shared transfer view model to the pipe client while the
 * page is shown. ShowPage subscribes to the view model's PropertyChanged and asks it to fetch the
 * old PC's install status, and HidePage unsubscribes. The handler maps the property names it
 * recognizes to push messages.
 */
using DataMigration.Utilities;
using DataMigration.ViewModel;
using dmService.Model;
using GalaSoft.MvvmLight;
using DMigration.NamedPipeProtocol;
using System.ComponentModel;
namespace dmService.Pages.New
{
    public class Page_NewPCPeerChoose:Page_Base
    {
        private static Page_NewPCPeerChoose _instance;
        public static Page_NewPCPeerChoose Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new Page_NewPCPeerChoose();
                        }
                    }
                }

                return _instance;
            }
        }

        private Page_NewPCPeerChoose()
        {
            GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;
            // The view model is the same shared instance that ShowPage and HidePage reach through
            // ViewModelLocator.
            this.DataContext = ViewModelLocator.NewPCTransferEx;
        }

        private void NewPCTransferEx_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = this.DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
                return;

            // These property names act as event names: the status event sends the current
            // InstallPhase as text, and each failure event sends which side failed.
            if(e.PropertyName == "DropboxInstallStatusChanged")
            {
                InstallPhase status = viewModel.GetDropboxInstallStatus();
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.NP_TRANSDATA_REQ_DROPBOX_INSTALL_STATUS_PUSH, status.ToString());
                return;
            }
            else if(e.PropertyName == "OldPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.NP_TRANSDATA_NOTIFY_DROPBOX_INSTALL_PUSH, "old");
                return;
            }
            else if (e.PropertyName == "NewPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.NP_TRANSDATA_NOTIFY_DROPBOX_INSTALL_PUSH, "new");
                return;
            }
        }

        void Instance_PipeDisconnected()
        {

        }
        public override void ShowPage()
        {
            // The handler is attached before the fetch, so a change the fetch raises during the
            // call is already relayed.
            ViewModelLocator.NewPCTransferEx.PropertyChanged += NewPCTransferEx_PropertyChanged;
            var viewModel = this.DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
                return;

            viewModel.FetchOldPCDropboxInstallStatus();
            base.ShowPage();
        }

        public override void ClosePage()
        {
            
        }

        public override void HidePage()
        {
            // Detaching here stops the pushes while the page is hidden.
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= NewPCTransferEx_PropertyChanged;
            base.HidePage();
        }
    }
}
