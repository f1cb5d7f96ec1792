/*
 * Relays Dropbox install progress from the shared NewPCTransferEx view model to the client over
 * the named pipe while the page is shown. ShowPage subscribes to the view model's PropertyChanged
 * and asks it to fetch the old PC's install status. HidePage unsubscribes, so notifications reach
 * the pipe only between those two calls. The singleton Instance is built lazily under the lock
 * from Page_Base.
 */
using DataMigration;
using DataMigration.ViewModel;
using dmService.Model;
using DataMigration.Utilities;
using dmService;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    public class Page_NewPCDropboxFeedbackSelection : Page_Base
    {
        private static Page_NewPCDropboxFeedbackSelection _instance;
        public static Page_NewPCDropboxFeedbackSelection Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new Page_NewPCDropboxFeedbackSelection();
                        }
                    }
                }
                return _instance;
            }
        }

        private Page_NewPCDropboxFeedbackSelection()
        {
            Model.GlobalEvents.Instance.PipeDisconnected += new Model.GlobalEvents.PipeDisconnectedHandler(Instance_PipeDisconnected);
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        private void Instance_PipeDisconnected()
        {
        }

        /// <summary>
        /// Maps three property names to pipe messages. A status change sends the current
        /// InstallPhase as its ToString name, and each failure sends DropboxInstallFailed tagged
        /// "old" or "new" to say which PC failed. Other property names are ignored.
        /// </summary>
        private void NewPCTransferEx_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NewPCTransferExViewModel tvm = DataContext as NewPCTransferExViewModel;
            if (tvm == null)
                return;

            if (e.PropertyName == "DropboxInstallStatusChanged")
            {
                InstallPhase status = tvm.GetDropboxInstallStatus();
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.UpdateDropboxInstallStatus, status.ToString());
            }
            else if (e.PropertyName == "OldPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.DropboxInstallFailed, "old");
            }
            else if (e.PropertyName == "NewPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.DropboxInstallFailed, "new");
            }
        }

        public override void ShowPage()
        {
            // The handler is attached before FetchOldPCDropboxInstallStatus runs, so a status
            // change raised by that fetch is already forwarded to the pipe.
            ViewModelLocator.NewPCTransferEx.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(NewPCTransferEx_PropertyChanged);
            NewPCTransferExViewModel tvm = DataContext as NewPCTransferExViewModel;
            if (tvm == null)
                return;
            tvm.FetchOldPCDropboxInstallStatus();
            base.ShowPage();
        }
        public override void ClosePage()
        {
        }

        public override void HidePage()
        {
            // Removing a newly built delegate still detaches the one added in ShowPage, because
            // delegates for the same method and target compare equal.
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(NewPCTransferEx_PropertyChanged);
            base.HidePage();
        }

    }
}
