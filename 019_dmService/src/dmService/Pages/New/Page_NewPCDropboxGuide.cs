/*
 * Backs the new-PC Dropbox guide step. While the page is shown, it relays Dropbox install status
 * changes and install failures from the shared new-PC transfer view model to the named-pipe
 * client. It also runs a background worker that asks the view model every three seconds to fetch
 * the old PC's install status. ShowPage attaches the property handler and starts polling, while
 * HidePage detaches the handler and asks the worker to stop; a lost pipe connection also stops the
 * worker. The instance is a lazily created singleton whose constructor wires the pipe-disconnect
 * handler once for the process.
 */
using System.ComponentModel;


using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

using dmService.Model;


namespace dmService.Pages.New
{
    public class Page_NewPCDropboxGuide : Page_Base
    {
        private static Page_NewPCDropboxGuide _instance = null;
        /// <summary>
        /// Polling worker. ShowPage replaces it when the previous one is still finishing a
        /// cancellation, since a BackgroundWorker cannot run twice at once.
        /// </summary>
        private BackgroundWorker checkDropboxStatusWorker = null;

        public static Page_NewPCDropboxGuide Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new Page_NewPCDropboxGuide();
                        }
                    }
                }
                return _instance;
            }
        }

        private Page_NewPCDropboxGuide()
        {
            GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;
            DataContext = ViewModelLocator.NewPCTransferEx;

            checkDropboxStatusWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            checkDropboxStatusWorker.DoWork += CheckDropboxStatusWorker_DoWork;
        }

        /// <summary>
        /// Translates view model property names into pipe messages. The install status is sent as
        /// the InstallPhase name, and failures carry "old" or "new" to say which PC failed. Other
        /// property names are ignored.
        /// </summary>
        private void NewPCTransferEx_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (transferViewModel == null)
                return;

            if (e.PropertyName == "DropboxInstallStatusChanged")
            {
                InstallPhase Status = transferViewModel.GetDropboxInstallStatus();
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.DropboxInstallStatusChanged, Status.ToString());
            }
            else if (e.PropertyName == "OldPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.DropboxInstallFailed, "old");
            }
            else if (e.PropertyName == "NewPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.DropboxInstallFailed, "new");
            }
        }

        /// <summary>
        /// Stops polling when the pipe client goes away; the page stays subscribed to the view
        /// model until HidePage.
        /// </summary>
        void Instance_PipeDisconnected()
        {
            if (checkDropboxStatusWorker.IsBusy)
                checkDropboxStatusWorker.CancelAsync();
        }

        private void CheckDropboxStatusWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker == null) return;

            Logger.Trace("CheckDropboxStatusWorker_DoWork: Monitor Dropbox status thread start...");

            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (transferViewModel == null) return;
            // Cancellation is only checked after each sleep, so the thread can keep running for up
            // to three seconds plus one fetch after CancelAsync.
            while (worker.CancellationPending == false)
            {
                transferViewModel.FetchOldPCDropboxInstallStatus();

                System.Threading.Thread.Sleep(3000);
            }
        }

        public override void ShowPage()
        {
            ViewModelLocator.NewPCTransferEx.PropertyChanged += NewPCTransferEx_PropertyChanged;

            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (transferViewModel == null)
                return;
            transferViewModel.FetchOldPCDropboxInstallStatus();

            // A worker still winding down after a hide cannot be resumed, so a fresh one takes over.
            if (checkDropboxStatusWorker.IsBusy && checkDropboxStatusWorker.CancellationPending)
            {
                checkDropboxStatusWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
                checkDropboxStatusWorker.DoWork += CheckDropboxStatusWorker_DoWork;
            }

            if (checkDropboxStatusWorker.IsBusy == false)
                checkDropboxStatusWorker.RunWorkerAsync();

            base.ShowPage();
        }

        public override void ClosePage()
        {

        }

        public override void HidePage()
        {
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= NewPCTransferEx_PropertyChanged;
            if (checkDropboxStatusWorker.IsBusy == true)
                checkDropboxStatusWorker.CancelAsync();

            base.HidePage();
        }

        public void RetryInstallDropbox()
        {
            ViewModelLocator.NewPCTransferEx.DownloadAndInstallDropbox();
        }

        /// <summary>
        /// Starts the Dropbox client on this PC first, then asks the view model to start it on the
        /// old PC.
        /// </summary>
        public void LaunchDropboxClient()
        {
            EvritraDropboxModel.LaunchDropboxClient();

            ViewModelLocator.NewPCTransferEx.LaunchDropboxClientOnOldPC();
        }

    }
}
