/*
 * Serves as the base view model for transfer screens and works against the process-wide
 * CoreManager instance while tracking at most one CoreContext at a time. Assigning CurrentContext
 * moves the status, item list and command subscriptions from the old context to the new one. Setup
 * and Reset attach and detach the handlers on the shared manager. Status events are filtered by
 * target device ID, some are recorded in a capped interaction list, and several drop the context
 * and target device. Subclasses override the empty virtual hooks, while SendFile, SendCmd and
 * Disconnect forward to the manager for the current context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using DataMigration.Model;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Interface;
using NLog;

namespace DataMigration.ViewModel
{
    public class TransferViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Because handlers are added to a process-wide singleton, this view model stays reachable
        /// through those handlers until Reset removes them.
        /// </summary>
        protected ISharable m_Sharable = CoreManager.Instance;
        protected CoreContext m_CurrentContext = null;
        protected CoreContextStatus m_ContextStatus = CoreContextStatus.CCS_None;
        protected DeviceInfo m_TargetDevice;
        /// <summary>
        /// Built once when the object is constructed. LocalDevice exposes it read-only and raises
        /// no change notification.
        /// </summary>
        protected DeviceInfo m_LocalDevice = new DeviceInfo(CoreLocalDevice.Instance);
        /// <summary>
        /// An assignment of the same value does nothing, so repeated sets never subscribe twice.
        /// The old context is unsubscribed before it is replaced, so a context that has been
        /// dropped no longer calls back. Setting null just detaches.
        /// </summary>
        protected CoreContext CurrentContext
        {
            get { return m_CurrentContext; }
            set
            {
                if (m_CurrentContext != value)
                {
                    if (null != m_CurrentContext)
                    {
                        m_CurrentContext.ContextStatusChanged -= OnContextStatusChanged;
                        m_CurrentContext.ItemListReceived -= OnItemListReceived;
                        m_CurrentContext.CmdReceived -= OnCmdReceived;
                    }

                    m_CurrentContext = value;

                    if (null != m_CurrentContext)
                    {
                        m_CurrentContext.ContextStatusChanged += OnContextStatusChanged;
                        m_CurrentContext.ItemListReceived += OnItemListReceived;
                        m_CurrentContext.CmdReceived += OnCmdReceived;                           
                    }
                }
            }
        }

        private ObservableCollection<InteractionInfo> m_InteractionInfo = new ObservableCollection<InteractionInfo>();
        /// <summary>
        /// AddInteractionInfo writes to the field, so replacing the collection here sends all later
        /// entries to the new collection.
        /// </summary>
        public ObservableCollection<InteractionInfo> AllInteractionInfo
        {
            get { return m_InteractionInfo; }
            set
            {
                m_InteractionInfo = value;
                RaisePropertyChanged("AllInteractionInfo");
            }
        }

        public CoreContextStatus ContextStatus
        {
            get { return m_ContextStatus; }
            set
            {
                m_ContextStatus = value;
                RaisePropertyChanged("ContextStatus");
            }
        }

        public DeviceInfo LocalDevice
        {
            get
            {
                return m_LocalDevice;
            }
        }

        public DeviceInfo TargetDevice
        {
            get { return m_TargetDevice; }
            set
            {
                m_TargetDevice = value;
                RaisePropertyChanged("TargetDevice");
            }
        }

        /// <summary>
        /// Computed on each read and never announced through a change notification. It returns null
        /// when there is no context or the context has no local endpoint, and otherwise returns the
        /// address as text.
        /// </summary>
        public string LocalActiveIP
        {
            get
            {
                CoreContext ctx = CurrentContext;
                if (null != ctx)
                {
                    IPEndPoint ipe = ctx.LocalIPEndPoint;
                    if (null != ipe)
                    {
                        return ipe.Address.ToString();
                    }
                }
                return null;
            }
        }

        private PageProgressStatus m_PageProgressStatus = null;
        public PageProgressStatus PageProgress
        {
            get { return m_PageProgressStatus; }
            set
            {
                m_PageProgressStatus = value;
                RaisePropertyChanged("PageProgress");
            }
        }

        /// <summary>
        /// The constructor does not call Setup, so no manager events arrive until a subclass calls
        /// it. ResetCommand only detaches those handlers.
        /// </summary>
        public TransferViewModel(IMessenger messenger) : base(messenger)
        {
            ResetCommand = new RelayCommand(Reset);
        }

        public RelayCommand ResetCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Starts an asynchronous disconnect with no callback or state and does nothing without a
        /// context. The context is cleared only if a later status event, such as CCS_Disconnected,
        /// reaches OnContextStatusChanged.
        /// </summary>
        protected void Disconnect()
        {
            CoreContext ctx = CurrentContext;
            if (ctx != null)
            {
                m_Sharable.BeginDisconnect(ctx, null, null);
            }
        }

        #region Override method
        /// <summary>
        /// Manager handlers are detached first. Setting CurrentContext to null then detaches the
        /// context's own three events before the base cleanup runs.
        /// </summary>
        public override void Cleanup()
        {
            Reset();
            CurrentContext = null;
            base.Cleanup();
        }

        protected virtual void OnContextStatusChanged(CoreContext context, CoreContextStatus status)
        {
            try
            {
                // Events come from every context this object is subscribed to. Any event whose
                // target device ID differs from the current context's is ignored, and so is every
                // event when no context is held.
                if (CurrentContext == null ||
                    CurrentContext.TargetDevice.ID != context.TargetDevice.ID)
                {
                    Logger.Info("OnContextStatusChanged,CurrentContext == null || CurrentContext.TargetDevice.ID != context.TargetDevice.ID");
                    return;
                }


                Logger.Debug("OnContextStatusChanged,status = {0}", status);
                ContextStatusInfo info = new ContextStatusInfo(context.TargetDevice.Name, status);
                // The info object is built for every status, but only these six statuses are added
                // to the interaction list.
                if (status == CoreContextStatus.CCS_TransmitConnectFailed ||
                    status == CoreContextStatus.CCS_TransmitListenFailed ||
                    status == CoreContextStatus.CCS_Disconnected ||
                    status == CoreContextStatus.CCS_Disconnecting ||
                    status == CoreContextStatus.CCS_Connected ||
                    status == CoreContextStatus.CCS_NotMatched)
                {
                    // A failure while recording is swallowed so that the context handling below
                    // still runs.
                    try
                    {
                        AddInteractionInfo(info);
                    }
                    catch (Exception)
                    {

                    }

                }
                // The statuses Idle, Disconnected, TransmitListenFailed, TransmitConnectFailed,
                // TransmitFinished and NotMatched all drop the context and target device, which
                // also unsubscribes from that context. Only Disconnected and TransmitListenFailed
                // also cancel downloads. Connected, Disconnecting and any status not listed keep
                // the context.
                switch (status)
                {
                    case CoreContextStatus.CCS_Idle:
                        CurrentContext = null;
                        TargetDevice = null;
                        break;
                    case CoreContextStatus.CCS_Disconnected:
                    case CoreContextStatus.CCS_TransmitListenFailed:
                        DownloadManager.Instance.CancelAsync();
                        CurrentContext = null;
                        TargetDevice = null;
                        break;
                    case CoreContextStatus.CCS_TransmitConnectFailed:
                    case CoreContextStatus.CCS_TransmitFinished:
                        CurrentContext = null;
                        TargetDevice = null;
                        break;
                    case CoreContextStatus.CCS_NotMatched:
                        CurrentContext = null;
                        TargetDevice = null;
                        break;
                    case CoreContextStatus.CCS_Connected:                        
                        break;
                    case CoreContextStatus.CCS_Disconnecting:
                        break;
                }
                // Set after the switch for every status that passes the filter. For example, with
                // CCS_Disconnected the downloads are cancelled, the context and target become
                // null, and then ContextStatus becomes CCS_Disconnected.
                ContextStatus = status;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger,"An error ocurr in context status change event of transfer view model: {0}",ex.Message);
            }            
        }        

        /// <summary>
        /// These hooks do nothing in this class. ItemListReceived and CmdReceived arrive through
        /// the context subscription, and most of the others arrive through Setup's subscriptions on
        /// the manager.
        /// </summary>
        protected virtual void OnItemListReceived(CoreContext context, IEnumerable<CoreItemInfo> coreItems)
        {
        }

        protected virtual void OnPeerRequested(CoreContext context)
        {
        }

        protected virtual void OnCmdReceived(CoreContext context,string messageid, int cmd, string param)
        {

        }

        protected virtual void OnRemoteViewRequest(CoreContext context)
        {
        }

        protected virtual void OnRemoteViewPhoneCancel(CoreContext context)
        {

        }

        protected virtual void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus status)
        {

        }

        protected virtual void OnTransferSessionFinish(CoreItemInfo coreItem, CoreItemStatus status)
        {

        }

        protected virtual void OnItemTransferRateChanged(CoreItemInfo coreItem, long speed)
        {

        }

        protected virtual void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
        }

        protected virtual void OnTCPListenerPortOccupiedReported(int port)
        {

        }
        #endregion

        /// <summary>
        /// Calling Reset first means that a repeated Setup does not stack duplicate handlers, since
        /// removing a handler that is not attached has no effect.
        /// </summary>
        protected void Setup()
        {
            Reset();
            m_Sharable.PeerRequested += OnPeerRequested;
            m_Sharable.RemoteViewRequested += OnRemoteViewRequest;
            m_Sharable.RemoteViewPhoneCanceled += OnRemoteViewPhoneCancel;
            m_Sharable.ItemBytesTransferredChanged += OnItemBytesTransferredUpdated;
            m_Sharable.ItemStatusChanged += OnItemStatusChanged;
            m_Sharable.ItemTransferRateChanged += OnItemTransferRateChanged;
            m_Sharable.TCPListenerPortOccupiedReported += OnTCPListenerPortOccupiedReported;
        }

        /// <summary>
        /// Detaches only the manager handlers. The current context and its three subscriptions are
        /// left in place.
        /// </summary>
        protected void Reset()
        {
            m_Sharable.PeerRequested -= OnPeerRequested;
            m_Sharable.RemoteViewRequested -= OnRemoteViewRequest;
            m_Sharable.RemoteViewPhoneCanceled -= OnRemoteViewPhoneCancel;
            m_Sharable.ItemBytesTransferredChanged -= OnItemBytesTransferredUpdated;
            m_Sharable.ItemStatusChanged -= OnItemStatusChanged;
            m_Sharable.ItemTransferRateChanged -= OnItemTransferRateChanged;
            m_Sharable.TCPListenerPortOccupiedReported -= OnTCPListenerPortOccupiedReported;
        }

        /// <summary>
        /// An exception thrown while starting the send is logged and not rethrown. sessionId is
        /// passed through as given, and it defaults to null.
        /// </summary>
        protected void SendFile(IEnumerable<CoreItemInfo> itemList, string sessionId = null)
        {
            try
            {
                m_Sharable.BeginSend(CurrentContext, itemList, sessionId, null, null);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger,"An error ocurr when sending files in transfer view model: {0}",ex.Message);
            }
        }

        /// <summary>
        /// Without a current context the command is silently dropped.
        /// </summary>
        protected void SendCmd(int cmd, string param)
        {
            try
            {
                if (null != CurrentContext)
                {
                    m_Sharable.SendCmd(CurrentContext, cmd, param, null, null);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger,"An error ocurr when sending cmd in transfer view model: {0}",ex.Message);
            }
        }

        #region InteractionInfo

        public void AddInteractionInfo(InteractionInfo info)
        {
            try
            {
                // The count is checked before adding, so the list settles at 101 entries. At 100
                // entries nothing is removed and the add makes 101. At 101 entries the oldest one,
                // at index 0, is removed, and the add brings the count back to 101.
                if (m_InteractionInfo.Count > 100)
                {
                    m_InteractionInfo.RemoveAt(0);
                }

                m_InteractionInfo.Add(info);

                RaisePropertyChanged("AllInteractionInfo");
            }
            catch (Exception)
            {

            }
        }
        #endregion
    }
}
