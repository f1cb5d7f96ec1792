/*
 * Backs the new-PC cloud page as one shared instance that polls the Dropbox client's install state
 * on a BackgroundWorker. Each change of state is reported once over the service's named pipe as
 * message 74. Showing the page starts polling, while hiding or resetting requests cancellation and
 * clears the remembered state. OAuth details, download-and-install and launch are handed straight
 * to EvritraDropboxModel.
 */
using System.ComponentModel;
using System.Threading;
using Evritra.DropboxAPI;

namespace dmService.Pages.New
{
    public class Page_NewPCCloud : Page_Base
    {
        private static Page_NewPCCloud _instance;

        /// <summary>
        /// Created lazily with a double-checked lock on locker, so concurrent first calls still
        /// create one instance.
        /// </summary>
        public static Page_NewPCCloud Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new Page_NewPCCloud();
                        }
                    }
                }
                return _instance;
            }
        }

        dmService.Model.EvritraDropboxModel model = new dmService.Model.EvritraDropboxModel();

        /// <summary>
        /// -1 matches no reported state, so after a reset the next poll always sends its state.
        /// Reset and HidePage write this field directly, which bypasses the setter and sends no
        /// message.
        /// </summary>
        public int currentDropboxInstallStatus = -1;

        BackgroundWorker checkDropboxStatusWorker;

        /// <summary>
        /// Initializes a new instance of the <see cref="Page_NewPCCloud"/> class.
        /// </summary>
        private Page_NewPCCloud()
        {          

            checkDropboxStatusWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            checkDropboxStatusWorker.DoWork += new DoWorkEventHandler(CheckDropboxStatus);
        }

        /// <summary>
        /// Only requests cancellation; a poll already in progress finishes its current step.
        /// </summary>
        public void Reset()
        {
            checkDropboxStatusWorker.CancelAsync();
            currentDropboxInstallStatus = -1;
            if (model != null)
            {
                model.Token = string.Empty;
                model.UID = string.Empty;
            }
        }

        public int CurrentDropboxInstallStatus
        {
            get
            {
                return currentDropboxInstallStatus;
            }
            private set
            {
                // Only changes are sent, so five polls that all read Installing produce one
                // message. Codes 1 and 2 both send Installing. Any value outside 0 to 4 is stored
                // but sends nothing.
                if (value != currentDropboxInstallStatus)
                {
                    currentDropboxInstallStatus = value;

                    switch (currentDropboxInstallStatus)
                    {
                        case 0:
                            ServiceMain.namedPipeServerPort.SendMessage(74, "NotInstall");
                            break;
                        case 1:
                            ServiceMain.namedPipeServerPort.SendMessage(74, "Installing");
                            break;
                        case 2:
                            ServiceMain.namedPipeServerPort.SendMessage(74, "Installing");
                            break;
                        case 3:
                            ServiceMain.namedPipeServerPort.SendMessage(74, "Installed");
                            break;
                        case 4:
                            ServiceMain.namedPipeServerPort.SendMessage(74, "Running");
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        private void CheckDropboxStatus(object sender, DoWorkEventArgs e)
        {

            BackgroundWorker worker = sender as BackgroundWorker;

            if (worker == null)
                return;

            Logger.Trace("ReceiveMessage: Receiving thread start...");

            // Reports once and stops when the state is settled. While downloading or installing,
            // it checks again every 100 ms until done or cancelled.
            while (!worker.CancellationPending)
            {

                DropboxAgent.DropboxInstallStatus DropboxStatus = model.GetDropboxInstallStatus();

                // The enum's integer value is what the setter maps to a message.
                CurrentDropboxInstallStatus = (int)DropboxStatus;


                if (DropboxStatus == DropboxAgent.DropboxInstallStatus.Downloading
                    || DropboxStatus == DropboxAgent.DropboxInstallStatus.Installing)
                {
                    Thread.Sleep(100);
                }
                else
                {
                    break;
                }
            }
        }

        public override void ShowPage()
        {
            // A hidden page whose worker has not yet left its loop is still busy. Swapping in a
            // fresh worker lets polling restart at once, while the old worker runs out on its own.
            if (checkDropboxStatusWorker.IsBusy && checkDropboxStatusWorker.CancellationPending)
            {
                checkDropboxStatusWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
                checkDropboxStatusWorker.DoWork += new DoWorkEventHandler(CheckDropboxStatus);
            }
            if (!checkDropboxStatusWorker.IsBusy)
            {
                checkDropboxStatusWorker.RunWorkerAsync();
            }
            base.ShowPage();
        }

        /// <summary>
        /// Closing leaves polling and state untouched; HidePage is what stops the worker.
        /// </summary>
        public override void ClosePage()
        {
        }

        public override void HidePage()
        {
            checkDropboxStatusWorker.CancelAsync();
            currentDropboxInstallStatus = -1;
            base.HidePage();
        }

        public void SetOauthInfo(string token, string uid)
        {
            model.Token = token;
            model.UID = uid;
        }

        /// <summary>
        /// Install progress reaches the pipe only through the poll that ShowPage starts.
        /// </summary>
        public void DownloadAndInstallDropboxClient()
        {
            this.model.DownloadAndInstallDropboxClient();
        }

        public void LaunchDropboxClient()
        {
            Model.EvritraDropboxModel.LaunchDropboxClient();
        }
    }
}
