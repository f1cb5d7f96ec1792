/*
 * Builds a list of file categories for a transfer module from JSON command responses and passes
 * the results to a view model through messenger tokens. Two responses must both arrive: the
 * per-category info (NODE_RECENT_DOCDATAINFORMATION) and the top-level category list (a file-list
 * response with an empty ID). Whichever arrives second requests the first-level listing of every
 * category. Later file-list responses fill in node children, and once every category node has
 * children the module reports its item count and scanned state. During transfer, the item
 * callbacks find the matching category entry by category type and update its status, size and
 * progress. Reset clears the shared collections and both flags so the whole handshake starts over.
 */
using DMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceProcess;
using DataMigration.Model;
using System.ComponentModel;
using DataMigration.Model.CmdParam;
using MigrationTool.Transfer.Download;

#pragma warning disable 169
namespace DataMigration.ViewModel.Module
{
      /// <summary>
      /// One instance serves every category listed in Matched. Entries are keyed by ID when they
      /// are parsed, but transfer callbacks look them up by Category.
      /// </summary>
      public class LDMRecentFilesMgr : LDMModule
    {
        /// <summary>
        /// Sum of childcount over the entries parsed in the latest successful array; it is set back
        /// to 0 at the start of each parsed array and is not cleared by Reset.
        /// </summary>
        long m_selectedFileCount;
        #region PROPERTY

        /// <summary>
        /// One entry per category ID from the info response. The callbacks use First by Category,
        /// which throws when no entry has that category, and each callback catches that.
        /// </summary>
        ObservableCollection<RecentFileTransferItemEx> m_RecentFiles = new ObservableCollection<RecentFileTransferItemEx>();

        /// <summary>
        /// This single instance is kept for the module's lifetime; only its contents change through
        /// TransferringCoreItem, so bindings to TransferringItem keep the same object.
        /// </summary>
        RecentFileTransferringItemEx m_TransferringItem = new RecentFileTransferringItemEx();

        /// <summary>
        /// Top-level category nodes from the category list. Their Children are filled as file-list
        /// responses arrive, and ProcessRecentFilesScanned checks that every node has them.
        /// </summary>
        ObservableCollection<FileList_Item> m_FileListForSelection = new ObservableCollection<FileList_Item>();

        public LDMRecentFilesMgr(IMessenger messenger)
            : base(messenger)
        {
        }

      
        public ObservableCollection<RecentFileTransferItemEx> RecentFiles
        {
            get { return m_RecentFiles; }
            set
            {
                m_RecentFiles = value;
                RaisePropertyChanged("RecentFiles");
            }
        }

        public RecentFileTransferringItemEx TransferringItem
        {
            get { return m_TransferringItem; }
        }

        /// <summary>
        /// Write-only. Null clears the current item but leaves the last Category in place; either
        /// way, change notification is raised for TransferringItem.
        /// </summary>
        CoreItemInfo TransferringCoreItem
        {
            set
            {
                // Reset and the Success branch of OnItemStatusChanged both pass null, so Category
                // is copied only from a real item.
                if (value != null)
                {
                    m_TransferringItem.Category = value.Category;
                }
                m_TransferringItem.TransferringItem = value;
                RaisePropertyChanged(() => TransferringItem);
            }
        }

        public ObservableCollection<FileList_Item> FileListForSelection
        {
            get { return m_FileListForSelection; }
        }
		public long SelectedFileCount
        {
            get
            {
                return m_selectedFileCount;
            }
        }

        public bool CategoryNodeInfoHaveResponse
        {
            get { return categoryNodeInfoHaveResponse; }
        }

        public bool HadGotTopCategory
        {
            get { return hadGotTopCategory; }
        }
        
        ///使设置项可见
        private void GetFirstLevelDirectoryChildren()
        {
            FileList_Item item;
            // One request item per category entry, carrying its Category and ID, is sent through
            // the view model's file-list command. The replies come back later as
            // NODE_FILELIST_RESPONSE with a non-empty ID and are handled by PraseFileList.
            foreach (var rf in RecentFiles)
            {
                item = new FileList_Item();
                item.Category = rf.Category;
                item.ID = rf.ID;

                ViewModelLocator.NewPCTransferEx.GetFileListCommand.Execute(item);

            }
        }
        
