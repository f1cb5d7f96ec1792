/*
 * Runs the new machine's discovery step. Showing the page clears the discovery share key, gives
 * the local device a fresh ID, subscribes to the shared transfer view model and starts the device
 * search. Status changes on that view model drive the rest: connecting or connected stops the
 * search, while failures and disconnects restart it if the page is visible, and each status is
 * reported over the service's named pipe. Once connected, this machine's user, model and OS
 * version go to the other machine, its reply is forwarded over the pipe, and the last backup
 * session is checked against the connected device.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using DataMigration.NamedPipeProtocol;
using DataMigration.ViewModel;
using MigrationTool.Transfer;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Pipe;
using dmService;
using DataMigration.Model;
using System.Security;

namespace dmService.Pages.New
{
    class Page_NewPCDiscovery : Page_Base
    {
        private static Page_NewPCDiscovery instance;
        /// <summary>
        /// Set by ShowPage and cleared by HidePage and Reset; the error and Disconnected branches
        /// restart the search only while it is true.
        /// </summary>
        private bool isPageVisable;

        public static Page_NewPCDiscovery Instance
        {
            get
            {
                // The outer check skips the lock once the page exists; the inner check stops two
                // threads that both saw null from creating two pages.
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCDiscovery();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Undoes ShowPage: marks the page hidden, detaches the status handler so later status
        /// changes no longer reach this page, and stops the device search. Both objects are
        /// null-checked, so calling it before the page was ever shown does nothing harmful.
        /// </summary>
        public void Reset()
        {
            isPageVisable = false;

            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel != null)
            {
                viewModel.PropertyChanged -= this.TransferViewModel_PropertyChanged;
            }

            var discoveryViewModel = ViewModelLocator.Discover;
            if (discoveryViewModel != null)
            {
                discoveryViewModel.StopCommand.Execute(null);
            }
        }

        /// <summary>
        /// Binds to the shared transfer view model from the locator; the status handler is attached
        /// later, in ShowPage, not here.
        /// </summary>
        public Page_NewPCDiscovery()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        public override void ShowPage()
        {
            // Cleared at each show so a new discovery starts without a key left from an earlier
            // one.
            CoreManager.Instance.SecureShareKeyForDiscovery = null;
            isPageVisable = true;

            try
            {
                // A new 32-hex-digit ID (format "N", no hyphens) for each showing of the page; the
                // Disconnected branch also replaces it before searching again.
                CoreLocalDevice.Instance.ID = Guid.NewGuid().ToString("N");

                var viewModel = DataContext as NewPCTransferExViewModel;
                if (viewModel != null)
                {
                    // Removing before adding keeps at most one subscription of this handler, since
                    // HidePage does not detach it and the page may be shown again.
                    viewModel.PropertyChanged -= this.TransferViewModel_PropertyChanged;
                    viewModel.PropertyChanged += this.TransferViewModel_PropertyChanged;
                }

                var discoveryViewModel = ViewModelLocator.Discover;
                if (discoveryViewModel != null)
                {
                    discoveryViewModel.StartSearchCommand.Execute(null);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the page stays marked visible even if the search never
                // started.
                LogHelper.LogError(LogHelper.Logger, "An error occur when showing discovery Page :{0}", ex.Message);
            }
        }

        public override void HidePage()
        {
            isPageVisable = false;
        }

        #region response event functions

        /// <summary>
        /// Only ContextStatus changes are handled; every other property name is ignored.
        /// </summary>
        void TransferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
            {
                return;
            }

            if (e.PropertyName == "ContextStatus")
            {
                Logger.Debug("NewPCDiscoveryPage>>>ContextStatus changed:" + viewModel.ContextStatus);
                switch (viewModel.ContextStatus)
                {
                    case CoreContextStatus.Connected:

                        // Once connected, searching stops, the pipe gets "Connected, <device
                        // name>", then PC info is exchanged and the backup session check sends its
                        // own pipe message.
                        var discoveryViewModel = ViewModelLocator.Discover;
                        if (discoveryViewModel != null)
                        {
                            discoveryViewModel.StopCommand.Execute(null);
                        }
                        namePipeSend("Connected, " + viewModel.TargetDevice.Name);
                        SendNewPCInfoToOldPC();
                        ValidateBackupSession();
                        break;
                    case CoreContextStatus.Connecting:

                        var discoveryViewModel2 = ViewModelLocator.Discover;
                        if (discoveryViewModel2 != null)
                        {
                            discoveryViewModel2.StopCommand.Execute(null);
                        }
                        namePipeSend("Connecting");
                        break;
                    case CoreContextStatus.AccessDenied:
                    case CoreContextStatus.Error:
                    case CoreContextStatus.VersionError:

                        var discoveryViewModel4 = ViewModelLocator.Discover;
                        if (discoveryViewModel4 != null)
                        {
                            // Waits two seconds on the thread that raised the status change, then
                            // rechecks visibility so a page hidden during the wait does not
                            // restart the search. "Failed" is sent whether or not the search
                            // restarts.
                            Thread.Sleep(2000);
                            if (isPageVisable)
                            {
                                discoveryViewModel4.StartSearchCommand.Execute(null);
                            }
                        }
                        namePipeSend("Failed");
                        break;

                    case CoreContextStatus.Disconnected:

                        // A disconnect while the page is shown gets a fresh local ID before
                        // searching again; the pipe is told "Disconnected" either way.
                        if (isPageVisable)
                        {
                            CoreLocalDevice.Instance.ID = Guid.NewGuid().ToString("N");
                            var discoveryViewModel3 = ViewModelLocator.Discover;
                            if (discoveryViewModel3 != null)
                            {
                                discoveryViewModel3.StartSearchCommand.Execute(null);
                            }
                        }
                        namePipeSend("Disconnected");
                        break;

                    // No search restart here; a manual disconnect is only reported.
                    case CoreContextStatus.ManuallyDisconnected:

                        namePipeSend("ManuallyDisconnected");
                        break;
                    default:
                        break;
                }
                return;
            }
        }

        private void SendNewPCInfoToUI()
        {
            String message = String.Format("{0}|{1}|{2}", Environment.UserName, ComputerSystemHelper.GetModel(), ComputerSystemHelper.GetOS_Version());
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_NewPcInfo, message);
        }

        /// <summary>
        /// Sends "user|model|OS version", for example "user1|ModelA|10.0". The reply callback is
        /// set before the command runs so the other machine's answer reaches PCInfoEvent.
        /// </summary>
        private void SendNewPCInfoToOldPC()
        {
            var viewModel = ViewModelLocator.NewPCTransferEx;
            String message = String.Format("{0}|{1}|{2}", Environment.UserName, ComputerSystemHelper.GetModel(), ComputerSystemHelper.GetOS_Version());
            viewModel.PCInfoHandle = PCInfoEvent;
            viewModel.SendPCInfoCommand.Execute(message);
        }



        /// <summary>
        /// Forwards the other machine's reply unchanged over the pipe as old-PC info, whatever
        /// number of fields it has.
        /// </summary>
        void PCInfoEvent(String obj)
        {
            string[] arrays = obj.ToString().Split('|');
            if (arrays.Length >= 3)
            {
                string userName = arrays[0];
                string model = arrays[1];
                string pcName = arrays[2].Trim();
            }

            ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_OldPcInfo, obj);
        }

        /// <summary>
        /// All connection states go out as the same pipe event and are told apart only by this
        /// text.
        /// </summary>
        private void namePipeSend(String connectStatus)
        {
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_ConnectStatus, connectStatus);
        }
        #endregion

        /// <summary>
        /// Reports over the pipe whether the connected device owns the last backup session. It
        /// sends "matched" when that session is a recovery and its owner equals the device serial
        /// number, and "unmatched" when it is a recovery with another owner. It sends "skip" when
        /// there is no device or no session, or when the session is not a recovery. With no view
        /// model, only an error is logged and nothing is sent.
        /// </summary>
        private void ValidateBackupSession()
        {
            NewPCTransferExViewModel pTransfer = ViewModelLocator.NewPCTransferEx;
            if (pTransfer != null)
            {
                CoreDevice pDevice = pTransfer.TargetDevice.Device;
                if (pDevice != null)
                {
                    BackupSessionInfo lastBackuoSession = PublicData.Instance.LastBackupSession;
                    if ((lastBackuoSession != null) && (lastBackuoSession.IsRecover))
                    {
                        if (lastBackuoSession.SessionOwnner == pDevice.DeviceSN)
                        {
                            ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_BackupSessionTargetMachine, "matched");
                            return;
                        }
                        else
                        {
                            ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_BackupSessionTargetMachine, "unmatched");
                            return;
                        }
                    }
                }
                
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipePortEvent.NamedPipePortEvent_BackupSessionTargetMachine, "skip");
            }
            else
            {
                LogHelper.LogError(Page_NewPCDiscovery.Logger, "transferViewModel can not be null");
            }
        }

        /// <summary>
        /// Handles the answer to an "unmatched" report. "retry" disconnects from the current device
        /// and restarts the search; any other answer drops the last backup session instead.
        /// </summary>
        public void OnBackupSessionUnmatchedTargetMachineResponse(object args)
        {
            if (args.ToString() == "retry")
            {
                NewPCTransferExViewModel pTransfer = ViewModelLocator.NewPCTransferEx;
                if (pTransfer != null)
                {
                    pTransfer.DisconnectCommand.Execute(null);
                }

                var m_DiscoveryViewModel = ViewModelLocator.Discover;
                if (m_DiscoveryViewModel != null)
                {
                    m_DiscoveryViewModel.StartSearchCommand.Execute(null);


                }
            }
            else
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }
        }


    }
}
