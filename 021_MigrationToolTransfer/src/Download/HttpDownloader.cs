/*
 * Downloads one item over HTTP from the target device, with support for resuming a file or a
 * compressed package through a byte range. BeginDownload builds an encrypted query URI and starts
 * an async request. GetResponseAsyncCallback opens the destination stream and starts a chain of
 * async reads. ReadStreamCallBack hands 64 KiB blocks to a queue, and a BackgroundWorker writes
 * those blocks out. ReadSignal and WriteSignal mark the end of reading and of writing. EndDownload
 * blocks on both signals and then raises DownloadCompleted or DownloadFailed, while a one-shot
 * timer calls OnTimeout when reads stall.
 */
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.HttpServer;
using MigrationTool.Transfer.IO;
using MigrationTool.Transfer.Security;
using NLog;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Timers;
using Evritra.Security.KeyAgreement;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using System.IO;
using System.Runtime.CompilerServices;
using AESCTR = Evritra.Security.KeyAgreement.AESCTR;
using Timer = System.Timers.Timer;


namespace MigrationTool.Transfer.Download
{
    internal class HttpDownloader : MigrationTool.Transfer.Interface.IDownloader
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private enum State: int
        {
            Idle = 0,
            Running = 1,
            Canceling = 2,
            Canceled = 3,
            Done = 4,
        }

        /// <summary>
        /// Interval of System.Timers.Timer in milliseconds, so OnTimeout fires after 10 seconds
        /// without a restart.
        /// </summary>
        private const double DefaultTimeout = 10000;
        /// <summary>
        /// Speed-test limit of 5 seconds, counted once from the response rather than per read.
        /// </summary>
        private const double DefaultSpeedTestTimeout = 5000;
        private HttpDownloadState DownloadState { get; set; }

        /// <summary>
        /// The writer worker starts polling its queue right away. The timeout timer is created here
        /// but not started; BeginDownload starts it.
        /// </summary>
        public HttpDownloader(HttpDownloadState state)
        {
            Buffer = new byte[BlockSize];
            DownloadState = state;
            InitializeTaskWorker();
            InitializeTimer();
        }

