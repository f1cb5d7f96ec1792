/*
 * Runs the old-PC waiting step. Showing it resets discovery and transfer state, starts
 * broadcasting when the current peer type is REGULAR, and starts capture in the old-PC transfer
 * view model. While shown, it follows the view model's property changes, relays connection status,
 * progress and interaction info to the pipe client, and calls oldPcFinish once per connection when
 * a transfer ends skipped or failed. HidePage and ClosePage stop discovery and the transfer, but
 * only HidePage also detaches the property handler. Errors in show, hide and close are logged by
 * message and not rethrown.
 */
using DataMigration;
using System;
using System.ComponentModel;

using DataMigration.Model;
using DataMigration.ViewModel;

using DataMigration.Utilities;
using MigrationTool.Transfer.Core;

namespace dmService.Pages.Old
{
    public class Page_OldPCReady : Page_Base
    {
        private static Page_OldPCReady instance = null;

        /// <summary>
        /// Callback run when a transfer ends as skipped-done or failed while canShowActive is set.
        /// </summary>
        public Action oldPcFinish;
        /// <summary>
        /// Set on Connected and cleared on any disconnect or once oldPcFinish has been called, so
        /// the callback fires at most once per connection.
        /// </summary>
        private bool canShowActive;
        /// <summary>
        /// Marks that LosingConnection was seen, so the next Connected is handled as a recovery
        /// rather than a fresh ready state.
        /// </summary>
        private bool m_LosingConnection;

