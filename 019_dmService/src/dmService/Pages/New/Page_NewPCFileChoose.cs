/*
 * Connects the file-selection view model to the named-pipe client. On show, the page registers
 * messenger handlers, subscribes to the view model's PropertyChanged, clears all check marks and
 * sends the current root file list over the pipe. Client requests (SelectFile, GetFileList,
 * CheckSpace, ChooseFinish) are passed on as view-model commands, and their results come back
 * later through the messenger handlers NewFileList and NewRootDriveSelectedFilesInfo, which reply
 * over the pipe. Once both the settings scan and the recent-files scan report Scanned, the root
 * list is sent again, followed by a scan-finished message saying whether to recover a session or
 * start a new one. HidePage drops the subscriptions and clears the last backup session.
 */
using DataMigration.Model;
using DataMigration.NamedPipeProtocol;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Helper;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities;
using GalaSoft.MvvmLight;

namespace dmService.Pages.New
{
    /// <summary>
    /// A singleton page whose instance is created lazily under the base class lock.
    /// </summary>
    public class Page_NewPCFileChoose : Page_Base
    {
        #region singlton
        private static Page_NewPCFileChoose instance;

        public static Page_NewPCFileChoose Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids the lock once the page exists, and
                // the inner test stops two threads that both passed the outer test from each
                // building a page.
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)  //判断是否已创建该对象的实例
                        {
                            instance = new Page_NewPCFileChoose();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion

        /// <summary>
        /// Clears the check mark on item, then recurses depth first through Children; a null
        /// Children ends that branch.
        /// </summary>
        private void UncheckFileListItem(FileList_Item item)
        {
            item.Checked = false;
            if (item.Children != null)
            {
                foreach (var child in item.Children)
                {
                    UncheckFileListItem(child);
                }
            }
        }

        /// <summary>
        /// Clears every top-level entry of the selection list; entries of the SingleFile category
        /// are not descended into, while other entries with children also go through
        /// UncheckFileListItem.
        /// </summary>
        private void UnCheckAll()
        {
            foreach (var item in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.FileListForSelection)
            {
                item.Checked = false;
                if (item.Category != CoreCategoryType.SingleFile && item.Children != null)
                {
                    foreach (var child in item.Children)
                    {
                        UncheckFileListItem(item);
                    }
                }
            }
        }

        /// <summary>
        /// Either scan may finish first and each raises its own "Scanned" notification, so both
        /// flags are tested every time; the result is true only when both are set.
        /// </summary>
        private bool IsScanFinished()
        {
            if (!ViewModelLocator.NewPCTransferEx.SystemSettings.Scanned)
            {
                return false;
            }

            if (!ViewModelLocator.NewPCTransferEx.RecentFilesMgr.Scanned)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on each "Scanned" notification but does nothing until both scans are done. The root
        /// list is sent before the scan-finished message, so the client already holds it when told
        /// the scan ended.
        /// </summary>
        private void OnReceiveScanEvent()
        {
            if (!IsScanFinished())
            {
                return;
            }
            RemoteFileSystemRoot();

            LogHelper.LogInfo("Report scanning finish state");

            //启动双击恢复流程
            var lastSessoin = PublicData.Instance.LastBackupSession;
            // A last backup session flagged IsRecover produces "RecoverSession"; a null session or
            // one without the flag produces "NewSession".
            if (lastSessoin != null && lastSessoin.IsRecover)
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.SendScanFinished, "RecoverSession");
            }    
            else
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.SendScanFinished, "NewSession");
            }
        }

        /// <summary>
        /// Only the "Scanned" property name leads anywhere; every other notification is ignored.
        /// </summary>
        private void transferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Scanned")
            {
                OnReceiveScanEvent();
            }

        }
        public override void ShowPage()
        {
            PublicData.Instance.IsCustomizeMigration = true;

            // These tokens and handlers must match the ones passed to the unregister calls in
            // ClosePage, or the handlers stay registered after the page closes.
            MigrationTool.Transfer.Helper.MvvmLightHelper.RegisterUniqueMessageHandler<FileList_Item>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_FileList", NewFileList);
            MigrationTool.Transfer.Helper.MvvmLightHelper.RegisterUniqueMessageHandler<List<RootDrivesSelectedFilesInfo>>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo", NewRootDriveSelectedFilesInfo);

            var model = ViewModelLocator.NewPCTransferEx;

            // Removing before adding leaves exactly one subscription when ShowPage runs again, so
            // scan events are not handled twice.
            model.PropertyChanged -= transferViewModel_PropertyChanged;
            model.PropertyChanged += transferViewModel_PropertyChanged;
            // The selection is cleared both through the view model's command and through the local
            // walk, so the page starts with nothing checked.
            model.UnCheckAllCommand.Execute(null);
            UnCheckAll();

            // Sends the root list straight away, possibly before the scans finish;
            // OnReceiveScanEvent sends it again once both are done.
            RemoteFileSystemRoot();

            base.ShowPage();
        }

        public override void HidePage()
        {
            // With the session cleared, a scan-finished report after the page is shown again says
            // "NewSession" unless a session is set anew.
            PublicData.Instance.LastBackupSession = null;
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= transferViewModel_PropertyChanged;
            // Unregisters the messenger handlers, so responses that arrive after the page is
            // hidden are no longer forwarded to the client.
            ClosePage();

            base.HidePage();
        }

        public override void ClosePage()
        {
            MvvmLightHelper.UnRegisterUniqueMessageHandler<FileList_Item>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_FileList", NewFileList);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<List<RootDrivesSelectedFilesInfo>>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo", NewRootDriveSelectedFilesInfo);
            base.ClosePage();
        }

        public void ChooseFinish()
        {
            // No reply is sent from here; the command runs inside the view model.
            ViewModelLocator.NewPCTransferEx.GetRecentFilesInfoCommand.Execute(null);
        }

        /// <summary>
        /// Answers a GetFileList request: only the ID is copied, and Children is serialized to JSON
        /// into Data_Children before the reply goes out as GetFileListResponse.
        /// </summary>
        public void NewFileList(DMigration.NamedPipeProtocol.FileList_Item responseitem)
        {

            FileList_ItemEx filecontent = new FileList_ItemEx();
            filecontent.ID = responseitem.ID;
            filecontent.Data_Children = DataMigration.Utilities.Helper.JsonHelper.ToJson(responseitem.Children);
            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.GetFileListResponse, filecontent);
        }

        /// <summary>
        /// Answers a CheckSpace request: the reply is "yes" only when SpaceChecker reports
        /// EnoughFreeSpace and "no" for any other result; without a checker instance no reply is
        /// sent.
        /// </summary>
        private void NewRootDriveSelectedFilesInfo(List<RootDrivesSelectedFilesInfo> infoList)
        {
            LogHelper.LogInfo("Get check space response");
            var checker = SpaceChecker.Instance;
            if (checker != null)
            {
                var result = checker.PerformCheck(infoList) == MigrationTool.Transfer.Helper.SpaceCheckResult.EnoughFreeSpace ? "yes" : "no";
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.CheckHDDSpaceResponse, result);
            }
        }

        public void SelectFile(FileList_Item item)
        {       
            ViewModelLocator.NewPCTransferEx.SelectFileCommand.Execute(item);
        }

        public void GetFileList(FileList_Item item)
        {
            ViewModelLocator.NewPCTransferEx.GetFileListCommand.Execute(item);
        }

        /// <summary>
        /// The size totals come back asynchronously through NewRootDriveSelectedFilesInfo, not as a
        /// return value; a null view model means nothing happens.
        /// </summary>
        public void CheckSpace()
        {
            NewPCTransferExViewModel model = ViewModelLocator.NewPCTransferEx;
            if (model != null)
            {
                model.GetRootDrivesSelectedFilesSizeCommand.Execute(null);
            }

        }

        /// <summary>
        /// Flattens one level, so the category entries themselves are not sent, only their
        /// children; for example, two categories with 3 and 2 children give a 5-item root list.
        /// </summary>
        public void RemoteFileSystemRoot()
        {
            var Children = ViewModelLocator.NewPCTransferEx.RecentFilesMgr.FileListForSelection;
            var Children_first = new ObservableCollection<FileList_Item>();
            foreach (var category in Children)
            {
                foreach (var child in category.Children)
                {
                    Children_first.Add(child);
                }
            }
            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.GetFileListRootResponse, Children_first);
        }
    }
}
