/*
 * Base view model for one connection to a target device: it holds the current CoreContext and
 * listens to the shared transfer object CoreManager.Instance, which serves every view model. Setup
 * first calls Reset and then attaches ten virtual handlers to the shared object's events. The
 * CurrentContext setter moves three per-connection handlers from the old context to the new one.
 * OnContextStatusChanged records some statuses in a capped interaction log and drops the context
 * and target when the connection ends. Most handlers are empty hooks for derived view models, and
 * SendFile and SendCmd pass requests to the shared object.
 */
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.ViewModel.Module;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Interface;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Tranfer view model contains the basic channel, and lma data migration operations.
    /// </summary>
    public class TransferViewModel : ViewModelBase
    {
        #region Member variables
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Current context
        /// </summary>
        protected CoreContext m_CurrentContext = null;
        /// <summary>
        /// Sharable object
        /// </summary>
        protected ISharable m_Sharable = CoreManager.Instance;
        /// <summary>
        /// Context status of m_CurrentContext
        /// </summary>
        protected CoreContextStatus m_ContextStatus;
        /// <summary>
        /// Local device, used to bind local device info
        /// </summary>
        protected DeviceInfo m_LocalDevice = new DeviceInfo(CoreLocalDevice.Instance);
        /// <summary>
        /// target device, used to bind target device info
        /// </summary>
        protected DeviceInfo m_TargetDevice = null;

        /// <summary>
        /// Page progress status
        /// </summary>
        private PageProgressStatus m_PageProgressStatus;

        /// <summary>
        /// Backing list for the recent-interaction log bound by the view; AddInteractionInfo caps
        /// it at 101 entries, dropping the oldest.
        /// </summary>
        private ObservableCollection<InteractionInfo> m_InteractionInfo = new ObservableCollection<InteractionInfo>();
        #endregion

        /// <summary>
        /// Construct transfer view model
        /// </summary>
        /// <param name="messenger">Messager to messenge another view model</param>
        public TransferViewModel(IMessenger messenger)
            : base(messenger)
        {
            // The command only runs Reset, which detaches the shared-object handlers; it leaves
            // CurrentContext, TargetDevice and the interaction log as they are.
            ResetCommand = new RelayCommand(Reset);
            
        }


        /// <summary>
        /// Clean up the view model
        /// </summary>
        public override void Cleanup()
        {
            // The shared transfer events are detached here, and clearing CurrentContext detaches
            // its handlers.
            this.Reset();
            // Assigning through the setter, not the field, is what detaches ContextStatusChanged,
            // ItemListReceived and CmdReceived from the old context.
            this.CurrentContext = null;
            // In MvvmLight the base Cleanup unregisters this instance from its messenger, so it
            // runs after the event handlers are gone.
            base.Cleanup();
        }

        #region View bind propertis and commands

        #region Interation Recent Logs
        public ObservableCollection<InteractionInfo> AllInteractionInfo
        {
            get
            {
                return m_InteractionInfo;
            }

            set
            {
                m_InteractionInfo = value;
                // Replacing the collection raises the change so bindings switch to the new list;
                // AddInteractionInfo writes to the field, so later entries land in the
                // replacement.
                RaisePropertyChanged("AllInteractionInfo");
            }
        }

        #endregion

        /// <summary>
        /// Gets current context status
        /// </summary>
        public CoreContextStatus ContextStatus
        {
            get
            {
                return m_ContextStatus;
            }
            set
            {
                m_ContextStatus = value;
                RaisePropertyChanged("ContextStatus");
            }
        }

        /// <summary>
        /// Gets local device info
        /// </summary>
        public DeviceInfo LocalDevice
        {
            get { return m_LocalDevice; }
        }

        /// <summary>
        /// Gets and seetd target device info
        /// </summary>
        public DeviceInfo TargetDevice
        {
            get
            {
                return m_TargetDevice;
            }
            set
            {
                m_TargetDevice = value;
                RaisePropertyChanged("TargetDevice");
            }
        }

        /// <summary>
        /// Gets local ip address
        /// </summary>
        public string LocalActiveIP
        {
            // Returns null while no context is set or the context has no local endpoint.
            get { return this.CurrentContext?.LocalIPEndPoint?.Address.ToString(); }
        }

        /// <summary>
        /// Current page progress status
        /// </summary>
        public PageProgressStatus PageProgress
        {
            get
            {
                return m_PageProgressStatus;
            }
            set
            {
                m_PageProgressStatus = value;
                RaisePropertyChanged("PageProgress");
            }
        }
        /// <summary>
        /// Reset command
        /// </summary>
        public RelayCommand ResetCommand { get; private set; }
        #endregion

        /// <summary>
        /// Gets and sets current context.
        /// </summary>
        protected CoreContext CurrentContext
        {
            get
            {
                return this.m_CurrentContext;
            }
            set
            {
                // The equality guard keeps a repeated assignment of the same context from
                // subscribing its handlers a second time.
                if (this.m_CurrentContext != value)
                {
                    // Detach from the outgoing context first so it can no longer call into this
                    // view model after it is replaced.
                    if (this.m_CurrentContext != null)
                    {
                        this.m_CurrentContext.ContextStatusChanged -= OnContextStatusChanged;
                        this.m_CurrentContext.ItemListReceived -= OnItemListReceived;
                        this.m_CurrentContext.CmdReceived -= OnCmdReceived;
                    }
                    this.m_CurrentContext = value;
                    // Assigning null leaves no per-context handler attached; this is how terminal
                    // statuses and Cleanup let go of a connection.
                    if (this.m_CurrentContext != null)
                    {
                        this.m_CurrentContext.ContextStatusChanged += OnContextStatusChanged;
                        this.m_CurrentContext.ItemListReceived += OnItemListReceived;
                        this.m_CurrentContext.CmdReceived += OnCmdReceived;
                    }
                }
            }
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        protected void Disconnect()
        {
            if (this.CurrentContext != null)
            {
                // The disconnect is begun asynchronously with no callback or state; CurrentContext
                // is not cleared here, only if a later Disconnected status reaches
                // OnContextStatusChanged.
                this.m_Sharable.BeginDisconnect(this.CurrentContext, null, null);
            }
            
        }

        /// <summary>
        /// OnContextStatusChanged event handler
        /// </summary>
        /// <param name="context"></param>
        /// <param name="status"></param>
        protected virtual void OnContextStatusChanged(CoreContext context, CoreContextStatus status)
        {
            try
            {
                // Events from any context other than the current one, compared by target device
                // ID, are ignored, as are all events arriving after CurrentContext was cleared.
                if (this.CurrentContext == null || CurrentContext.TargetDevice.ID != context.TargetDevice.ID)
                {
                    Logger.Info("OnContextStatusChanged,CurrentContext == null || CurrentContext.TargetDevice.ID != context.TargetDevice.ID");
                    return;
                }           
                Logger.Debug("OnContextStatusChanged,status = {0}", status);
                ContextStatusInfo newAction = new ContextStatusInfo(context.TargetDevice.Name, status);
                // Only these six statuses go into the interaction log; Disconnected and Rejected,
                // for example, still clear the context below but leave no log entry.
                if (status == CoreContextStatus.NetworkError ||
                    status == CoreContextStatus.ReconnectFinish ||
                    status == CoreContextStatus.Reconnecting ||
                    status == CoreContextStatus.Cancelled ||
                    status == CoreContextStatus.Timeout ||
                    status == CoreContextStatus.Failed)
                {
                    try
                    {
                        // The inner catch keeps a failure to log from stopping the status handling
                        // that follows.
                        this.AddInteractionInfo(newAction);
                    }
                    catch (Exception)
                    {

                    }
                }
                
                // ConnectFinish, Reconnecting, ReconnectFinish and any status not listed change
                // nothing here except ContextStatus at the end.
                switch (status)
                {
                    case CoreContextStatus.ConnectFinish:                        
                        {
                            break;
                        }
                    case CoreContextStatus.Cancelled:
                    case CoreContextStatus.Timeout:
                        {
                            // Cancelled and Timeout also stop pending downloads of the
                            // process-wide DownloadManager before the connection is dropped.
                            DownloadManager.Instance.CancelAsync();
                            // Clearing the context detaches this very handler from it; the current
                            // call still completes, and later events from that context no longer
                            // arrive.
                            CurrentContext = null;
                            TargetDevice = null;
                            break;
                        }
                    case CoreContextStatus.Disconnected:
                        {
                            CurrentContext = null;
                            TargetDevice = null;
                            break;
                        }
                    case CoreContextStatus.Failed:
                        {
                            CurrentContext = null;
                            TargetDevice = null;
                            break;
                        }
                    case CoreContextStatus.Rejected:
                        {
                            CurrentContext = null;
                            TargetDevice = null;
                            break;
                        }
                    case CoreContextStatus.Reconnecting:
                        {                            
                            break;
                        }
                    case CoreContextStatus.ReconnectFinish:                     
                        {
                            break;
                        }
                }
                // The status is published last, so for a terminal status bindings see it after
                // TargetDevice is already null.
                ContextStatus = status;                
            }
            catch (Exception ex)
            {
                // Any exception, for example a context whose TargetDevice is null, is logged and
                // ContextStatus keeps its previous value.
                LogHelper.LogError(LogHelper.Logger, "An error ocurr in context status change event of transfer view model: {0}", ex.Message);
            }
        }

        /// <summary>
        /// OnItemListReceived event handler
        /// </summary>
        /// <param name="context"></param>
        /// <param name="sessionID"></param>
        /// <param name="coreItems"></param>
        protected virtual void OnItemListReceived(CoreContext context, string sessionID, IEnumerable<CoreItemInfo> coreItems)
        {

        }

        /// <summary>
        /// OnPeerRequested event handler
        /// </summary>
        /// <param name="context"></param>
        protected virtual void OnPeerRequested(CoreContext context)
        {

        }

        /// <summary>
        /// Recive an action-request from the lma side.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="messageid"></param>
        /// <param name="cmd"></param>
        /// <param name="param"></param>
        protected virtual void OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {

        }

        /// <summary>
        /// OnRemoteViewRequest event handler
        /// </summary>
        /// <param name="context"></param>
        protected virtual void OnRemoteViewRequest(CoreContext context)
        {

        }

        /// <summary>
        /// OnRemoteViewPhoneCancel event handler
        /// </summary>
        /// <param name="context"></param>
        protected virtual void OnRemoteViewPhoneCancel(CoreContext context)
        {

        }

        /// <summary>
        /// OnItemStatusChanged event handler
        /// </summary>
        /// <param name="coreItem"></param>
        /// <param name="status"></param>
        protected virtual void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus status)
        {

        }

        /// <summary>
        /// OnTransferSessionFinish event handler
        /// </summary>
        /// <param name="coreItem"></param>
        /// <param name="status"></param>
        protected virtual void OnTransferSessionFinish(CoreItemInfo coreItem, CoreItemStatus status)
        {

        }

        /// <summary>
        /// OnItemTransferRateChanged event handler
        /// </summary>
        /// <param name="coreItem"></param>
        /// <param name="speed"></param>
        protected virtual void OnItemTransferRateChanged(CoreItemInfo coreItem, long speed)
        {

        }

        /// <summary>
        /// OnItemBytesTransferredUpdated event handler
        /// </summary>
        /// <param name="coreItem"></param>
        /// <param name="size"></param>
        protected virtual void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {

        }

        /// <summary>
        /// OnTCPListenerPortOccupiedReported event handler
        /// </summary>
        /// <param name="port"></param>
        protected virtual void OnTCPListenerPortOccupiedReported(int port)
        {

        }

        /// <summary>
        /// OnRetryConnectCountChange event handler
        /// </summary>
        /// <param name="obj"></param>
        protected virtual void OnRetryConnectCountChange(long obj)
        {

        }

        /// <summary>
        /// OnReconnectionStarted event handler
        /// </summary>
        protected virtual void OnReconnectionStarted()
        {

        }

        /// <summary>
        /// Calling Reset first removes any earlier subscriptions, so calling Setup twice still
        /// leaves each handler attached once.
        /// </summary>
        protected void Setup()
        {
            this.Reset();

            // The shared object is a singleton, so handlers attached here keep this view model
            // reachable and called until Reset removes them.
            this.m_Sharable.RetryConnectCountChange += OnRetryConnectCountChange;
            this.m_Sharable.ReconnectionStarted += OnReconnectionStarted;
            this.m_Sharable.PeerRequested += OnPeerRequested;
            this.m_Sharable.RemoteViewRequested += OnRemoteViewRequest;
            this.m_Sharable.RemoteViewPhoneCanceled += OnRemoteViewPhoneCancel;

            // These item events carry no context argument, so overrides that care which connection
            // an item belongs to must work it out from coreItem.
            this.m_Sharable.ItemBytesTransferredChanged += OnItemBytesTransferredUpdated;
            this.m_Sharable.ItemStatusChanged += OnItemStatusChanged;
            this.m_Sharable.ItemTransferRateChanged += OnItemTransferRateChanged;
            this.m_Sharable.TCPListenerPortOccupiedReported += OnTCPListenerPortOccupiedReported;
            this.m_Sharable.ConnectFailed += OnConnectFailed;
        }

        /// <summary>
        /// Empty hook receiving the two error codes the shared object reports when a connection
        /// attempt fails.
        /// </summary>
        protected virtual void OnConnectFailed(int CustomizedErrcode, int SystemErrcode)
        {

        }

        /// <summary>
        /// Reset
        /// </summary>
        protected void Reset()
        {
            // Removing a handler that is not attached has no effect, so Reset can run before Setup
            // or several times in a row; it removes the same ten handlers Setup adds.
            this.m_Sharable.RetryConnectCountChange -= OnRetryConnectCountChange;
            this.m_Sharable.ReconnectionStarted -= OnReconnectionStarted;
            this.m_Sharable.ConnectFailed -= OnConnectFailed;

            this.m_Sharable.PeerRequested -= OnPeerRequested;
            this.m_Sharable.RemoteViewRequested -= OnRemoteViewRequest;
            this.m_Sharable.RemoteViewPhoneCanceled -= OnRemoteViewPhoneCancel;
            this.m_Sharable.ItemBytesTransferredChanged -= OnItemBytesTransferredUpdated;
            this.m_Sharable.ItemStatusChanged -= OnItemStatusChanged;
            this.m_Sharable.ItemTransferRateChanged -= OnItemTransferRateChanged;
            this.m_Sharable.TCPListenerPortOccupiedReported -= OnTCPListenerPortOccupiedReported;
        }

        /// <summary>
        /// Send file request
        /// </summary>
        /// <param name="itemList">item list</param>
        protected void SendFile(IEnumerable<CoreItemInfo> itemList, string sessionId = null)
        {
            try
            {
                // Unlike SendCmd there is no context check; CurrentContext and a possibly null
                // sessionId are passed as they are, and exceptions thrown synchronously are only
                // logged, so the caller gets no failure signal.
                this.m_Sharable.BeginSend(this.CurrentContext, itemList, sessionId, null, null);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when sending files in transfer view model: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Send request and parameter
        /// </summary>
        /// <param name="cmd">Request id</param>
        /// <param name="param">parameter</param>
        protected void SendCmd(int cmd, string param)
        {
            try
            {
                // With no current context the command is dropped without any log entry.
                if (this.CurrentContext != null)
                {
                    this.m_Sharable.SendCmd(this.CurrentContext, cmd, param, null, null);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when sending cmd in transfer view model: {0}", ex.Message);
            }
            
        }

        /// <summary>
        /// Method to add real interaction informatioon
        /// </summary>
        /// <param name="info">message interaction info</param>
        public void AddInteractionInfo(InteractionInfo info)
        {
            try
            {
                // The check happens before adding, so the list stops at 101 entries: at 101, one
                // is removed and one added; at 100, nothing is removed and it grows to 101.
                if(m_InteractionInfo.Count > 100)
                {
                    m_InteractionInfo.RemoveAt(0);
                }
                m_InteractionInfo.Add(info);
                // Add already raises a collection change; this extra notice makes bindings on the
                // whole property refresh too, and any failure in either step is swallowed.
                RaisePropertyChanged("AllInteractionInfo");
            }
            catch (Exception)
            {

            }
        }
    }

}