        /// <summary>
        /// Handshake flags. Each response handler sets its own flag and checks the other one, so
        /// the first-level request is issued by whichever response comes second. Both flags are
        /// cleared in Reset.
        /// </summary>
        bool categoryNodeInfoHaveResponse = false;
        bool hadGotTopCategory = false;
        /// <summary>
        /// 2 NODE_RECENT_DOCDATAINFORMATION
        /// </summary>
        /// <param name="param"></param>
        void ProcessRecentFilesInfo(string param)
        {
            Logger.Debug("LDMRecentFilesMgr:ProcessRecentFilesInfo >>>{0}", param);
            // Parsing comes before the flag is set so that RecentFiles is already filled when
            // GetFirstLevelDirectoryChildren iterates it. If the category list is already in, the
            // request goes out immediately.
            ParseRecentFileItem(param);            

            ////a button (去掉此处的获取，使得当前可显示选项，不需要选择后再点击出现设置项)
            categoryNodeInfoHaveResponse = true;
            if (hadGotTopCategory)
            {
                GetFirstLevelDirectoryChildren();
            }
        }

        /// <summary>
        /// 6 NODE_RECENT_DOCUMENT_SCANNED
        /// </summary>
        void ProcessRecentFilesScanned()
        {
            Logger.Debug("LDMRecentFilesMgr:ProcessRecentFilesScanned.");

            // This is true only if every node has non-null Children; the first node without
            // children forces false and ends the loop. For example, with three nodes where the
            // second has no children yet, the method returns without reporting scanned.
            bool isAllNodeHaveGotChildren = false;
            if (m_FileListForSelection != null && m_FileListForSelection.Count > 0)
            {
                foreach (FileList_Item item in m_FileListForSelection)
                {
                    if(item.Children!=null)
                    {
                        isAllNodeHaveGotChildren = true;
                    }
                    else
                    {
                        isAllNodeHaveGotChildren = false;
                        break;
                    }
                }
            }
            else
            {
                 ///FileListForSelection has no element, it means that no node has response yet.
                return;
            }

            if (!isAllNodeHaveGotChildren)
            {
                /// not all node have got it's children, no need to send scan finished event
                return;
            }



            // ItemCount is the number of category entries, not the number of files. The count
            // token is sent before Scanned is set and before the scanned token is sent.
            ItemCount = m_RecentFiles.Count;
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_ItemCount");
            Scanned = true;
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");
            LogHelper.LogInfo("Receive scanning finish event from recent file scan");
            Logger.Debug("LDMRecentFilesMgr:OnCmdReceived >>>ItemCount:{0}", ItemCount);
        }

