/*
 * Downloads the items of transfer sessions on one background worker and drives each file through
 * an HttpDownloader whose callbacks set the file's status. CreateTransferSession fills a new
 * session on the thread pool, queues it in the shared DownloadManagerState and wakes the worker.
 * TransferLoop works on the session at the head of the queue, and for each task it raises the
 * began event, handles the item, pops it and raises the end event. Pause, resume, cancel and
 * shutdown change that shared state and set its ControlSignal and TaskSignal so the worker wakes
 * and re-checks. Compression messages are passed to the current session's compression helper, and
 * temp files left by downloads are collected in a static set that CleanTempFiles deletes.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Collections;
using CommonModel;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Core;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Helper;
using Newtonsoft.Json;

namespace MigrationTool.Transfer.Download
{
    using Core = MigrationTool.Transfer.Core;
    /// <summary>
    /// Reached through the static Instance property, whose first access starts the worker. The
    /// public controls and the command-channel callbacks all act on the same three fields: the
    /// worker state, the current session and the current downloader.
    /// </summary>
    public class DownloadManager
    {
       
        /// <summary>
        /// Caps the attempts in DownloadFile. The DownloadFailed callback also compares the state's
        /// retry count to it, both to skip the 5-second socket wait and to mark the file as a final
        /// Error.
        /// </summary>
        private const int MaxRetry = 3;

        /// <summary>
        /// Gives the encryption key, whose absence makes a file fail, and the Status that keeps the
        /// polling waits going while it is Capturing. It is also the target passed to SendCmd and
        /// FireDiskFullEvent.
        /// </summary>
        public Core.CoreContext Context { get; set; }

        /// <summary>
        /// Shared with the worker thread. Run sets it once and Shutdown sets it to null, so each
        /// public method copies it to a local first and returns if it is null.
        /// </summary>
        private DownloadManagerState mDownloadManagerState;
        /// <summary>
        /// The newest session. CreateTransferSession replaces it under lock(this), and TransferLoop
        /// clears it under the same lock only when the session it retires is still this one.
        /// </summary>
        private TransferSession mCurrentTransferSession;
        /// <summary>
        /// Kept so that the command-channel callbacks and CancelAsync can abort, release or restart
        /// the download in progress. Each attempt replaces it, and so does the speed test.
        /// </summary>
        private HttpDownloader mCurrentDownloadTask;

        private static DownloadManager sInstance;
        /// <summary>
        /// The lock and the set are static but are created by the private constructor, so they
        /// exist only after the first access to Instance.
        /// </summary>
        private static object mTempFileCacheLock;
        /// <summary>
        /// Holds paths of non-empty temp files that DownloadFile leaves behind once a file's status
        /// is past Transferring. CleanTempFiles swaps out the set and deletes the paths.
        /// </summary>
        private static HashSet<string> mTempFileCache;

      
        /// <summary>
        /// Raised on a thread-pool thread after the session is queued. Exceptions from handlers are
        /// swallowed.
        /// </summary>
        public event Action<TransferSession> OnCreateTransferSession;
        /// <summary>
        /// Raised on the worker thread after a finished session has been dequeued.
        /// </summary>
        public event Action<TransferSession> OnTransferSessionFinish;
        /// <summary>
        /// Raised on the worker thread before each item is handled, with TransferBeginTime already
        /// set.
        /// </summary>
        public event Action<Core.CoreItemInfo> OnTransferItemBegan;
        /// <summary>
        /// Raised on the worker thread after the item has been popped, with TransferEndTime already
        /// set.
        /// </summary>
        public event Action<Core.CoreItemInfo> OnTransferItemEnd;

        private DownloadManager()
        {
            mTempFileCache = new HashSet<string>();
            mTempFileCacheLock = new Object();
        }

        /// <summary>
        /// Only logs that the session is active. No event is raised here.
        /// </summary>
        private void FireActiveTransferSession(TransferSession _transferSession)
        {
            LogHelper.Logger.Trace("_transferSession({0}) Active.", _transferSession.SessionId);
        }

        /// <summary>
        /// Any exception, from logging or from a handler, is swallowed so that it cannot end the
        /// worker loop.
        /// </summary>
        private void FireTransferSessionFinish(TransferSession _transferSession)
        {
            try
            {
                LogHelper.Logger.Trace("_transferSession({0}) finish.", _transferSession.SessionId);
                OnTransferSessionFinish?.Invoke(_transferSession);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Errors from handlers are logged and not rethrown, so the item is still handled
        /// afterwards.
        /// </summary>
        private void ItemTransferBegan(TransferSession _transferSession, Core.CoreItemInfo item)
        {
            try
            {
                item.TransferBeginTime = DateTime.Now;
                OnTransferItemBegan?.Invoke(item);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error("Error in sending transfer item begin message: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Dispatches on the item type. Files that are already transferred or downloaded are
        /// skipped. Directories are created and marked Transferred. Any other type is left
        /// unchanged. Exceptions are only logged, so the item keeps whatever status it had at that
        /// moment.
        /// </summary>
        private void HandleItemTransfer(TransferSession _transferSession, Core.CoreItemInfo item, DownloadManagerState managerState)
        {
            try
            {
                switch (item.Type)
                {
                    case CoreItemType.File:
                        Core.CoreFileInfo file = item as Core.CoreFileInfo;
                        if (file == null || file.IsTransferred() || file.IsDownloaded())
                        {
                            break;
                        }
                        // Blocks until the download ends, pauses, is canceled or runs out of
                        // retries, so items are handled strictly one at a time.
                        DownloadFile(file, managerState,_transferSession);
                        break;
                    case CoreItemType.Directory:
                        Core.CoreDirectoryInfo directory = item as Core.CoreDirectoryInfo;
                        if (directory != null)
                        {
                            CreateDirectory(directory.FullName);
                            directory.Status = Core.CoreItemStatus.Transferred;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                 LogHelper.LogError(LogHelper.Logger, "An error ocurred when transferring file: {0}", ex.Message);
            }
        }

        /// <summary>
        /// After the end event, an item with an incoming compression profile also sends command 40
        /// carrying its ID through the core manager.
        /// </summary>
        private void ItemTransferEnd(TransferSession _transferSession, Core.CoreItemInfo item)
        {
            try
            {
                item.TransferEndTime = DateTime.Now;
                LogHelper.Logger.Trace("Item transfer Finished: {0} : {1}", item.FullName, item.Status);
                OnTransferItemEnd?.Invoke(item);

                if (item.CompressionStrategy == Core.CompressionStrategy.InComming_CompressionProfile)
                {
                    LogHelper.LogDebug("Release compression item: {0}:{1}", item.ID, item.FullName);
                    Core.CoreManager.Instance.SendCmd(Context, 40, item.ID, null, null);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error("Error in sending transfer item end message: {0}", ex.Message);
            }
        }

    

        /// <summary>
        /// Worker body started by Run. It only returns on shutdown or on a missing argument.
        /// Between sessions it blocks on ControlSignal while paused and on TaskSignal otherwise.
        /// </summary>
        private void TransferLoop(Object sender, DoWorkEventArgs e)
        {
            // The argument is the state passed in by Run. Without it the worker ends at once.
            DownloadManagerState managerState = e.Argument as DownloadManagerState;
            if (managerState == null)
            {
                return;
            }

            LogHelper.Logger.Trace("Download thread: started...");

            // Non-generic queue. CreateTransferSession enqueues on a thread-pool thread, and only
            // this loop dequeues.
            Queue sessionQueue = managerState.SessionQueue;
            while (true)
            {
                TransferSession _transferSession = null;
                if (sessionQueue.Count > 0)
                {
                    // Peek rather than Dequeue: the session stays at the head until it is canceled
                    // or finished, so waking after a pause or after new tasks continues the same
                    // session.
                    _transferSession = sessionQueue.Peek() as TransferSession;
                }

                if (_transferSession != null)
                {
                   FireActiveTransferSession(_transferSession);
                   Core.CoreItemInfo item;
                   // The item is popped only after it has been handled, so an item that breaks out
                   // as Paused or Canceled stays at the front and is tried again when the loop
                   // resumes.
                   while ((item = _transferSession.PeekTask()) != null)
                   {
                        LogHelper.Logger.Trace("=---------------_transferSession.PeekTask--------------");
                        // Checked before every item, so a pause or cancel takes effect between
                        // items as well as inside a download.
                        if (managerState.IsShutdown || _transferSession.IsCancel || managerState.ControlStatus != ControlStatus.Continue)
                        {
                            break;
                        }


                        ItemTransferBegan(_transferSession, item);

                        HandleItemTransfer(_transferSession, item, managerState);

                        if (item.Status == Core.CoreItemStatus.Paused || item.Status == Core.CoreItemStatus.Canceled)
                        {
                            break;
                        }

                        // Items that end in Error are popped too, so one failure does not block
                        // the rest of the session.
                        _transferSession.PopTask(item);

                        ItemTransferEnd(_transferSession, item);
                   }

                    LogHelper.Logger.Trace("Download thread loop stop.");
                }


                // On shutdown every queued session is canceled and the queue is emptied before the
                // worker returns.
                if (managerState.IsShutdown)
                {
                    LogHelper.Logger.Trace("=---------------IsShutdown.--------------");
                    
                    foreach (TransferSession tf in sessionQueue)
                    {
                        tf.Cancel();
                    }
                    sessionQueue.Clear();
                    // Uses the same lock as CreateTransferSession. If a newer session has already
                    // become current, the field is left alone and TaskSignal is set instead.
                    lock (this)
                    {
                        if (mCurrentTransferSession == _transferSession)
                        {
                            mCurrentTransferSession = null;
                        }
                        else
                        {
                            managerState.TaskSignal.Set();
                        }
                    }
                    return;
                }

                // A canceled session is dequeued and the loop goes straight back to the top
                // without waiting, so the next queued session starts at once. If the queue is
                // empty, the next pass reaches the wait below.
                if (_transferSession != null && _transferSession.IsCancel)
                {
                    sessionQueue.Dequeue();
                    lock (this)
                    {
                        if (mCurrentTransferSession == _transferSession)
                        {
                            mCurrentTransferSession = null;
                        }
                        else
                        {
                            managerState.TaskSignal.Set();
                        }
                    } 
                    LogHelper.Logger.Trace("=---------------_transferSession.IsCancel sessionQueue.Count: {0}.", sessionQueue.Count);
                }
                else
                {
                    // A finished session is dequeued and its finish event raised. Setting
                    // TaskSignal when a newer session is current makes the following WaitOne
                    // return at once, so that session is picked up.
                    if (_transferSession != null && _transferSession.IsSessionFinish)
                    {
                        sessionQueue.Dequeue();
                        FireTransferSessionFinish(_transferSession);
                        lock (this)
                        {
                            if (mCurrentTransferSession == _transferSession)
                            {
                                mCurrentTransferSession = null;
                            }
                            else
                            {
                                managerState.TaskSignal.Set();
                            }
                        }   
                        LogHelper.Logger.Trace("=---------------_transferSession.IsSessionFinish sessionQueue.Coun: {0}.", sessionQueue.Count);
                    }


                    // A session that has no task ready but is not finished also ends up here. It
                    // then waits on TaskSignal until SetTaskSignal, a new session, resume or
                    // cancel sets it.
                    if (managerState.ControlStatus == ControlStatus.Paused)
                    {
                        LogHelper.Logger.Trace("=---------------ControlSignal.WaitOne().--------------");
                        managerState.ControlSignal.WaitOne();
                    }
                    else
                    {
                        LogHelper.Logger.Trace("=---------------Wait for new tasks.");
                        managerState.TaskSignal.WaitOne();
                    }
                }
            }
        }

        /// <summary>
        /// Goes through the long-path helper and creates the directory only when it does not exist
        /// yet.
        /// </summary>
        private void CreateDirectory(string directory)
        {
            if (!Core.CoreLongPathHelper.Instance.DirectoryExists(directory))
            {
                Core.CoreLongPathHelper.Instance.CreateTheDirectory(directory);
            }
        }

        /// <summary>
        /// Called when the command channel breaks. It aborts the download in progress, if there is
        /// one.
        /// </summary>
        public void OnCommandChanelBreaked()
        {
            LogHelper.LogError("network connectioin is not stable. Download task breaked");
            if (mCurrentDownloadTask != null)
            {
                mCurrentDownloadTask.Abort();
                LogHelper.LogError("Aborted a Download Task");
            }
        }

        /// <summary>
        /// Releases the current downloader when reconnecting fails.
        /// </summary>
        public void OnCommandChanelReconnectFailed()
        {
            if (mCurrentDownloadTask != null)
            {
                mCurrentDownloadTask.Release();
            }
        }

        /// <summary>
        /// Restarts the interrupted download with the key supplied after reconnecting.
        /// </summary>
        public void OnCommandChanelReconnected(SecureString key)
        {
            LogHelper.LogError("Download task resumed!");
            if (mCurrentDownloadTask != null)
            {
                mCurrentDownloadTask.Redownload(key);
                LogHelper.LogError("resumed a breaked task!");
            }
        }

        /// <summary>
        /// Runs up to MaxRetry download attempts for one file. Each attempt starts a new
        /// HttpDownloader whose callbacks set the file's status; the method then polls that status
        /// to decide whether to stop or try again. A temp file left afterwards is deleted if empty
        /// and kept for CleanTempFiles otherwise.
        /// </summary>
        private void DownloadFile(Core.CoreFileInfo file, DownloadManagerState downloadManagerState,TransferSession _transferSession)
        {
            try
            {
                // Items with an incoming compression profile are not given a parent directory.
                // Every other file has its parent folder created first.
                if (file.CompressionStrategy != Core.CompressionStrategy.InComming_CompressionProfile)
                {
                    string directory = Core.CoreLongPathHelper.Instance.GetDirectoryName(file.FullName);
                    if (directory != null)
                    {
                        CreateDirectory(directory);
                    }
                }


                // download the file
                HttpDownloadState state = new HttpDownloadState(file);

                // The retry count lives on the download state, which the DownloadFailed callback
                // also reads. This method never changes it.
                while (state.Retry < MaxRetry)
                {
                    if(state.FileInfo.CompressionStrategy == CompressionStrategy.InComming_CompressionProfile)
                    {
                        LogHelper.LogInfo("start to transfer compression item:{0},fileCount:{1}",file.FullName,file.CompressionProfile.CompressionItems.Count);
                    }
                    // The same stop conditions as the worker loop. Breaking out here leaves the
                    // file's status as it was.
                    if (downloadManagerState.IsShutdown || _transferSession.IsCancel || downloadManagerState.ControlStatus != ControlStatus.Continue)
                    {
                        break;
                    }

                    LogHelper.Logger.Trace("file status = {0}, retry = {1}", file.Status, state.Retry);

                    // When the key is null, the code skips to the end of this block, where the
                    // file is marked Error and the loop ends.
                    if (Context.EncryptKey != null)
                    {
                        // Reset to Pending on every attempt so that the polling wait below lasts
                        // until a callback sets a final state.
                        state.FileInfo.Status = Core.CoreItemStatus.Pending;
                        mCurrentDownloadTask = new HttpDownloader(state);
                        mCurrentDownloadTask.DownloadStarted += s => ManageStatus(s.FileInfo, Core.CoreItemStatus.Transferring);
                        // Adds the bytes to the file's total and cancels the download when the
                        // manager is paused, shut down or the session is canceled. Cancel is
                        // checked last, so a shutdown during a pause leaves the status Canceled.
                        mCurrentDownloadTask.BytesDownloaded += (s, l) =>
                        {
                            s.FileInfo.BytesTransferred += l;
                            if (downloadManagerState.ControlStatus == ControlStatus.Paused)
                            {
                                mCurrentDownloadTask?.CancelDownload();
                                s.FileInfo.Status = Core.CoreItemStatus.Paused;
                            }
                            if (downloadManagerState.IsShutdown || _transferSession.IsCancel)
                            {
                               mCurrentDownloadTask?.CancelDownload();
                               s.FileInfo.Status = Core.CoreItemStatus.Canceled;
                            }
                           
                        };
                        // A normal file is moved from its temp path to its final name and gets its
                        // last write time. For a compression item, entries still listed in its
                        // profile are marked as decompress errors in the session's dictionary. The
                        // status becomes Transferred unless renaming set Error.
                        mCurrentDownloadTask.DownloadCompleted += s => {

                            if (s.FileInfo.CompressionStrategy != Core.CompressionStrategy.InComming_CompressionProfile)
                            {
                                ManageFileRenaming(file, s);
                                ManageFileLastWriteTime(file);
                            }
                            else
                            {
                                if (s.FileInfo.CompressionProfile != null && s.FileInfo.CompressionProfile.CompressionItems.Count > 0)
                                {
                                    LogHelper.LogError(LogHelper.Logger, "Missing content in compression item");
                                    s.FileInfo.CompressionProfile.CompressionItems.ForEach(item => {
                                        if (_transferSession.CompressionItemDic.ContainsKey(item.Path))
                                        {
                                            Core.CoreItemInfo cItem = _transferSession.CompressionItemDic[item.Path];
                                            cItem.Status = Core.CoreItemStatus.Error;
                                            cItem.Error = ErrorType.DownloadError;
                                            cItem.TransferError = CoreTransferErrorType.Decompress_OtherError;
                                        }
                                    });
                                }
                            }
                            if (state.FileInfo.CompressionStrategy == CompressionStrategy.InComming_CompressionProfile)
                            {
                                LogHelper.LogInfo("compression item completed:file{0}", file.FullName);
                            }
                            if (file.Status != Core.CoreItemStatus.Error)
                            {
                                s.FileInfo.Status = Core.CoreItemStatus.Transferred;
                            }
                        };
                        mCurrentDownloadTask.DownloadFailed += s => {
                            // Disk full pauses the file, raises the context's disk-full event and
                            // pauses the whole manager, so the worker takes no more items.
                            if (s.FileInfo.TransferError == CoreTransferErrorType.DiskFull)
                            {
                                s.FileInfo.Status = Core.CoreItemStatus.Paused;
                                Context.FireDiskFullEvent(s.FileInfo);
                                PauseAsync();
                            }
                            else if (s.FileInfo.TransferError == CoreTransferErrorType.WriteSocketError || s.FileInfo.TransferError == CoreTransferErrorType.ReadSocketError)
                            {
                                // Socket errors wait 5 seconds before the next attempt, except on
                                // the attempt where the count has reached MaxRetry.
                                if(s.Retry != MaxRetry)
                                { 
                                    Thread.Sleep(5000);
                                }
                               
                            }
                            // Only when the attempts are used up does the file become Error. Each
                            // item of its compression profile found in the session's dictionary
                            // then takes over the file's error details.
                            if (s.Retry == MaxRetry)
                            {
                                s.FileInfo.Status = Core.CoreItemStatus.Error;
                                if (s.FileInfo.CompressionProfile != null && s.FileInfo.CompressionProfile.CompressionItems.Count > 0)
                                {
                                    LogHelper.LogInfo("compression item failed:file:{0},fileCount:{1}", file.FullName, file.CompressionProfile.CompressionItems.Count);
                                    s.FileInfo.CompressionProfile.CompressionItems.ForEach(item => {
                                        if (_transferSession.CompressionItemDic.ContainsKey(item.Path))
                                        {
                                            Core.CoreItemInfo cItem = _transferSession.CompressionItemDic[item.Path];
                                            cItem.Error = s.FileInfo.Error;
                                            cItem.TransferError = CoreTransferErrorType.Decompress_file_Error;
                                            cItem.TransferErrorStr = s.FileInfo.TransferErrorStr;
                                            cItem.Status = Core.CoreItemStatus.Error;
                                        }
                                    });
                                }
                            }
                        };
                        // Time-outs are ignored here, so the file's status does not change through
                        // this handler.
                        mCurrentDownloadTask.DownloadTimedOut += s => { };
                        mCurrentDownloadTask.BeginDownload(Context.EncryptKey);
                        mCurrentDownloadTask.EndDownload();

                        // Polls every 3 seconds. The loop relies on the status order, in which
                        // Pending and Transferring sort below Transferred. It also stops waiting
                        // once the context leaves Capturing.
                        while (file.Status < Core.CoreItemStatus.Transferred && Context.Status == CoreContextStatus.Capturing)
                        {
                            //if its downloading wait for a 3 seconds while the task completes
                            Thread.Sleep(3000);
                        }

                        // Pause and cancel end the retries. The item then stays at the head of the
                        // session's tasks.
                        if (file.Status == Core.CoreItemStatus.Canceled || file.Status == Core.CoreItemStatus.Paused)
                        {
                            break;
                        }

                        if (file.Status == Core.CoreItemStatus.Transferred || file.Status == Core.CoreItemStatus.Error)
                        {
                            break;
                        }

                        // Any other status starts another attempt with a new downloader.
                        continue;
                    }
                    
                    // Reached only when the encryption key is null.
                    LogHelper.LogError(LogHelper.Logger, "Context.EncryptKey is null!");
                    file.Status = Core.CoreItemStatus.Error;
                    break;

                }

                // Leftover temp file: an empty one is deleted at once, and one with content is
                // kept in the static set so CleanTempFiles can remove it later.
                if (file.Status > Core.CoreItemStatus.Transferring)
                {
                    if (Core.CoreLongPathHelper.Instance.FileExists(state.TempFile))
                    {
                        Core.CoreLongPathFileInfo fileInfo = new Core.CoreLongPathFileInfo(state.TempFile);
                        if (fileInfo.Length == 0)
                        {
                            Core.CoreLongPathHelper.Instance.DeleteTheFile(state.TempFile);
                        }
                        else
                        {
                            lock (mTempFileCacheLock)
                            {
                                mTempFileCache.Add(state.TempFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the file Error, so the worker pops it and moves on.
                file.Status = Core.CoreItemStatus.Error;
                LogHelper.Logger.Error("Error occured when downloading file:{0}: {1}", file.FullName, ex.Message);
            }
        }

        /// <summary>
        /// Moves the temp file to the target name, or to a new name from FileNamingHelper if the
        /// target already exists. It tries three times with a 5-second sleep after each failed try,
        /// so three failures take about 15 seconds before the file is marked Error. A changed name
        /// is written back to FullName and Name.
        /// </summary>
        private void ManageFileRenaming(Core.CoreFileInfo file, HttpDownloadState state)
        {
            string newName = state.LocalFile.FullName;
            bool isRenamed = Core.CoreLongPathHelper.Instance.FileExists(newName);
            if (isRenamed)
            {
                newName = FileNamingHelper.GetNewName(newName);
            }

            bool isMoved = false;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (Core.CoreLongPathHelper.Instance.MoveTheFile(state.TempFile, newName))
                    {
                        isMoved = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(LogHelper.Logger, "ManageFileName: Caught unexpected exception:{0}", ex.Message);
                }

                Thread.Sleep(5000);
            }

            if (!isMoved)
            {
                LogHelper.LogError(LogHelper.Logger, "ManageFileName: Could not move temp file to: {0}", newName);
                file.Status = Core.CoreItemStatus.Error;
                return;
            }

            if (isRenamed)
            {
                string oldName = file.Name;
                file.FullName = newName;
                file.Name = System.IO.Path.GetFileName(newName);

                LogHelper.Logger.Trace("DownloadFile: File name was changed: New: {0}, Old: {1}", file.Name, oldName);
            }
        }

        /// <summary>
        /// Copies the item's LastWriteTime onto the file system entry's LastWriteTimeUtc. Failures
        /// are ignored, so a bad timestamp never fails the download.
        /// </summary>
        private void ManageFileLastWriteTime(Core.CoreFileInfo file)
        {
            try
            {
                if (file != null && file.FileInfo != null)
                {
                    file.FileInfo.LastWriteTimeUtc = file.LastWriteTime;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Throws on null instead of setting a status. Called from the DownloadStarted callback.
        /// </summary>
        private void ManageStatus(Core.CoreFileInfo file, Core.CoreItemStatus newStatus)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            file.Status = newStatus;
        }

        /// <summary>
        /// Creates the state, hooks TransferLoop to its worker and starts it with the state as its
        /// argument. That argument is the one TransferLoop reads.
        /// </summary>
        private void Run()
        {
            mDownloadManagerState = new DownloadManagerState();
            mDownloadManagerState.TransferThread.DoWork += TransferLoop;
            mDownloadManagerState.TransferThread.RunWorkerAsync(mDownloadManagerState);
        }

        /// <summary>
        /// Creates and starts the manager on first access. After Shutdown has cleared it, the next
        /// access builds a new manager with a new worker.
        /// </summary>
        public static DownloadManager Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new DownloadManager();
                    sInstance.Run();
                }
                return sInstance;
            }
        }

        /// <summary>
        /// Runs the test through Instance, using this object's state, and returns the speed in
        /// kilobytes per second.
        /// </summary>
        public double DoSpeedTest(Action<string> cb = null)
        {
            return Instance.DownloadSpeedTestFile(mDownloadManagerState,cb);
        }

        /// <summary>
        /// Only the first item's session ID names the new session. An empty sequence makes First
        /// throw. The work of filling the session runs on the thread pool, so this method returns
        /// before the session is queued.
        /// </summary>
        public void CreateTransferSession(IEnumerable<Core.CoreItemInfo> items)
        {
            Core.CoreItemInfo topItem = items.First();
            if (topItem == null)
            {
                return;
            }
            LogHelper.Logger.Trace("----------------Create Transfer Session{0}", topItem.Session.ID);

            DownloadManagerState managerState = mDownloadManagerState;
            if (managerState == null)
            {
                LogHelper.Logger.Trace("----------------Can't create transfer session, Download manager not working");
                return;
            }

            //Create transfer context
            TransferSession _transferSession = new TransferSession(topItem.Session.ID, SessionType.Files);
            _transferSession.CompressionHelper = new InCommingCompressionHelper(Context, managerState, _transferSession);
            // Canceling the previous session makes the worker drop it at its next check, before it
            // is replaced as current.
            mCurrentTransferSession?.Cancel();
            lock (this)
            {
                mCurrentTransferSession = _transferSession;
            }

            ThreadPool.QueueUserWorkItem(state =>
            {

                // collect tasks that needs to be queued for transfer
                foreach (Core.CoreItemInfo item in items)
                {
                    if (_transferSession.IsCancel)
                    {
                        break;
                    }
                    _transferSession.AddTopItem(item);
                    // Files are queued directly as high-priority tasks. Other items are expanded
                    // by the session.
                    if (item is Core.CoreFileInfo)
                    {
                        _transferSession.AddTask(item, DownloadPriority.High);
                    }
                    else
                    {
                        _transferSession.AnalyzeSessionTask(item);
                    }
                }

                try
                {
                    _transferSession.CompressionHelper.SendCompressionRequest();
                }
                catch (Exception ex)
                {
                    // If the compression request fails, every item collected for compression is
                    // queued as a normal task, so it is downloaded one by one instead.
                    LogHelper.Logger.Error(ex, "Failed to send compression request, go into umcompression mode:");
                    foreach(Core.CoreItemInfo item in _transferSession.CompressionItemDic.Values)
                    {
                        _transferSession.AddTask(item, DownloadPriority.Normal);
                    }
                }
                
                // The session is queued only after its tasks are filled.
                managerState.SessionQueue.Enqueue(_transferSession);
                try
                {
                    LogHelper.Logger.Trace("_transferSession({0}) create. queue count: {1}", _transferSession.SessionId, managerState.SessionQueue.Count);
                    OnCreateTransferSession?.Invoke(_transferSession);
                }
                catch
                {
                    // ignore
                }
                // Setting Continue and both signals makes a new session also end a pause and wake
                // the worker from either wait.
                managerState.ControlStatus = ControlStatus.Continue;
                managerState.ControlSignal.Set();
                managerState.TaskSignal.Set();
            });
        }

        /// <summary>
        /// Sets Paused. The worker sees it at its next item check, and the BytesDownloaded callback
        /// cancels the file in progress with status Paused.
        /// </summary>
        public void PauseAsync()
        {
            DownloadManagerState managerState = mDownloadManagerState;
            if (managerState == null)
            {
                return;
            }
            managerState.ControlStatus = ControlStatus.Paused;
            managerState.ControlSignal.Set();
        }

        /// <summary>
        /// Sets Continue and wakes the worker whether it waits on ControlSignal or TaskSignal.
        /// </summary>
        public void ResumeAsync()
        {
            DownloadManagerState managerState = mDownloadManagerState;
            if (managerState == null)
            {
                return;
            }
            managerState.ControlStatus = ControlStatus.Continue;
            managerState.ControlSignal.Set();
            managerState.TaskSignal.Set();
            
        }

        /// <summary>
        /// Cancels only the current session. It wakes the worker so that it dequeues the session,
        /// releases the downloader, and deletes the temp files collected so far.
        /// </summary>
        public void CancelAsync()
        {
            DownloadManagerState managerState = mDownloadManagerState;
            TransferSession _transferSession = mCurrentTransferSession;
            if (managerState == null || _transferSession == null)
            {
                return;
            }
            _transferSession.Cancel();
            managerState.ControlSignal.Set();
            managerState.TaskSignal.Set();
            if (mCurrentDownloadTask != null)
            {
                mCurrentDownloadTask.Release();
            }
             CleanTempFiles();

        }

        /// <summary>
        /// Clears the singleton and state first, so later calls to the public methods do nothing.
        /// It then wakes the worker on both signals so that it sees the shutdown and returns,
        /// cancels the current session, and deletes the collected temp files.
        /// </summary>
        public void Shutdown()
        {
            if (sInstance == null)
            {
                return;
            }

            sInstance = null;

            DownloadManagerState managerState = mDownloadManagerState;
            TransferSession _transferSession = mCurrentTransferSession;


            mDownloadManagerState = null;
            if (managerState != null)
            {
                managerState.Shutdown();
                managerState.TaskSignal.Set();
                managerState.ControlSignal.Set();
            }
            mCurrentTransferSession = null;
            if (_transferSession != null)
            {
                _transferSession.Cancel();
            }
            LogHelper.Logger.Trace("Stop download thread instance.");

            CleanTempFiles();
        }

        /// <summary>
        /// Passed to the compression helper as the callback that wakes the worker when new tasks
        /// are ready.
        /// </summary>
        public void SetTaskSignal()
        {
            DownloadManagerState managerState = mDownloadManagerState;
            if (managerState == null)
            {
                return;
            }
            managerState.TaskSignal.Set();
        }
        
        /// <summary>
        /// Passes the produced item to the current session's helper. Without a session it is only
        /// logged.
        /// </summary>
        public void OnCompressionItemProduced(String sessionId, CompressionItem item)
        {
            TransferSession _transferSession = mCurrentTransferSession;
            if (_transferSession == null)
            {
                LogHelper.Logger.Debug("[Compression item] no session error");
                return;
            }

            _transferSession.CompressionHelper?.OnDecompressItem(sessionId, item, SetTaskSignal);
        }

        /// <summary>
        /// Parses the acknowledgement JSON and passes it to the current session's helper. Empty
        /// input or a missing session stops here.
        /// </summary>
        public void OnReceivedCompressionRequestAck(String param)
        {
            CompressionRequest request = JsonHelper.FromJson<CompressionRequest>(param);
            if (request == null)
            {
                LogHelper.LogError("Receive empty compression requst ack");
                return;
            }
            LogHelper.LogInfo("Receive compression Request ack:SID:{0}->PID:{1}", request.SessionId, request.PortionId);
            TransferSession _transferSession = mCurrentTransferSession;
            if (_transferSession == null)
            {
                LogHelper.Logger.Debug("[Compression item] no session error");
                return;
            }
            _transferSession.CompressionHelper?.OnReceivedCompressionRequestAck(request);
        }

        public void OnReceivedCompressionResponse(String param)
        {
            CompressionProfile response = JsonHelper.FromJson<CompressionProfile>(param);
            if (response == null)
            {
                LogHelper.LogError("Receive empty compression response");
                return;
            }
           
            LogHelper.LogInfo("Receive Compression Profile:SID:{0}->PID:{1}->Count:{2}", response.SessionId, response.PortionId, response.CompressionItems.Count);
            try
            {
                // The acknowledgement copies the portion and session IDs and is sent as command 32
                // before the session check, so it goes out even when no session is current.
                CompressionProfile ackProfile = new CompressionProfile(false) { PortionId = response.PortionId, SessionId = response.SessionId };
                Core.CoreManager.Instance.SendCmd(Context, 32, JsonHelper.ToJson(ackProfile), null, null);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error("Error in sending compression response ack: {0}", ex.Message);
            }
            
            TransferSession _transferSession = mCurrentTransferSession;
            if (_transferSession == null)
            {
                LogHelper.Logger.Debug("[Compression item] no session error");
                return;
            }
            _transferSession.CompressionHelper?.OnReceivedCompressionResponse(response, SetTaskSignal);
        }
        
        /// <summary>
        /// Swaps in a new set under the lock and deletes the old paths outside it, so paths added
        /// during the deletions stay for the next call.
        /// </summary>
        public static void CleanTempFiles()
        {
            HashSet<string> tempFileCache ;
            lock (mTempFileCacheLock)
            {
                if (mTempFileCache == null || mTempFileCache.Count == 0)
                {
                    return;
                }
                tempFileCache = mTempFileCache;
                mTempFileCache = new HashSet<string>();
            }
            foreach (string temp in tempFileCache)
            {
                Core.CoreLongPathHelper.Instance.DeleteTheFile(temp);
            }
        }



        /// <summary>
        /// Downloads a file named "SpeedTest" in speed-test mode and times the whole call,
        /// including setup and the 3-second polling. Only shutdown cancels it. Completion, failure
        /// and time-out each set a final status. It returns 0 if an exception occurs.
        /// </summary>
        private double DownloadSpeedTestFile(DownloadManagerState downloadManagerState, Action<string> cb)
        {
            double speed = 0.0;
            DateTime start = DateTime.Now;
            Core.CoreFileInfo file = new Core.CoreFileInfo("SpeedTest", null, null);
            file.Type = CoreItemType.File;
            file.Context = Context;
            try
            {
                // download the file
                HttpDownloadState state = new HttpDownloadState(file);


                if (Context.EncryptKey != null)
                {
                    state.FileInfo.Status = Core.CoreItemStatus.Pending;
                    mCurrentDownloadTask = new HttpDownloader(state);
                    mCurrentDownloadTask.speedTestMode = true;
                    mCurrentDownloadTask.DownloadStarted += s => ManageStatus(s.FileInfo, Core.CoreItemStatus.Transferring);
                    mCurrentDownloadTask.BytesDownloaded += (s, l) =>
                    {
                        s.FileInfo.BytesTransferred += l;

                        if (downloadManagerState.IsShutdown)
                        {
                            mCurrentDownloadTask?.CancelDownload();
                            s.FileInfo.Status = Core.CoreItemStatus.Canceled;
                        }

                    };
                    mCurrentDownloadTask.DownloadCompleted += s => {
                        s.FileInfo.Status = Core.CoreItemStatus.Transferred;
                        
                        LogHelper.Logger.Error("Download Test file Completed");
                    };
                    mCurrentDownloadTask.DownloadFailed += s => {
                        s.FileInfo.Status = Core.CoreItemStatus.Error;
                        LogHelper.Logger.Error("Download Test file Failed");
                    };
                    mCurrentDownloadTask.DownloadTimedOut += s => {
                        s.FileInfo.Status = Core.CoreItemStatus.Error;
                        LogHelper.Logger.Error("Download Test file time out");

                    };
                    mCurrentDownloadTask.BeginDownload(Context.EncryptKey);
                    mCurrentDownloadTask.EndDownload();
                   
                    while (file.Status < Core.CoreItemStatus.Transferred && Context.Status == CoreContextStatus.Capturing)
                    {
                        //if its downloading wait for a 3 seconds while the task completes
                        Thread.Sleep(3000);
                    }

                }
                else
                {
                    LogHelper.LogError(LogHelper.Logger, "Context.EncryptKey is null!");
                    file.Status = Core.CoreItemStatus.Error;
                }

                TimeSpan interval = DateTime.Now - start;
                // latency + filesize
                double latency = interval.TotalMilliseconds;
                // The callback receives "milliseconds|bytes", for example "1000|2048000".
                String info = String.Format("{0}|{1}",latency,state.FileInfo.BytesTransferred);
                cb?.Invoke(info); 


                // Kilobytes per second: 2,048,000 bytes in 1000 ms gives 2,048,000 × 1000 / (1024
                // × 1000) = 2000.
                speed = ((double)state.FileInfo.BytesTransferred) * 1000.0 / (1024.0 * latency);
                if (file.Status > Core.CoreItemStatus.Transferring)
                {
                    LogHelper.Logger.Error("Download Test file finish, size = {0}", Core.CoreItemStatus.Transferred);
                }
            }
            catch (Exception ex)
            {
                file.Status = Core.CoreItemStatus.Error;
                LogHelper.Logger.Error("Error occured when downloading file:{0}: {1}", file.FullName, ex.Message);
            }
            return speed;
        }


    }

}
