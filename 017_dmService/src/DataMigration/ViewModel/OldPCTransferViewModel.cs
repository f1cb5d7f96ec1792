/*
 * Runs the old-PC side of a PC-to-PC migration: it accepts one connection from the new PC,
 * captures this machine's system settings and recent files through a CFileSourceManager, and
 * answers the new PC's commands. Incoming commands go through OnCmdReceived onto the thread pool
 * and are routed by CmdProcessor. TransferCmdDictionary records which requests are still
 * unanswered. The capture-ready callbacks and the command handlers both check it, so a request
 * that arrives before its data is ready is answered once the data arrives. StartCapture must run
 * before most handlers, because they use m_CaptureMgr without checking it for null. A
 * BackgroundWorker polls the Dropbox install state and pushes each change to the new PC.
 */
namespace DataMigration.ViewModel
{
    using DataMigration.Model;
    using DataMigration.Utilities;
    using DataMigration.Utilities.Helper;
    using DMigration.NamedPipeProtocol;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using MigrationTool.Transfer.Core;
    using MigrationTool.Transfer.Download;
    using MigrationTool.Transfer.Helper;
    using MigrationTool.Transfer.Servlets;
    using NativeWifi;
    using NLog;
    using System;
    using System.Diagnostics;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using dmService.Model;
    using Evritra.DropboxAPI;
    using DataMigration.Helper;
    using MigrationTool.Transfer.Channels;

    /// <summary>
    /// View model for the source machine. It builds on TransferViewModel's CurrentContext,
    /// m_Sharable, SendCmd and SendFile, and overrides its peer, status and command callbacks.
    /// </summary>
    public class OldPCTransferViewModel : TransferViewModel
    {
        #region Logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion Logger
        /// <summary>
        /// Created by InitFileSourceManager and set back to null by UnInitFileSourceManager or
        /// StartCapture. While it is null, most command handlers throw, and their enclosing try
        /// blocks catch the exception.
        /// </summary>
        private CFileSourceManager m_CaptureMgr = null;

        /// <summary>
        /// Set by the OnSystemSettingsReady callback and cleared by UnInitFileSourceManager. The
        /// other capture flags below follow the same pattern.
        /// </summary>
        private bool m_IsSettingsCaptured = false;
        private bool m_IsSettingsCapturedFailed = false;
        /// <summary>
        /// Nothing in this class sets this flag to true. Because IsOldPCReady also needs it,
        /// IsOldPCReady stays false unless the flag is set elsewhere.
        /// </summary>
        private bool m_IsApplistCaptured = false;
        private bool m_IsRecentFilesCaptured = false;
        /// <summary>
        /// Holds at most one outgoing compression helper at a time. StartTransfer,
        /// CreateRecoverSession and CreateRetrySession each cancel the old helper before replacing
        /// it, and OnReceiveSessionCmd cancels it and drops it.
        /// </summary>
        private OutGoingCompressionHelper mOutgoingCompressionHelper = null;
        /// <summary>
        /// Maps a command to whether it is still waiting for an answer. CmdProcessor writes true on
        /// every receipt, and a handler writes false after it replies. A missing key reads as false
        /// in IsExistCmd.
        /// </summary>
        private Dictionary<TransferCmd, bool> TransferCmdDictionary = new Dictionary<TransferCmd, bool>();
        /// <summary>
        /// Guards TransferCmdDictionary. Thread-pool command handlers and capture callbacks can
        /// touch it at the same time.
        /// </summary>
        private object m_cmdLocker = new object();
        /// <summary>
        /// Holds the raw JSON of FileList_Request commands that arrived before the recent files
        /// were captured. SendRecentDocsInfo drains it. The synchronized wrapper makes each single
        /// Enqueue or Dequeue call thread-safe.
        /// </summary>
        private Queue fileListRequestQueue = Queue.Synchronized(new Queue());
        /// <summary>
        /// Serializes OnPeerRequested, so that two incoming contexts cannot both pass the
        /// current-context check and both be accepted.
        /// </summary>
        private object m_PeerRequestedLocker = new object();
        /// <summary>
        /// Worker that runs DropboxInstallStatusMonitor_DoWork. It is started on demand and
        /// cancelled when the pipe disconnects.
        /// </summary>
        private BackgroundWorker dropboxInstallStatusMonitor = new BackgroundWorker();

        /// <summary>
        /// Starts on the SOURCE_READY page and wires the UI commands. It subscribes to the global
        /// PipeDisconnected event, and Cleanup removes that subscription again.
        /// </summary>
        public OldPCTransferViewModel(IMessenger messenger)
            : base(messenger)
        {
            PageProgress = PageProgressStatus.SOURCE_READY;

            StartCaptureCommand = new RelayCommand(StartCapture);
            StopCommand = new RelayCommand(Stop);
            DisconnectCommand = new RelayCommand(DisconnectClient);
            dmService.Model.GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;
            // Without this setting, the CancelAsync call in Instance_PipeDisconnected would throw
            // InvalidOperationException.
            dropboxInstallStatusMonitor.WorkerSupportsCancellation = true;
            dropboxInstallStatusMonitor.DoWork += DropboxInstallStatusMonitor_DoWork;
        }

