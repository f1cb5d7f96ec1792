/*
 * Backs the new-PC Dropbox setup step. While the page is shown, a background worker polls the old
 * PC's Dropbox install status every three seconds. Install-status changes and install failures
 * from the shared transfer view model are forwarded to the named-pipe client. ShowPage subscribes
 * to the view model, fetches the status once and starts the polling loop. HidePage unsubscribes
 * and requests cancellation, and a pipe disconnect cancels the loop as well. Retry and launch
 * requests pass straight through to the view model and the shared Dropbox model.
 */
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using dmService.Model;
using MigrationTool.Transfer.Helper;
using System.ComponentModel;
using System.Threading;

namespace dmService.Pages.New
{
    public class Page_NewPCDropboxGuide : Page_Base
    {
        #region singleton

        /// <summary>
        /// The single page instance, created lazily by Instance.
        /// </summary>
        private static Page_NewPCDropboxGuide _instance;
        /// <summary>
        /// Runs the polling loop. ShowPage may swap it for a fresh worker while an earlier
        /// cancelled one is still finishing its last sleep.
        /// </summary>
        private BackgroundWorker checkDropboxStatusWorker;

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the page exists, and the
        /// inner test stops two threads that both saw null from building two pages.
        /// </summary>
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

        /// <summary>
        /// Private, so Instance is the only way to get the page. The pipe-disconnect handler is
        /// attached once here for the page's lifetime, while ShowPage and HidePage attach and
        /// detach the PropertyChanged handler.
        /// </summary>
        private Page_NewPCDropboxGuide()
        {
            GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;
            this.DataContext = ViewModelLocator.NewPCTransferEx;
            // Cancellation support must be on, because BackgroundWorker.CancelAsync throws
            // InvalidOperationException on a worker that does not allow it.
            this.checkDropboxStatusWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            this.checkDropboxStatusWorker.DoWork += CheckDropboxStatusWorker_DoWork;
        }

        /// <summary>
        /// Maps property names to pipe messages. A status change sends the current InstallPhase as
        /// text under SP_TransferStarting. The two failure names send Server_DropboxInstallFailed
        /// with "old" or "new" to name the PC that failed. Other names are ignored.
        /// </summary>
        private void NewPCTransferEx_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NewPCTransferExViewModel vm = this.DataContext as NewPCTransferExViewModel;
            if (vm == null)
                return;

            if (e.PropertyName == "DropboxInstallStatusChanged")
            {
                InstallPhase status = vm.GetDropboxInstallStatus();
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.SP_TransferStarting, status.ToString());
            }
            else if (e.PropertyName == "OldPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_DropboxInstallFailed, "old");
            }
            else if (e.PropertyName == "NewPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessage.Server_DropboxInstallFailed, "new");
            }
        }

        /// <summary>
        /// Cancellation is only a request, so a running loop ends after its current sleep rather
        /// than at once.
        /// </summary>
        private void Instance_PipeDisconnected()
        {
            if (this.checkDropboxStatusWorker.IsBusy)
            {
                this.checkDropboxStatusWorker.CancelAsync();
            }
        }
        #endregion

        /// <summary>
        /// Runs on a thread-pool thread. Each pass asks the view model for the old PC's status and
        /// then sleeps 3 s, so a cancel is noticed up to about 3 s later. The loop sets no worker
        /// result.
        /// </summary>
        private void CheckDropboxStatusWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker w = sender as BackgroundWorker;
            if (w == null) return;
            Logger.Trace("CheckDropboxStatusWorker_DoWork: Monitor Dropbox status thread start...");
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (transferViewModel == null)
                return;

            while (!w.CancellationPending)
            {
                transferViewModel.FetchOldPCDropboxInstallStatus();
                Thread.Sleep(3000);
            }
        }

        #region page
        public override void ShowPage()
        {
            // Paired with the removal in HidePage.
            ViewModelLocator.NewPCTransferEx.PropertyChanged += NewPCTransferEx_PropertyChanged;
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (transferViewModel == null)
                return;

            // Fetches once here before the worker starts.
            transferViewModel.FetchOldPCDropboxInstallStatus();
            // RunWorkerAsync throws if the worker is still running, for example when shown again
            // before a cancelled loop has ended; a cancelled worker still running is left to end and
            // a fresh one takes over.
            if (this.checkDropboxStatusWorker.IsBusy && this.checkDropboxStatusWorker.CancellationPending)
            {
                this.checkDropboxStatusWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
                this.checkDropboxStatusWorker.DoWork += CheckDropboxStatusWorker_DoWork;
            }
            // A worker that is busy and not cancelled is left running, so a repeated show keeps a
            // single loop instead of throwing from RunWorkerAsync.
            if (!this.checkDropboxStatusWorker.IsBusy)
            {
                this.checkDropboxStatusWorker.RunWorkerAsync();
            }
            base.ShowPage();
        }

        public override void ClosePage()
        {
        }

        public override void HidePage()
        {
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= NewPCTransferEx_PropertyChanged;
            // The loop exits at its next cancellation check, which follows the current sleep.
            if (this.checkDropboxStatusWorker.IsBusy)
            {
                this.checkDropboxStatusWorker.CancelAsync();
            }
            base.HidePage();
        }
        #endregion

        public void RetryInstallDropbox()
        {
            ViewModelLocator.NewPCTransferEx.DownloadAndInstallDropbox();
        }

        public void LaunchDropboxClient()
        {
            // Starts the client on this PC first, then asks the view model to start it on the old
            // PC.
            EvritraDropboxModel.LaunchDropboxClient();
            ViewModelLocator.NewPCTransferEx.LaunchDropboxClientOnOldPC();
        }
    }
}
