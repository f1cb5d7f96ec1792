/*
 * Runs the old-PC ready page in the service, where the new PC's details have arrived and the
 * backup is followed to completion. ShowPage pushes NewPCInfo to the client over the named pipe
 * and attaches a PropertyChanged handler to the shared OldPCTransfer view model. The handler maps
 * connection and progress changes to pipe messages and fires oldPcFinish once when a backup ends
 * while connected. HidePage detaches the handler and stops the view model, and ClosePage also
 * stops the Discover view model. Its connection logic matches Page_OldPCDiscovery but keeps its
 * own flags.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using DataMigration;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.ViewModel;
using dmService;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.Old
{
    public class Page_OldPCReady : Page_Base
    {
        #region Singleton
        private static Page_OldPCReady instance;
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
        #endregion
        /// <summary>
        /// Invoked when a backup ends in success or failure while canShowActive is set.
        /// </summary>
        public Action oldPcFinish;
        /// <summary>
        /// Gate for oldPcFinish: set on Connected and cleared on either kind of disconnect and
        /// after the callback runs.
        /// </summary>
        private bool canShowActive;
        /// <summary>
        /// Marks a LosingConnection, so the next Connected only clears it and does not reset
        /// progress.
        /// </summary>
        private bool m_LosingConnection;

        public Page_OldPCReady()
        {
            DataContext = ViewModelLocator.OldPCTransfer;

            OldPCTransferViewModel ovm = DataContext as OldPCTransferViewModel;
        }

        public override void ShowPage()
        {
            try
            {
                OldPCTransferViewModel ovm = DataContext as OldPCTransferViewModel;
                if (ovm != null)
                {
                    // NewPCInfo is sent before subscribing, so the client gets the current details
                    // even if no property changes afterwards.
                    ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.NewPCInfoReceived, ovm.NewPCInfo);
                    // Detaching before attaching means showing the page twice does not send every
                    // pipe message twice.
                    ovm.PropertyChanged -= TransferViewModel_PropertyChanged;
                    ovm.PropertyChanged += TransferViewModel_PropertyChanged;
                }
                base.ShowPage();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when showing old pc ready page: {0}", ex.Message);
            }
        }
        private void TransferViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OldPCTransferViewModel tvm = DataContext as OldPCTransferViewModel;
            if (tvm == null)
                return;

            if (e.PropertyName == "ContextStatus")
            {
                Logger.Debug("ContextStatus changed:" + tvm.ContextStatus);
                if (tvm.ContextStatus == CoreContextStatus.Connected)
                {
                    canShowActive = true;
                    // A Connected that follows LosingConnection only clears the flag, so progress
                    // shown during the drop is kept rather than reset to searching.
                    if (!m_LosingConnection)
                    {
                        ChangeProgressStatus(PageProgressStatus.SearchingSourcePCForConnection);
                    }
                    else
                    {
                        m_LosingConnection = false;
                    }
                    namePipeSend("Connected");
                }
                else if (tvm.ContextStatus == CoreContextStatus.Disconnected)
                {
                    canShowActive = false;
                    m_LosingConnection = false;
                    ChangeProgressStatus(PageProgressStatus.LostConnection);
                    namePipeSend("Disconnected");
                }
                else if (tvm.ContextStatus == CoreContextStatus.ManuallyDisConnected)
                {
                    canShowActive = false;
                    m_LosingConnection = false;
                    ChangeProgressStatus(PageProgressStatus.LostConnection);
                    namePipeSend("ManuallyDisconnected");
                }
                else if (tvm.ContextStatus == CoreContextStatus.LosingConnection)
                {
                    // canShowActive is left set here, so a backup that ends while the link is
                    // unstable still fires oldPcFinish.
                    m_LosingConnection = true;
                    namePipeSend("LosingConnection");
                }
            }
            else if (e.PropertyName == "PageProgress")
            {
                Logger.Debug("PageProgressStatus changed:" + tvm.PageProgress);
                // A conflict status never triggers oldPcFinish, but it still reaches
                // ChangeProgressStatus below.
                if (tvm.PageProgress != PageProgressStatus.BackupConflictFile)
                {
                    if (tvm.PageProgress == PageProgressStatus.BackupSuccess || 
                        tvm.PageProgress == PageProgressStatus.BackupFailed)
                    {
                        // Example: Connected, then BackupFailed: the callback runs once and the
                        // gate closes, so a repeated BackupFailed only reaches
                        // ChangeProgressStatus.
                        if (canShowActive)
                        {
                            canShowActive = false;
                            if (oldPcFinish != null)
                                oldPcFinish();
                        }
                    }
                }
                ChangeProgressStatus(tvm.PageProgress);
            }
            else if (e.PropertyName == "AllInteractionInfo")
            {
                // The interaction info goes to the client unchanged, with
                // InteractionRequestMessageReceived.
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.InteractionRequestMessageReceived, tvm.AllInteractionInfo);
                Logger.Debug("AllInteractionInfo changed.");
            }
        }

        public override void HidePage()
        {
            try
            {
                OldPCTransferViewModel tvm = DataContext as OldPCTransferViewModel;
                if (tvm != null)
                {
                    // remove event listener
                    tvm.PropertyChanged -= TransferViewModel_PropertyChanged;
                    // stop service
                    tvm.StopCommand.Execute(null);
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
                // Failures are logged and not rethrown. If base.ClosePage throws, the view models
                // are not stopped.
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
            // if use dispose method, cannot call to union view model.
            DiscoverViewMode dvm = DataMigration.ViewModel.ViewModelLocator.Discover;
            if (dvm != null)
                dvm.StopCommand.Execute(null);
            OldPCTransferViewModel tvm = DataContext as OldPCTransferViewModel;
            if (tvm != null)
                tvm.StopCommand.Execute(null);
        }

        private void ChangeProgressStatus(PageProgressStatus paramStatus)
        {
        }
        /// <summary>
        /// Every connection change from this page goes out as ConnectStatusChanged with the status
        /// as a plain string.
        /// </summary>
        private void namePipeSend(string connectStatus)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.ConnectStatusChanged, connectStatus);
        }
    }
}
