/*
 * Drives the receiving side of batched small-file compression for one transfer session.
 * SendCompressionRequest cuts the session's small files into numbered portions of at most 5000
 * IDs, records an unacknowledged entry for each and sends it, then starts a background watcher
 * that resends a pending portion when no acknowledgement arrives in time.
 * OnReceivedCompressionRequestAck marks portions acknowledged and wakes that watcher.
 * OnReceivedCompressionResponse stores each returned profile once per portion and queues either
 * the archive or the listed items for download. OnDecompressItem then marks each file transferred
 * or failed and notifies the caller.
 */
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace MigrationTool.Transfer.Download
{
    /// <summary>
    /// Holds per-session compression state that is shared between the caller's thread, the watcher
    /// thread and incoming command handlers, so the two dictionaries are locked on themselves
    /// wherever they are touched.
    /// </summary>
    class InCommingCompressionHelper
    {
        /// <summary>
        /// if a portion has more than 5000 items ,splite it into two halves,otherwise it may cause the
        /// communication closed
        /// </summary>
        private const int LimitedItemCount = 5000;

        /// <summary>
        /// Context passed along with every command sent to the other side and attached to queued
        /// archive tasks.
        /// </summary>
        private CoreContext mContext;
        /// <summary>
        /// Session that owns the files to compress, the task queue and the cancel and finish flags
        /// the watcher polls.
        /// </summary>
        private TransferSession mTransferSession;
        /// <summary>
        /// Runs the acknowledgement wait-and-resend loop started at the end of the private
        /// SendCompressionRequest.
        /// </summary>
        private System.ComponentModel.BackgroundWorker mWatchThread;
        /// <summary>
        /// Insure uncompression is in the downloading progress
        /// </summary>
        private DownloadManagerState mDownloadManagerState;

        /// <summary>
        /// Ack from MIGP,ACK is not equal to the compression result.It means that we should upen the compression files  
        /// after received the compression profile file
        /// </summary>
        public AutoResetEvent CompressionRequestAckEvent { get; private set; }

        /// <summary>
        /// All the items need to be uncompressed,key:path,
        /// </summary>
        public Dictionary<string, CoreItemInfo> CompressionItemDic { get; private set; }
        /// <summary>
        /// All the items have been compressed.
        /// </summary>
        public Dictionary<int, CompressionProfile> CompressionResponseDic { get; private set; }

        /// <summary>
        /// Keyed by the 1-based portion id given in SendCompressionRequest; an entry is created
        /// before its request is sent, so an acknowledgement that arrives at once still finds its
        /// key.
        /// </summary>
        public Dictionary<int, CompressionRequestAck> CompressionRequestAckDic { get; private set; }

        /// <summary>
        /// All three arguments are stored as given; only the two dictionaries and the auto-reset
        /// event are created here.
        /// </summary>
        public InCommingCompressionHelper(CoreContext context, DownloadManagerState managerState, TransferSession transferSession)
        {
            this.mContext = context;
            this.mTransferSession = transferSession;
            this.mDownloadManagerState = managerState;
            this.CompressionResponseDic = new Dictionary<int, CompressionProfile>();
            this.CompressionRequestAckDic = new Dictionary<int, CompressionRequestAck>();
            this.CompressionRequestAckEvent = new AutoResetEvent(false);
        }
       
        /// <summary>
        /// Cuts the list into requests of at most LimitedItemCount IDs each, keeping input order;
        /// for example 12000 items give requests of 5000, 5000 and 2000, and an empty list gives no
        /// request.
        /// </summary>
        private List<CompressionRequest> SplitToRequestList(List<CoreItemInfo> smallFileList)
        {
            var requestQueue = new List<CompressionRequest>();
            CompressionRequest Request = new CompressionRequest(this.mTransferSession.SessionId);
            foreach (CoreItemInfo item in smallFileList)
            {
                Request.SmallFileList.Add(item.ID);
                // A request is closed and a fresh one started as soon as it reaches the limit, so
                // exactly 5000 items leave an empty trailing request that the check below drops.
                if (Request.SmallFileList.Count >= InCommingCompressionHelper.LimitedItemCount)
                {
                    requestQueue.Add(Request);
                    Request = new CompressionRequest(this.mTransferSession.SessionId);
                }
            }
            if (Request.SmallFileList.Count != 0)
            {
                requestQueue.Add(Request);
            }
            return requestQueue;
        }

        /// <summary>
        /// Sends every portion at once, then hands retries to a background worker so the caller
        /// does not wait for acknowledgements.
        /// </summary>
        private void SendCompressionRequest(List<CompressionRequest> requestQueue)
        {
                #region send request.
                int portionId = 0;
                int portionCount = requestQueue.Count();
                // With no portions nothing is sent and no watcher is started.
                if (portionCount == 0) { return; }
                requestQueue.ForEach(requestItem =>
                {
                    // Portion ids run from 1 to portionCount, and each request carries the total
                    // so the other side can tell when it has seen every portion.
                    requestItem.PortionId = ++portionId;
                    requestItem.PortionCount = portionCount;
                    lock (this.CompressionRequestAckDic)
                    {
                        this.CompressionRequestAckDic[portionId] = new CompressionRequestAck(requestItem);
                    }
                    CoreManager.Instance.SendCmd(this.mContext, (int)TransferCmd.CompressFileRequest, JsonHelper.ToJson(requestItem), null, null);
                });

                #endregion

                #region wait ack
                // Each call starts a new worker and overwrites this field.
                this.mWatchThread = new System.ComponentModel.BackgroundWorker();
                this.mWatchThread.DoWork += new DoWorkEventHandler((sender, e) =>
                {
                    if (this.mDownloadManagerState == null || this.mTransferSession == null)
                    {
                        return;
                    }
                    var count = 0;
                    while (true)
                    {
                        // The flags are checked both before and after the wait, because Cancel and
                        // each acknowledgement only set the event and leave it to this loop to
                        // decide whether to stop.
                        if (this.mDownloadManagerState.IsShutdown || this.mTransferSession.IsCancel || this.mTransferSession.IsSessionFinish)
                        {
                            return;
                        }
                        // Waits up to two minutes (1000 * 60 * 2 ms); true means an
                        // acknowledgement or Cancel set the event, and false means the wait timed
                        // out.
                        bool ack = this.CompressionRequestAckEvent.WaitOne(1000 * 60 * 2);
                        if (this.mDownloadManagerState.IsShutdown || this.mTransferSession.IsCancel || this.mTransferSession.IsSessionFinish)
                        {
                            return;
                        }
                        List<CompressionRequest> reSendRequestList = new List<CompressionRequest>();
                        lock (this.CompressionRequestAckDic)
                        {
                            foreach (var item in this.CompressionRequestAckDic)
                            {
                                if (!item.Value.ACK)
                                {
                                    // The break keeps only the first unacknowledged portion, so a
                                    // timeout resends one request at a time, in the order the
                                    // dictionary enumerates its entries.
                                    reSendRequestList.Add(item.Value.Request); break;
                                }
                            }
                        }
                         
                        // The watcher ends once every portion has been acknowledged.
                        if (reSendRequestList.Count == 0) { return; }
                        // A resend happens only after a timeout; if an acknowledgement arrived
                        // while other portions are still pending, the loop simply waits again.
                        if (!ack)
                        {
                            //resend the request
                            try
                            {
                                reSendRequestList.ForEach(requestItem =>
                                {
                                    LogHelper.LogDebug(LogHelper.Logger, "Send Compression Request--PortionId:{0}", requestItem.PortionId);
                                    CoreManager.Instance.SendCmd(this.mContext, (int)TransferCmd.CompressFileRequest, JsonHelper.ToJson(requestItem), null, null);
                                });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.LogError("An error occur when resend compression request: {0}", ex.Message);
                            }

                            count++;
                            // After the tenth timed-out wait the watcher gives up, whether or not
                            // every portion has been acknowledged.
                            if (count >= 10)
                            {
                                break;
                            }
                        }
                    }
                });
                this.mWatchThread.RunWorkerAsync();
                #endregion
        }

        /// <summary>
        /// Entry point that takes every small file registered in the session's CompressionItemDic
        /// and starts the request and retry cycle; an empty dictionary sends nothing.
        /// </summary>
        public void SendCompressionRequest()
        {
            var values = this.mTransferSession.CompressionItemDic.Values;
            if (values == null || values.Count == 0) { return; }
            this.SendCompressionRequest(this.SplitToRequestList(values.ToList()));
            LogHelper.Logger.Debug("SendCompressionRequest done");
        }

        /// <summary>
        /// Acknowledgements from another session, or for a portion id this session never sent, are
        /// logged (or dropped when there is no session) and change nothing.
        /// </summary>
        public void OnReceivedCompressionRequestAck(CompressionRequest requestAck)
        {


            if (this.mTransferSession == null ||
                this.mTransferSession.SessionId != requestAck.SessionId)
            {
                if (this.mTransferSession != null)
                {
                    LogHelper.LogInfo("The compression ACK came from different session, current:{0} != {1}",
                    this.mTransferSession.SessionId, requestAck.SessionId);
                }
                return;
            }
            lock (this.CompressionRequestAckDic)
            {
                if (!this.CompressionRequestAckDic.ContainsKey(requestAck.PortionId))
                {
                    LogHelper.LogInfo("The compression ACK was not contained in current session {0}:{1}",
                   this.mTransferSession.SessionId, requestAck.SessionId);
                    return;
                }
                // An acknowledgement only means the portion was received; the actual result
                // arrives later through OnReceivedCompressionResponse.
                this.CompressionRequestAckDic[requestAck.PortionId].ACK = true;

            }
            // Wakes the watcher, which rechecks all portions and goes back to waiting if any are
            // still pending.
            this.CompressionRequestAckEvent.Set();
        }

        /// <summary>
        /// Handles one portion's result; a profile from another session, or a second profile for a
        /// portion id already stored, is logged and ignored.
        /// </summary>
        public void OnReceivedCompressionResponse(CompressionProfile CompressionProfile, Action OnAddTask)
        {
            //Session has finished or cancel
            if (this.mTransferSession == null ||
                this.mTransferSession.IsCancel)
            {
                return;
            }
            if (this.mTransferSession.SessionId != CompressionProfile.SessionId)
            {
                LogHelper.Logger.Error("The compression profile came from different session {0}:{1}", this.mTransferSession.SessionId, CompressionProfile.SessionId);
                return;
            }
            lock (this.CompressionResponseDic)
            {
                if (this.CompressionResponseDic.ContainsKey(CompressionProfile.PortionId))
                {
                    LogHelper.Logger.Error("The duplicate compression profile was received duplicately:Sid:{0},PID:{1}", CompressionProfile.SessionId, CompressionProfile.PortionId);
                    return;
                }
                // The profile is stored before its items are checked, so even if the loop below
                // throws and the method returns early, the same portion id is treated as a
                // duplicate from then on.
                this.CompressionResponseDic[CompressionProfile.PortionId] = CompressionProfile;
                #region update the path of the compression file with real path
                //Get the true path of the item
                try
                {
                    foreach (var item in CompressionProfile.CompressionItems)
                    {
                        // Items are looked up by the path the other side reports; when the
                        // session's FullName for that path differs, StorePath is set to FullName
                        // so the item is written to that location.
                        if (this.mTransferSession.CompressionItemDic.ContainsKey(item.Path))
                        {
                            CoreItemInfo itemInfo = this.mTransferSession.CompressionItemDic[item.Path];
                            if (item.Path != itemInfo.FullName)
                            {
                                item.StorePath = itemInfo.FullName;
                            }
                        }
                        else
                        {
                            LogHelper.Logger.Debug("Item not in the dic: {0}", item.Path);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.Error("compression item not found in the dic:{0}", ex.Message);
                    return;
                }
                #endregion
            }
            #region add the task

            // A non-null umCompressionItem list is taken to mean this portion produced no archive;
            // each listed path known to the session is queued on its own at high priority.
            if (CompressionProfile.umCompressionItem != null)
            {
                #region Decompress the items
                CompressionProfile.umCompressionItem.ForEach(item =>
                {
                    if (this.mTransferSession.CompressionItemDic.ContainsKey(item))
                    {
                        CoreItemInfo coreItemInfo = this.mTransferSession.CompressionItemDic[item];
                        this.mTransferSession.AddTask(coreItemInfo, DownloadPriority.High);
                    }
                    else
                    {
                        LogHelper.Logger.Error("Uncompress item not found in the dic: {0}", item);
                    }
                });

                #endregion
            }
            else
            {
                // Otherwise the archive is queued as a single file task that keeps the profile
                // attached, so its download can later be followed by decompression and calls to
                // OnDecompressItem.
                CoreFileInfo itemInfo = new CoreFileInfo(CompressionProfile.Path, null, CompressionProfile.Path)
                {
                    Context = this.mContext,
                    SpecialFileID = CompressionProfile.Path,
                    Length = CompressionProfile.Length,
                    FileType = CoreFileType.File,
                    Category = CoreCategoryType.CompressionProfile,
                    LastWriteTime = new DateTime(CompressionProfile.LastWriteTime),
                    CompressionStrategy = CompressionStrategy.InComming_CompressionProfile,
                    CompressionProfile = CompressionProfile
                };
                LogHelper.Logger.Debug("-----Add Compression Task: {0}", CompressionProfile.PortionId);
                this.mTransferSession.AddTask(itemInfo, DownloadPriority.High);
            }

            #endregion
            //Add the task outside the lock in case of dead lock
            if (OnAddTask != null) { OnAddTask(); }
        }

        /// <summary>
        /// Records the result for one unpacked file, identified by session id and the path key of
        /// CompressionItemDic; unknown sessions or paths are logged and return without calling
        /// OnAddTask.
        /// </summary>
        public void OnDecompressItem(string sessionId, CompressionItem compressionItem, Action OnAddTask)
        {
            if (this.mTransferSession == null ||
                this.mTransferSession.SessionId != sessionId)
            {
                if (this.mTransferSession != null)
                {
                    LogHelper.Logger.Warn("The compression item came from different session {0}:{1}", this.mTransferSession.SessionId, compressionItem.Path);
                }
                return;
            }
            if (!this.mTransferSession.CompressionItemDic.ContainsKey(compressionItem.Path))
            {
                LogHelper.Logger.Warn("The compression item was not contained in current session {0}:{1}", this.mTransferSession.SessionId, compressionItem.Path);
                return;
            }
            CoreItemInfo fileItem = this.mTransferSession.CompressionItemDic[compressionItem.Path];
            if (fileItem != null)
            {
                if (compressionItem.Success)
                {
                    // A Length of -1 means the file was missing from the compression run, and it
                    // is marked with the OutOfCompression error.
                    if (compressionItem.Length > -1)
                    {
                        // A non-null StorePath means the file was written under another name, so
                        // FullName and Name are updated to the new location.
                        if (compressionItem.StorePath != null)
                        {
                            String oldName = fileItem.Name;
                            fileItem.FullName = compressionItem.StorePath;
                            fileItem.Name = Path.GetFileName(compressionItem.StorePath);
                            LogHelper.Logger.Trace<string, string>("DownloadFile: File name was changed: New: {0}, Old: {1}", fileItem.Name, oldName);
                        }
                        // The item's recorded LastWriteTime is copied onto the written file when a
                        // FileInfo is present; if not, only an error is logged and the item is
                        // still marked transferred.
                        if (((CoreFileInfo)fileItem).FileInfo != null)
                        {
                            ((CoreFileInfo)fileItem).FileInfo.LastWriteTimeUtc = fileItem.LastWriteTime;
                        }
                        else
                        {
                            LogHelper.LogError("FileInfo cannot be null");
                        }
                        // Setting BytesTransferred to the full Length makes the item count as
                        // completely transferred.
                        fileItem.BytesTransferred = fileItem.Length;
                        fileItem.Status = CoreItemStatus.Transferred;
                    }
                    else
                    {
                        LogHelper.Logger.Trace("File was not found from compression procdure: {0}", fileItem.Name);
                        fileItem.Status = CoreItemStatus.Error;
                        fileItem.TransferError = CoreTransferErrorType.OutOfCompression;
                    }
                }
                else
                {
                    LogHelper.Logger.Trace("An error ocurr when uncompression file:{0}", fileItem.Name);
                    fileItem.Status = CoreItemStatus.Error;
                    // When Success is false the item is marked with FailToDecompress, whatever its
                    // length.
                    fileItem.TransferError = CoreTransferErrorType.FailToDecompress;
                }
            }
            else
            {
                LogHelper.LogError("OnDecompressItem::fileItem can not be null");
            }
            // Runs after any outcome that got past the session and key checks, including the null
            // fileItem case.
            if (OnAddTask != null) { OnAddTask(); }
        }
        /// <summary>
        /// Only wakes the watcher early; the loop ends only if the session's cancel or finish flag,
        /// or the manager's shutdown flag, is already set.
        /// </summary>
        public void Cancel()
        {
            this.CompressionRequestAckEvent.Set();
        }
    }
}
