/*
 * Runs the old-PC side of a peer-to-peer migration. It captures this machine's system settings and
 * recent documents through a file source manager, answers commands from the connected peer, and
 * starts outgoing transfer sessions. Commands arrive through OnCmdReceived and are handled on the
 * thread pool by CmdProcessor. CmdProcessor first marks each command as pending in a locked
 * dictionary. Handlers such as SendSystemSettings, SendRecentDocsInfo and StartTransfer act only
 * when the matching capture flag and the pending command are both present, and clear the pending
 * mark after replying. The capture-ready events call the settings and recent-files handlers again,
 * so those replies go out when the later of the request and the capture completes. A background
 * worker polls the Dropbox install state and reports each change to the peer.
 */
using dmService.Model;
using DataMigration.Helper;
using DataMigration.Model;
using DataMigration.Model.CmdParam;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using Evritra.DropboxAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using DMigration.NamedPipeProtocol;
using dmService.Helper;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Servlets;
using NLog;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Two kinds of flag gate the replies: whether a capture part has finished, and whether the
    /// peer's command is still waiting for an answer. The capture manager exists only between
    /// StartCapture and Stop.
    /// </summary>
    public class OldPCTransferViewModel : TransferViewModel
    {
        /// <summary>
        /// Non-null from InitFileSourceManager until UnInitFileSourceManager. While it is set,
        /// StartCapture returns early, so a capture cannot be started twice.
        /// </summary>
        private CFileSourceManager m_CaptureMgr;
        /// <summary>
        /// The capture flags go back to false only in UnInitFileSourceManager. The settings and
        /// recent-files flags become true when the capture manager raises its ready events.
        /// </summary>
        private bool m_IsSettingsCaptured = false;
        private bool m_IsApplistCaptured = false;
        private bool m_IsRecentFilesCaptured = false;

        /// <summary>
        /// Receives the parameter of the peer's OldPCInfo command before this machine's own info is
        /// sent back. It must be assigned before such a command arrives, because CmdProcessor calls
        /// it directly.
        /// </summary>
        public System.Action<string> PCInfoHandle { get; set; }
        /// <summary>
        /// Maps a received command to whether it still awaits a reply. CmdProcessor stores true on
        /// arrival and handlers store false once answered. A missing key reads as false. Access is
        /// always under m_cmdLocker.
        /// </summary>
        private Dictionary<TransferCmd, bool> TransferCmdDictionary = new Dictionary<TransferCmd, bool>();
        private object m_cmdLocker = new object();

        /// <summary>
        /// Holds raw FileList_Request JSON that arrived before recent files were captured.
        /// SendRecentDocsInfo drains it once capture finishes, and ResetAllCmd empties it. It is
        /// synchronized because commands run on pool threads.
        /// </summary>
        private Queue fileListRequestQueue = Queue.Synchronized(new Queue());

        /// <summary>
        /// Serialises OnPeerRequested, so two peers requesting at once cannot both pass the busy
        /// check and become CurrentContext.
        /// </summary>
        private object m_PeerRequestedLocker = new object();
        /// <summary>
        /// Started on demand by Dropbox commands and cancelled on pipe disconnect. Callers check
        /// IsBusy first, because BackgroundWorker.RunWorkerAsync throws while a run is still in
        /// progress.
        /// </summary>
        private BackgroundWorker dropboxInstallStatusMonitor = new BackgroundWorker();
        /// <summary>
        /// One helper per outgoing session. Every path that starts a session cancels the previous
        /// helper before replacing it. It stays null before the first session and after
        /// ResetSession, which makes the compression commands no-ops.
        /// </summary>
        MigrationTool.Transfer.Download.OutGoingCompressionHelper mOutgoingCompressionHelper;

        public OldPCTransferViewModel(IMessenger messenger)
            : base(messenger)
        {
            PageProgress = PageProgressStatus.Waitting;
            StartCaptureCommand = new RelayCommand(StartCapture, false);
            StopCommand = new RelayCommand(Stop, false);
            DisconnectCommand = new RelayCommand(DisconnectClient, false);

            // Paired with the unsubscribe in Cleanup. Without that, the global event would keep
            // calling into a cleaned-up instance.
            dmService.Model.GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;

            dropboxInstallStatusMonitor.WorkerSupportsCancellation = true;
            // Cancellation is cooperative: DoWork checks CancellationPending at each pass of its
            // loops.
            dropboxInstallStatusMonitor.DoWork += DropboxInstallStatusMonitor_DoWork;
        }

        /// <summary>
        /// Polls the Dropbox install state every 1.5 seconds and sends it to the peer only when its
        /// string form changes. Because status starts empty, the first poll always sends. Polling
        /// ends on Running, on Installed, or on cancellation. Any other state keeps the loop going.
        /// </summary>
        private void DropboxInstallStatusMonitor_DoWork(object sender, DoWorkEventArgs e)
        {
            string status = string.Empty;
            while (!dropboxInstallStatusMonitor.CancellationPending)
            {
                string statusTemp = DropboxAgent.Instance.GetDropboxInstallStatus().ToString();
                if (statusTemp != status)
                {
                    SendCmd((int)TransferCmd.DropboxInstallStatusChange, statusTemp);
                    status = statusTemp;
                }

                if (statusTemp == DropboxAgent.DropboxInstallStatus.Running.ToString())
                {
                    break;
                }
                else if (statusTemp == DropboxAgent.DropboxInstallStatus.Installed.ToString())
                {
                    break;
                }
                else if (statusTemp == DropboxAgent.DropboxInstallStatus.Installing.ToString())
                {
                    // Waiting happens only when exactly one installer process is found. With zero
                    // or several, the code just sleeps and polls again.
                    Process[] ps = Process.GetProcessesByName("DropboxInstaller");
                    if (ps.Length == 1)
                    {
                        while (!dropboxInstallStatusMonitor.CancellationPending)
                        {
                            // Waits in 800 ms slices so cancellation is noticed between them. When
                            // the installer exits but Dropbox still reads NotInstalled, the peer
                            // is told "failed". The break leaves only the inner loop, so polling
                            // continues afterwards.
                            if (ps[0].WaitForExit(800))
                            {
                                if (DropboxAgent.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.NotInstalled)
                                {
                                    SendCmd((int)TransferCmd.DropboxInstallStatusChange, "failed");
                                }
                                break;
                            }
                        }
                    }
                    // Releases the process handles whether or not the code waited on them.
                    foreach (Process p in ps)
                    {
                        p.Dispose();
                    }
                }
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// CancelAsync only requests a stop. The worker notices it at its next CancellationPending
        /// check, so it may still be sleeping for up to 1.5 seconds.
        /// </summary>
        private void Instance_PipeDisconnected()
        {
            if (dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.CancelAsync();
            }

            //reset token
            EvritraDropboxModel.Instance.Reset();
        }

        /// <summary>
        /// Stop runs first so the peer is disconnected and the capture aborted before the global
        /// event subscription is dropped.
        /// </summary>
        public override void Cleanup()
        {
            Stop();
            dmService.Model.GlobalEvents.Instance.PipeDisconnected -= Instance_PipeDisconnected;
            base.Cleanup();
        }

        private bool IsOldPCReady
        {
            get
            {
                // True only when all three capture parts have finished.
                return IsSettingsCaptured && IsApplistCaptured && IsRecentFilesCaptured;
            }
        }

        public bool IsSettingsCaptured
        {
            get { return m_IsSettingsCaptured; }
            // Setters are private and raise PropertyChanged so bound views follow capture
            // progress.
            private set
            {
                m_IsSettingsCaptured = value;
                RaisePropertyChanged("IsSettingsCaptured");
            }
        }

        public bool IsApplistCaptured
        {
            get { return m_IsApplistCaptured; }
            private set
            {
                m_IsApplistCaptured = value;
                RaisePropertyChanged("IsApplistCaptured");
            }
        }
        public bool IsRecentFilesCaptured
        {
            get { return m_IsRecentFilesCaptured; }
            private set
            {
                m_IsRecentFilesCaptured = value;
                RaisePropertyChanged("IsRecentFilesCaptured");
            }
        }

        public RelayCommand StartCaptureCommand
        {
            get;
            private set;
        }

        public RelayCommand StopCommand
        {
            get;
            private set;
        }


        public RelayCommand DisconnectCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Clears the context and every pending command before Setup. If a capture manager already
        /// exists, it stops there, so the existing capture results are kept. Otherwise it creates
        /// the manager, starts the settings capture, and then searches recent documents in six
        /// categories. Completion is reported through the SystemSettingsReady and RecentFilesReady
        /// events.
        /// </summary>
        private void StartCapture()
        {
            CurrentContext = null;
            ResetAllCmd();
            Setup();

            if (m_CaptureMgr != null)
            {
                return;
            }

            InitFileSourceManager();

            m_CaptureMgr.CaptureSystemSettings();

            var categories = new[]
            {
                CoreCategoryType.Desktop,
                CoreCategoryType.Favorites,
                CoreCategoryType.Documents,
                CoreCategoryType.Music,
                CoreCategoryType.Photos,
                CoreCategoryType.OneDrive,
            };
            m_CaptureMgr.GetRecentDocuments(categories);
        }

        /// <summary>
        /// Copies CurrentContext to a local first, so another thread clearing it between the null
        /// check and the call cannot cause a null dereference. The disconnect is asynchronous and
        /// has no callback.
        /// </summary>
        protected void DisconnectClient()
        {
            CoreContext context = CurrentContext;
            if (context != null)
            {
                m_Sharable.BeginDisconnect(context, null, null);
            }
        }

        /// <summary>
        /// Order matters: disconnect the peer, abort the running capture, then drop the manager.
        /// Dropping the manager also resets the capture flags, so the next StartCapture builds a
        /// fresh one.
        /// </summary>
        private void Stop()
        {
            DisconnectClient();

            if (m_CaptureMgr != null)
            {
                m_CaptureMgr.AbortCapture();
            }
            UnInitFileSourceManager();
        }

        /// <summary>
        /// Accepts one peer at a time. A different context is rejected while the current one is not
        /// Idle. For example, with A connected, B is rejected, but once A is Idle, B is accepted. A
        /// repeat request from the current context passes. Recovery contexts are disconnected
        /// rather than accepted.
        /// </summary>
        protected override void OnPeerRequested(CoreContext context)
        {
            lock (m_PeerRequestedLocker)
            {
                if (CurrentContext != null && CurrentContext.Status != CoreContextStatus.Idle && CurrentContext != context)
                {
                    m_Sharable.BeginReject(context, null, null);
                    return;
                }

                if (context.IsRecovery)
                {
                    m_Sharable.BeginDisconnect(context, null, null);
                    return;
                }

                CurrentContext = context;

                m_Sharable.AcceptSync(CurrentContext);
            }
        }

        /// <summary>
        /// Connecting records the target device. Idle cancels compression, resets the page,
        /// unchecks all selections and clears pending commands, so the next peer starts clean.
        /// Rejected only cancels compression. The base handler always runs last.
        /// </summary>
        protected override void OnContextStatusChanged(CoreContext context, CoreContextStatus status)
        {
            if (status == CoreContextStatus.Connecting)
            {
                TargetDevice = new DeviceInfo(context.TargetDevice);
            }
            else if (status == CoreContextStatus.Idle)
            {
                if (mOutgoingCompressionHelper != null)
                {
                    mOutgoingCompressionHelper.Cancel();
                }
                PageProgress = PageProgressStatus.Waitting;
                if (m_CaptureMgr != null)
                    m_CaptureMgr.UncheckAll();
                ResetAllCmd();
            }
            else if (status == CoreContextStatus.Rejected)
            {
                if (mOutgoingCompressionHelper != null)
                {
                    mOutgoingCompressionHelper.Cancel();
                }
            }
            base.OnContextStatusChanged(context, status);
        }

        protected override void OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            // Handing off to the thread pool keeps the receive path free, but commands may then
            // run concurrently and out of order. That is why the command dictionary is locked and
            // the file-list queue is synchronized.
            ThreadPool.QueueUserWorkItem(statue => CmdProcessor(context, messageid, cmd, param));
        }

        private void OnSystemSettingsReady(object sender, EventArgs e)
        {
            // The flag is set before SendSystemSettings runs, because that method replies only
            // when it sees the flag.
            IsSettingsCaptured = true;

            // compress settings dir to one file named settings.gz.
            var settingsfile = PublicData.Instance.CaptureFilePath + "settings.gz";
            // Packs the captured settings folder into settings.gz in the capture path. The file is
            // built before the peer is told settings are ready.
            CompressFileModel.CompressDirectory(PublicData.Instance.CaptureSettingsPath, settingsfile, null);

            // if Transfer command received, start transfer settings
            SendSystemSettings();
        }

        private void OnRecentFilesReady(object sender, EventArgs e)
        {
            // Setting the flag first lets SendRecentDocsInfo answer a pending GetRecentFilesInfo
            // and drain file-list requests that were queued during capture.
            IsRecentFilesCaptured = true;

            SendRecentDocsInfo();
        }


        /// <summary>
        /// Does nothing if a manager exists. A failure to clear leftovers from an earlier capture
        /// is logged and does not stop initialisation. The ready handlers are attached only after
        /// the folder is cleared.
        /// </summary>
        private void InitFileSourceManager()
        {
            if (m_CaptureMgr != null)
            {
                return;
            }

            m_CaptureMgr = new CFileSourceManager();

            // clear capture file folder if exist
            try
            {
                CoreLongPathHelper.Instance.ClearDirectory(PublicData.Instance.CaptureFilePath);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when initializing file source manager :{0}", ex.Message);
            }

            m_CaptureMgr.SystemSettingsReady += OnSystemSettingsReady;
            m_CaptureMgr.RecentFilesReady += OnRecentFilesReady;
        }

        /// <summary>
        /// Detaches both ready handlers before dropping the manager, so a late event cannot flip
        /// the capture flags that are reset right after.
        /// </summary>
        private void UnInitFileSourceManager()
        {
            if (m_CaptureMgr == null)
            {
                return;
            }

            m_CaptureMgr.Clear();
            m_CaptureMgr.SystemSettingsReady -= OnSystemSettingsReady;
            m_CaptureMgr.RecentFilesReady -= OnRecentFilesReady;
            m_CaptureMgr = null;

            IsRecentFilesCaptured = false;
            IsApplistCaptured = false;
            IsSettingsCaptured = false;
        }

        /// <summary>
        /// Uses the same lock as SetCmd and IsExistCmd, so a command cannot be marked while the
        /// table is being cleared.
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
        /// The default true marks the command as pending. Handlers pass false to mark it answered.
        /// The indexer overwrites, so a repeated command simply re-marks it.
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
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when seting cmd old pc transfer view model: {0}", e.Message);
            }
        }

        /// <summary>
        /// Returns false both for a command never received and for one already answered.
        /// </summary>
        private bool IsExistCmd(TransferCmd cmd)
        {
            bool exist = false;
            try
            {
                lock (m_cmdLocker)
                {
                    if (TransferCmdDictionary.ContainsKey(cmd))
                    {
                        exist = TransferCmdDictionary[cmd];
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr in check cmd in old pc transfer view model: {0}", e.Message);
            }

            return exist;
        }

        /// <summary>
        /// Handles two independent steps, each gated by its own pending command. First it sends the
        /// recent-files info. Then it replays every queued file-list request. Replayed requests are
        /// answered directly because the recent-files flag is already true, so they are not queued
        /// again. Afterwards FileList_Request is marked answered.
        /// </summary>
        private void SendRecentDocsInfo()
        {
            try
            {
                if (IsRecentFilesCaptured)
                {
                    //if receive cmd GetRecentFilesInfo
                    if (IsExistCmd(TransferCmd.GetRecentFilesInfo))
                    {
                        Logger.Debug("GetRecentFilesInfo");

                        string recentFilesInfo = m_CaptureMgr.RecentFilesInfo;
                        SendCmd((int)TransferCmd.GetRecentFilesInfo, recentFilesInfo);
                        SetCmd(TransferCmd.GetRecentFilesInfo, false);
                    }
                    else
                    {
                        Logger.Debug("Start send RecentDocs info, but GetRecentFilesInfo cmd not received!");
                    }
                    //if receive cmd FileList_Request
                    if (IsExistCmd(TransferCmd.FileList_Request) && (fileListRequestQueue.Count > 0))
                    {
                        Logger.Debug("FileList_Request count:{0}", fileListRequestQueue.Count);
                        while (fileListRequestQueue.Count > 0)
                        {
                            string param = fileListRequestQueue.Dequeue() as string;
                            if (param != null)
                            {
                                ProcessFileListRequest(param);
                            }
                        }
                        SetCmd(TransferCmd.FileList_Request, false);
                        fileListRequestQueue.Clear();
                    }
                    else
                    {
                        Logger.Debug("Start send RecentDocs info, but FileList_Request cmd not received!");
                    }
                }
                else
                {
                    Logger.Debug("Start send RecentDocs Info, but Recent docs not ready!");
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "SendRecentDocsInfo() Exception!!!!: {0}", e.Message);
            }
        }

        /// <summary>
        /// Replies with the separate _Response command id. Unlike the recent-files path, it does
        /// not check any capture flag.
        /// </summary>
        private void SendRootDrivesSelectedFilesInfo()
        {
            try
            {
                //if receive cmd GetRootDrivesSelectedInfo
                if (IsExistCmd(TransferCmd.GetRootDrivesSelectedInfo))
                {
                    Logger.Debug("SendRootDrivesSelectedFilesInfo");

                    string RootDrivesSelFilesInfo = m_CaptureMgr.RootDrivesSelectedFilesInfo;
                    SendCmd((int)TransferCmd.GetRootDrivesSelectedInfo_Response, RootDrivesSelFilesInfo);
                    SetCmd(TransferCmd.GetRootDrivesSelectedInfo, false);
                }
                else
                {
                    Logger.Debug("Start send RecentDocs info, but GetRecentFilesInfo cmd not received!");
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when sending root drives selected files info :{0}", e.Message);
            }
        }

        /// <summary>
        /// The selection is three pipe-separated fields: recent files, system-folder files and
        /// settings. Only an exact "yes" counts. For example, "yes|no|Yes" gives true, false,
        /// false. With fewer than three fields the indexing throws, the catch ignores it, and no
        /// acknowledgement is sent. Otherwise it rebuilds the selection, re-sends the recent-files
        /// info if captured, and acknowledges.
        /// </summary>
        private void HandleFastMigrationChosen(string selection)
        {
            Logger.Debug("DebugMark Model OldPCTranfer HandleFastMigrationChosen entry: selection: [{0}]", selection);
            try
            {
                //if receive cmd
                if (IsExistCmd(TransferCmd.FastMigrationChosen))
                {
                    Logger.Debug("DebugMark Model OldPCTranfer HandleFastMigrationChosen FastMigrationChosen command");
                    if (m_CaptureMgr != null)
                    {
                        if (!string.IsNullOrEmpty(selection))
                        {
                            string[] choices = selection.Split('|');
                            PublicData.Instance.RecentFilesChosenInFastMigration = (!string.IsNullOrEmpty(choices[0]) && choices[0] == "yes") ? true: false;
                            PublicData.Instance.SystemFolderFilesChosenInFastMigration = (!string.IsNullOrEmpty(choices[1]) && choices[1] == "yes") ? true : false;
                            PublicData.CheckedSetting = (!string.IsNullOrEmpty(choices[2]) && choices[2] == "yes") ? true : false;
                            Logger.Info("OldPCTransferViewModel.HandleFastMigrationChosen: RecentFiles[{0}], SystemFolderFiles[{1}], SystemSettings[{2}]", PublicData.Instance.RecentFilesChosenInFastMigration,
                                PublicData.Instance.SystemFolderFilesChosenInFastMigration, PublicData.CheckedSetting);

                            // Clears every selection before the two Select calls, so the new
                            // choice replaces the previous one instead of adding to it.
                            m_CaptureMgr.UncheckAll();
                            m_CaptureMgr.SelectAllSystemFolderFiles(30);
                            m_CaptureMgr.SelectRecentFilesExceptThoseInSysFolders(30);

                            if (IsRecentFilesCaptured)
                            {
                                string recentFilesInfo = m_CaptureMgr.RecentFilesInfo;
                                Logger.Debug("DebugMark OldPCTransferViewModel.HandleFastMigrationChosen sending info: {0}", recentFilesInfo);
                                SendCmd((int)TransferCmd.GetRecentFilesInfo, recentFilesInfo);
                            }
                            SendCmd((int)TransferCmd.FastMigrationChosenAck, String.Empty);
                        }
                    }
                }
                else
                {
                    Logger.Debug("Start handling fast migration chosen, but FastMigrationChosen cmd not received!");
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Replies "1" only when settings are captured and CaptureSettingsOK is pending. If one
        /// part is missing, the reply is sent by whichever of the capture event or the command
        /// comes later.
        /// </summary>
        private void SendSystemSettings()
        {
            try
            {
                Logger.Debug("SendSystemSettings");
                if (IsSettingsCaptured && IsExistCmd(TransferCmd.CaptureSettingsOK))//if receive cmd CaptureSettingsOK
                {
                    SendCmd((int)TransferCmd.CaptureSettingsOK_Response, "1");
                    SetCmd(TransferCmd.CaptureSettingsOK, false);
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
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when sending system settings :{0}", e.Message);
            }
        }

        /// <summary>
        /// Response codes: 111 when the JSON cannot be parsed, 1 when capture is still running, 0
        /// when filled by GetFileListByID. The ID and Category are copied from the request so the
        /// peer can match the reply. With code 1 the request is also queued, so the peer later
        /// receives a second reply with code 0.
        /// </summary>
        private void ProcessFileListRequest(string param)
        {
            var request = FileListRequest.FromJson(param);
            var response = new FileListResponse();
            if (request == null)
            {
                response.Code = 111;
                SendCmd((int)TransferCmd.FileList_Response, response.ToJson());
                return;
            }

            response.ID = request.ID;
            response.Category = request.Category;

            if (!IsRecentFilesCaptured)
            {
                fileListRequestQueue.Enqueue(param);
                response.Code = 1;
                SendCmd((int)TransferCmd.FileList_Response, response.ToJson());
                return;
            }

            response.Code = 0;

            m_CaptureMgr.GetFileListByID(request.Category, request.ID, response);
            SendCmd((int)TransferCmd.FileList_Response, response.ToJson());
        }

        /// <summary>
        /// Uses the same codes as ProcessFileListRequest, but a request made before capture ends is
        /// not queued. The peer must send it again.
        /// </summary>
        private void ProcessFileSelectRequest(string param)
        {
            var request = FileSelectRequest.FromJson(param);
            var response = new FileSelectResponse();
            if (request == null)
            {
                response.Code = 111;
                SendCmd((int)TransferCmd.FileSelect_Response, response.ToJson());
                return;
            }

            response.ID = request.ID;
            response.Category = request.Category;
            response.Checked = request.Checked;

            if (!IsRecentFilesCaptured)
            {
                response.Code = 1;
                SendCmd((int)TransferCmd.FileSelect_Response, response.ToJson());
                return;
            }

            response.Code = 0;

            m_CaptureMgr.SelectFile(request.Category, request.ID, request.Checked, response);

            SendCmd((int)TransferCmd.FileSelect_Response, response.ToJson());
        }

        /// <summary>
        /// Requires both capture parts and a pending StartTransfer. It creates a new session id,
        /// shown as 32 hex digits, resets outgoing sessions and replaces the compression helper. It
        /// then collects settings and file items and tells the peer whether "both", "files" or
        /// "settings" follow. With neither, nothing is sent but the command is still marked
        /// answered. A missing context returns before that mark.
        /// </summary>
        private void StartTransfer()
        {
            Logger.Debug("StartTransfer");
            if (IsSettingsCaptured && IsRecentFilesCaptured && IsExistCmd(TransferCmd.StartTransfer))
            {
                //start tranfer system settings
                Logger.Debug("Start Transfer System Settings");

                var settingsList = new List<CoreItemInfo>();
                var filesList = new List<CoreItemInfo>();
                bool bHaveSettings = false;
                bool bHaveFiles = false;

                var context = CurrentContext;
                if (context == null)
                {
                    LogHelper.Logger.Debug("context no found");
                    return;
                }

                // Generate session
                string sessionId = Guid.NewGuid().ToString("N");
                context.OutGoingSessionHelper.Reset();
                // The old helper is cancelled before being replaced so its work does not mix with
                // the new session.
                if (mOutgoingCompressionHelper != null)
                {
                    mOutgoingCompressionHelper.Cancel();
                }
                mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, sessionId);
                mOutgoingCompressionHelper.SendCmd = SendCmd;

                m_CaptureMgr.GetSystemSettingsInfo(ref settingsList);
                if (settingsList.Count > 0)
                {
                    bHaveSettings = true;
                }

                //start transfer recent files
                Logger.Debug("Start Transfer Recent Files");
                filesList = new List<CoreItemInfo>();
                m_CaptureMgr.GetFilesInfo(ref filesList);
                Logger.Debug("Start Transfer Recent Files, File count: {0}", filesList.Count);

                if (filesList.Count > 0)
                {
                    bHaveFiles = true;
                }

                if (bHaveFiles && bHaveSettings)
                {
                    SendCmd((int)TransferCmd.StartTransfer_Both_Tip, "both");
                    // Settings items are appended after the file items, so both go in one SendFile
                    // call under the same session id.
                    filesList.AddRange(settingsList);
                    SendFile(filesList, sessionId);
                }
                else if (bHaveFiles)
                {
                    SendCmd((int)TransferCmd.StartTransfer_Both_Tip, "files");
                    SendFile(filesList, sessionId);
                }
                else if (bHaveSettings)
                {
                    SendCmd((int)TransferCmd.StartTransfer_Both_Tip, "settings");
                    SendFile(settingsList, sessionId);
                }
                SetCmd(TransferCmd.StartTransfer, false);
            }
            else if (!IsSettingsCaptured)
            {
                Logger.Debug("StartTransfer, but settings not ready!");
            }
            else if (!IsRecentFilesCaptured)
            {
                Logger.Debug("StartTransfer, but Recent docs not ready!");
            }
            else
            {
                LogHelper.LogError(LogHelper.Logger, "StartTransfer cmd not received!");
            }
        }

        /// <summary>
        /// The parameter is a JSON list, and the first entry's SessionId names the whole session.
        /// Each entry's top path is matched against its category's file list, ignoring surrounding
        /// backslashes and case. For example, "C:\Docs\" matches "c:\docs". A missing category
        /// aborts without any reply. An unmatched path is skipped. The map of requested path to
        /// item ID is returned to the peer.
        /// </summary>
        private void CreateRecoverSession(string param)
        {
            var context = CurrentContext;
            if (context == null)
            {
                LogHelper.Logger.Debug("context no found");
                return;
            }

            var temporarySessionParams = JsonHelper.FromJson<List<TemporarySessionParam>>(param);
            if (temporarySessionParams == null || temporarySessionParams.Count() == 0)
            {
                Logger.Error("Start temporary sessoin failed, param null:{0}", param);
                return;
            }

            var sessionInternalId = temporarySessionParams.First().SessionId;

            context.OutGoingSessionHelper.Reset();
            if (mOutgoingCompressionHelper != null)
            {
                mOutgoingCompressionHelper.Cancel();
            }
            mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, sessionInternalId);
            mOutgoingCompressionHelper.SendCmd = SendCmd;

            var sessionItems = new List<CoreItemInfo>();
            var topPathCatogery = new Dictionary<string, string>();
            foreach (var param1 in temporarySessionParams)
            {
                var categoryInfo = m_CaptureMgr.GetCategoryInfoByType(param1.TopItemCategory);
                if (categoryInfo == null || categoryInfo.FileList == null)
                {
                    Logger.Error("Start temporary sessoin failed, category filelist null:{0}", param1.TopItemCategory);
                    return;
                }

                var dirPath = param1.TopItemPath.Trim(new[] { '\\' }).ToUpper();
                foreach (var item in categoryInfo.FileList)
                {
                    if (item.FullName.Trim(new[] { '\\' }).ToUpper() == dirPath)
                    {
                        sessionItems.Add(item);
                        topPathCatogery[param1.TopItemPath] = item.ID;
                        break;
                    }
                }
            }

            CoreManager.Instance.CreateRecoverSession(CurrentContext, sessionItems, sessionInternalId);

            SendCmd((int)TransferCmd.StartTransfer_Both_Tip, "files");
            SendCmd((int)TransferCmd.CreateRecoverSession_Response, JsonHelper.ToJson(topPathCatogery));
        }

        /// <summary>
        /// Rebuilds an earlier outgoing session from its stored top items under the same id. The
        /// session is fetched before the helper is reset. An unknown id gets "failed". Success
        /// echoes the session id.
        /// </summary>
        private void CreateRetrySession(string sessionId)
        {
            var context = CurrentContext;
            if (context == null)
            {
                LogHelper.Logger.Debug("context no found");
                return;
            }

            var session = context.OutGoingSessionHelper.GetSession(sessionId);
            if (session == null)
            {
                SendCmd((int)TransferCmd.CreateRetrySession_Response, "failed");
                LogHelper.Logger.Debug("retry session no found: {0}", sessionId);
                return;
            }

            context.OutGoingSessionHelper.Reset();
            if (mOutgoingCompressionHelper != null)
            {
                mOutgoingCompressionHelper.Cancel();
            }
            mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, sessionId);
            mOutgoingCompressionHelper.SendCmd = SendCmd;

            CoreManager.Instance.CreateRecoverSession(CurrentContext, session.TopItems, sessionId);

            SendCmd((int)TransferCmd.CreateRetrySession_Response, sessionId);
        }

        /// <summary>
        /// Recursive: a directory is the sum of its children, a file contributes its Length, and
        /// any other item contributes 0. For example, a folder holding files of 10 and 20 bytes
        /// plus a subfolder with a 5-byte file gives 35.
        /// </summary>
        private long GetItemTotalSize(CoreItemInfo item)
        {
            long totalSize = 0;
            CoreDirectoryInfo directoryInfo = item as CoreDirectoryInfo;
            if (directoryInfo != null)
            {
                foreach (var child in directoryInfo.Children)
                {
                    totalSize += GetItemTotalSize(child);
                }
            }
            else
            {
                if (item is CoreFileInfo)
                {
                    totalSize = item.Length;
                }
            }
            return totalSize;
        }

        /// <summary>
        /// An empty directory counts as one item, while a non-empty one counts only its contents.
        /// For example, a folder with two files and one empty subfolder gives 3.
        /// </summary>
        private long GetItemTotalFileCount(CoreItemInfo item)
        {
            long fileCount = 0;
            CoreDirectoryInfo directoryInfo = item as CoreDirectoryInfo;
            if (directoryInfo != null)
            {
                if (directoryInfo.Children.Count() > 0)
                {
                    foreach (var child in directoryInfo.Children)
                    {
                        fileCount += GetItemTotalFileCount(child);
                    }
                }
                else
                {
                    fileCount++;
                }
            }
            else if (item is CoreFileInfo)
            {
                fileCount++;
            }
            return fileCount;
        }

        /// <summary>
        /// Returns int.MaxValue while ACLineStatus is 1, so the peer sees no limit on mains power.
        /// Any other status reports BatteryLifeTime as read.
        /// </summary>
        private int GetBatteryLefttime()
        {
            int batLeftMins = int.MaxValue;
            NativeAPI.SYSTEM_POWER_STATUS sysPowerStat = new NativeAPI.SYSTEM_POWER_STATUS();
            NativeAPI.GetSystemPowerStatus(ref sysPowerStat);

            if (sysPowerStat.ACLineStatus != 1)     // not on charger
            {
                batLeftMins = sysPowerStat.BatteryLifeTime;
            }
            return batLeftMins;
        }

        private void ProcessGetBatteryLeftTimeRequest()
        {
            SendCmd((int)TransferCmd.GetBatteryLeftTime_Response,
                GetBatteryLefttime().ToString());
        }

        /// <summary>
        /// Always replies with the current state. The monitor is started only when an install is
        /// already under way, so later changes are also reported.
        /// </summary>
        private void ProcessDropboxInstallStatusRequest()
        {
            DropboxAgent.DropboxInstallStatus status;
            status = DropboxAgent.Instance.GetDropboxInstallStatus();

            if (status == DropboxAgent.DropboxInstallStatus.Installing)
            {
                if (!dropboxInstallStatusMonitor.IsBusy)
                {
                    dropboxInstallStatusMonitor.RunWorkerAsync();
                }
            }

            SendCmd((int)TransferCmd.DropboxInstallStatusChange, status.ToString());
        }

        /// <summary>
        /// Stores the token, subscribes a handler that removes itself after one call, starts
        /// download and install, then starts the monitor to stream the install state.
        /// </summary>
        private void ProcessInstallDropboxClientRequest(string token)
        {
            EvritraDropboxModel.Instance.Token = token;
            EvritraDropboxModel.Instance.InstallFinished += EvritraDropboxModel_InstallFinished;
            EvritraDropboxModel.Instance.DownloadAndInstallDropboxClient();
            if (!dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Install completion with Dropbox still NotInstalled is reported to the peer as "failed".
        /// </summary>
        void EvritraDropboxModel_InstallFinished()
        {
            if (DropboxAgent.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.NotInstalled)
            {
                SendCmd((int)TransferCmd.DropboxInstallStatusChange, "failed");
            }
            EvritraDropboxModel.Instance.InstallFinished -= EvritraDropboxModel_InstallFinished;
        }

        /// <summary>
        /// The parameter is not used. Replies with size, file count and battery value joined by
        /// "|", for example "1048576|12|2147483647" on mains power. With no capture manager the
        /// list stays empty, giving "0|0|" followed by the battery value.
        /// </summary>
        private void ProcessTransferTotalSizeRequest(string param)
        {
            long totalSize = 0;
            long totalFileCount = 0;
            int batteryLeftTime = 0;
            var filesList = new List<CoreItemInfo>();
            m_CaptureMgr?.GetFilesInfo(ref filesList);
            foreach (var item in filesList)
            {
                totalSize += GetItemTotalSize(item);
                totalFileCount += GetItemTotalFileCount(item);
            }
            batteryLeftTime = GetBatteryLefttime();
            SendCmd((int)TransferCmd.Transfer_TotalSize_Response,
                     totalSize.ToString() + "|" +
                     totalFileCount.ToString() + "|" +
                     batteryLeftTime.ToString());
        }

        private void ProcessUnCheckAll()
        {
            // Does nothing when no capture is active.
            m_CaptureMgr?.UncheckAll();
        }

        /// <summary>
        /// Replies with user name, model and OS version joined by "|", in that order.
        /// </summary>
        private void SendOldPCInfo()
        {
            string userName, deviceModel, os;
            userName = Environment.UserName;
            deviceModel = ComputerSystemHelper.GetModel();
            os = ComputerSystemHelper.GetOS_Version();

            string info = string.Format("{0}|{1}|{2}", userName, deviceModel, os);
            SendCmd((int)TransferCmd.OldPCInfo, info);
        }

        /// <summary>
        /// Resets outgoing sessions and the shared compression state, then drops the helper. Until
        /// a new session starts, CompressionReq and CompressionResAck are ignored.
        /// </summary>
        private void OnReceiveSessionCmd()
        {
            CoreContext ctx = CurrentContext;
            if (ctx != null)
            {
                ctx.OutGoingSessionHelper.Reset();
            }

            OutGoingCompressionHelper.Clean();
            if (mOutgoingCompressionHelper != null) {
                mOutgoingCompressionHelper.Cancel();
                mOutgoingCompressionHelper = null;
            }
        }

        /// <summary>
        /// The id serves both as the memory buffer key and as the file to delete, depending on the
        /// item's compression strategy. An unknown id or a missing context does nothing.
        /// </summary>
        private void OnReceiveCompressionItemReleaseCmd(string id)
        {
            LogHelper.LogDebug("Release compression item: {0}", id);

            CoreContext ctx = CurrentContext;
            if (ctx != null)
            {
                CoreItemInfo item = ctx.OutGoingSessionHelper.GetCompressionItemByID(id);
                if (item != null)
                {
                    if (item.CompressionStrategy == CompressionStrategy.Memory)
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
            // The parameter is not used.
            EvritraDropboxModel.LaunchDropboxClient();
        }

        /// <summary>
        /// Marks the command pending before dispatch, so the handler's IsExistCmd check sees it.
        /// Only the commands listed below are added to the interaction log. Unknown commands are
        /// marked and logged but otherwise ignored.
        /// </summary>
        private void CmdProcessor(CoreContext context, string messageid, int cmd, string param)
        {
            var transferCmd = (TransferCmd)cmd;

            SetCmd(transferCmd);

            Logger.Debug("Old PC command received========================================================:{0}", transferCmd.ToString());
            var info = new CommandInfo(context.TargetDevice.Name, transferCmd);
            if (transferCmd == TransferCmd.CaptureSettingsOK || transferCmd == TransferCmd.StartTransfer
                || transferCmd == TransferCmd.Stop || transferCmd == TransferCmd.CaptureSettingsOK_Response || transferCmd == TransferCmd.Transfer_Error_CannnotSend ||
                transferCmd == TransferCmd.CompleteConnect || transferCmd == TransferCmd.CreateRecoverSession_Request || transferCmd == TransferCmd.CreateRetrySession_Request
                || transferCmd == TransferCmd.CancelConnect || transferCmd == TransferCmd.PauseConnect)
            {
                AddInteractionInfo(info);
            }
            switch (transferCmd)
            {
                case TransferCmd.Launch_Dropobx:
                    OnLaunchDropboxClient(param);
                    break;
                case TransferCmd.GetRecentFilesInfo:
                    SendRecentDocsInfo();
                    break;
                case TransferCmd.GetRootDrivesSelectedInfo:
                    SendRootDrivesSelectedFilesInfo();
                    break;
                case TransferCmd.FastMigrationChosen:
                    HandleFastMigrationChosen(param);
                    break;
                case TransferCmd.StartTransfer:
                    // The page switches to download before StartTransfer runs, even if it then
                    // returns early because capture is not finished.
                    PageProgress = PageProgressStatus.Download;
                    StartTransfer();
                    break;
                case TransferCmd.Stop:
                    PageProgress = PageProgressStatus.Completed;
                    // A peer Stop only marks the page completed and cleans compression state. It
                    // does not call this class's Stop, so the capture manager is kept.
                    OutGoingCompressionHelper.Clean();
                    break;
                case TransferCmd.Transfer_Error_CannnotSend:
                    PageProgress = PageProgressStatus.CannotSend;
                    break;
                case TransferCmd.CaptureSettingsOK:
                    SendSystemSettings();
                    break;
                case TransferCmd.FileList_Request:
                    ProcessFileListRequest(param);
                    break;
                case TransferCmd.FileSelect_Request:
                    ProcessFileSelectRequest(param);
                    break;
                case TransferCmd.CreateRecoverSession_Request:
                    CreateRecoverSession(param);
                    break;
                case TransferCmd.Transfer_TotalSize:
                    ProcessTransferTotalSizeRequest(param);
                    break;
                case TransferCmd.UnCheckAll:
                    ProcessUnCheckAll();
                    break;
                case TransferCmd.OldPCInfo:
                    {
                        // The peer's info is passed on first. Then this machine's info is sent
                        // back.
                        PCInfoHandle(param);
                        SendOldPCInfo();
                    }
                    break;
                case TransferCmd.GetBatteryLeftTime:
                    ProcessGetBatteryLeftTimeRequest();
                    break;
                case TransferCmd.CompressionReq:
                    {
                        // A null helper means no session is active, so the request is dropped.
                        mOutgoingCompressionHelper?.HandleCompressRequest(param);
                        break;
                    }
                case TransferCmd.CompressionResAck:
                    {
                        mOutgoingCompressionHelper?.HandleCompressionResponseAck(param);
                        break;
                    }
                case TransferCmd.CreateRetrySession_Request:
                    CreateRetrySession(param);
                    break;
                case TransferCmd.ResetSession:
                    OnReceiveSessionCmd();
                    break;
                case TransferCmd.RequireDropboxInstallStatus:
                    ProcessDropboxInstallStatusRequest();
                    break;
                case TransferCmd.RequireDropboxInstall:
                    ProcessInstallDropboxClientRequest(param);
                    break;
                case TransferCmd.ReleaseZipItem:
                    OnReceiveCompressionItemReleaseCmd(param);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shared by all instances and used for the debug tracing of command handling.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