        /// <summary>
        /// Creates the timer only when none exists, because CloseTimer sets it to null and the next
        /// call then rebuilds it. AutoReset is false, so each started period fires OnTimeout at
        /// most once.
        /// </summary>
        private void InitializeTimer()
        {
            if (null == timeoutTimer)
            {
                LogHelper.LogDebug(LogHelper.Logger, "-----------------Reset timer-----------------");
                timeoutTimer = new Timer(DefaultTimeout);
                timeoutTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    OnTimeout();
                };

                timeoutTimer.AutoReset = false;
            }
        }

        /// <summary>
        /// abort is set before the stream and request are closed, so the exceptions this causes in
        /// the callbacks and in the writer are logged as aborts and not stored as transfer errors.
        /// While abort is true, neither callback sets its signal, so EndDownload stays blocked
        /// until Release.
        /// </summary>
        public void Abort()
        {
            abort = true;
            SourceStream?.Close();
            Request?.Abort();
            if (null != writeDataTask && writeDataTask.IsBusy)
            {
                writeDataTask.CancelAsync();
            }

            currentDataQueue?.Clear();
            CloseTimer();
        }

        /// <summary>
        /// Clearing abort before setting both events lets a blocked EndDownload pass its waits and
        /// leave its loop instead of sleeping and waiting again.
        /// </summary>
        public void Release()
        {
            abort = false;
            ReadSignal.Set();
            WriteSignal.Set();
        }

        /// <summary>
        /// Brings every flag back to its start value and builds a new queue, worker and buffer, so
        /// a retry never sees blocks, shutdown or timeout from the attempt before.
        /// </summary>
        public void Redownload(SecureString key)
        {
            Buffer = new byte[BlockSize];
            abort = false;
            mShutdown = false;
            mTimeout = false;
            mReadEnd = false;
            mWriteError = false;
            InitializeTaskWorker();
            InitializeTimer();
            BeginDownload(key);
        }

        public event Action<HttpDownloadState> DownloadStarted;

        /// <summary>
        /// Raised by the writer worker with the length of each block it has just written.
        /// </summary>
        public event Action<HttpDownloadState, long> BytesDownloaded;

        public event Action<HttpDownloadState> DownloadCompleted;

        public event Action<HttpDownloadState> DownloadFailed;

        public event Action<HttpDownloadState> DownloadTimedOut;

        public HttpWebRequest Request { get; set; }

        public HttpRange Range { get; set; }

        /// <summary>
        /// Counts the bytes handed to the write queue, not the bytes written. It is reset to 0 in
        /// BeginDownload and compared with the expected length in EndDownload.
        /// </summary>
        public long BytesTransferred { get; private set; }

        public HttpWebResponse Response { get; set; }

        public Stream SourceStream { get; set; }

        public BinaryWriter DestinationWriter { get; set; }

        public byte[] Buffer { get; private set; }

        /// <summary>
        /// Size of Buffer and the largest size of any block placed on the queue.
        /// </summary>
        private static int BlockSize = 65536;

        /// <summary>
        /// Replaced on every InitializeTaskWorker call. ReadStreamCallBack fills it through
        /// AddQueue and the writer worker empties it.
        /// </summary>
        private DataQueue currentDataQueue;

        private BackgroundWorker writeDataTask;

        internal AESCTR AESEncryptor { get; set; }

        /// <summary>
        /// Set when the read side is finished: on an empty body, on an error, or when the read
        /// chain stops. Being a manual-reset event, it stays set until BeginDownload resets it.
        /// </summary>
        private readonly ManualResetEvent ReadSignal = new ManualResetEvent(false);

        /// <summary>
        /// Set when the writer worker exits, unless the download was aborted.
        /// </summary>
        private readonly ManualResetEvent WriteSignal = new ManualResetEvent(false);

        private bool abort;

        /// <summary>
        /// Stops both the read chain and the writer loop. It is set by CancelDownload, OnTimeout
        /// and read or response errors.
        /// </summary>
        private bool mShutdown;

        /// <summary>
        /// Set by EndDownload once reading is over, so the writer exits as soon as the queue is
        /// empty.
        /// </summary>
        private bool mReadEnd;

        private bool mTimeout;

        /// <summary>
        /// Makes EndDownload report failure. It is set when the destination cannot be opened or a
        /// write or flush fails.
        /// </summary>
        private bool mWriteError;

        /// <summary>
        /// When true, GetResponseAsyncCallback starts a 5-second timer that is never restarted, so
        /// the transfer is cut off by OnTimeout unless EndDownload closes the timer first.
        /// </summary>
        public bool speedTestMode;

        /// <summary>
        /// Guards the creation, restart and close of timeoutTimer in BeginDownload,
        /// GetResponseAsyncCallback and CloseTimer.
        /// </summary>
        private object timerLock = new object();

        Timer timeoutTimer;

        Timer speedTestTimeoutTimer;

        /// <summary>
        /// Guards the Request, Response and SourceStream assignments against CleanUp closing them
        /// at the same moment.
        /// </summary>
        private object locker = new object();


        /// <summary>
        /// Unlike InitializeTimer, this starts the timer at once and only when none exists.
        /// CloseSpeedTestTimer sets it back to null.
        /// </summary>
        private void InitializeSpeedTestTimer()
        {
            if(null == speedTestTimeoutTimer)
            {
                LogHelper.LogDebug(LogHelper.Logger, "-----------------Reset SpeedTest timer-----------------");
                speedTestTimeoutTimer = new Timer(DefaultSpeedTestTimeout);
                speedTestTimeoutTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    OnTimeout();
                };

                speedTestTimeoutTimer.AutoReset = false;
                speedTestTimeoutTimer.Start();
            }

            
        }


        /// <summary>
        /// Writer side of the pipeline. It dequeues blocks, writes them to DestinationWriter, and
        /// stops on cancellation, shutdown, end of reading with an empty queue, or when the written
        /// total reaches the expected length.
        /// </summary>
        private void InitializeTaskWorker()
        {
            // A new queue drops any blocks left over from a previous attempt.
            currentDataQueue = new DataQueue(1000);
            writeDataTask = new BackgroundWorker() { WorkerSupportsCancellation = true };
            writeDataTask.DoWork += (object sender, DoWorkEventArgs args) =>
            {
                BackgroundWorker worker = (BackgroundWorker)sender;
                HttpDownloadState state = DownloadState;
                if (null == state)
                {
                    throw new ArgumentNullException("State is null.");
                }

                // Bytes taken from the queue by this worker run, counted even when no writer
                // exists.
                long writedLength = 0;
                try
                {
                    while (!worker.CancellationPending)
                    {
                        // Blocks still queued when mReadEnd is set are written first, because the
                        // exit test only runs after a dequeue fails. Until then the loop polls
                        // every 10 ms.
                        if (!currentDataQueue.TryDequeue(out byte[] writeData))
                        {
                            //读完了
                            if (mShutdown || mReadEnd)
                            {
                                break;
                            }
                            Thread.Sleep(10);
                        }
                        else
                        {
                            // DestinationWriter is null when the destination could not be opened.
                            // Such blocks are still counted but never written.
                            if (null != DestinationWriter)
                            {
                                DestinationWriter.Write(writeData, 0, writeData.Length);
                                BytesDownloaded?.Invoke(state, writeData.Length);
                            }

                            writedLength += writeData.Length;
                            // Worked example: for an expected length of 100000 the blocks are
                            // 65536 and 34464 bytes, and after the second block writedLength is
                            // 100000 and the loop ends without waiting for mReadEnd.
                            if (mShutdown || writedLength >= GetExpectedContentLength())
                            {
                                break;
                            }
                            continue;
                        }

                    }
                }
                catch (Exception e)
                {
                    mWriteError = true;
                    if (IsDiskFull(e))
                    {
                        state.FileInfo.TransferError = CoreTransferErrorType.DiskFull;
                    }
                    else if (abort)
                    {
                        LogHelper.LogDebug(Logger, "download request aborted");
                    }

                    else
                    {
                        state.FileInfo.TransferError = CoreTransferErrorType.Other;
                        state.FileInfo.TransferErrorStr = e.Message;
                    }

                }
                finally
                {
                    // Flush and close are guarded separately. A flush failure counts as a write
                    // error, a close failure is only logged, and the writer is always set to null.
                    if (null != DestinationWriter)
                    {
                        try
                        {
                            DestinationWriter.Flush();
                        }
                        catch (Exception e)
                        {
                            mWriteError = true;
                            state.FileInfo.TransferError = IsDiskFull(e) ? CoreTransferErrorType.DiskFull : CoreTransferErrorType.Other;
                            state.FileInfo.TransferErrorStr = e.Message;
                        }
                        try
                        {
                            DestinationWriter.Close();
                        }
                        catch (Exception e)
                        {
                            Logger.Error("an error ocurr in http download: {0}", e.Message);
                        }
                        finally
                        {
                            DestinationWriter = null;
                        }

                    }
                }
                // When aborted, WriteSignal is left to Release so that EndDownload cannot finish
                // on a cancelled run.
                if (!abort)
                {
                    WriteSignal.Set();
                }
            };
            // The worker runs before any response exists and only polls an empty queue until the
            // read chain starts filling it.
            writeDataTask.RunWorkerAsync();
        }

        /// <summary>
        /// Starts one attempt. It resets both signals, loads the key, picks a byte range, and
        /// starts the async request, whose answer arrives in GetResponseAsyncCallback. A null state
        /// or URI throws before any request is made.
        /// </summary>
        public void BeginDownload(SecureString key)
        {
            HttpDownloadState savedState = DownloadState;
            if (null == savedState)
            {
                throw new ArgumentNullException("obj");
            }

            // Both events stay set from an earlier attempt, so without this reset EndDownload
            // would return before this attempt has read anything.
            ReadSignal.Reset();
            WriteSignal.Reset();

            // Must come before SecureUri, because the URI query is encrypted with the AESEncryptor
            // set here.
            ResetKey(key);

            // Start the asynchronous request.
            Uri targetUri = SecureUri;
            if (null == targetUri)
            {
                throw new ArgumentNullException("uri is null.");
            }
            Logger.Trace("BeginDownload: {0}", savedState.LocalFile.FullName);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUri);
            request.Proxy = null;

            // When a temp file exists, the request resumes from the saved byte count. For example,
            // with Length 10000 and 4000 bytes already transferred it asks for bytes 4000 to 9999.
            // When there is no temp file but package items remain, it starts at the first
            // remaining item's offset.
            if (CoreLongPathHelper.Instance.FileExists(savedState.TempFile))
            {
                Range = new HttpRange
                {
                    Begin = savedState.FileInfo.BytesTransferred,
                    End = savedState.FileInfo.Length - 1
                };
            }else if (savedState.FileInfo.CompressionProfile != null && savedState.FileInfo.CompressionProfile.CompressionItems.Count > 0)
            {
                long offset = savedState.FileInfo.CompressionProfile.CompressionItems[0].Offset;
                Range = new HttpRange
                {
                    Begin = offset,
                    End = savedState.FileInfo.Length - 1
                };
            }
            if (!HttpRange.IsEmpty(Range))
            {
                HttpWebRequestExtension.AddRange(request, Range.Begin, Range.End);
            }

            
            // BytesTransferred is reset and the request is published under locker, so CleanUp
            // cannot abort a request that is only half set up.
            lock (locker)
            {
                Request = request;
                BytesTransferred = 0;
                request.BeginGetResponse(new AsyncCallback(GetResponseAsyncCallback), savedState);
            }

            
            // The timer may have been closed by an earlier EndDownload or Abort, so it is rebuilt
            // before being restarted to limit the wait for a response.
            InitializeTimer();

            lock(timerLock)
            {
                timeoutTimer.Restart();

            }
           
        }

        /// <summary>
        /// Walks the remaining package items from the front. Each zero-length item becomes an empty
        /// file and is removed and reported to DownloadManager. The walk stops at the first item
        /// with data. An item with negative length is removed and reported without a file, and any
        /// exception is only logged.
        /// </summary>
        private void CheckIfPackageOfEmptyItems()
        {
            try
            {
                if (DownloadState.FileInfo.CompressionProfile != null && DownloadState.FileInfo.CompressionProfile.CompressionItems.Count > 0)
                {
                    var list = DownloadState.FileInfo.CompressionProfile.CompressionItems;
                    while(list.Count > 0)
                    {

                        CompressionItem item = list[0];
                        if (item.Length == 0)
                        {
                            CompressionSecureStream.CreateEmptyFile(item);
                            
                        } else if ( item.Length >= 0) //不是空的文件
                        {
                            return;
                        }
                        list.RemoveAt(0);
                        DownloadManager.Instance.OnCompressionItemProduced(DownloadState.FileInfo.CompressionProfile.SessionId,item);
                    }
                }
            }
            catch(Exception e)
            {
                LogHelper.LogError("an error occur when handling empty items:{0}", e.Message);
            }
        }

        /// <summary>
        /// Blocks the caller until both reading and writing have ended. Setting mReadEnd between
        /// the two waits lets the writer drain the queue and exit. If the download was aborted
        /// meanwhile, it sleeps 300 ms and waits again until Release clears abort.
        /// </summary>
        public void EndDownload()
        {
            try
            {
                while (true)
                {
                    ReadSignal.WaitOne();
                    mReadEnd = true;
                    // Both timers are closed once reading has ended, so a late OnTimeout cannot
                    // mark a finished transfer as timed out.
                    CloseTimer();
                    CloseSpeedTestTimer();
                    WriteSignal.WaitOne();
                    if (!abort)
                    {
                        break;
                    }
                    Thread.Sleep(300);
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "EndDownload: Caught unexpected exception:{0}", e.Message);
            }
            CleanUp();
            // A paused item returns here without any event and without counting a retry.
            if (DownloadState.FileInfo.Status == CoreItemStatus.Paused)
            {
                return;
            }

            // Retry is increased for each finished attempt that is not paused, whether it
            // succeeded or failed.
            DownloadState.Retry++;
            Logger.Debug("EndDownload: {0}：{1}!", DownloadState.FileInfo.FullName, BytesTransferred);

            CheckIfPackageOfEmptyItems();
            // True when there is no package or every package item has been consumed. Items still
            // left mean the package is incomplete, and the download then fails.
            bool isFileOfEmptyItem = (DownloadState.FileInfo.CompressionProfile == null ||
                                          DownloadState.FileInfo.CompressionProfile.CompressionItems.Count == 0);

            // DOWNLOAD SUCCESSFUL???
            long contentLength = GetExpectedContentLength();
            // Success needs the expected bytes, a known length (not -1), no timeout, no write
            // error and no remaining package items. Otherwise the download is reported as failed.
            if (BytesTransferred >= contentLength && contentLength != -1 && !mTimeout && !mWriteError && isFileOfEmptyItem)
            {
                DownloadCompleted?.Invoke(DownloadState);
            }
            else
            {
                // A timeout overrides any error recorded earlier, so the failure is reported as
                // TimeOut.
                if (mTimeout)
                {
                    DownloadState.FileInfo.TransferError = CoreTransferErrorType.TimeOut;
                }
                DownloadFailed?.Invoke(DownloadState);
            }
        }


        /// <summary>
        /// Closing the stream and request makes any pending EndGetResponse or EndRead throw.
        /// Because mShutdown is set, the read side then ends and sets ReadSignal.
        /// </summary>
        public void CancelDownload()
        {
            mShutdown = true;
            CleanUp();
        }

        private void CleanUp()
        {
            lock (locker)
            {
                SourceStream?.Close();
                Request?.Abort();
            }
        }
      

        /// <summary>
        /// Runs on a timer thread. It flags shutdown and timeout and closes the connection, which
        /// makes the pending callback fail and set ReadSignal, so a waiting EndDownload can go on.
        /// </summary>
        void OnTimeout()
        {
            Logger.Debug("GetResponseTimeoutCallback: Timed out!");
            mShutdown = true;
            mTimeout = true;
            CleanUp();
            HttpDownloadState state = DownloadState;
            if (null != state)
            {
                state.FileInfo.TransferError = CoreTransferErrorType.TimeOut;
                DownloadTimedOut?.Invoke(state);
            }
        }
        #region 
        /// <summary>
        /// The timer is disposed and set to null, so the next InitializeTimer creates a fresh one.
        /// </summary>
        void CloseTimer()
        {
            lock (timerLock)
            {
                if(timeoutTimer != null)
                {
                    LogHelper.LogDebug(LogHelper.Logger, "-----------------Close timer-----------------");
                    timeoutTimer.Stop();
                    timeoutTimer.Close();
                    timeoutTimer = null;
                }
                
            }
        }

        void CloseSpeedTestTimer()
        {
            if (speedTestTimeoutTimer != null)
            {
                LogHelper.LogDebug(LogHelper.Logger, "-----------------Close SpeedTest Timer-----------------");
                speedTestTimeoutTimer.Stop();
                speedTestTimeoutTimer.Close();
                speedTestTimeoutTimer = null;
            }
            
        }

        /// <summary>
        /// Maps a WebException to a transfer error. Protocol errors are sorted by HTTP status, with
        /// 418 mapped to AuthenticationFailed. Timeout, closed connection and connect failure get
        /// their own types, and anything else becomes Other.
        /// </summary>
        private CoreTransferErrorType ToCoreTransferErrorType(WebException ex)
        {
            CoreTransferErrorType err;
            if (WebExceptionStatus.ProtocolError == ex.Status)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (null != response)
                {
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            err = CoreTransferErrorType.NotFound;
                            break;
                        case HttpStatusCode.BadRequest:
                            err = CoreTransferErrorType.BadRequest;
                            break;
                        case HttpStatusCode.Forbidden:
                            err = CoreTransferErrorType.Forbidden;
                            break;
                        case HttpStatusCode.InternalServerError:
                            err = CoreTransferErrorType.InternalServerError;
                            break;
                        case (HttpStatusCode)418:
                            err = CoreTransferErrorType.AuthenticationFailed;
                            break;
                        default:
                            err = CoreTransferErrorType.OtherHttpError;
                            break;
                    }
                }
                else
                {
                    err = CoreTransferErrorType.Other;
                    Logger.Error("ToCoreTransferErrorType::response is null");
                }
            }
            else if (WebExceptionStatus.Timeout == ex.Status)
            {
                err = CoreTransferErrorType.TimeOut;
            }
            else if (WebExceptionStatus.ConnectionClosed == ex.Status)
            {
                err = CoreTransferErrorType.ConnectionClosed;
            }
            else if (WebExceptionStatus.ConnectFailure == ex.Status)
            {
                err = CoreTransferErrorType.ConnectFail;
            }
            else
            {
                err = CoreTransferErrorType.Other;
            }
            return err;

        }
        #endregion

        /// <summary>
        /// Ends the request and publishes the response and stream under locker, then raises
        /// DownloadStarted. A body that is not empty, which includes an unknown length of -1, goes
        /// through the read setup and returns without setting ReadSignal, because the read chain
        /// sets it later. An empty body or an error falls through to ReadSignal.Set.
        /// </summary>
        private void GetResponseAsyncCallback(IAsyncResult result)
        {

            HttpDownloadState obj = DownloadState;
            if (null == obj)
            {
                Logger.Trace("GetResponseAsyncCallback entry.................. result.AsyncState is null.");
                return;
            }
            try
            {
                HttpWebResponse response = (HttpWebResponse)Request.EndGetResponse(result);
                lock (locker)
                {
                    Response = response;
                    SourceStream = response.GetResponseStream();
                }
                obj.FileInfo.ShareType = CoreShareType.Receive;
                DownloadStarted?.Invoke(obj);
                
                //正常传文件会走这里
                if (response.ContentLength != 0 && null != SourceStream)
                {
                    try
                    {
                        // When DmFileLength is present, DmModifyTime is parsed too. If that second
                        // header is missing or malformed, Length has already been updated but
                        // LastWriteTime has not, and the failure is only logged.
                        string strlength = response.Headers.Get("DmFileLength");
                        if (strlength != null)
                        {
                            string strwritetime = response.Headers.Get("DmModifyTime");
                            DownloadState.FileInfo.Length = Int64.Parse(strlength);
                            DownloadState.FileInfo.LastWriteTime = DateTime.FromFileTimeUtc(Int64.Parse(strwritetime));
                        }
                    }
                    catch(Exception e)
                    {
                        LogHelper.LogError("update file time failed:{0}", e.Message);
                    }


                    // A null destination sets mWriteError, but reading still goes on and the
                    // writer drops the blocks, so the attempt ends as a failure.
                    Stream outStream = ManageDestWriterStream(obj);
                    if (null != outStream)
                    {
                        DestinationWriter = new BinaryWriter(outStream);
                    }
                    else
                    {
                        mWriteError = true;
                        Logger.Error("GetResponseAsyncCallback::stream cannot be null");
                    }
                    currentReadSize = 0;
                    currentDataQueue.Clear();

                    // The range end is recomputed from what the server actually sent. For example,
                    // with Begin 4000 and a ContentLength of 6000, End becomes 9999.
                    if(!HttpRange.IsEmpty(Range))
                    {
                        Range = new HttpRange
                        {
                            Begin = Range.Begin,
                            End = Response.ContentLength + Range.Begin - 1
                        };
                    }
                    if(speedTestMode)
                    {
                        InitializeSpeedTestTimer();
                    }

                    // The first read fills the buffer from offset 0, and each callback continues
                    // from the current fill level.
                    SourceStream.BeginRead(Buffer, 0, BlockSize, new AsyncCallback(ReadStreamCallBack), obj);

                    lock (timerLock)
                    {
                        InitializeTimer();
                        timeoutTimer.Restart();
                    }
                    return;
                }
                else if (response.ContentLength == 0 && obj.FileInfo.CompressionStrategy != CompressionStrategy.InComming_CompressionProfile)
                {
                    CoreLongPathHelper.Instance.CreateEmptyFile(obj.TempFile);
                }
            }
            catch (WebException ge)
            {

                // Exceptions caused by Abort are only logged. Any other failure sets mShutdown so
                // the writer stops, and records the error for EndDownload.
                if (abort)
                {
                    LogHelper.LogDebug(Logger, $"download request aborted:{ge.ToString()}");
                }
                else
                {
                    mShutdown = true;
                    LogHelper.LogError(LogHelper.Logger, "GetResponseAsyncCallback: Caught unexpected exception:{0}", ge.Message);
                    obj.FileInfo.TransferErrorStr = ge.ToString();
                    obj.FileInfo.TransferError = this.ToCoreTransferErrorType(ge);
                }
            }
            catch (Exception ge)
            {
                if (abort)
                {
                    LogHelper.LogDebug(Logger, $"download request aborted:{ge.ToString()}");
                }
                else
                {

                    mShutdown = true;
                    LogHelper.LogError(LogHelper.Logger, "GetResponseAsyncCallback: Caught unexpected exception:{0}", ge.Message);
                    obj.FileInfo.TransferErrorStr = ge.ToString();
                    obj.FileInfo.TransferError = CoreTransferErrorType.Other;
                }
            }
            ReadSignal.Set();
        }


        /// <summary>
        /// Compares the low 16 bits of the exception's HRESULT with the two Win32 disk-full codes.
        /// For example, 0x80070070 gives 0x0070 and returns true.
        /// </summary>
        private static bool IsDiskFull(Exception ex)
        {
            int hr = Marshal.GetHRForException(ex);
            const int ERROR_HANDLE_DISK_FULL = 0x27;
            const int ERROR_DISK_FULL = 0x70;
            int errorCode = hr & 0xFFFF;
            return (errorCode == ERROR_HANDLE_DISK_FULL || errorCode == ERROR_DISK_FULL);
        }

        /// <summary>
        /// Picks the destination. A compression profile gets a CompressionSecureStream that reports
        /// each uncompressed item to DownloadManager. Metadata goes to memory with a starting
        /// capacity of 20 MiB (20 &lt;&lt; 20 = 20971520 bytes). Anything else is appended to the
        /// temp file. Returns null if the temp file cannot be opened.
        /// </summary>
        private Stream ManageDestWriterStream(HttpDownloadState s)
        {
            if (s.FileInfo.CompressionStrategy == CompressionStrategy.InComming_CompressionProfile)
            {
                CompressionSecureStream stream = new CompressionSecureStream(AESEncryptor, s.FileInfo.CompressionProfile);
                stream.OnItemUnCompressed += (CompressionItem item) =>
                {
                    DownloadManager.Instance.OnCompressionItemProduced(s.FileInfo.CompressionProfile.SessionId, item);
                };

                return stream;
            }

            if (s.FileInfo.Type == CoreItemType.MetaData)
            {
                return new SecureStream(new MemoryStream(20 << 20), AESEncryptor);
            }

            Stream originalOutStream = null;
            try
            {
                // Append mode puts resumed range data after the bytes already in the temp file,
                // which matches a range that starts at the saved BytesTransferred.
                originalOutStream = CoreLongPathHelper.Instance.GetFileStream(s.TempFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            }
            catch (Exception) { originalOutStream = null; }

            if (null != originalOutStream)
            {
                return new SecureStream(originalOutStream, AESEncryptor);
            }

            return null;
        }


        /// <summary>
        /// Bytes collected in Buffer since the last AddQueue. It is reset at each response and
        /// after each block is queued.
        /// </summary>
        int currentReadSize = 0;

        /// <summary>
        /// Collects reads into Buffer and queues a block when the buffer is full or the total
        /// reaches the expected length. For example, with 100000 expected, the first block is
        /// queued at 65536, then reads add up to 34464 and 65536 + 34464 = 100000 queues the rest.
        /// Reading stops on a zero-length read, on shutdown, or once all bytes are queued.
        /// </summary>
        private void ReadStreamCallBack(IAsyncResult result)
        {
            HttpDownloadState obj = result.AsyncState as HttpDownloadState;
            if (null == obj)
            {
                return;
            }
            try
            {
                int read = SourceStream.EndRead(result);
                currentReadSize += read;
                if (currentReadSize == BlockSize || (BytesTransferred + currentReadSize) == GetExpectedContentLength())
                {
                    AddQueue();
                }
                if (read != 0 && !mShutdown && BytesTransferred < GetExpectedContentLength())
                {
                    try
                    {

                        // Reads into the remaining space only, so a block can never be larger than
                        // BlockSize.
                        SourceStream.BeginRead(Buffer, currentReadSize, BlockSize - currentReadSize, new AsyncCallback(ReadStreamCallBack), obj);

                        // Each successful read restarts the inactivity timer. InitializeTimer
                        // comes first because the timer may have been closed.
                        InitializeTimer();
                        timeoutTimer.Restart();
                        return;
                    }
                    catch (Exception ve)
                    {
                        LogHelper.LogError(LogHelper.Logger, "st.SourceStream.BeginRead: Caught unexpected :{0}", ve.Message);
                        mShutdown = true;
                    }

                }
            }
            catch (Exception ue)
            {
                // Failures after CleanUp or Abort close the stream end up here. They only count as
                // errors when the download was not aborted.
                if (!abort)
                {
                    LogHelper.LogError(LogHelper.Logger, "ReadStreamCallBack: Caught unexpected :{0}", ue.Message);
                    mShutdown = true;
                }
            }
            if (!abort)
            {
                ReadSignal.Set();
            }
        }


        /// <summary>
        /// Decodes a Base64 key into the AES-CTR encryptor and then destroys the plain string. A
        /// null key, or a null plain string, leaves no encryptor, so the URI query and the
        /// destination streams get a null encryptor.
        /// </summary>
        public void ResetKey(SecureString key)
        {
            if (null != key)
            {
                string originalKey = key.ToUnsecureString();
                if (null != originalKey)
                {
                    LogHelper.LogError(LogHelper.Logger, "Get cryptor by HttpDownloader");
                    AESEncryptor = new AESCTR(Convert.FromBase64String(originalKey));
                }
                else
                {
                    AESEncryptor = null;
                }
                SecureStringHelper.DestroyPlainString(originalKey);
            }
            else
            {
                AESEncryptor = null;
            }
        }


        /// <summary>
        /// Copies only the filled part of Buffer, so the next read can reuse Buffer without
        /// changing queued data. It retries every 10 ms while Enqueue returns false and gives up on
        /// shutdown without counting the bytes.
        /// </summary>
        private void AddQueue()
        {

            byte[] temp = new byte[currentReadSize];
            Array.Copy(Buffer, temp, currentReadSize);
            while (!currentDataQueue.Enqueue(temp))
            {
                if (mShutdown)
                {
                    return;
                }
                Thread.Sleep(10);
            }

            // Only bytes actually queued are counted, and this count is what EndDownload compares
            // with the expected length.
            BytesTransferred += currentReadSize;

            currentReadSize = 0;
        }

        /// <summary>
        /// Returns -1 before any response. With a range it returns the range's length, and
        /// otherwise the response ContentLength, which HttpWebResponse also reports as -1 when the
        /// server sends no length.
        /// </summary>
        private long GetExpectedContentLength()
        {
            if (null == Response)
            {
                return -1;
            }

            long contentLength = Response.ContentLength;
            if (!HttpRange.IsEmpty(Range))
            {
                contentLength = Range.Length;
            }
            return contentLength;
        }


        /// <summary>
        /// Builds the download URL. The parameter string is turned into UTF-8, encrypted in place
        /// when a key is loaded, Base64-encoded and URL-escaped, then placed in an http URL on the
        /// target device's address and download port.
        /// </summary>
        public Uri SecureUri
        {
            get
            {

                HttpDownloadState s = DownloadState;
                if (null == s)
                {
                    return null;
                }
                // get file info parameter string
                string fileInfoParam = s.FileInfo.Root != null ? GetFileInfoCollectionParam(s.FileInfo, s.FileInfo.Root) : GetFileInfoParam(s.FileInfo);
                byte[] paramBuffer = Encoding.UTF8.GetBytes(fileInfoParam);


                if (null != AESEncryptor)
                {
                    AESEncryptor.Encrypt(paramBuffer, 0, paramBuffer.Length, paramBuffer, 0);
                }
                fileInfoParam = Convert.ToBase64String(paramBuffer);

                // build download url
                var dev = s.FileInfo.Context.TargetDevice;
                return new Uri(String.Format("http://{0}:{1}/download?file={2}"  ,
                    dev.RemoteAddress, dev.DownloadPort, Uri.EscapeDataString(fileInfoParam)));
            }
        }

        /// <summary>
        /// Single-file query: lowercased file type, escaped special ID with "0" as default, the
        /// fixed filetype raw, the item ID as msgid, and the local device ID.
        /// </summary>
        private string GetFileInfoParam(CoreFileInfo fileinfo)
        {
            var dev = fileinfo.Context.TargetDevice;
            return String.Format("metadatatype={0}&metadataid={1}&filetype={2}&msgid={3}&deviceid={4}",
                fileinfo.FileType.ToString().ToLowerInvariant(),Uri.EscapeDataString(fileinfo.SpecialFileID ?? "0"),"raw",
                fileinfo.ID,CoreLocalDevice.Instance.ID);
        }

        /// <summary>
        /// Collection query. The position is added only when the root has transferred bytes. For
        /// example, 5000 gives "&amp;position=5000", and 0 adds nothing.
        /// </summary>
        private string GetFileInfoCollectionParam(CoreFileInfo fileinfo, CoreDirectoryInfo root)
        {
            return String.Format("metadatatype={0}&metadataid={1}&filetype={2}&collection_share_id={3}{4}&deviceid={5}",
              fileinfo.FileType.ToString().ToLowerInvariant(), Uri.EscapeDataString(fileinfo.ID), "raw",
              Uri.EscapeDataString(fileinfo.Root.ID), (root.BytesTransferred == 0 ? String.Empty : ("&position=" + root.BytesTransferred)),
              CoreLocalDevice.Instance.ID);
        }

    }
}