        /// <summary>
        /// Polls the Dropbox install status every 1.5 seconds and sends the peer each status that
        /// differs from the last one sent. The loop stops on Install_Successed, on Install_Failed,
        /// or when cancellation is requested. While the status is Downloading and exactly one
        /// DropboxInstaller process exists, it blocks on that process until it exits and then polls
        /// again.
        /// </summary>
        private void DropboxInstallStatusMonitor_DoWork(object sender, DoWorkEventArgs e)
        {
            // Starts empty, so the first poll always differs from it and is reported.
            string currentInstallStatus = String.Empty;
            while (!dropboxInstallStatusMonitor.CancellationPending)
            {
                string dropboxInstallStatus = DropboxAgent.Instance.GetDropboxInstallStatus().ToString();
                if (dropboxInstallStatus != currentInstallStatus)
                {
                    SendCmd((int)TransferCmd.GetDropboxInstallStatusResult, dropboxInstallStatus);
                    currentInstallStatus = dropboxInstallStatus;
                }

                if (dropboxInstallStatus == DropboxAgent.DropboxInstallStatus.Install_Successed.ToString())
                {
                    break;
                }
                else if (dropboxInstallStatus == DropboxAgent.DropboxInstallStatus.Install_Failed.ToString())
                {
                    break;
                }
                else if (dropboxInstallStatus == DropboxAgent.DropboxInstallStatus.Downloading.ToString())
                {
                    // If zero processes or more than one are found, nothing is awaited, and the
                    // outer loop simply polls again after its sleep.
                    Process[] dropboxInstallers = Process.GetProcessesByName("DropboxInstaller");
                    if (dropboxInstallers.Length == 1)
                    {
                        while (!dropboxInstallStatusMonitor.CancellationPending)
                        {
                            // Waits in 800 ms slices, so a cancellation request is noticed within
                            // about one slice even while the installer keeps running.
                            if (dropboxInstallers[0].WaitForExit(800))
                            {
                                // When the installer exits with a status other than 0, the outer
                                // loop reports the new status on its next poll. A status of 0
                                // makes the worker send "failed" at once. In both cases only the
                                // inner loop ends.
                                if (DropboxAgent.Instance.GetDropboxInstallStatus() != 0)
                                {
                                    break;
                                }
                                else
                                {
                                    SendCmd((int)TransferCmd.GetDropboxInstallStatusResult, "failed");
                                    break;
                                }
                            }
                        }
                    }
                    // Disposes every Process handle returned by GetProcessesByName, including when
                    // the count was not exactly 1 and nothing was awaited.
                    foreach (Process p in dropboxInstallers)
                    {
                        p.Dispose();
                    }
                }
                // Runs after every pass, including right after an installer exit, so the next
                // status read comes 1.5 seconds later.
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// CancelAsync only sets CancellationPending, so the worker stops at its next loop check
        /// rather than at once. The Dropbox model is reset whether or not the worker was running.
        /// </summary>
        private void Instance_PipeDisconnected()
        {
            if (dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.CancelAsync();
            }
            EvritraDropboxModel.Instance.Reset();
        }

        #region "Cleanup"
        /// <summary>
        /// Stop disconnects the peer and tears down the capture manager. The pipe handler is
        /// removed before base.Cleanup, so a late disconnect no longer reaches this instance.
        /// </summary>
        public override void Cleanup()
        {
            Stop();
            dmService.Model.GlobalEvents.Instance.PipeDisconnected -= Instance_PipeDisconnected;
            base.Cleanup();
        }
        #endregion

        #region "Listing"
        /// <summary>
        /// True only when settings, the app list and recent files are all captured. A settings
        /// capture failure does not count as captured.
        /// </summary>
        private bool IsOldPCReady
        {
            get
            {
                return IsSettingsCaptured && IsApplistCaptured && IsRecentFilesCaptured;
            }
        }

        /// <summary>
        /// The setter is private so that only the capture callbacks and UnInitFileSourceManager
        /// change it. Each set raises PropertyChanged for data binding, even if the value did not
        /// change.
        /// </summary>
        public bool IsSettingsCaptured
        {
            get
            {
                return m_IsSettingsCaptured;
            }
            private set
            {
                m_IsSettingsCaptured = value;
                RaisePropertyChanged("IsSettingsCaptured");
            }
        }

        /// <summary>
        /// Lets the GetSystemSettingsInfo handler reply SystemSettingsFailed instead of waiting for
        /// settings that will not arrive.
        /// </summary>
        public bool IsSettingsCapturedFailed
        {
            get
            {
                return m_IsSettingsCapturedFailed;
            }
            private set
            {
                m_IsSettingsCapturedFailed = value;
                RaisePropertyChanged("IsSettingsCapturedFailed");
            }
        }

        public bool IsApplistCaptured
        {
            get
            {
                return m_IsApplistCaptured;
            }
            private set
            {
                m_IsApplistCaptured = value;
                RaisePropertyChanged("IsApplistCaptured");
            }
        }

        public bool IsRecentFilesCaptured
        {
            get
            {
                return m_IsRecentFilesCaptured;
            }
            private set
            {
                m_IsRecentFilesCaptured = value;
                RaisePropertyChanged("IsRecentFilesCaptured");
            }
        }

        public RelayCommand StartCaptureCommand { get; private set; }

        public RelayCommand StopCommand { get; private set; }

        public RelayCommand DisconnectCommand { get; private set; }

        /// <summary>
        /// Resets the session state, builds a fresh capture manager and starts the settings capture
        /// and the recent-documents scan. Their results come back through OnSystemSettingsReady,
        /// OnRecentFilesReady and OnSystemSettingsFailed. Any exception is only written to the
        /// trace log, so a failed start leaves the flags false.
        /// </summary>
        private void StartCapture()
        {
            try
            {
                // Clearing the context lets the next OnPeerRequested accept any new peer without
                // rejecting it as a second connection.
                CurrentContext = null;
                // Drops pending-command flags and queued file-list requests from an earlier
                // session, so they are not answered to the new peer.
                ResetAllCmd();
                Setup();
                // The old manager is aborted and set to null because InitFileSourceManager returns
                // early when a manager already exists.
                if (m_CaptureMgr != null)
                {
                    m_CaptureMgr.AbortCapture();
                    m_CaptureMgr = null;
                }

                InitFileSourceManager();
               
                // Start capture packages
                m_CaptureMgr.CaptureSystemSettings(true);
                // LastModified is scanned together with the folder categories. The size
                // calculations later count LastModified items as file-selected and all other
                // categories as quick-selected.
                CoreCategoryType[] types = new CoreCategoryType[] { CoreCategoryType.Docunments, CoreCategoryType.Photos, CoreCategoryType.Music, CoreCategoryType.Pictures, CoreCategoryType.Videos, CoreCategoryType.Desktop, CoreCategoryType.LastModified };
                m_CaptureMgr.GetRecentDocuments(types);
            }
            catch (Exception ex)
            {
                Logger.Trace("StartCapture exception: {0}", ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Reads CurrentContext once into a local, so the null check and the disconnect use the
        /// same instance even if another thread changes the property. The disconnect is started
        /// asynchronously with no callback.
        /// </summary>
        protected void DisconnectClient()
        {
            CoreContext context = CurrentContext;
            if (context != null)
                m_Sharable.BeginDisconnect(context, null, null);
        }
        #endregion

        #region "Stop"
        /// <summary>
        /// Disconnecting comes first, so the peer is dropped before capture is aborted and the
        /// manager's state is cleared and released.
        /// </summary>
        private void Stop()
        {
            DisconnectClient();

            if (m_CaptureMgr != null)
                m_CaptureMgr.AbortCapture();

            UnInitFileSourceManager();
        }
        #endregion

        #region "ConnectionManager callback functions"

        /// <summary>
        /// Decides whether an incoming context is accepted. A different peer is rejected while the
        /// current one is still live. A recovery without a current session is disconnected. A
        /// recovery with a current session keeps the existing context but takes over the new
        /// command channel. Any other request becomes the current context. After that, the
        /// connection is accepted synchronously and this side is marked as not being the initiator.
        /// </summary>
        protected override void OnPeerRequested(CoreContext context)
        {
            lock (m_PeerRequestedLocker)
            {
                // Example: a peer is connected and its status is CONNECTED, and a second device
                // asks to connect. The second context is rejected. Once the first one reaches
                // USER_CANCELED or DISCONNECTED, a new request gets through.
                if (CurrentContext != null && CurrentContext.Status != CoreContextStatus.USER_CANCELED
                    && CurrentContext.Status != CoreContextStatus.DISCONNECTED
                    && CurrentContext != context)
                {
                    Logger.Debug("OldPC rejected connection from {0}", context.TargetDevice.RemoteAddress);
                    m_Sharable.BeginReject(context, null, null);
                    return;
                }

                // Read before context can be set to null below, so AcceptSync still knows this was
                // a recovery.
                bool isRecovery = context.IsRecovery;
                if (context.IsRecovery)
                {
                    if (CurrentContext == null)
                    {
                        m_Sharable.BeginDisconnect(context, null, null);
                        return;
                    }
                    else // this is a recover one.
                    {
                        // Unsent commands from the broken channel are moved onto the new channel,
                        // so replies queued during the outage still go out after reconnecting.
                        Queue queue = null;
                        if (CurrentContext.CommandChannel != null)
                        {
                            queue = CurrentContext.CommandChannel.GetSendQueue();
                        }
                        CurrentContext.CommandChannel = context.CommandChannel;
                        if (queue != null)
                        {
                            CurrentContext.CommandChannel.AppendCommands(queue);
                        }
                        // The processor map is rebuilt so that it holds only the current device's
                        // processor, bound to the surviving context.
                        MessageProcessor.MessageProcessors.Clear();
                        MessageProcessor.MessageProcessors.Add(CurrentContext.TargetDevice.ID, new MessageProcessor(CurrentContext));
                        // Removing the handlers before adding them back keeps exactly one
                        // subscription each, even when the same context recovers more than once.
                        CurrentContext.ContextStatusChanged -= OnContextStatusChanged;
                        CurrentContext.ItemListReceived -= OnItemListReceived;
                        CurrentContext.CmdReceived -= OnCmdReceived;

                        CurrentContext.ContextStatusChanged += OnContextStatusChanged;
                        CurrentContext.ItemListReceived += OnItemListReceived;
                        CurrentContext.CmdReceived += OnCmdReceived;

                        // From here on only CurrentContext is used. The recovered context object
                        // itself is not kept.
                        context = null;
                    }
                }
                else
                {
                    CurrentContext = context;
                }

                // isRecovery is passed through, so a recovered link and a fresh one are accepted
                // differently.
                m_Sharable.AcceptSync(CurrentContext, isRecovery);
                CurrentContext.IsConnectionInitiator = false;
            }
        }

        protected override void  OnContextStatusChanged(CoreContext context, CoreContextStatus status)
        {
            if (status == CoreContextStatus.CONNECTED)
            {
                // Stores a DeviceInfo copy of the peer's device for display once the link is up.
                TargetDevice = new DeviceInfo(context.TargetDevice);
            }
            else if (status == CoreContextStatus.USER_CANCELED)
            {
                // On user cancel, any running compression is stopped, the page returns to
                // SOURCE_READY and all selections are cleared. Pending commands are forgotten, so
                // nothing is answered to a later peer on behalf of this one.
                if (mOutgoingCompressionHelper != null)
                    mOutgoingCompressionHelper.Cancel();
                PageProgress = PageProgressStatus.SOURCE_READY;
                if (m_CaptureMgr != null)
                {
                    m_CaptureMgr.UncheckAll();
                }

                ResetAllCmd();
            }
            else if (status == CoreContextStatus.NETWORK_ERROR)
            {
                // A network error only stops compression. The captured data, the selections and
                // the pending commands are kept.
                if (mOutgoingCompressionHelper != null)
                    mOutgoingCompressionHelper.Cancel();
            }

            // Always runs after the local handling above, whatever the status.
            base.OnContextStatusChanged(context, status);
        }
        #endregion

        #region "Communication"

        /// <summary>
        /// Each command runs on its own thread-pool item, so commands can run at the same time and
        /// finish out of order. Only the command dictionary and the peer handling are locked.
        /// </summary>
        protected override void OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            // Do not block main thread, create new thread for cmd from new PC.
            ThreadPool.QueueUserWorkItem((statue) =>
            {
                CmdProcessor(context, messageid, cmd, param);
            });
        }
        #endregion

        #region "CFileSourceManager callback functions"
        /// <summary>
        /// Marks settings as captured and compresses the captured settings folder into
        /// settingsForCountSize.gz. Then it calls SendSystemSettings, which answers a
        /// GetSystemSettingsInfo that arrived earlier.
        /// </summary>
        private void OnSystemSettingsReady(object sender, EventArgs e)
        {
            IsSettingsCaptured = true;
            // Built by plain concatenation, so the file name lands inside CaptureFilePath only if
            // that path ends with a separator.
            String settingsForCountSizeFilePath = PublicData.Instance.CaptureFilePath + "settingsForCountSize.gz";
            CompressFileModel.CompressDirectory(PublicData.Instance.CaptureSettingsPath, settingsForCountSizeFilePath);
            SendSystemSettings();
        }
        /// <summary>
        /// Sets the flag before calling SendRecentDocsInfo, because that method sends nothing while
        /// the flag is false.
        /// </summary>
        private void OnRecentFilesReady(object sender, EventArgs e)
        {
            IsRecentFilesCaptured = true;
            SendRecentDocsInfo();
        }

        /// <summary>
        /// The failure is pushed to the peer straight away, whether or not the peer has asked for
        /// settings yet.
        /// </summary>
        private void OnSystemSettingsFailed(object sender, EventArgs e)
        {
            IsSettingsCapturedFailed = true;
            this.SendCmd((int)TransferCmd.SystemSettingsFailed, null);
        }
        #endregion

        #region "Process functions"

        /// <summary>
        /// Does nothing if a manager already exists. Otherwise it creates one, empties the capture
        /// folder and hooks the three result events. A failure to clear the folder is logged and
        /// does not stop setup. The handlers are attached before StartCapture issues any capture
        /// calls.
        /// </summary>
        private void InitFileSourceManager()
        {
            if (m_CaptureMgr != null)
                return;

            m_CaptureMgr = new CFileSourceManager();
            try
            {
                CoreLongPathHelper.Instance.ClearDirectory(PublicData.Instance.CaptureFilePath);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when initializing file source manager :{0}", ex.Message);
            }

            m_CaptureMgr.SystemSettingsReady += new EventHandler(OnSystemSettingsReady);
            m_CaptureMgr.RecentFilesReady += new EventHandler(OnRecentFilesReady);
            m_CaptureMgr.SystemSettingsFailed += new EventHandler(OnSystemSettingsFailed);
        }
        /// <summary>
        /// Clears the manager, unhooks its events, drops it and resets all four capture flags. Each
        /// flag reset raises its own PropertyChanged.
        /// </summary>
        private void UnInitFileSourceManager()
        {
            if (m_CaptureMgr == null)
                return;
            m_CaptureMgr.Clear();
            // Removal works with a new delegate because delegates compare equal when they have the
            // same target and the same method.
            m_CaptureMgr.SystemSettingsReady -= new EventHandler(OnSystemSettingsReady);
            m_CaptureMgr.RecentFilesReady -= new EventHandler(OnRecentFilesReady);
            m_CaptureMgr.SystemSettingsFailed -= new EventHandler(OnSystemSettingsFailed);
            m_CaptureMgr = null;
            IsRecentFilesCaptured = false;
            IsApplistCaptured = false;
            IsSettingsCaptured = false;
            IsSettingsCapturedFailed = false;
            
        }

        /// <summary>
        /// Both collections are cleared under the same lock that SetCmd and IsExistCmd use.
        /// </summary>
        private void ResetAllCmd()
        {
            lock (m_cmdLocker)
            {
                TransferCmdDictionary.Clear();
                fileListRequestQueue.Clear();
            }
        }

        /// <summary>
        /// With the default of true, the command is marked as waiting for an answer. Handlers pass
        /// false after replying. The key is kept, so a later IsExistCmd returns false rather than
        /// "absent".
        /// </summary>
        private void SetCmd(TransferCmd cmd, bool bReset = true)
        {
            try
            {
                lock (m_cmdLocker)
                {
                    TransferCmdDictionary[cmd] = bReset;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when seting cmd old pc transfer view model: {0}", ex.Message);
            }
        }
        /// <summary>
        /// Returns true only if the command was received and has not been answered since. An
        /// unknown command gives false.
        /// </summary>
        private bool IsExistCmd(TransferCmd cmd)
        {
            bool cmdExist = false;
            try
            {
                lock (m_cmdLocker)
                {
                    if (TransferCmdDictionary.ContainsKey(cmd))
                    {
                        cmdExist = TransferCmdDictionary[cmd];
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr in check cmd in old pc transfer view model: {0}", ex.Message);
            }
            return cmdExist;
        }
        /// <summary>
        /// Called both when a GetRecentFilesInfo command arrives and when recent files become
        /// ready, so whichever of the two comes second sends the answer. Example: the command
        /// arrives first while the flag is false, so only a log line is written. Later
        /// OnRecentFilesReady calls this again, the command is still pending, and the info is sent.
        /// </summary>
        private void SendRecentDocsInfo()
        {
            try
            {
                if (IsRecentFilesCaptured)
                {
                    if (IsExistCmd(TransferCmd.GetRecentFilesInfo))
                    {
                        Logger.Debug("GetRecentFilesInfo");
                        String result = m_CaptureMgr.RecentFilesInfo;
                        this.SendCmd((int)TransferCmd.GetRecentFilesInfo, result);
                        SetCmd(TransferCmd.GetRecentFilesInfo, false);
                    }
                    else
                        Logger.Debug("Start send RecentDocs info, but GetRecentFilesInfo cmd not received!");

                    // Queued file-list requests are replayed only if a FileList_Request has been
                    // received. Because the files are now captured, each replay is answered OK
                    // instead of being queued again.
                    if (IsExistCmd(TransferCmd.FileList_Request) && fileListRequestQueue.Count > 0)
                    {
                        Logger.Debug("FileList_Request count:{0}", fileListRequestQueue.Count);
                        while (fileListRequestQueue.Count > 0)
                        {
                            string param = fileListRequestQueue.Dequeue() as string;
                            if (param != null)
                                ProcessFileListRequest(param);
                        }
                        // The flag is cleared and the queue emptied once all queued requests have
                        // been answered.
                        SetCmd(TransferCmd.FileList_Request, false);
                        fileListRequestQueue.Clear();
                    }
                    else
                        Logger.Debug("Start send RecentDocs info, but FileList_Request cmd not received!");
                }
                else
                    Logger.Debug("Start send RecentDocs Info, but Recent docs not ready!");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "SendRecentDocsInfo() Exception!!!!: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Replies with the manager's selected-files info under the Result command ID and clears
        /// the pending flag. CmdProcessor sets that flag just before calling this, so a direct
        /// request normally gets an answer. Errors are logged.
        /// </summary>
        private void SendRootDrivesSelectedFilesInfo()
        {
            try
            {
                if (IsExistCmd(TransferCmd.GetRootDrivesSelectFilesInfo))
                {
                    Logger.Debug("SendRootDrivesSelectedFilesInfo");
                    string result = m_CaptureMgr.RootDrivesSelectedFilesInfo;
                    this.SendCmd((int)TransferCmd.GetRootDrivesSelectFilesInfoResult, result);
                    SetCmd(TransferCmd.GetRootDrivesSelectFilesInfo, false);
                }
                else
                    Logger.Debug("Start send RecentDocs info, but GetRecentFilesInfo cmd not received!");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "SendRootDrivesSelectedFilesInfo() Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Forwards the given free-space info to the peer as SelectedFilesCheckSpaceResult. Any
        /// exception is swallowed, and nothing is sent in that case.
        /// </summary>
        private void SelectedFilesCheckSpace(string info)
        {
            try
            {
                Logger.Debug("SendRootDrivesSelectedFilesInfo");
                this.SendCmd((int)TransferCmd.SelectedFilesCheckSpaceResult, info);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies a fast-migration choice from the peer. It records three yes/no flags, resets the
        /// selection, lets the manager select system-folder files and then recent files outside the
        /// system folders, resends the recent-files info if it is ready, and acknowledges with an
        /// empty FastMigrationChosenReturn. With a null manager or an empty selection, nothing is
        /// sent.
        /// </summary>
        private void HandleFastMigrationChosen(string selection)
        {
            Logger.Debug("DebugMark Model OldPCTranfer HandleFastMigrationChosen entry: selection: [{0}]", selection);
            try
            {
                if (IsExistCmd(TransferCmd.FastMigrationChosen))
                {
                    Logger.Debug("DebugMark Model OldPCTranfer HandleFastMigrationChosen FastMigrationChosen command");

                    if (m_CaptureMgr != null && !String.IsNullOrEmpty(selection))
                    {
                        // The fields are, in order: recent files, system-folder files, settings.
                        // Example: "yes|no|yes" gives true, false, true. A string with fewer than
                        // three fields throws when it is indexed, the empty catch below swallows
                        // it, and no reply is sent.
                        string[] selectArray = selection.Split('|');
                        PublicData.Instance.RecentFilesChosenInFastMigration = (!String.IsNullOrEmpty(selectArray[0])) && selectArray[0] == "yes";
                        PublicData.Instance.SystemFolderFilesChosenInFastMigration = (!String.IsNullOrEmpty(selectArray[1])) && selectArray[1] == "yes";
                        PublicData.CheckedSetting = (!String.IsNullOrEmpty(selectArray[2])) && selectArray[2] == "yes";
                        Logger.Info("OldPCTransferViewModel.HandleFastMigrationChosen: RecentFiles[{0}], SystemFolderFiles[{1}], SystemSettings[{2}]", PublicData.Instance.RecentFilesChosenInFastMigration, PublicData.Instance.SystemFolderFilesChosenInFastMigration, PublicData.CheckedSetting);
                        // Unchecking first means the two Select calls start from an empty
                        // selection instead of adding to the old one.
                        m_CaptureMgr.UncheckAll();
                        m_CaptureMgr.SelectAllSystemFolderFiles(30);
                        m_CaptureMgr.SelectRecentFilesExceptThoseInSysFolders(30);

                        if (IsRecentFilesCaptured)
                        {
                            String result = m_CaptureMgr.RecentFilesInfo;
                            Logger.Debug("DebugMark OldPCTransferViewModel.HandleFastMigrationChosen sending info: {0}", result);
                            this.SendCmd((int)TransferCmd.GetRecentFilesInfo, result);
                        }
                        this.SendCmd((int)TransferCmd.FastMigrationChosenReturn, String.Empty);
                    }
                }
                else
                    Logger.Debug("Start handling fast migration chosen, but FastMigrationChosen cmd not received!");
            }
            catch (Exception)
            {
              
            }
        }

        /// <summary>
        /// Called from OnSystemSettingsReady and from the GetSystemSettingsInfo command. It replies
        /// only when settings are captured and a request is pending, then clears the request.
        /// Otherwise it only logs, and the other caller sends the reply later.
        /// </summary>
        private void SendSystemSettings()
        {
            try
            {
                Logger.Debug("SendSystemSettings");
                if (IsSettingsCaptured && IsExistCmd(TransferCmd.GetSystemSettingsInfo))
                {
                    SendCmd((int)TransferCmd.GetSystemSettingsInfoResult, "1");
                    SetCmd(TransferCmd.GetSystemSettingsInfo, false);
                }
                else if (!IsSettingsCaptured)
                {
                    Logger.Debug("Start system settings, but it is not ready!");
                }
                else
                {
                    Logger.Debug("Start system settings, but SendSystemSettings cmd not received!");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when sending system settings :{0}", ex.Message);
            }
        }

        // This cmd is just slow request from new PC sometime 30s later, when all the files is loaded, return ok back to new PC
        // If not loaded, push back to queue.
        #region "FileList_Request"
        private void ProcessFileListRequest(string param)
        {
            // A request that does not parse gets a PARM_ERROR response with no ID or category,
            // since there is nothing to echo back.
            Model.CmdParam.FileListRequest fileListRequest = Model.CmdParam.FileListRequest.FromJson(param);
            if (fileListRequest == null)
            {
                Model.CmdParam.FileListResponse fileListResponse = new Model.CmdParam.FileListResponse();
                fileListResponse.Code = (int)CmdResp.PARM_ERROR;
                SendCmd((int)TransferCmd.FileList_Response, fileListResponse.ToJson());
                return;
            }

            // The request's ID and category are echoed, so the new PC can match the reply to its
            // request.
            Model.CmdParam.FileListResponse fileListResponseCmd = new Model.CmdParam.FileListResponse();
            fileListResponseCmd.ID = fileListRequest.ID;
            fileListResponseCmd.Category = fileListRequest.Category;
            // Recent files hasn't ready, push back to queue
            if (!IsRecentFilesCaptured)
            {
                // The raw JSON is queued, and SendRecentDocsInfo replays it through this method
                // after capture finishes. The peer therefore gets a PENDING reply now and an OK
                // reply with data later for the same ID.
                fileListRequestQueue.Enqueue(param);

                fileListResponseCmd.Code = (int)CmdResp.PENDING;
                SendCmd((int)TransferCmd.FileList_Response, fileListResponseCmd.ToJson());
                return;
            }

            // else, send file list info back
            fileListResponseCmd.Code = (int)CmdResp.OK;

            
            // The manager fills the response object with the file list for this category and ID.
            // That object is then serialized as the reply.
            m_CaptureMgr.GetFileListByID(fileListRequest.Category, fileListRequest.ID, fileListResponseCmd);

            SendCmd((int)TransferCmd.FileList_Response, fileListResponseCmd.ToJson());
        }
        #endregion
        #region "FileSelect_Request"
        // This cmd is just slow request from new PC sometime 30s later, send new selected files back
        private void ProcessFileSelectRequest(string param)
        {
            // The response is created before parsing is checked, so the PARM_ERROR reply carries
            // default ID and category values.
            Model.CmdParam.FileSelectRequest fileSelectRequest = Model.CmdParam.FileSelectRequest.FromJson(param);
            Model.CmdParam.FileSelectResponse fileSelectResponse = new Model.CmdParam.FileSelectResponse();
            if (fileSelectRequest == null)
            {
                fileSelectResponse.Code = (int)CmdResp.PARM_ERROR;
                SendCmd((int)TransferCmd.FileSelect_Response, fileSelectResponse.ToJson());
                return;
            }

            fileSelectResponse.ID = fileSelectRequest.ID;
            fileSelectResponse.Category = fileSelectRequest.Category;
            fileSelectResponse.Checked = fileSelectRequest.Checked;

            // FileList hasn't loaded, return pending
            if (!IsRecentFilesCaptured)
            {
                // Unlike file-list requests, nothing is queued here, so this selection is not
                // applied later by this class.
                fileSelectResponse.Code = (int)CmdResp.PENDING;
                SendCmd((int)TransferCmd.FileSelect_Response, fileSelectResponse.ToJson());
               return;
            }

            
            fileSelectResponse.Code = (int)CmdResp.OK;

            // Applies the check state to the item and lets the manager fill the response. The size
            // pass below then adds the updated totals to the same reply.
            m_CaptureMgr.SelectFile(fileSelectRequest.Category, fileSelectRequest.ID, fileSelectRequest.Checked, fileSelectResponse);

            ProcessSelectedFilesSizeRequest(ref fileSelectResponse);

            SendCmd((int)TransferCmd.FileSelect_Response, fileSelectResponse.ToJson());
           
        }
        #endregion
        #region "=====StartTransfer"
        /// <summary>
        /// Runs only when settings and recent files are captured and a StartTransfer request is
        /// pending. It starts a new outgoing session with a fresh ID, packs the chosen settings
        /// into settings.gz, gathers the settings items and the selected file items, tells the peer
        /// which kinds follow (both, files or settings), and sends them. If neither kind has items,
        /// no SELECTION is sent, but the request is still marked as answered.
        /// </summary>
        private void StartTransfer(string param)
        {
            Logger.Debug("StartTransfer");
            if (IsSettingsCaptured && IsRecentFilesCaptured && IsExistCmd(TransferCmd.StartTransfer))
            {
                #region "Send settings"
                Logger.Debug("Start Transfer System Settings");
                List<CoreItemInfo> settingsInfos = new List<CoreItemInfo>();
                List<CoreItemInfo> recentFilesInfo = new List<CoreItemInfo>();

               
                bool haveSettings = false;
                bool haveRecentFiles = false;

                CoreContext context = CurrentContext;

                if (context == null)
                {
                    LogHelper.Logger.Debug("context no found");
                    return;
                }
                // The "N" format gives 32 hex digits without hyphens. The same ID names the
                // compression helper and the sent files.
                String sessionid = Guid.NewGuid().ToString("N");

                // The previous helper is cancelled and the outgoing sessions are reset before the
                // new helper starts, so two sessions never compress at once.
                if (mOutgoingCompressionHelper != null)
                {
                    mOutgoingCompressionHelper.Cancel();
                }
                context.OutGoingSessionHelper.Reset();
                mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, sessionid);
                mOutgoingCompressionHelper.SendCmd = SendCmd;

                // The settings flags from the request are stored in the shared PublicData, where
                // the size calculations read them later.
                Model.PublicData.Settings = JsonHelper.FromJson<SettingsType>(param);

                // if selected, all of them should be packed into settings.gz
                string settingsZipFilePath = PublicData.Instance.CaptureFilePath + "settings.gz";
                List<string> settingsFiles = new List<string>();
                List<string> settingsFolders = new List<string>();

                // Only the files and folders of the selected settings are passed to
                // CompressDirectoryEx, so settings.gz contains just those.
                GetFilesAndDirsBySettingsType(Model.PublicData.Settings, PublicData.Instance.CaptureSettingsPath, ref settingsFiles, ref settingsFolders);
                CompressFileModel.CompressDirectoryEx(PublicData.Instance.CaptureSettingsPath, settingsZipFilePath, null, settingsFiles, settingsFolders);

                m_CaptureMgr.GetSystemSettingsInfo(ref settingsInfos);
                if (settingsInfos.Count > 0)
                {
                    haveSettings = true;
                }
                #endregion

                #region "Recent files"
                Logger.Debug("Start Transfer Recent Files");
                recentFilesInfo = new List<CoreItemInfo>();

                m_CaptureMgr.GetFilesInfo(ref recentFilesInfo);

                Logger.Debug("Start Transfer Recent Files, File count: {0}", recentFilesInfo.Count);

                if (recentFilesInfo.Count > 0)
                {
                    haveRecentFiles = true;
                }
                #endregion

                if (haveRecentFiles && haveSettings) // if we have both settings and recent files, we send them together
                {
                    SendCmd((int)TransferCmd.SELECTION, "both");
                    // Settings items are added after the files, and both are sent as one list
                    // under one session ID.
                    recentFilesInfo.AddRange(settingsInfos);
                    SendFile(recentFilesInfo, sessionid);
                }
                else if (haveRecentFiles)
                {
                    SendCmd((int)TransferCmd.SELECTION, "files");
                    SendFile(recentFilesInfo, sessionid);
                }
                else if (haveSettings)
                {
                    // we could not count on clients for queue settings which should be done before.
                    // if recent files exist, it should be done at the beginning of recent files.
                    SendCmd((int)TransferCmd.SELECTION, "settings");
                    SendFile(settingsInfos, sessionid);
                }

                SetCmd(TransferCmd.StartTransfer, false);
            }
            else if (!IsSettingsCaptured)
            {
                Logger.Debug("StartTransfer, but settings not ready!");
                return;
            }
            else if (!IsRecentFilesCaptured)
            {
                Logger.Debug("StartTransfer, but Recent docs not ready!");
                return;
            }
            else
            {
                LogHelper.LogError(LogHelper.Logger, "StartTransfer cmd not received!");
            }
        }

        /// <summary>
        /// Appends, without clearing first, the capture paths for every settings flag that is set.
        /// Wallpaper and screensaver also add a folder. Example: WALLPAPER|MOUSE adds wallpaper.xml
        /// and mouse.xml to files and the wallpaper folder to folders. Each name is joined with a
        /// literal backslash.
        /// </summary>
        private void GetFilesAndDirsBySettingsType(SettingsType settingsType,string CaptureFilePath ,ref List<string> files, ref List<string> folders)
        {
            SettingsType settings = settingsType;
            if ((settings & SettingsType.WALLPAPER) > 0)
            {
                files.Add(CaptureFilePath + @"\wallpaper.xml");
                folders.Add(CaptureFilePath + @"\wallpaper");
            }
            if ((settings & SettingsType.Accessibility) > 0)
            {
                files.Add(CaptureFilePath + @"\accessibility.xml");
            }
            if ((settings & SettingsType.TIMEZONE) > 0)
            {
                files.Add(CaptureFilePath + @"\TimeZone.xml");
            }
            if ((settings & SettingsType.DRIVEMAP) > 0)
            {
                files.Add(CaptureFilePath + @"\mappeddrivers.xml");
            }
            if ((settings & SettingsType.MOUSE) > 0)
            {
                files.Add(CaptureFilePath + @"\mouse.xml");
            }
            if ((settings & SettingsType.PowerPlan) > 0)
            {
                files.Add(CaptureFilePath + @"\powerplan.xml");
            }
            if ((settings & SettingsType.SCREENSAVE) > 0)
            {
                files.Add(CaptureFilePath + @"\screensaver.xml");
                folders.Add(CaptureFilePath + @"\screensaver");
            }
            if ((settings & SettingsType.Browser_Favorites) > 0)
            {
                files.Add(CaptureFilePath + @"\InternetSettings.xml");
            }
            if ((settings & SettingsType.KeyBoard) > 0)
            {
                files.Add(CaptureFilePath + @"\keyboard.xml");
            }
        }

        /// <summary>
        /// Builds a recover session from a JSON list of top-level items. Every item uses the first
        /// entry's session ID. Each requested path is matched to a captured item of its category.
        /// The matched items become the new session, and a path-to-ID map is sent back as
        /// RetrySessionReady. If a category is missing, the method returns after the helper has
        /// already been replaced, and nothing is sent to the peer.
        /// </summary>
        private void CreateRecoverSession(string param)
        {
            CoreContext context = CurrentContext;

            if (context == null)
            {
                LogHelper.Logger.Debug("context no found");
                return;
            }

            List<TemporarySessionParam> temporarySessionParams = Utilities.Helper.JsonHelper.FromJson<List<TemporarySessionParam>>(param);
            if (temporarySessionParams == null || temporarySessionParams.Count() == 0)
            {
                Logger.Error("Start temporary sessoin failed, param null:{0}", param);
                return;
            }

            // Only the first entry's session ID is used. The list is known to be non-empty here.
            String sessionid = temporarySessionParams.First().SessionId;
            context.OutGoingSessionHelper.Reset();

            if (mOutgoingCompressionHelper != null)
            {
                mOutgoingCompressionHelper.Cancel();
            }
            mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, sessionid);
            mOutgoingCompressionHelper.SendCmd = SendCmd;

            List<CoreItemInfo> retryItemInfoList = new List<CoreItemInfo>();
            Dictionary<string, string> pathIdMap = new Dictionary<string, string>();
            // A path with no matching item is left out of both the item list and the map. The peer
            // sees this as a missing key.
            foreach (TemporarySessionParam oneParam in temporarySessionParams)
            {
                FileCategoryInfo categoryinfo = m_CaptureMgr.GetCategoryInfoByType(oneParam.TopItemCategory);
                if (categoryinfo == null || categoryinfo.FileList == null)
                {
                    Logger.Error("Start temporary sessoin failed, category filelist null:{0}", oneParam.TopItemCategory);
                    return;
                }
                // The comparison ignores leading and trailing backslashes and case. Example:
                // "\C:\Users\Docs\" becomes "C:\USERS\DOCS". ToUpper uses the current culture.
                string topFullName = oneParam.TopItemPath.Trim(new char[] { '\\' }).ToUpper();
                foreach (var item in categoryinfo.FileList)
                {
                    string compareItem = item.FullName.Trim(new char[] { '\\' }).ToUpper();
                    if (compareItem == topFullName)
                    {
                        retryItemInfoList.Add(item);
                        // The key is the path exactly as the peer sent it, untrimmed, so the peer
                        // can look it up by its own string.
                        pathIdMap[oneParam.TopItemPath] = item.ID;
                        break;
                    }
                }
            }

            CoreManager.Instance.CreateRecoverSession(CurrentContext, retryItemInfoList,sessionid);

            SendCmd((int)TransferCmd.SELECTION, "files");
            SendCmd((int)TransferCmd.RetrySessionReady, Utilities.Helper.JsonHelper.ToJson(pathIdMap));
            if (CurrentContext != null)
            {
                CurrentContext.IsTransferring = true;
            }
        }

        /// <summary>
        /// Restarts an existing outgoing session. The session is looked up by ID first and its
        /// TopItems are reused under the same ID. An unknown ID gets a "failed" reply, and the
        /// current helper is left in place.
        /// </summary>
        private void CreateRetrySession(string sessionId)
        {
            CoreContext context = CurrentContext;
            if (context == null)
            {
                LogHelper.Logger.Debug("context no found");
                return;
            }

            CoreSession session = context.OutGoingSessionHelper.GetSession(sessionId);
            if (session == null)
            {
                this.SendCmd((int)TransferCmd.RetrySessionResponse, "failed");
                LogHelper.Logger.Debug("retry session no found: {0}", sessionId);
                return;
            }

            // Called only after the session object has been fetched into a local variable, so its
            // TopItems stay available for the new recover session.
            context.OutGoingSessionHelper.Reset();

            if (mOutgoingCompressionHelper != null)
            {
                mOutgoingCompressionHelper.Cancel();
            }
            mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, sessionId);
            mOutgoingCompressionHelper.SendCmd = SendCmd;

            CoreManager.Instance.CreateRecoverSession(CurrentContext, session.TopItems, sessionId); 
            this.SendCmd((int)TransferCmd.RetrySessionResponse, sessionId);
            if (CurrentContext != null)
            {
                CurrentContext.IsTransferring = true;
            }
        }

        /// <summary>
        /// Recursively adds up file lengths. Directories add nothing of their own, and items of any
        /// other type count as 0. Example: a folder holding files of 10 and 20 bytes plus an empty
        /// subfolder gives 30.
        /// </summary>
        private long GetItemTotalSize(CoreItemInfo item)
        {
            long itemSize = 0;
            if (item is CoreDirectoryInfo)
            {
                CoreDirectoryInfo dirInfo = item as CoreDirectoryInfo;
                foreach (CoreItemInfo child in dirInfo.Children)
                {
                    itemSize += GetItemTotalSize(child);
                }
            }
            else if (item is CoreFileInfo)
            {
                CoreFileInfo fileInfo = item as CoreFileInfo;
                itemSize = fileInfo.Length;
            }
            return itemSize;
        }

        /// <summary>
        /// Counts each file as 1 and each empty directory as 1. A non-empty directory counts only
        /// what is inside it. Example: a folder with two files and one empty subfolder gives 3.
        /// </summary>
        private long GetItemTotalFileCount(CoreItemInfo item)
        {
            long itemFileCount = 0;
            if (item is CoreDirectoryInfo)
            {
                CoreDirectoryInfo dirInfo = item as CoreDirectoryInfo;
                if (dirInfo.Children.Count() > 0)
                {
                    foreach (CoreItemInfo child in dirInfo.Children)
                    {
                        itemFileCount += GetItemTotalFileCount(child);
                    }
                }
                else
                {
                    itemFileCount++;
                }
            }
            else if (item is CoreFileInfo)
            {
                itemFileCount++;
            }
            return itemFileCount;
        }

        #endregion

        #endregion

        #region "ProcessTransferTotalSizeRequest"
        /// <summary>
        /// Returns Int32.MaxValue while on AC power. For any other AC line status, it returns the
        /// native BatteryLifeTime field unchanged. The peer receives that value as text.
        /// </summary>
        private int GetBatteryLefttime()
        {
            int batteryLifeTime = Int32.MaxValue;

            NativeAPI.SYSTEM_POWER_STATUS status = new NativeAPI.SYSTEM_POWER_STATUS();
            NativeAPI.GetSystemPowerStatus(ref status);

            if (status.ACLineStatus != (byte)NativeAPI.ACLineStatus.Online)
            {
                batteryLifeTime = status.BatteryLifeTime;
            }
            return batteryLifeTime;
        }

        private void ProcessGetBatteryLeftTimeRequest()
        {
            SendCmd((int)TransferCmd.GetBatteryLeftTimeResult, this.GetBatteryLefttime().ToString());
        }

        /// <summary>
        /// Starts the monitor only while Downloading and only if it is idle, because RunWorkerAsync
        /// throws when the worker is already busy. The current status name is sent back either way.
        /// </summary>
        private void ProcessDropboxInstallStatusRequest()
        {
            DropboxAgent.DropboxInstallStatus status =  DropboxAgent.Instance.GetDropboxInstallStatus();
            if (status == DropboxAgent.DropboxInstallStatus.Downloading && !dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.RunWorkerAsync();
            }
            SendCmd((int)TransferCmd.GetDropboxInstallStatusResult, status.ToString());
        }

        /// <summary>
        /// Stores the token and subscribes to InstallFinished before the install starts, so a
        /// finish event raised during the call is not missed. It then makes sure the status monitor
        /// is running.
        /// </summary>
        private void ProcessInstallDropboxClientRequest(string token)
        {
            EvritraDropboxModel.Instance.Token = token;
            EvritraDropboxModel.Instance.InstallFinished += Instance_InstallFinished;
            EvritraDropboxModel.Instance.DownloadAndInstallDropboxClient();
            if (!dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.RunWorkerAsync();
            }
        }

        /// <summary>
        /// A status of 0 at the end of an install is reported as "failed". The handler then
        /// unsubscribes itself, so one subscription from ProcessInstallDropboxClientRequest handles
        /// one finish event.
        /// </summary>
        private void Instance_InstallFinished()
        {
            if (DropboxAgent.Instance.GetDropboxInstallStatus() == 0)
            {
                SendCmd((int)TransferCmd.GetDropboxInstallStatusResult, "failed");
            }
            EvritraDropboxModel.Instance.InstallFinished -= Instance_InstallFinished;
        }

        /// <summary>
        /// Replies with "totalSize|fileCount|batteryLeftTime". Example: 1 MiB in 12 files on AC
        /// power gives "1048576|12|2147483647". Without a capture manager, the first two fields are
        /// 0.
        /// </summary>
        private void ProcessTransferTotalSizeRequest(string param)
        {
            long totalSize = 0;
            long totalFileCount = 0;
            int batteryLeftTime = 0;
            List<CoreItemInfo> retItems = new List<CoreItemInfo>();
            m_CaptureMgr?.GetFilesInfo(ref retItems);
            foreach (var item in retItems)
            {
                totalSize += this.GetItemTotalSize(item);
                totalFileCount += this.GetItemTotalFileCount(item);
            }
            batteryLeftTime = this.GetBatteryLefttime();
            SendCmd((int)TransferCmd.GetTransferTotalsizeResult, totalSize.ToString() + "|" + totalFileCount.ToString() + "|" + batteryLeftTime);
        }
        #endregion

        /// <summary>
        /// Sends "total|count|fileSelect|quickSelect|systemSettings" as
        /// GetSelectedFileTotalsizeRequest, then sends the free-space info as a separate message.
        /// LastModified items count as file-selected and all other categories as quick-selected, so
        /// total equals the sum of the two. A null param keeps the previously stored settings
        /// flags.
        /// </summary>
        private void ProcessSelectedFilesSizeRequest(string param)
        {
            long totalSize = 0;
            long totalFileCount = 0;
            long quickSelectSize = 0;
            long fileSelectSize = 0;
            long SysetmsettingSize = 0;
            List<CoreItemInfo> retItems = new List<CoreItemInfo>();
            string checkSpaceInfo = m_CaptureMgr.RootDrivesSelectedFilesInfo;
            m_CaptureMgr.GetFilesInfo(ref retItems);
            foreach (var item in retItems)
            {
                if (item.Category == CoreCategoryType.LastModified)
                {
                    fileSelectSize += this.GetItemTotalSize(item);
                }
                else
                {
                    quickSelectSize += this.GetItemTotalSize(item);
                }
                totalSize += this.GetItemTotalSize(item);
                totalFileCount += this.GetItemTotalFileCount(item);
            }

            if (param != null)
            {
                PublicData.Settings = JsonHelper.FromJson<SettingsType>(param);
            }

            // Settings sizes are added only when some flag is set, that is, when the enum value is
            // above NonSet.
            if (Model.PublicData.Settings > SettingsType.NonSet)
            {
                List<CoreItemInfo> settingInfo = new List<CoreItemInfo>();
                m_CaptureMgr.GetSystemSettingsInfoForCountSize(ref settingInfo, Model.PublicData.Settings);
                foreach (var item in settingInfo)
                {
                    SysetmsettingSize += this.GetItemTotalSize(item);
                }
            }
            SendCmd((int)TransferCmd.GetSelectedFileTotalsizeRequest, totalSize.ToString() + "|" + totalFileCount.ToString() + "|" + fileSelectSize + "|" + quickSelectSize + "|" + SysetmsettingSize);
            SelectedFilesCheckSpace(checkSpaceInfo);
        }

        /// <summary>
        /// Sends the totals for a settings change as a FileSelect_Response. ID and category are
        /// left at their defaults because no item was selected.
        /// </summary>
        private void ProcessSelectSettingsRequest(string settings)
        {
            Model.CmdParam.FileSelectResponse totalSize = new Model.CmdParam.FileSelectResponse();
            this.ProcessSelectedFilesSizeRequest(ref totalSize, settings);
            this.SendCmd((int)TransferCmd.FileSelect_Response, totalSize.ToJson());
        }

        /// <summary>
        /// Fills the response with the same size split as the overload above. The count
        /// additionally gets one per selected settings flag. Example: 5 selected files with
        /// WALLPAPER|TIMEZONE set gives Count 7.
        /// </summary>
        private void ProcessSelectedFilesSizeRequest(ref Model.CmdParam.FileSelectResponse resp, string settings = null)
        {
            long quickSelectSize = 0;
            long fileSelectSize = 0;
            long sysetmsettingSize = 0;
            long totalSize = 0;
            long totalCount = 0;
            
            List<CoreItemInfo> retItems = new List<CoreItemInfo>();
            string checkSpaceInfo = m_CaptureMgr.RootDrivesSelectedFilesInfo;
            m_CaptureMgr.GetFilesInfo(ref retItems);
            foreach (var item in retItems)
            {
                if (item.Category == CoreCategoryType.LastModified)
                {
                    fileSelectSize += this.GetItemTotalSize(item);
                }
                else
                {
                    quickSelectSize += this.GetItemTotalSize(item);
                }
                totalSize += this.GetItemTotalSize(item);
                totalCount += this.GetItemTotalFileCount(item);
            }

            if (settings != null)
            {
                PublicData.Settings = JsonHelper.FromJson<SettingsType>(settings);
            }

            if (Model.PublicData.Settings > SettingsType.NonSet)
            {
                List<CoreItemInfo> settingInfo = new List<CoreItemInfo>();
                m_CaptureMgr.GetSystemSettingsInfoForCountSize(ref settingInfo, Model.PublicData.Settings);
                foreach (var item in settingInfo)
                {
                    sysetmsettingSize += this.GetItemTotalSize(item);
                }
            }
            // Read again from the shared PublicData, so settings stored by an earlier call also
            // count when settings is null.
            SettingsType settingType = PublicData.Settings;
            if ((settingType & SettingsType.WALLPAPER) > 0)  //split all the settings into 9 parts for used signal.
            {
                totalCount++;
            }
            if ((settingType & SettingsType.Accessibility) > 0)
            {
                totalCount++;
            }
            if ((settingType & SettingsType.TIMEZONE) > 0)
            {
                totalCount++;
            }
            if ((settingType & SettingsType.DRIVEMAP) > 0)
            {
                totalCount++;
            }
            if ((settingType & SettingsType.MOUSE) > 0)
            {
                totalCount++;
            }
            if ((settingType & SettingsType.PowerPlan) > 0)
            {
                totalCount++;
            }
            if ((settingType & SettingsType.SCREENSAVE) > 0)
            {
                totalCount++;
            }
            if ((settingType & SettingsType.Browser_Favorites) > 0)
            {
                totalCount++;
            }
            if ((settingType & SettingsType.KeyBoard) > 0)
            {
                totalCount++;
            }

            resp.Size = totalSize;
            resp.FileSelectSize = fileSelectSize;
            resp.QuickSelectSize = quickSelectSize;
            resp.SystemSettingsSize = sysetmsettingSize;
            resp.Count = totalCount;
            resp.CheckSpaceInfo = checkSpaceInfo;
        }

        #region UnCheckAll
        /// <summary>
        /// With no capture manager, the request is ignored.
        /// </summary>
        private void ProcessUnCheckAll()
        {
            m_CaptureMgr?.UncheckAll();
        }
        #endregion
        #region SendOldPCInfo

        

        /// <summary>
        /// Replies with seven pipe-separated fields: user name, model, OS version, .NET version,
        /// the stored canSendInfo registry value (default "0"), the Wi-Fi frequency, and the
        /// adapter description. The frequency is 0 when no current Wi-Fi info is available. The
        /// reply uses the same NewPCInfo command ID as the request.
        /// </summary>
        private void SendOldPCInfo()
        {
            long frequency = 0;
            WifiInfo info = WifiHelper.GetCurrentWifiInfo();
            if (info != null)
            {
                frequency = info.Frequency;
            }
            
            string result = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", Environment.UserName, ComputerSystemHelper.GetModel()
                , ComputerSystemHelper.GetOS_Version(),
                MetricCollection.Instance.GetDotNetVersion(), RegisterHelper.Instance.ReadKey("canSendInfo", "0"),
                frequency, WifiHelper.GetAdapterDescription());
            this.SendCmd((int)TransferCmd.NewPCInfo, result);
        }
        #endregion

        #region Session
        /// <summary>
        /// Cleans up the static compression state, cancels and drops the helper, and resets the
        /// outgoing sessions. After this, Continue_Sending commands are ignored until a new session
        /// creates a helper.
        /// </summary>
        private void OnReceiveSessionCmd()
        {
            OutGoingCompressionHelper.Clean();
            
            if (mOutgoingCompressionHelper != null)
            {
                mOutgoingCompressionHelper.Cancel();
            }
            mOutgoingCompressionHelper = null;
            if (CurrentContext != null)
            {
                CurrentContext.OutGoingSessionHelper.Reset();
            }
        }
        #endregion

        #region Receive cmds.
        /// <summary>
        /// Frees one compressed item after the peer has finished with it. Memory-stream items lose
        /// their buffer, and other items have the file named by the ID deleted. If there is no
        /// context or the ID is unknown, nothing happens.
        /// </summary>
        private void OnReceiveCompressionItemReleaseCmd(String id)
        {
            LogHelper.LogDebug("Release compression item: {0}", id);
            CoreContext context = CurrentContext;
            if (context != null)
            {
                CoreItemInfo item = context.OutGoingSessionHelper.GetCompressionItemByID(id);
                if (item != null)
                {
                    if (item.CompressionStrategy == CompressionStrategy.COMPRESS_BY_MEMORY_STREAM)
                    {
                        MemoryStreamBufferHelper.Instance.RemoveBuffer(id);
                    }
                    else
                    {
                        CoreLongPathHelper.Instance.DeleteTheFile(id);
                    }
                }
            }
        }

        private void OnLaunchDropboxClient(string param)
        {
            EvritraDropboxModel.LaunchDropboxClient();
        }

        /// <summary>
        /// Element 0 of the JSON list is not checked. It is copied back as element 0 of the reply,
        /// followed by the occupied paths in their original order. Example: ["x","a","b"] with only
        /// b locked gives ["x","b"]. An empty list makes the filesString[0] read throw, and no
        /// reply is sent.
        /// </summary>
        private void OnCheckFilesOccupiedStatus(string param)
        {
            List<string> filesString = JsonHelper.FromJson<List<string>>(param);
            List<String> resultFilesString = new List<string>();
            
            for (int i = 1; i < filesString.Count; i++)
            {
                Logger.Debug("OnCheckFilesOccupiedStatus-checking: " + filesString[i]);
                if (CoreLongPathHelper.IsFileOccupied(filesString[i]))
                {
                    Logger.Debug("OnCheckFilesOccupiedStatus: " + filesString[i] + "is occupied!");
                    resultFilesString.Add(filesString[i]);
                }
                else
                {
                    Logger.Debug("OnCheckFilesOccupiedStatus: " + filesString[i] + "is not occupied");
                }
            }
            resultFilesString.Insert(0,filesString[0]);
            string resultString = JsonHelper.ToJson(resultFilesString);
            Logger.Debug("Response-CheckFilesOccupiedStatus: " + resultString);
            SendCmd((int)TransferCmd.CheckFilesOccupiedStatusRequest, resultString);
        }
        #endregion Receive cmds

        /// <summary>
        /// Holds the raw string from the peer's NewPCInfo command. It is not parsed here.
        /// </summary>
        public string NewPCInfo { get; private set; }
        private void HandleNewPCInfo(String newPCInfo)
        {
            NewPCInfo = newPCInfo;
        }
        /// <summary>
        /// Replies with the manager's loaded-item count as text. This needs a capture manager.
        /// </summary>
        private void ProcessGetLoadInfoRequest()
        {
            SendCmd((int)TransferCmd.LoadInfoResult, m_CaptureMgr.m_LoadItemCount.ToString());
        }

        #region "CommandCallback function"
        /// <summary>
        /// Routes one command from the new PC on a thread-pool thread. Every command is first
        /// marked as pending, so the handlers' IsExistCmd checks pass. Session-level commands are
        /// also added to the interaction log. The second switch then calls the handler. Values not
        /// listed there do nothing beyond the pending mark and the log.
        /// </summary>
        private void CmdProcessor(CoreContext context, string messageid, int cmd, string param)
        {
            TransferCmd transerCmd = (TransferCmd)cmd;
            // Must come before the dispatch: handlers such as StartTransfer and SendRecentDocsInfo
            // check this flag and would otherwise ignore the request.
            SetCmd(transerCmd);
            Logger.Debug("Old PC command received========================================================:{0}", transerCmd.ToString());
            switch (transerCmd)
            {
                case TransferCmd.StartTransfer:
                case TransferCmd.RetrySession:
                case TransferCmd.CreateSession:
                case TransferCmd.TransferSuccessed:
                case TransferCmd.TransferFailed:
                case TransferCmd.GetSystemSettingsInfo:
                case TransferCmd.ReadyForSelectFiles_Request:
                case TransferCmd.UserCanceledRecovery:
                case TransferCmd.TransferCanceled:
                case TransferCmd.GetSystemSettingsInfoResult:
                case TransferCmd.GetSelectFilesInfo:
                    AddInteractionInfo(new CommandInfo(context.TargetDevice.Name, transerCmd));
                    break;
            }
            switch (transerCmd)
            {

                case TransferCmd.GetRecentFilesInfo:
                    SendRecentDocsInfo();
                    break;
                case TransferCmd.GetRootDrivesSelectFilesInfo:
                    SendRootDrivesSelectedFilesInfo();
                    break;
                case TransferCmd.FastMigrationChosen:
                    HandleFastMigrationChosen(param);
                    break;
                case TransferCmd.StartTransfer:
                    // The page switches before StartTransfer runs, and IsTransferring is set
                    // afterwards even if StartTransfer returned early because data was not ready.
                    PageProgress = PageProgressStatus.TARGET_TRANSFER;
                    StartTransfer(param);
                    if (CurrentContext != null)
                    {
                        CurrentContext.IsTransferring = true;
                    }
                    break;

                case TransferCmd.TransferSuccessed:
                    if (CurrentContext != null)
                    {
                        CurrentContext.IsTransferring = false;
                    }
                    PageProgress = PageProgressStatus.COMPLETED;

                    // Compression state is cleaned up once the peer reports success.
                    OutGoingCompressionHelper.Clean();
                    break;
                case TransferCmd.TransferCanceled:
                    if (CurrentContext != null)
                    {
                        try
                        {
                            // Cancels and drops the outgoing session and then clears the
                            // transferring flag. Any failure is logged and rethrown.
                            OnReceiveSessionCmd();
                            CurrentContext.IsTransferring = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("got excetion when handling TransferCanceled command:{0}", ex.StackTrace);
                            throw;
                        }
                    }
                    break;
                case TransferCmd.TransferFailed:
                    PageProgress = PageProgressStatus.FAILED;

                    break;
                case TransferCmd.GetSystemSettingsInfo:
                    // A capture that already failed gets SystemSettingsFailed straight away
                    // instead of waiting in SendSystemSettings.
                    if(IsSettingsCapturedFailed)
                    {
                        this.SendCmd((int)TransferCmd.SystemSettingsFailed, null);
                    }
                    else
                    {
                        SendSystemSettings();
                    }
                    break;
                
                case TransferCmd.FileList_Request:
                    ProcessFileListRequest(param);
                    break;
                case TransferCmd.FileSelect_Request:
                    ProcessFileSelectRequest(param);
                    break;
                case TransferCmd.CreateSession:
                    CreateRecoverSession(param);
                    break;
                case TransferCmd.GetTransferTotalsizeRequest:
                    ProcessTransferTotalSizeRequest(param);
                    break;
                case TransferCmd.SelectSettings:
                    ProcessSelectSettingsRequest(param);
                    break;
                case TransferCmd.UncheckAll:
                    ProcessUnCheckAll();
                    break;
                case TransferCmd.NewPCInfo:
                    // Stores the new PC's details before replying with this PC's details.
                    HandleNewPCInfo(param);
                    SendOldPCInfo();
                    break;
                case TransferCmd.GetBatteryLeftTimeRequest:
                    this.ProcessGetBatteryLeftTimeRequest();
                    break;
                case TransferCmd.Continue_Sending_Request:
                    // If no helper exists yet, or it was dropped by OnReceiveSessionCmd, the
                    // request is ignored.
                    mOutgoingCompressionHelper?.HandleCompressRequest(param);
                    break;
                case TransferCmd.Continue_Sending_Response_Ack:
                    mOutgoingCompressionHelper?.HandleCompressionResponseAck(param);
                    break;
                case TransferCmd.RetrySession:
                    CreateRetrySession(param);
                    break;
                case TransferCmd.RetrySessionEnded:
                    OnReceiveSessionCmd();
                    break;
                case TransferCmd.GetLoadInfoRequest:
                    ProcessGetLoadInfoRequest();
                    break;
                case TransferCmd.GetDropboxInstallStatusRequest:
                    ProcessDropboxInstallStatusRequest();
                    break;
                case TransferCmd.InstallDropboxClientRequest:
                    ProcessInstallDropboxClientRequest(param);
                    break;
                case TransferCmd.CompressionItemReleaseRequest:
                    OnReceiveCompressionItemReleaseCmd(param);
                    break;
                case TransferCmd.DropboxLaunchRequest:
                    OnLaunchDropboxClient(param);
                    break;
                case TransferCmd.CheckFilesOccupiedStatusRequest:
                    OnCheckFilesOccupiedStatus(param);
                    break;
            }
        }
        #endregion
    }
}
