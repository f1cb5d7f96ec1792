/*
 * Builds a transfer report, made of summary counts and per-file success and failure entries, on a
 * BackgroundWorker when the page is shown, and answers the pipe client's requests for it. A
 * request that arrives before the build is done only sets a flag under operation_lock. When the
 * worker publishes under that same lock it sends whatever was flagged, so each request is answered
 * once, whether it came before or after the build finished. Details go out in fragments of up to
 * 5000 entries followed by an end packet. The failed items gathered during the build are reused by
 * the retry flow, which marks matching items and their categories as transferring and reopens the
 * transfer page, and by the abort-retry command, which cancels them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DataMigration.Model;
using DataMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Services;

namespace dmService.Pages.New
{
    /// <summary>
    /// A singleton page; the Instance getter uses the same double-checked locking on the base class
    /// lock as the other pages.
    /// </summary>
    public class Page_NewPCFileTransferResult : Page_Base
    {
        #region singlton
        private static Page_NewPCFileTransferResult instance;

        public static Page_NewPCFileTransferResult Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)  //判断是否已创建该对象的实例
                        {
                            instance = new Page_NewPCFileTransferResult();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion

        /// <summary>
        /// Guards finishLoad, the cached report and the two pending-request flags, all of which are
        /// shared between the pipe handlers and the worker thread.
        /// </summary>
        private object operation_lock = new object();

        //在线程中生成 TransferReport ， 缓存在这两个变量中
        private TransferReportSummary transferReportSummary;
        /// <summary>
        /// Both stay null until a build publishes and are cleared again by ResetPage; the send
        /// methods return without sending when given null.
        /// </summary>
        private TransferReportDetail transferReportDetail;

        //标记生成 TransferReport 是否完成
        private bool finishLoad = false;

        //是否收到发送 TransferReportSummary 的命令
        private bool receiveTransferReportSummaryCmd = false;

        //是否收到发送 TransferReportDetail 的命令
        private bool receiveTransferReportDetailCmd = false;

        /// <summary>
        /// Filled by AddToList with every item that is not fully successful, and replaced with a
        /// new list at the start of each build; the retry and abort-retry handlers read it.
        /// </summary>
        private List<CoreItemInfo> failedItemList;

        //在线程中生成 TransferReport
        private BackgroundWorker loadWork = new BackgroundWorker();

        /// <summary>
        /// Cancellation support lets ResetPage call CancelAsync; DoWork runs off the calling
        /// thread.
        /// </summary>
        private Page_NewPCFileTransferResult()
        {
            loadWork.WorkerSupportsCancellation = true;
            loadWork.DoWork += loadWork_DoWork;
        }

        public override void ShowPage()
        {
            base.ShowPage();

            ChangeProgressStatus(PageProgressStatus.DataTransferred);

            //进入此页面时在后台完成 TransferReport
            // A build cancelled by ResetPage and still running is waited for, so a fresh one starts.
            while (!finishLoad && loadWork.IsBusy && loadWork.CancellationPending)
                System.Threading.Thread.Sleep(100);
            // A build starts only when no report is cached and no worker is running, so a second
            // ShowPage during a build does not start another.
            if (!finishLoad && !loadWork.IsBusy)
            {
                loadWork.RunWorkerAsync();
            }
        }

        public override void HidePage()
        {
            base.HidePage();
        }

        //页面重置
        public void ResetPage()
        {
            // Any exception from the cancel request is swallowed, so the locked reset below always
            // runs.
            try
            {
                // Cancellation only sets a flag; loadWork_DoWork checks it before publishing, so a
                // cancelled build stores no report.
                if (!finishLoad && loadWork.IsBusy)
                {
                    loadWork.CancelAsync();
                }
            }
            catch
            {
            }

            // Clearing the pending flags here means requests received before the reset are not
            // answered by a later build.
            lock (operation_lock)
            {
                finishLoad          = false;
                transferReportSummary = null;
                transferReportDetail  = null;
                receiveTransferReportSummaryCmd = false;
                receiveTransferReportDetailCmd = false;
            }
        }

        //响应发送TransferReport命令
        public void OnReceivePipeMessage(TransDataType cmd, object args)
        {
            // Requests are logged and dropped while the view model reports an unfinished transfer;
            // a null view model lets them through.
            var nvm = ViewModelLocator.NewPCTransferEx;

            if (nvm != null && !nvm.Finished)
            {
                Page_Base.Logger.Error("Get transferred report in unfinished status.");
                return;
            }

            //收到发送命令，如果已经生成好，立即发送，否则缓存标识，等生成好了再发送。
            switch (cmd)
            {
                case TransDataType.TransGetTransferReportSummary:
                    OnReceiveGetTransferReportSummary();
                    break;

                case TransDataType.TransGetTransferReportDetail:
                    OnReceiveGetTransferReportDetail();
                    break;
            }
        }

        public void OnReceiveGetTransferReportSummary()
        {
            // Testing finishLoad and setting the flag under one lock means the worker cannot
            // publish in between and miss the request.
            lock (operation_lock)
            {
                if (finishLoad)
                {
                    SendTransferReportSummary(transferReportSummary);
                }
                else
                {
                    receiveTransferReportSummaryCmd = true;
                }
            }
        }

        //向PC客户端发送详细信息
        public void OnReceiveGetTransferReportDetail()
        {
            // Same pattern as the summary: send now if built, otherwise leave a flag for the
            // worker to act on.
            lock (operation_lock)
            {
                if (finishLoad)
                {
                    SendTransferReportDetail(transferReportDetail);
                }
                else
                {
                    receiveTransferReportDetailCmd = true;
                }
            }
        }

        //未完成项设置为 Transferring 状态
        private void UnFinishedTransferItemStatus(RecentFileTransferItemEx item)
        {
            item.IsAllSuccessful = false;
            item.Status         = CoreItemStatus.Transferring;
        }

        //响应 Retry Flow 命令
        public void OnReceiveCreateRetrySession(object args) 
        {
            // Discards the cached report so that the next ShowPage of this page rebuilds it from
            // the updated item statuses.
            ResetPage();

            // args is parsed as a JSON list of category and ID pairs; an empty list gets the reply
            // "unknown" and changes nothing.
            var failedItems = DataMigration.Utilities.Helper.JsonHelper.FromJson<List<MigrationTool.Transfer.Helper.Tuple<CoreCategoryType, string>>>(args.ToString());

            if (failedItems.Count == 0)
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.RetryRHActionResponse, "unknown");
                return;
            }

            var nvm = ViewModelLocator.NewPCTransferEx;
            var changedFileItemCats = new HashSet<CoreCategoryType>();

            // Each failed item consumes at most one matching pair. For example, with pairs for IDs
            // a and b and failedItemList [x, a, b], x matches nothing, a removes its pair, and b
            // removes the last one, which ends the outer loop.
            foreach (var item in failedItemList)
            {
                foreach (var failedItem in failedItems)
                {
                    if (failedItem.Item1 == item.Category && failedItem.Item2 == item.ID)
                    {
                        changedFileItemCats.Add((CoreCategoryType)item.Category);

                        // The status change raises no notification; each item's stored session
                        // state is updated asynchronously on the next line.
                        item.UpdateNodeStatusWithoutNotify(CoreItemStatus.Transferring);

                        //更新单项数据库状态
                        TransferSessionBackupService.Instance.UpdateSessionItemStateAsync(item);

                        // The list is changed while it is being enumerated, but the break that
                        // follows leaves the inner loop before the enumerator moves on.
                        failedItems.Remove(failedItem);
                        break;
                    }
                }

                if (failedItems.Count == 0)
                {
                    break;
                }
            }

            //变化的文件类型设置为进行中状态
            var recentFileItems = nvm.RecentFilesMgr.FetchFileItemList();
            // Every file item in an affected category is set back to Transferring, not only the
            // items that failed.
            foreach (var item in recentFileItems)
            {
                if (changedFileItemCats.Contains((CoreCategoryType)item.Category))
                {
                    item.UpdateNodeStatusWithoutNotify(CoreItemStatus.Transferring);
                }
            }

            var contextStatus = nvm.ContextStatus;
            // When the bridge is disconnected or disconnecting, the client is told "Disconnected"
            // and the flow stops before the recent-file entries are touched or the transfer page
            // is reopened.
            if (contextStatus == CoreContextStatus.BridgeDisconnected || contextStatus == CoreContextStatus.BridgeDisconnecting)
            {
                PublicData.Instance.CanCancelUpdateItemState = false;
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TestStatusResponse, "Disconnected");
                return;
            }

            //状态为 finish 或取消或其他状态，重置状态 Session Done
            foreach (var recentFileItem in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
            {
                // Only entries in an affected category that still hold files are reopened.
                if (changedFileItemCats.Contains(recentFileItem.Category) && recentFileItem.Files.Count > 0)
                {
                    UnFinishedTransferItemStatus(recentFileItem);
                }
            }

            // The flag is set before the transfer page is shown again, so that page is entered in
            // retry mode.
            PublicData.Instance.RetrySession = true;

            //重新进入文件传输页面
            Page_NewPCTransfer.Instance.ShowPage();
        }

        private void SendTransferReportSummary(TransferReportSummary transferReportSummary)
        {
            TransferReportSummary summaryData = transferReportSummary;
            // A null summary, meaning no build has been published, sends nothing.
            if (summaryData == null)
            {
                return;
            }

            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TransGetTransferReportSummary, JsonHelper.ToJson(summaryData));
        }

        //发送失败项目到PC，分组发送，分组大小为 packageSize
        private void SendTransferReportDetail(TransferReportDetail transferReportDetail)
        {

            if (transferReportDetail == null)
            {
                return;
            }

            // Fragment size for detail messages; each group is split into slices of at most this
            // many entries.
            int start, packageSize = 5000;


            //分组发送成功项目
            start = 0;
            {
                int totalNum = transferReportDetail.FileItemsSuccess.Count;
                // One fragment, created per group with that group's flag and total count, is
                // reused: its FileItems is replaced and serialized before each send, so every
                // message carries only its own slice.
                var fragment = TransferReportFragment.Create(true, totalNum);
                // Sends full slices while at least packageSize entries remain. For 12000 entries
                // it sends 0–4999 and 5000–9999; start then becomes 10000, 7000 < 10000 ends the
                // loop, and the tail sends 10000–11999. For exactly 10000 entries the tail count
                // is 0 and nothing more is sent.
                for (; totalNum - packageSize >= start; start += packageSize)
                {
                    fragment.FileItems = transferReportDetail.FileItemsSuccess.GetRange(start, packageSize);
                    ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TransGetTransferReportDetail, DataMigration.Utilities.Helper.JsonHelper.ToJson(fragment));
                }

                int num = totalNum - start;
                if (num > 0)
                {
                    fragment.FileItems = transferReportDetail.FileItemsSuccess.GetRange(start, num);
                    ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TransGetTransferReportDetail, DataMigration.Utilities.Helper.JsonHelper.ToJson(fragment));
                }
            }

            //分组发送失败项目
            start = 0;
            {
                // The failed entries are sent with the same slicing, after all success fragments.
                int totalNum = transferReportDetail.FileItemsFailed.Count;
                var fragment = TransferReportFragment.Create(false, totalNum);
                for (; totalNum - packageSize >= start; start += packageSize)
                {
                    fragment.FileItems = transferReportDetail.FileItemsFailed.GetRange(start, packageSize);
                    ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TransGetTransferReportDetail, DataMigration.Utilities.Helper.JsonHelper.ToJson(fragment));
                }

                int num = totalNum - start;
                if (num > 0)
                {
                    fragment.FileItems = transferReportDetail.FileItemsFailed.GetRange(start, num);
                    ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TransGetTransferReportDetail, DataMigration.Utilities.Helper.JsonHelper.ToJson(fragment));
                }
            }

            //发送结束包
            {
                // The end packet is sent even when both lists are empty, so the client always
                // receives a terminator.
                var fragment = TransferReportFragment.Create(false, 0);
                fragment.IsEndPackage = true;
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TransGetTransferReportDetail, DataMigration.Utilities.Helper.JsonHelper.ToJson(fragment));
            }
        }

        /// <summary>
        /// Runs on the worker thread and builds the whole report into locals, touching shared state
        /// only inside the lock at the end.
        /// </summary>
        private void loadWork_DoWork(object sender, DoWorkEventArgs e)
        {
            this.failedItemList = new List<CoreItemInfo>();

            var reportDetail = new TransferReportDetail();
            var reportSummary = new TransferReportSummary();

            reportSummary.TotalTime = 0;
            reportSummary.SettingCount = 0;
            reportSummary.SuccessSettingCount = 0;
            reportSummary.FailedSettingCount = 0;
            reportSummary.IECount = 0;

            var nvm = ViewModelLocator.NewPCTransferEx;

            //生成文件统计项
            foreach (var recentFile in nvm.RecentFilesMgr.RecentFiles)
            {
                // Summary totals come from RecentFiles: each entry adds its TotalSize, each
                // directory adds its FileCount and each non-directory item adds 1.
                reportSummary.TotalFileSize += recentFile.TotalSize;

                foreach(var item in recentFile.Files.Values)
                {
                    // A directory is expanded from its Root by ShowList; any other item becomes
                    // one report entry.
                    if (item is CoreDirectoryInfo)
                    {
                        reportSummary.TotalFileCount += ((CoreDirectoryInfo)item).FileCount;
                        ShowList(reportDetail, new List<CoreItemInfo>() { ((CoreDirectoryInfo)item).Root }, item.Category);
                    }
                    else
                    {
                        reportSummary.TotalFileCount += 1;
                        AddToList(reportDetail, item, item.Category);
                    }
                }
            }

            // Success and failure counts are the numbers of report entries, not derived from
            // TotalFileCount.
            reportSummary.SuccessFileCount = (long)reportDetail.FileItemsSuccess.Count;
            reportSummary.FailedFileCount = (long)reportDetail.FileItemsFailed.Count;
            // SettingCount is the number of system settings; the success, failure and IE counts
            // are left at zero.
            reportSummary.SettingCount = (long)nvm.SystemSettings.SystemSettings.Count();
            reportSummary.SuccessSettingCount = 0;
            reportSummary.FailedSettingCount = 0;
            reportSummary.IECount = 0;

            lock (operation_lock)
            {
                // CancellationPending is checked inside the lock, so a cancelled build stores
                // nothing, while a build that publishes first is cleared by ResetPage's locked
                // reset.
                if (loadWork.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                finishLoad = true;
                transferReportDetail = reportDetail;
                transferReportSummary = reportSummary;

                // Pending requests are answered while the lock is still held, so a new request
                // cannot slip in between publishing and this check; these sends run on the worker
                // thread.
                if (receiveTransferReportSummaryCmd)
                {
                    receiveTransferReportSummaryCmd = false;
                    SendTransferReportSummary(transferReportSummary);

                }

                if (receiveTransferReportDetailCmd)
                {
                    receiveTransferReportDetailCmd = false;
                    SendTransferReportDetail(transferReportDetail);
                }
            }
        }

        /// <summary>
        /// Depth first: non-empty directories are descended, and empty directories and files become
        /// entries. An item typed Directory that is not a CoreDirectoryInfo is skipped.
        /// </summary>
        private void ShowList(TransferReportDetail reportDetail, IEnumerable<CoreItemInfo> Files, CoreCategoryType category)
        {
            foreach (var v in Files)
            {
                if (v.Type == CoreItemType.Directory)
                {
                    var item = v as CoreDirectoryInfo;
                    if (item != null)
                    {
                        if (item.Children.Count() > 0)
                        {
                            ShowList(reportDetail, item.Children, category);
                        }
                        else
                        {
                            AddToList(reportDetail, v, category);
                        }
                    }
                }
                else
                {
                    AddToList(reportDetail, v, category);
                }
            }
        }

        /// <summary>
        /// Fills one report entry from item and files it as a success or a failure.
        /// </summary>
        private void AddToList(TransferReportDetail reportDetail, CoreItemInfo item, CoreCategoryType category)
        {
            FileTransferReportItem m = new FileTransferReportItem();
            if (item.RemoteLocalPath != null)
            {
                // Only the trailing name is removed, leaving the containing folder path.
                m.filePath_Old = RemoveTrailingName(item.RemoteLocalPath, item.Name);
            }
            // Writes the passed category back onto the item, so failedItemList carries the
            // category that the retry flow matches against.
            item.Category = category;


            m.ID = item.ID;
            m.Category = item.Category;
            if (item.FullName != null)
            {
                m.filePath_New = RemoveTrailingName(item.FullName, item.Name);
            }
            m.filePath_Full = item.FullName;
            m.fileName = item.Name;
            m.size = item.Length;
            m.lastWriteTime = item.LastWriteTime;
            m.isFolder = item.Type == CoreItemType.Directory;

            // The new-path colour is green when the containing folder changed and grey when it
            // stayed the same, which includes the case where both paths are null.
            if (m.filePath_New != m.filePath_Old)
            {
                m.newPathColor = "#0cb065";
            }
            else
            {
                m.newPathColor = "#666666";
            }

            // Items that are not fully successful record their TransferError and are also kept in
            // failedItemList.
            if (item.IsAllSuccessful())
            {
                reportDetail.FileItemsSuccess.Add(m);
            }
            else
            {
                m.ErrorType = item.TransferError;
                failedItemList.Add(item);
                reportDetail.FileItemsFailed.Add(m);
            }
        }

        /// <summary>
        /// Strips name only if path ends with it, compared ordinally; for example "C:\a\b.txt" with
        /// "b.txt" gives "C:\a\", and a path not ending in name is returned unchanged.
        /// </summary>
        private static string RemoveTrailingName(string path, string name)
        {
            if (path.EndsWith(name, StringComparison.Ordinal))
            {
                return path.Substring(0, path.Length - name.Length);
            }

            return path;
        }

        private void ChangeProgressStatus(PageProgressStatus paramStatus)
        {

        }

        /// <summary>
        /// Answers the abort-retry command: cancels the download, marks failed items below
        /// Canceling in the status order as ConfirmCanceled, sets every file item and recent-file
        /// entry to Canceling, then replies "ok".
        /// </summary>
        public void OnReceiveAbortRetryCommand(object param)
        {
            ViewModelLocator.NewPCTransferEx.CancelDownloadCommand.Execute(null);

            foreach (var m in failedItemList)
            {
                if (m.Status < CoreItemStatus.Canceling)
                {
                    m.Status = CoreItemStatus.ConfirmCanceled;
                }
            }

            //置为取消状态
            var recentFileItems = ViewModelLocator.NewPCTransferEx.RecentFilesMgr.FetchFileItemList();
            foreach (var item in recentFileItems)
            {               
                item.Status     = CoreItemStatus.Canceling;
            }

            foreach (var recentFile in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
            {
                recentFile.Status = CoreItemStatus.Canceling;
            }

            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.AbortRetryResponse, "ok");
        }
    }
}
