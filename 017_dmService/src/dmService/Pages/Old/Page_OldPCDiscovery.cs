/*
 * Drives the old-PC side of discovery and backup from the service, turning OldPCTransferViewModel
 * changes into named-pipe messages. ShowPage clears the target device and connection status and
 * restarts broadcasting through the Discover view model when the current peer type is PEER_OLD.
 * StartCapture then subscribes to the view model and runs its capture command. The PropertyChanged
 * handler tracks connection state in two flags and fires oldPcFinish once when a backup ends while
 * connected. HidePage and ClosePage both stop the Discover view model; ClosePage also stops the
 * transfer view model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using DataMigration;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.Old
{
    public class Page_OldPCDiscovery : Page_Base
    {
        #region Singleton
        private static Page_OldPCDiscovery instance;
        public static Page_OldPCDiscovery Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_OldPCDiscovery();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion
        /// <summary>
        /// Callback run when a backup ends in success or failure during a connection; while it is
        /// null, nothing is notified.
        /// </summary>
        public Action oldPcFinish;
        /// <summary>
        /// True from a Connected status until a disconnect or until oldPcFinish fires, so the
        /// callback runs at most once per connection.
        /// </summary>
        private bool canShowActive;
        /// <summary>
        /// Set by LosingConnection, so the next Connected is treated as a recovery rather than a
        /// fresh connection.
        /// </summary>
        private bool m_LosingConnection;

        public Page_OldPCDiscovery()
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
                    // These are reset before showing, so a device or status left over from an
                    // earlier session is not taken as the current connection.
                    ovm.TargetDevice = null;
					ovm.ContextStatus = CoreContextStatus.Unknown;
                }
                base.ShowPage();

                /**
                * If on New PC there hasn't clicked on launch button and before it has been done a backup, 
                * the good was not contacted by the antenna(DiscoverViewModel), so we retry to boot the antenna again
                */
                if (DataMigration.Model.PublicData.Instance.PeerType_Current == MIGRATE_PEER_TYPE.PEER_OLD)
				{
					DiscoverViewMode dvm = DataMigration.ViewModel.ViewModelLocator.Discover;
                    if (dvm != null)
                    {
                        // PeerType_Current is written by Page_PCPeerChoose.SetPCPeerType.
                        dvm.StartBroadcastCommand.Execute(false);
                    }
                }
                StartCapture();
                }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when showing old pc discovery page: {0}", ex.Message);
            }
        }
        public void StartCapture()
        {
            OldPCTransferViewModel tvm = DataContext as OldPCTransferViewModel;
            if (tvm != null)
            {
                // Removing the handler before adding it keeps exactly one subscription when
                // StartCapture runs more than once, so each change is sent over the pipe once.
                tvm.PropertyChanged -= TransferViewModel_PropertyChanged;
                tvm.PropertyChanged += TransferViewModel_PropertyChanged;
                tvm.StartCaptureCommand.Execute(null);
            }
        }

        /// <summary>
        /// Example: Connected sets canShowActive. A following BackupSuccess calls oldPcFinish and
        /// clears the flag, so a later BackupFailed without a fresh Connected only reaches
        /// ChangeProgressStatus.
        /// </summary>
        private void TransferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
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
                    // After LosingConnection, a Connected status is a reconnect: the flag is
                    // cleared and progress is left as it was instead of going back to searching.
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
                    // LosingConnection leaves canShowActive set, so a backup that finishes during
                    // a brief drop still triggers oldPcFinish.
                    m_LosingConnection = true;
                    namePipeSend("LosingConnection");
                }
            }
            else if (e.PropertyName == "PageProgress")
            {
                Logger.Debug("PageProgressStatus changed:" + tvm.PageProgress);
                // BackupConflictFile never triggers oldPcFinish, but every PageProgress value,
                // including that one, is still passed to ChangeProgressStatus.
                if (tvm.PageProgress != PageProgressStatus.BackupConflictFile)
                {
                    if (tvm.PageProgress == PageProgressStatus.BackupSuccess ||
                        tvm.PageProgress == PageProgressStatus.BackupFailed)
                    {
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
                // The interaction info is forwarded exactly as the view model holds it.
                ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.InteractionRequestMessageReceived, tvm.AllInteractionInfo);
                Logger.Debug("AllInteractionInfo changed.");
            }
        }

        public override void HidePage()
        {
            try
            {
                // Hiding stops only discovery and detaches the handler; unlike ClosePage, it
                // leaves the transfer view model running.
                DiscoverViewMode vm = DataMigration.ViewModel.ViewModelLocator.Discover;
                if (vm != null)
                {
                    vm.StopCommand.Execute(null);
                }
                OldPCTransferViewModel tvm = DataContext as OldPCTransferViewModel;
                if (tvm != null)
                {
                    tvm.PropertyChanged -= TransferViewModel_PropertyChanged;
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
                // Exceptions from either step are logged and not rethrown. If base.ClosePage
                // throws, StopAllViewModel is skipped.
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
        /// Stops the transfer view model. Nothing happens when DataContext is not an
        /// OldPCTransferViewModel.
        /// </summary>
        private void DisConnect()
        {
            OldPCTransferViewModel tvm = DataContext as OldPCTransferViewModel;
            if (tvm == null)
                return;
            tvm.StopCommand.Execute(null);
        }

        /// <summary>
        /// Sends the status as a plain string with ConnectStatusChanged. This class sends
        /// Connected, Disconnected, ManuallyDisconnected and LosingConnection.
        /// </summary>
        private void namePipeSend(string connectStatus)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)eNamedMessage.ConnectStatusChanged, connectStatus);
        }
    }
}