        /// <summary>
        /// Turns an array of JSON objects into file infos and sends the list, even when it is
        /// empty, on the root-drives token. Elements without "id" are skipped. A missing size or
        /// category_path_len becomes 0, a missing type becomes enum value 0, and a missing fullname
        /// becomes an empty string. A non-numeric size or an unknown type throws, which drops the
        /// whole list: the error is logged and nothing is sent.
        /// </summary>
        void ProcessRootDrivesSelectedFilesInfo(string filesJson)
        {
            List<RootDrivesSelectedFilesInfo> selfiles = new List<RootDrivesSelectedFilesInfo>();

            try
            {
                JArray json = JArray.Parse(filesJson);
                if (json.Type == JTokenType.Array)
                {
                    foreach (JToken item in json.Children())
                    {
                        if (item != null && item["id"] != null)
                        {
                            string id = item["id"].ToString();
                            RootDrivesSelectedFilesInfo fileInfo = new RootDrivesSelectedFilesInfo();
                            if (fileInfo != null)
                            {
                                if (item["id"] != null)
                                    fileInfo.ID = item["id"].ToString();
                                else
                                    Logger.Warn("file[id] is null");        
                                fileInfo.Size = (item["size"] != null ? Int64.Parse(item["size"].ToString()) : 0);
                                // Enum.Parse ignores case here, so "document" maps to
                                // CoreCategoryType.DOCUMENT, and a numeric string is accepted as
                                // the underlying value.
                                fileInfo.CategoryType = (CoreCategoryType)(item["type"] != null ?
                                   (CoreCategoryType)Enum.Parse(typeof(CoreCategoryType), item["type"].ToString(), true) : 0);
                                fileInfo.CategoryPathLength = (item["category_path_len"] != null ? Int32.Parse(item["category_path_len"].ToString()) : 0);
                                fileInfo.FullName = (item["fullname"] != null ? item["fullname"].ToString() : String.Empty);
                                selfiles.Add(fileInfo);
                            }
                        }
                    }

                    m_Messenger.Send<List<RootDrivesSelectedFilesInfo>>(selfiles, "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when processing root drives selected filesInfo :{0}", ex.Message);
            }
        }


        /// <summary>
        /// Parses in the same way as ProcessRootDrivesSelectedFilesInfo, but publishes the list on
        /// the check-space token instead.
        /// </summary>
        void ProcessSelectedFilesCheckSpace(string filesJson)
        {
            List<RootDrivesSelectedFilesInfo> selectedFiles = new List<RootDrivesSelectedFilesInfo>();

            try
            {
                JArray json = JArray.Parse(filesJson);
                if (json.Type == JTokenType.Array)
                {
                    foreach (JToken item in json.Children())
                    {
                        if (item != null && item["id"] != null)
                        {
                            string id = item["id"].ToString();
                            RootDrivesSelectedFilesInfo fileInfo = new RootDrivesSelectedFilesInfo();
                            if (fileInfo != null)
                            {
                                if (item["id"] != null)
                                    fileInfo.ID = item["id"].ToString();
                                else
                                    Logger.Warn("file[id] is null");
                                fileInfo.Size = (item["size"] != null ? Int64.Parse(item["size"].ToString()) : 0);
                                fileInfo.CategoryType = (CoreCategoryType)(item["type"] != null ?
                                   (CoreCategoryType)Enum.Parse(typeof(CoreCategoryType), item["type"].ToString(), true) : 0);
                                fileInfo.CategoryPathLength = (item["category_path_len"] != null ? Int32.Parse(item["category_path_len"].ToString()) : 0);
                                fileInfo.FullName = (item["fullname"] != null ? item["fullname"].ToString() : String.Empty);
                                selectedFiles.Add(fileInfo);
                            }
                        }
                    }

                    m_Messenger.Send<List<RootDrivesSelectedFilesInfo>>(selectedFiles, "Token_NewPCTransferViewModel_SelectedFilesCheckSpace");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when processing root drives selected filesInfo :{0}", ex.Message);
            }
        }


        /// <summary>
        /// When Children is null the previous node list is kept and nothing is sent. Otherwise the
        /// list is replaced, each node is sent on its own, and the scanned token follows without
        /// changing the Scanned property.
        /// </summary>
        private void ParseCategoryList(FileListResponse resp)
        {
            if (resp.Children == null)
            {
                return;
            }
            m_FileListForSelection.Clear();
            foreach (FileList_Item category in resp.Children)
            {
                m_FileListForSelection.Add(category);
                m_Messenger.Send<FileList_Item>(category, "Token_NewPCTransferViewModel_FileList");
            }

            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");
            DataMigration.Utilities.LogHelper.LogInfo("receive scanning finish event from Category List");
        }
        /// <summary>
        /// Depth-first search. The item itself is matched first, even if it is a file, and then
        /// only non-file children are searched. It returns the first match in child order, or null.
        /// </summary>
        private FileList_Item GetFolderItemInFileListByID(FileList_Item item, string id)
        {
            if (item.ID == id)
                return item;
            if (item.Children == null)
                return null;

            FileList_Item result = null;
            foreach (FileList_Item child in item.Children)
            {
                if (child.Type != CoreItemType.File)
                {
                    result = GetFolderItemInFileListByID(child, id);
                    if (result != null)
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the first top-level node with this category, or null if the category list has no
        /// such node.
        /// </summary>
        private FileList_Item GetCategoryItemByType(CoreCategoryType type)
        {
            foreach (FileList_Item item in m_FileListForSelection)
            {
                if (item.Category == type)
                    return item;
            }

            return null;
        }
        /// <summary>
        /// Handles three cases. A response for the category node itself replaces that node's
        /// children. A response for a deeper folder is found by searching the node's existing
        /// children, and the folder's children are replaced. A match that turns out to be a file is
        /// logged and sent unchanged.
        /// </summary>
        private void PraseFileList(FileListResponse resp)
        {
            var fileList = GetCategoryItemByType(resp.Category);
            if (fileList == null)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "LDMRecentFilesMgr.PraseFileList>>>The category({0} DOES NOT exist(ID={1}).", resp.Category, resp.ID);
                return;
            }

            if (fileList.ID == resp.ID)
            {
                fileList.Children = resp.Children;
                m_Messenger.Send<FileList_Item>(fileList, "Token_NewPCTransferViewModel_FileList");
                return;
            }

            // A deeper folder can only be found after the category's first-level listing has
            // filled its children.
            if (fileList.Children == null)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "LDMRecentFilesMgr.PraseFileList>>>The category({0} DOES NOT have files/folders(ID={1}.", resp.Category, resp.ID);
                return;
            }

            FileList_Item rootFolder = null;
            // The search stops at the first top-level child whose subtree contains the ID.
            foreach (FileList_Item item in fileList.Children)
            {
                rootFolder = GetFolderItemInFileListByID(item, resp.ID);

                if (rootFolder != null)
                {
                    if (rootFolder.Type == CoreItemType.Folder)
                        rootFolder.Children = resp.Children;
                    else
                        DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "LDMRecentFilesMgr.PraseFileList>>>The item({0}) is a file(Category={1}.", resp.ID, resp.Category);

                    m_Messenger.Send<FileList_Item>(rootFolder, "Token_NewPCTransferViewModel_FileList");
                    break;
                }
            }
        }
        private void ProcessFileListResponse(string param)
        {
            Logger.Debug(param);

            FileListResponse resp = FileListResponse.FromJson(param);
            if (resp == null)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "LDMRecentFilesMgr.ProcessFileListResponse>>>Response has error:\r\n{0}", param);
                return;
            }

