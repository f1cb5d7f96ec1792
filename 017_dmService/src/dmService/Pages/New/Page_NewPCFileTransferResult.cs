/*
 * Builds a post-transfer report from the shared transfer view model and serves it to the pipe
 * client as a summary and as chunked detail fragments. ShowPage starts loadWork, whose handler
 * walks every recent-file group, flattens directories to leaf items through ShowList and
 * AddToList, and then publishes the summary and detail under operation_lock. A request that
 * arrives before publishing only sets a pending flag, which the worker answers when it publishes;
 * later requests are answered at once from the cached report. ResetPage drops the cache and
 * pending flags, and the retry and abort handlers change item statuses through failedItemList,
 * which each build refills.
 */
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace dmService.Pages.New
{
    public class Page_NewPCFileTransferResult : Page_Base
    {
        // Report info to ui
        private TransferReportSummary transferReportSummary = null;
        private TransferReportDetail transferReportDetail = null;

        private static Page_NewPCFileTransferResult instance = null;
        /// <summary>
        /// Double-checked creation under locker, so concurrent first calls still produce a single
        /// instance.
        /// </summary>
        public static Page_NewPCFileTransferResult Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCFileTransferResult();
                        }
                    }
                }

                return instance;
            }
        }

        private Page_NewPCFileTransferResult()
        {
            // Without cancellation support, the CancelAsync call in ResetPage would throw
            // InvalidOperationException.
            loadWork.WorkerSupportsCancellation = true;
            loadWork.DoWork += loadWork_DoWork;
        }

        public override void ShowPage()
        {
            base.ShowPage();
            ChangeProgressStatus(PageProgressStatus.Completed);
            // The report is built only once; later shows reuse the cached result until ResetPage
            // clears finishLoad. A build cancelled by ResetPage and still running is waited for, so
            // a fresh one starts.
            while (!finishLoad && loadWork.IsBusy && loadWork.CancellationPending)
                System.Threading.Thread.Sleep(100);
            // RunWorkerAsync throws on a busy BackgroundWorker, so the build is only started when
            // the worker is idle.
            if(!finishLoad && !loadWork.IsBusy)
            loadWork.RunWorkerAsync();
        }

        public override void HidePage()
        {
            base.HidePage();
        }

        public void ResetPage()
        {
            try
            {
                // Cancellation only sets a flag; loadWork_DoWork checks it before publishing, so a
                // cancelled build stores no report.
                if (!finishLoad && loadWork.IsBusy)
                {
                    loadWork.CancelAsync();
                }
            }catch(Exception e)
            {

            }

            // Clearing under the same lock the worker uses to publish keeps the two steps apart:
            // either the worker publishes first and these fields are then wiped, or it sees
            // CancellationPending and stores nothing.
            lock (operation_lock)
            {
                this.finishLoad = false;

                this.transferReportSummary = null;
                this.transferReportDetail = null;

                // Requests still pending are dropped as well, so a client that asked before the
                // reset gets no reply until it asks again after a new build.
                receiveTransferReportSummaryCmd = false;
                receiveTransferReportDetailCmd = false;
            }
        }

        /// <summary>
        /// Requests are ignored while the view model reports the transfer as unfinished; a null
        /// view model lets them through.
        /// </summary>
        public void OnReceivePipeMessage(TransDataType cmd, object args)
        {
            NewPCTransferExViewModel vm = ViewModelLocator.NewPCTransferEx;

            if(vm != null && !vm.Finished)
            {
                Page_Base.Logger.Error("Get transferred report in unfinished status.");
                return;
            }
            
            switch (cmd)
            {
                case TransDataType.TRANSDATA_GET_TRANSFERREPORT_SUMMARY_REQUEST:
                    OnReceiveGetTransferReportSummary();
                    break;
                case TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REQUEST:
                    OnReceiveGetTransferReportDetail();  
                    break;

                default:
                    break;
            }
        }

        bool finishLoad = false;
        bool receiveTransferReportSummaryCmd = false;
        bool receiveTransferReportDetailCmd = false;
        private object operation_lock = new object();
        private System.ComponentModel.BackgroundWorker loadWork = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// If the report is cached, it is sent now. Otherwise the flag makes loadWork_DoWork send
        /// it on publish. Checking and setting under operation_lock means a request can't fall
        /// between the worker's publish and the flag check and go unanswered.
        /// </summary>
        public void OnReceiveGetTransferReportSummary()
        {
            lock(operation_lock)
            {
                if (finishLoad)
                {
                    this.SendTransferReportSummary(this.transferReportSummary);
                    return;
                }

                this.receiveTransferReportSummaryCmd = true;
            }
        }

        public void OnReceiveGetTransferReportDetail()
        {
            lock (operation_lock)
            {
                if (finishLoad)
                {
                    var model = (ViewModelLocator.NewPCTransferEx);
                    // The settings size goes out before the detail fragments, in the same order
                    // the worker uses for a pending request.
                    ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_GET_FILE_SIZE_INFO_REPLY, model.SettingsSize);  //Feedback settings size
                    this.SendTransferReportDetail(this.transferReportDetail);
                    return;
                }

                this.receiveTransferReportDetailCmd = true;
            }
        }
        
        /// <summary>
        /// Items whose transfer was not fully successful, collected by AddToList; each build starts
        /// a new list, and it is null until the first build runs.
        /// </summary>
        private List<MigrationTool.Transfer.Core.CoreItemInfo> failedItemList;
        private void UnFinishedTransferItemStatus(DataMigration.Model.RecentFileTransferItemEx item)
        {
            item.IsAllSuccessful = false;
            item.Status = CoreItemStatus.IN_PROGRESS;
        }

        /// <summary>
        /// Matches the client's (category, ID) pairs against failedItemList, puts the matching
        /// items and every file item of their categories back in progress, and then either reports
        /// "Disconnected" if the context was cancelled or failed, or flags a retry session and
        /// shows the transfer page.
        /// </summary>
        public void OnReceiveCreateRetrySession(object args)
        {
            this.ResetPage();
            // Deserialized from the JSON text of args; an empty list is answered with
            // TRANSDATA_DMS_ERROR and nothing is changed.
            var uncompleteTransferItemList = JsonHelper.FromJson<List<MigrationTool.Transfer.Helper.Tuple<CoreCategoryType, string>>>(args.ToString());

            if (uncompleteTransferItemList.Count == 0)
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_DMS_ERROR, "unknown");
                return;
            }

            var model = ViewModelLocator.NewPCTransferEx;
            HashSet<CoreCategoryType> uncompleteItemTypes = new HashSet<CoreCategoryType>();
            // update failed type 
            foreach (var item in this.failedItemList)
            {
                foreach (var uncompleteItem in uncompleteTransferItemList)
                {
                    if (uncompleteItem.Item1 == item.Category && uncompleteItem.Item2 == item.ID)
                    {
                        uncompleteItemTypes.Add(item.Category);

                        item.UpdateNodeStatusWithoutNotify(CoreItemStatus.IN_PROGRESS, false);

                        TransferSessionBackupService.Instance.UpdateSessionItemStateAsync(item);
                        // Removing the pair and then breaking at once ends the enumeration of the
                        // changed list; the pair can then match no second failed item.
                        uncompleteTransferItemList.Remove(uncompleteItem);
                        break;
                    }
                }

                // Stops scanning failed items once every requested pair has been matched.
                if (0 == uncompleteTransferItemList.Count)
                {
                    break;
                }
            }

            // This is per category, not per item: one retried item in a category puts every file
            // item of that category back in progress.
            var allItemList = model.RecentFilesMgr.FetchFileItemList();
            foreach (var person in allItemList)
            {
                if (uncompleteItemTypes.Contains(person.Category))
                {
                    person.UpdateNodeStatusWithoutNotify(CoreItemStatus.IN_PROGRESS, false);
                }
                
            }

            // For a cancelled or download-failed context, items stay in progress, further
            // item-state cancellation is turned off, and the client is told the peer is
            // disconnected instead of starting the retry.
            if (model.ContextStatus == CoreContextStatus.Cancelled ||
                model.ContextStatus == CoreContextStatus.DownloadFailed)
            {
                DataMigration.Model.PublicData.Instance.CanCancelUpdateItemState = false;
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_ASKCANCEL_RESULT, "Disconnected");
                return;
            }

            // Only groups in a retried category that still hold files are marked unfinished.
            foreach (var recentItem in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
            {
                if (uncompleteItemTypes.Contains(recentItem.Category) && recentItem.Files.Count > 0)
                {
                    UnFinishedTransferItemStatus(recentItem);
                }
            }

            // SendTransferReportDetail later copies this flag into the end package.
            DataMigration.Model.PublicData.Instance.RetrySession = true;

            Page_NewPCTransfer.Instance.ShowPage();
        }

        /// <summary>
        /// A null summary, as before any build or after ResetPage, sends nothing.
        /// </summary>
        private void SendTransferReportSummary(TransferReportSummary transferReportSummary)
        {
            TransferReportSummary summary = transferReportSummary;
            if (summary == null)
            {
                return;
            }

            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_GET_TRANSFERREPORT_SUMMARY_REPLY,
                JsonHelper.ToJson(summary));
        }

        private void SendTransferReportDetail(TransferReportDetail transferReportDetail)
        {
            if (transferReportDetail == null)
            {
                return;
            }

            // Sends FileItemsSuccess and then FileItemsFailed in slices of 5000. Example with
            // 12000 items: the loop sends [0,5000) and [5000,10000); at start 10000 the test 7000
            // >= 10000 fails, and the remainder of 2000 goes out below. With exactly 10000, the
            // remainder is 0 and is skipped. An empty list sends no fragment. Each list reuses one
            // fragment created with its total; only FileItems changes between sends.
            int start = 0;
            int total = transferReportDetail.FileItemsSuccess.Count;
            int blockSize = 5000;

            TransferReportFragment fragment = TransferReportFragment.Create(true, total);
            while ((total - blockSize) >= start)
            {
                fragment.FileItems = transferReportDetail.FileItemsSuccess.GetRange(start, blockSize);

                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REPLY,
                    JsonHelper.ToJson(fragment));

                start += blockSize;
            }

            int remainCount = (total - start);
            if (remainCount > 0)
            {
                fragment.FileItems = transferReportDetail.FileItemsSuccess.GetRange(start, remainCount);
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REPLY,
                    JsonHelper.ToJson(fragment));
            }

            start = 0;
            total = transferReportDetail.FileItemsFailed.Count;
            fragment = TransferReportFragment.Create(false, total);
            while ((total - blockSize) >= start)
            {
                fragment.FileItems = transferReportDetail.FileItemsFailed.GetRange(start, blockSize);

                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REPLY,
                    JsonHelper.ToJson(fragment));

                start += blockSize;
            }

            remainCount = total - start;
            if (remainCount > 0)
            {
                fragment.FileItems = transferReportDetail.FileItemsFailed.GetRange(start, remainCount);
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REPLY,
                    JsonHelper.ToJson(fragment));
            }

            // The end package is always sent, even when both lists are empty, so the client has a
            // fixed end-of-stream marker.
            fragment = TransferReportFragment.Create(false, 0);
            fragment.IsEndPackage = true;
            fragment.IsFromRetrySession = DataMigration.Model.PublicData.Instance.RetrySession;
            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REPLY,
                JsonHelper.ToJson(fragment));
        }

        private void loadWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Replaced before the walk, so failed items from an earlier build don't carry over.
            this.failedItemList = new List<MigrationTool.Transfer.Core.CoreItemInfo>();

            TransferReportDetail detail = new TransferReportDetail();

            TransferReportSummary summary = new TransferReportSummary();

            // Summary
            // TotalTime
            summary.TotalTime = 0;

            // SettingCount
            summary.SettingCount = 0;

            // SuccessSettingCount
            summary.SuccessSettingCount = 0;

            // FailedSettingCount
            summary.FailedSettingCount = 0;

            // IECount
            summary.IECount = 0;

            var model = ViewModelLocator.NewPCTransferEx;
            foreach (var recentFile in model.RecentFilesMgr.RecentFiles)
            {
                summary.TotalFileSize += recentFile.TotalSize;

                foreach (var item in recentFile.Files.Values)
                {
                    var directory = item as MigrationTool.Transfer.Core.CoreDirectoryInfo;

                    // A directory entry adds its FileCount and is expanded from its Root into leaf
                    // items; any other entry counts as one file.
                    if (directory != null)
                    {
                        summary.TotalFileCount += directory.FileCount;
                        // Detail
                        this.ShowList(detail, new List<MigrationTool.Transfer.Core.CoreItemInfo>(new MigrationTool.Transfer.Core.CoreItemInfo[] { item.Root }), item.Category);
                    }
                    else
                    {

                        summary.TotalFileCount += 1;

                        // Detail 
                        AddToList(detail, item, item.Category);
                    }
                  
                }
            }

            // SuccessFileCount
            summary.SuccessFileCount = detail.FileItemsSuccess.Count;
            // FailedFileCount
            summary.FailedFileCount = detail.FileItemsFailed.Count;

            // Only the settings total is computed; the success, failed and IE counts stay zero.
            summary.SettingCount = model.SystemSettings.SystemSettings.Count();
            summary.SuccessSettingCount = 0;
            summary.FailedSettingCount = 0;
            summary.IECount = 0;

            // Publishing happens under operation_lock, so it is atomic with ResetPage and with the
            // request handlers' check of finishLoad.
            lock (operation_lock)
            {
                if (loadWork.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                this.finishLoad = true;

                this.transferReportDetail = detail;
                this.transferReportSummary = summary;

                // Each flag is cleared before sending, so a pending request is answered once.
                if (this.receiveTransferReportSummaryCmd)
                {
                    receiveTransferReportSummaryCmd = false;
                    this.SendTransferReportSummary(this.transferReportSummary);
                }

                if (this.receiveTransferReportDetailCmd)
                {
                    receiveTransferReportDetailCmd = false;
                    ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_GET_FILE_SIZE_INFO_REPLY, model.SettingsSize);  //Feedback settings size
                    this.SendTransferReportDetail(this.transferReportDetail);
                }
                    
            }
        }

        /// <summary>
        /// Non-empty directories are recursed into, and empty ones are reported as a single entry.
        /// An item typed Directory that is not a CoreDirectoryInfo is skipped.
        /// </summary>
        private void ShowList(TransferReportDetail reportDetail, IEnumerable<MigrationTool.Transfer.Core.CoreItemInfo> Files, CoreCategoryType category)
        {
            foreach (var item in Files)
            {
                if (item.Type == CoreItemType.Directory)
                {
                    var temp = item as MigrationTool.Transfer.Core.CoreDirectoryInfo;
                    if (temp != null)
                    {
                        if (temp.Children.Count() > 0)
                        {
                            // Get content.
                            this.ShowList(reportDetail, temp.Children, category);
                        }
                        else
                        {
                            // Shows directory.
                            this.AddToList(reportDetail, item, category);
                        }
                    }
                }
                else
                {
                    this.AddToList(reportDetail, item, category);
                }
            }
        }


        /// <summary>
        /// Also overwrites item.Category with the category passed in, so the item is changed as
        /// well as reported.
        /// </summary>
        private void AddToList(TransferReportDetail reportDetail, MigrationTool.Transfer.Core.CoreItemInfo item, CoreCategoryType category)
        {
            // Add to Detail
            FileTransferReportItem report = new FileTransferReportItem();

            if (item.RemoteLocalPath != null)
            {
                // Only the trailing name is removed, leaving the containing folder path.
                report.filePath_Old = RemoveTrailingName(item.RemoteLocalPath, item.Name);
            }

            item.Category = category;
            report.ID = item.ID;

            report.Category = item.Category;

            if (item.FullName != null)
            {
                report.filePath_New = RemoveTrailingName(item.FullName, item.Name);
            }

            report.filePath_Full = item.FullName;

          
            report.fileName = item.Name;

            report.size = item.Length;
            report.lastWriteTime = item.LastWriteTime;
            report.isFolder = item.Type == CoreItemType.Directory;
            // Old and new folders that differ, for example "C:\A\" against "D:\A\", get the first
            // color. Equal folders, including both null, get the second.
            if (report.filePath_New != report.filePath_Old)
            {
                report.newPathColor = "#0cb065";
            }
            else
            {
                report.newPathColor = "#666666";
            }

            // Failed items also go into failedItemList, which the retry and abort handlers use.
            if (item.IsAllSuccessful())
            {//success
                reportDetail.FileItemsSuccess.Add(report);
            }
            else
            { //failed
                report.ErrorType = item.TransferError;
                this.failedItemList.Add(item);
                reportDetail.FileItemsFailed.Add(report);
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive suffix removal: ("C:\Docs\a.txt", "a.txt") gives "C:\Docs\",
        /// keeping the trailing separator. A path that does not end with the name is returned
        /// unchanged.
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
        /// Command:TRANSDATA_ABORT_RETRY_REQUEST
        /// </summary>
        public void OnReceiveAbortRetryCommand(object param)
        {
            // Cancels the download, and then sets failed items whose status value is below
            // DOWNLOAD_FAILED to CANCELED.
            var viewModel = ViewModelLocator.NewPCTransferEx;
            viewModel.CancelDownloadCommand.Execute(null);

            foreach (var item in failedItemList)
            {
                if (item.Status < CoreItemStatus.DOWNLOAD_FAILED)
                {
                    item.Status = CoreItemStatus.CANCELED;

                }
            }

            // Every file item and every recent-file group is then marked DOWNLOAD_FAILED, after
            // which the client gets "ok".
            foreach (var item in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.FetchFileItemList())
            {
                item.Status = CoreItemStatus.DOWNLOAD_FAILED;
            }
            foreach (var item in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
            {
                item.Status = CoreItemStatus.DOWNLOAD_FAILED;
            }

            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TRANSDATA_ABORT_RETRY_RESULT, "ok");
        }
    }
}