        public static Page_OldPCReady Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_OldPCReady();
                        }
                    }
                }
                return instance;
            }
        }

        public Page_OldPCReady()
        {
            DataContext = DataMigration.ViewModel.ViewModelLocator.OldPCTransfer;
        }

        public override void ShowPage()
        {
            try
            {
                // Clears the discovery key and the previous target device, and sets the status
                // back to waiting for user login, before discovery starts.
                CoreManager.Instance.SecureShareKeyForDiscovery = null;

                OldPCTransferViewModel transferViewModel = this.DataContext as OldPCTransferViewModel;

                if (transferViewModel != null)
                {
                    transferViewModel.TargetDevice = null;
                    transferViewModel.ContextStatus = DMigration.NamedPipeProtocol.CoreContextStatus.WaitUserLogin;

                    // PC info results from the view model are forwarded as PCInfoPrepareResult
                    // messages.
                    transferViewModel.PCInfoHandle = PCInfoHandleEvent;
                }

                base.ShowPage();

                // Only REGULAR peers broadcast; the peer type is set by
                // Page_PCPeerChoose.SetPCPeerType.
                if (PublicData.Instance.PeerType_Current == DataMigration.MIGRATE_PEER_TYPE.REGULAR)
                {
                    var discoverViewModel = ViewModelLocator.Discover;
                    if (discoverViewModel != null)
                        discoverViewModel.StartBroadcastCommand.Execute(null);
                }

                StartCapture();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when showing old pc ready page: {0}", ex.Message);
            }
        }
        private void PCInfoHandleEvent(string obj)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.PCInfoPrepareResult, obj);
        }

        public void StartCapture()
        {
            OldPCTransferViewModel transferViewModel = this.DataContext as OldPCTransferViewModel;
            if (transferViewModel != null)
            {
                // Removing before adding keeps a single subscription when StartCapture runs more
                // than once.
                transferViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                transferViewModel.PropertyChanged += TransferViewModel_PropertyChanged;

                // Capture starts only after the handler is attached, so status changes raised as
                // it starts are seen.
                transferViewModel.StartCaptureCommand.Execute(null);
            }
        }

        private void TransferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OldPCTransferViewModel transferViewModel = this.DataContext as OldPCTransferViewModel;
            if (transferViewModel == null)
                return;

            if (e.PropertyName == "ContextStatus")
            {
                Logger.Debug("ContextStatus changed:" + transferViewModel.ContextStatus);
                // Trace: LosingConnection sets m_LosingConnection and sends "LosingConnection". A
                // following Connected sets canShowActive, clears the flag without calling
                // ChangeProgressStatus(Ready), and sends "Connected". Statuses not listed here
                // change nothing and send nothing.
                if (transferViewModel.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.Connected)
                {
                    canShowActive = true;
                    if (!m_LosingConnection)
                    {
                        ChangeProgressStatus(DMigration.NamedPipeProtocol.PageProgressStatus.Ready);
                    }
                    else
                    {
                        m_LosingConnection = false;
                    }
                    namePipeSend("Connected");
                }
                else if (transferViewModel.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.DisConnected)
                {
                    canShowActive = false;
                    m_LosingConnection = false;
                    ChangeProgressStatus(DMigration.NamedPipeProtocol.PageProgressStatus.Pause);
                    namePipeSend("Disconnected");
                }
                else if (transferViewModel.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.ManuallyDisconnected)
                {
                    canShowActive = false;
                    m_LosingConnection = false;
                    ChangeProgressStatus(DMigration.NamedPipeProtocol.PageProgressStatus.Pause);
                    namePipeSend("ManuallyDisconnected");
                }
                else if(transferViewModel.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.LosingConnection)
                {
                    m_LosingConnection = true;
                    namePipeSend("LosingConnection");
                }
            }
            else if (e.PropertyName == "PageProgress")
            {
                Logger.Debug("PageProgressStatus changed:" + transferViewModel.PageProgress);

                // Only TransferSkipedDone and TransferFailed can trigger oldPcFinish;
                // TransferSuccess never does. Every PageProgress change is still passed to
                // ChangeProgressStatus below.
                if (transferViewModel.PageProgress != DMigration.NamedPipeProtocol.PageProgressStatus.TransferSuccess)
                {
                    if (transferViewModel.PageProgress == DMigration.NamedPipeProtocol.PageProgressStatus.TransferSkipedDone ||
                        transferViewModel.PageProgress == DMigration.NamedPipeProtocol.PageProgressStatus.TransferFailed)
                    {
                        if (canShowActive)
                        {
                            canShowActive = false;
                            if (oldPcFinish != null)
                            {
                                oldPcFinish();
                            }
                        }
                    }
                }

                ChangeProgressStatus(transferViewModel.PageProgress);
            }
            else if (e.PropertyName == "AllInteractionInfo")
            {
                // The interaction info is sent unchanged, and the log line follows the send.
                ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.OldPCTransferInteraction, transferViewModel.AllInteractionInfo);
                Logger.Debug("AllInteractionInfo changed.");
            }
        }

        /// <summary>
        /// Stops discovery even when it was never started for a non-REGULAR peer. The handler is
        /// then detached before the transfer is stopped, so status changes raised by the stop are
        /// not relayed.
        /// </summary>
        public override void HidePage()
        {
            try
            {
                var discoverViewModel = ViewModelLocator.Discover;
                if (discoverViewModel != null)
                    discoverViewModel.StopCommand.Execute(null);

                OldPCTransferViewModel transferViewModel = this.DataContext as OldPCTransferViewModel;
                if (transferViewModel != null)
                {
                    transferViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                    transferViewModel.StopCommand.Execute(null);
                }
                
                base.HidePage();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when hiding old pc ready page: {0}", ex.Message);
            }
        }

        public override void ClosePage()
        {
            try
            {
                base.ClosePage();

                StopAllViewModel();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when closing old pc ready page :{0}", ex.Message);
            }
        }

        private void StopAllViewModel()
        {
            var discoverViewModel = ViewModelLocator.Discover;
            if (discoverViewModel != null)
                discoverViewModel.StopCommand.Execute(null);

            OldPCTransferViewModel transferViewModel = this.DataContext as OldPCTransferViewModel;
            if (transferViewModel != null)
            {
                transferViewModel.StopCommand.Execute(null);
            }
        }
        
        private void ChangeProgressStatus(DMigration.NamedPipeProtocol.PageProgressStatus paramStatus)
        {
        }

        private void DisConnect()
        {
            OldPCTransferViewModel transferViewModel = this.DataContext as OldPCTransferViewModel;
            if (transferViewModel == null)
                return;

            transferViewModel.StopCommand.Execute(null);
        }

        /// <summary>
        /// Sends the connection status as a plain string in a TransferCoreContextStatus message.
        /// </summary>
        private void namePipeSend(string connectStatus)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)DMigration.NamedPipeProtocol.Message.TransferCoreContextStatus, connectStatus);            
        }

    }
}