            if (resp.Code != 0)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "LDMRecentFilesMgr.ProcessFileListResponse>>>Error:{0}", param);
                return;
            }

            // An empty ID marks the top-level category list; any other ID is a listing for one
            // node.
            if (string.IsNullOrEmpty(resp.ID))
            {
                ParseCategoryList(resp);
                hadGotTopCategory = true;
                if (categoryNodeInfoHaveResponse)
                {
                    GetFirstLevelDirectoryChildren();
                }
            }
            else
            { 
                PraseFileList(resp);           
                // Each node listing re-checks for completion while the info response is in and
                // scanning is not yet reported. This is what eventually raises the scanned state.
                if (categoryNodeInfoHaveResponse && !Scanned)
                {
                    ProcessRecentFilesScanned();
                }
            }
        }
        /// <summary>
        /// Failures are only logged; a successful response changes no state here.
        /// </summary>
        private void ProcessFileSelectResponse(string param)
        {
            FileSelectResponse resp = FileSelectResponse.FromJson(param);
            if (resp == null)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "LDMRecentFilesMgr.ProcessFileSelectResponse>>>Response has error:\r\n{0}", param);
                return;
            }

            if (resp.Code != 0)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "LDMRecentFilesMgr.ProcessFileSelectResponse>>>Response has error:\r\n{0}", param);
                return;
            }
        }
        
        #endregion

        #region OVERRIDEN METHODS
        /// <summary>
        /// this method is for destop recent file 
        /// </summary>
        /// <returns></returns>
        public virtual List<CoreItemInfo> FetchFileItemList()
        {
             List<CoreItemInfo> fileItems = new List<CoreItemInfo>();
             // Flattens the Files values of every category entry into one list, in collection
             // order. The collection is copied with ToList before it is iterated.
             m_RecentFiles.ToList().ForEach(delegate(RecentFileTransferItemEx transferItem)
             {
                 fileItems.AddRange(transferItem.Files.Values.ToList());
             });
             return fileItems;
        }

        /// <summary>
        /// The collections and flags are cleared before base.Reset, and the three tokens are sent
        /// afterwards, so receivers read the state as it is after the reset.
        /// </summary>
        public override void Reset()
        {
            m_RecentFiles.Clear();
            m_FileListForSelection.Clear();
            categoryNodeInfoHaveResponse = false;
            hadGotTopCategory = false;
            TransferringCoreItem = null;
            base.Reset();
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_ItemCount");
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Progress");
        }

        public override bool Matched(CoreItemInfo coreItem)
        {
            // Seven categories are accepted; every other category is rejected.
            switch (coreItem.Category)
            {
                case CoreCategoryType.DOCUMENT:
                case CoreCategoryType.PICTURE:
                case CoreCategoryType.AUDIO:
                case CoreCategoryType.VIDEO:
                case CoreCategoryType.INSTALLED_PROGRAM:
                case CoreCategoryType.E_BOOK:
                case CoreCategoryType.OTHER:
                    return true;
                default:
                    return false;
            }
        }

         /// <summary>
         /// call it in ProcessItemList 
         /// </summary>
         /// <param name="context"></param>
         /// <param name="coreItem"></param>
        public override void OnItemListReceived(CoreContext context, CoreItemInfo coreItem)
        {
            try
            {
                // When no entry has this category, First throws and the catch only logs. On
                // success the entry goes back to Waiting and TransferFinished is cleared, because
                // new items have arrived.
                RecentFileTransferItemEx cateItem = m_RecentFiles.First(c => c.Category == coreItem.Category);
                cateItem.Status = CoreItemStatus.Waiting;
                cateItem.AddItemInfo(coreItem);
                TransferFinished = false;
                LogHelper.Logger.Debug("RecentFileTransferItemEx receive item: {0}", cateItem.Category);
            }
            catch
            {
                DataMigration.Utilities.LogHelper.LogError(LDMModule.Logger, "LDMRecentFilesMgr:OnItemListReceived >>>The category DOES NOT exist in list: id={0}, name={1}, category={2}", coreItem.ID, coreItem.FullName, coreItem.Category);
            }
        }

        public override void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
            RecentFileTransferItemEx cateItem = null;
            try
            {
                // Directory items carry the status of a whole category. Other items only update
                // the transferring display, and only while their status is Transferring.
                if (coreItem is CoreDirectoryInfo)
                {
                    cateItem = m_RecentFiles.First(c => c.Category == coreItem.Category);
                    cateItem.UpdateStatus(coreItem);

                    if (cateItem.Status == CoreItemStatus.Transferring)
                    {
                        m_Messenger.Send<TransferItemEx>(cateItem, "Token_NewPCTransferViewModel_TransferringItem");
                    }
                    else if (cateItem.Status == CoreItemStatus.Success)
                    {
                        // A finished category clears the current item, counts one step of progress
                        // and notifies the view.
                        TransferringCoreItem = null;
                        m_Messenger.Send<TransferItemEx>(cateItem, "Token_NewPCTransferViewModel_TransferringItem");
                        Progresss++;
                        m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Progress");
                    }
                }
                else if (coreItem.Status == CoreItemStatus.Transferring)
                {
                    TransferringCoreItem = coreItem;
                }
            }
            catch
            {
                // A null cateItem means the failure happened before the lookup succeeded, for
                // example when no entry has this category, and in that case the download is
                // cancelled.
                if (cateItem == null)
                {
                    //有类型不匹配，导致空的cateItem
                    DownloadManager.Instance.CancelAsync();
                }
                DataMigration.Utilities.LogHelper.LogError(LogHelper.Logger, "LDMRecentFilesMgr:OnItemStatusChanged >>>The category DOES NOT exist in list: id={0}, name={1}, category={2}", coreItem.ID, coreItem.FullName, coreItem.Category);
            }
        }

        public override void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
            RecentFileTransferItemEx cateItem = null;
            try
            {
                // With no category entries at all, byte updates cannot be mapped to anything, so
                // the download is cancelled.
                if (m_RecentFiles.Count == 0)
                {
                    DownloadManager.Instance.CancelAsync();
                    Logger.Debug("ldmrecentfilesmgr:onitembytestransferredupdated >>>the category does not exist in list: id={0}, name={1}, category={2}, size={3}", coreItem.ID, coreItem.FullName, coreItem.Category, size);
                    return;
                }
                // An unmatched category throws here, and the empty catch drops the update without
                // logging.
                cateItem = m_RecentFiles.First(c => c.Category == coreItem.Category);
                cateItem.UpdateTransferSize(coreItem, size);
                m_Messenger.Send<TransferItemEx>(cateItem, "Token_NewPCTransferViewModel_TransferringItem");
            }
            catch
            {

            }
        }
        #endregion

        #region Private methods

        bool CheckIsAllFinished()
        {
            // Entries with a total size of 0 count as finished even when they are not Success.
            // With an empty collection, All returns true.
            return m_RecentFiles.All(child => child.Status == CoreItemStatus.Success || child.TotalSize == 0);
        }

        bool CheckIfAllFinishedBeforeTransfer()
        {
            // Unlike CheckIsAllFinished, this requires Success on every entry; an empty collection
            // still yields true.
            return m_RecentFiles.All(child => child.Status == CoreItemStatus.Success);
        }

        public bool IsAllSuccessful()
        {
            // Delegates to each entry's IsAllSuccessful and is true when there are no entries.
            return m_RecentFiles.All(child => child.IsAllSuccessful);
        }

        /// <summary>
        /// Linear search by ID; returns null when no entry matches.
        /// </summary>
        RecentFileTransferItemEx GetRecentFileTransferItemExByID(string id)
        {
            foreach (RecentFileTransferItemEx transferinfo in m_RecentFiles)
            {
                if (transferinfo.ID == id)
                {
                    return transferinfo;
                }
            }
            return null;
        }

        /// <summary>
        /// New IDs need id, size, type and childcount. If one is missing, the exception ends the
        /// loop and is logged, but entries added earlier stay. For an ID that already exists, size
        /// is optional, and the status is recomputed from childcount. Example: elements with
        /// childcount 5 and 0 give a count of 5, and the second element becomes Success.
        /// </summary>
        void ParseRecentFileItem(string filesJson)
        {
            Logger.Debug("DebugMark ParseRecentFileItem entry : {0}", filesJson);
            try
            {
                JArray json = JArray.Parse(filesJson);
                if(json.Type == JTokenType.Array)
                {
                    // The count is reset only once the text has parsed as an array, so malformed
                    // input leaves the previous count in place.
                    m_selectedFileCount = 0;
                    foreach (JToken item in json.Children())
                    {
                        if (item != null && item["id"] != null)
                        {
                            string id = item["id"].ToString();
                            RecentFileTransferItemEx transferinfo = GetRecentFileTransferItemExByID(id);
                            if (transferinfo == null)
                            {
                                Logger.Debug("DebugMark ParseRecentFileItem entry : item null");
                                transferinfo = new RecentFileTransferItemEx();
                                transferinfo.ID = item["id"].ToString();
                                transferinfo.TotalSize = Int64.Parse(item["size"].ToString());
                                transferinfo.Category = (CoreCategoryType)Enum.Parse(typeof(CoreCategoryType), item["type"].ToString(), true);
                                transferinfo.IsChecked = true;
                                // The icon path uses the enum name; DOCUMENT, for instance, gives
                                // icon_DOCUMENT.png.
                                transferinfo.Icon = String.Format("/Views/Skins/newImg/icon_{0}.png", transferinfo.Category);
                                long fileCount = Int64.Parse(item["childcount"].ToString());
                                // A category with no files starts as Success, so the completion
                                // checks treat it as already done.
                                if (fileCount == 0)
                                {
                                    transferinfo.Status = CoreItemStatus.Success;
                                }
                                m_RecentFiles.Add(transferinfo);
                                m_selectedFileCount += fileCount;
                            }
                            else
                            {
                                long fileCount = 0;
                                if (item["size"] != null)
                                {
                                    transferinfo.TotalSize = Int64.Parse(item["size"].ToString());
                                }
                                // The assignment inside the condition runs only when childcount is
                                // present, because of short-circuiting. A missing or zero count
                                // means Success, and any other count means Pending, which is added
                                // to the total.
                                if (item["childcount"] == null || (fileCount = Int64.Parse(item["childcount"].ToString())) == 0)
                                {
                                    transferinfo.Status = CoreItemStatus.Success;
                                }
                                else
                                {
                                    transferinfo.Status = CoreItemStatus.Pending;
                                    m_selectedFileCount += fileCount;
                                }
                                Logger.Debug("DebugMark ParseRecentFileItem entry : item not null Category[{0}] size[{1}] status[{2}]", transferinfo.Category.ToString(), transferinfo.TotalSize, transferinfo.Status.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when parsing recent file item :{0}", ex.Message);
            }
        }
        #endregion

        ///Category Node List
        //文件类别（文档、图片、音频、视频、电子书、已安装程序、其他)

        /// <summary>
        /// Process the command response received from Recent data App(EvritraTransferApp.dll).
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd"></param>
        /// <param name="param"></param>
        public override bool OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            // Each handler runs synchronously on the calling thread. The method returns true for
            // the five handled commands and false for any other command.
            bool ret = true;

            switch ((TransferCmd)cmd)
            {
                case TransferCmd.NODE_RECENT_DOCDATAINFORMATION:
                    ProcessRecentFilesInfo(param);
                    break;
                case TransferCmd.NOTIFY_USER_SELECTED_DRIVES_FILES_INFO:
                     ProcessRootDrivesSelectedFilesInfo(param);
                    break;
                case TransferCmd.NOTIFY_USER_SELECTED_FILES_CHECK_SPACE:
                     ProcessSelectedFilesCheckSpace(param);
                    break;
                case TransferCmd.NODE_FILELIST_RESPONSE:
                    ProcessFileListResponse(param);
                    break;
                case TransferCmd.NODE_FILE_SELECT_RESPONSE:
                    ProcessFileSelectResponse(param);
                    break;
                default:
                    ret = false;
                    break;
            }

            return ret;
        }
    }
}
