/*
 * Backs the USB transfer selection screen. Refresh asks the pipe server for the local file
 * hierarchy, and the pipe handler turns the JSON reply into a tree of TreeViewFileItem nodes with
 * parent links and file counts. Each node reports check changes to ItemChecked, which totals the
 * checked files and size and keeps the tri-state QuickAccess box in step with the six user-folder
 * nodes that InitQuickAccess picks out of the roots. The same handler reads USB device lists and
 * raises disconnect or reconnect events for the selected drive. Password commands check an
 * optional six-digit code and its confirmation, and set the textbox status strings.
 */
using CommonModel.Models;
using DataMigration.Helper;
using DataMigration.Model;
using DataMigration.Model.USB;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight.Command;
using MigrationPipe;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;

namespace DataMigration.ViewModel.USB
{
    class TreeSelectVM : INotifyPropertyChanged
    {
        private List<TreeViewFileItem> _roots;
        private long _checkedFileCount;
        private long _checkedSize;
        private bool _isShowLoading;
        private bool _isShowLoadingDetail;
        private long _loadItemCount;
        private bool _isEnableMigrationButton;
        private bool _isShowSetPassword;
        private SecureString _password;
        private SecureString _reEnterPassword;
        private bool _isVaildPassword;
        private bool _isVaildPattern;
        private string _passwordTextboxStatus;
        private string _reEnterPasswordTextboxStatus;
        private bool _isPasswordMatch;
        private bool _isDisplayPassword;
        private bool _isDisplayReEnterPassword;
        /// <summary>
        /// Backing fields for commands that are built on first access, so each getter always
        /// returns the same RelayCommand instance.
        /// </summary>
        private RelayCommand initData;
        private RelayCommand initPasswordData;
        private RelayCommand checkIsVaildPassword;
        private RelayCommand checkIsVaildPattern;
        private RelayCommand checkIsPasswordMatch;

        public TreeSelectVM()
        {
        }

        #region INotifyPropertyChanged and Action
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event Action LoadTreeviewComplete;
        #endregion

        #region LoadTreeCompleteNofity
        /// <summary>
        /// 是否加载了树的数据
        /// </summary>
        public bool IsLoaded;
        #endregion


        #region Properties
        public List<TreeViewFileItem> Roots
        {
            get
            {
                return _roots ?? (_roots = new List<TreeViewFileItem>());
            }
            set
            {
                _roots = value;
                OnPropertyChanged("Roots");
            }
        }

        public long CheckedFileCount
        {
            get { return _checkedFileCount; }
            set
            {
                _checkedFileCount = value;
                OnPropertyChanged("CheckedFileCount");
            }
        }

        public long CheckedSize
        {
            get { return _checkedSize; }
            set
            {
                _checkedSize = value;
                OnPropertyChanged("CheckedSize");
            }
        }

        public bool IsShowLoading
        {
            get { return _isShowLoading; }
            set
            {
                _isShowLoading = value;
                OnPropertyChanged("IsShowLoading");
            }
        }

        public bool IsShowLoadingDetail
        {
            get { return _isShowLoadingDetail; }
            set
            {
                _isShowLoadingDetail = value;
                OnPropertyChanged("IsShowLoadingDetail");
            }
        }

        public long LoadItemCount
        {
            get { return _loadItemCount; }
            set
            {
                _loadItemCount = value;
                OnPropertyChanged("LoadItemCount");
            }
        }

        public bool IsEnableMigrationButton
        {
            get { return _isEnableMigrationButton; }
            set
            {
                _isEnableMigrationButton = value;
                OnPropertyChanged("IsEnableMigrationButton");
            }
        }

        public bool IsShowSetPassword 
        { 
            get { return _isShowSetPassword; }
            set
            { 
                _isShowSetPassword = value; 
                OnPropertyChanged("IsShowSetPassword");
            }
        }

        /// <summary>
        /// Assigning a new password sets both validity flags back to true, so an earlier warning
        /// disappears while the user types; the real checks run only when CheckIsVaildPassword or
        /// CheckIsVaildPattern executes.
        /// </summary>
        public SecureString Password 
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
                IsVaildPassword = true;
                IsVaildPattern = true;
            }
        }

        /// <summary>
        /// A new confirmation value clears the mismatch warning until CheckIsPasswordMatch runs
        /// again.
        /// </summary>
        public SecureString ReEnterPassword
        {
            get { return _reEnterPassword; }
            set
            {
                _reEnterPassword = value;
                OnPropertyChanged("ReEnterPassword");
                IsPasswordMatch = true;
            }
        }

        /// <summary>
        /// Both this flag and IsVaildPattern write PasswordTextboxStatus, so the textbox shows
        /// whichever was set last; CheckIsVaildPassword sets this one first and, when it is true,
        /// runs the pattern check, whose result then decides the status.
        /// </summary>
        public bool IsVaildPassword
        {
            get { return _isVaildPassword; }
            set 
            { 
                _isVaildPassword = value;
                OnPropertyChanged("IsVaildPassword");
                PasswordTextboxStatus = _isVaildPassword ? "Default" : "Warn";
            }
        }

        public bool IsVaildPattern
        {
            get { return _isVaildPattern; }
            set
            {
                _isVaildPattern = value;
                OnPropertyChanged("IsVaildPattern");
                PasswordTextboxStatus = _isVaildPattern ? "Default" : "Warn";
            }
        }

        public string PasswordTextboxStatus
        {
            get { return _passwordTextboxStatus; }
            set 
            { 
                _passwordTextboxStatus = value; 
                OnPropertyChanged("PasswordTextboxStatus");
            }
        }

        public string ReEnterPasswordTextboxStatus
        {
            get { return _reEnterPasswordTextboxStatus; }
            set
            {
                _reEnterPasswordTextboxStatus = value;
                OnPropertyChanged("ReEnterPasswordTextboxStatus");
            }
        }

        /// <summary>
        /// Drives ReEnterPasswordTextboxStatus: "Warn" when false, "Default" when true.
        /// </summary>
        public bool IsPasswordMatch
        {
            get { return _isPasswordMatch; }
            set
            {
                _isPasswordMatch = value;
                OnPropertyChanged("IsPasswordMatch");
                ReEnterPasswordTextboxStatus = _isPasswordMatch ? "Default" : "Warn";
            }
        }

        public bool IsDisplayPassword
        {
            get { return _isDisplayPassword; }
            set
            {
                _isDisplayPassword = value;
                OnPropertyChanged("IsDisplayPassword");
            }
        }

        public bool IsDisplayReEnterPassword
        {
            get { return _isDisplayReEnterPassword; }
            set
            {
                _isDisplayReEnterPassword = value;
                OnPropertyChanged("IsDisplayReEnterPassword");
            }
        }
        #endregion Properties

        #region Commands

        /// <summary>
        /// Resets the screen for a new visit: shows the loading overlay without the item count,
        /// disables the migration button, hides the password panel and clears both password fields.
        /// </summary>
        public RelayCommand InitData
        {
            get
            {
                return initData ?? (initData = new RelayCommand(
                    () => 
                    {
                        IsShowLoading = true;
                        IsShowLoadingDetail = false;
                        LoadItemCount = 0;
                        IsEnableMigrationButton = false;
                        // Writes the backing field directly, so clearing the disconnected flag
                        // here raises neither device event and ignores the unfinished-session rule
                        // in the property setter.
                        _currentSelectedUSBDeviceDisconnected = false;
                        IsShowSetPassword = false;
                        InitPasswordData.Execute(null);
                    }));
            }
        }

        public RelayCommand InitPasswordData
        {
            get
            {
                return initPasswordData ?? (initPasswordData = new RelayCommand(
                    () =>
                    {
                        // Setting the two passwords to null already resets the validity flags
                        // through their setters; the assignments below also put both status
                        // strings back to "Default" and hide the plain text of both fields.
                        Password = null;
                        ReEnterPassword = null;
                        IsVaildPassword = true;
                        IsVaildPattern = true;
                        PasswordTextboxStatus = "Default";
                        ReEnterPasswordTextboxStatus = "Default";
                        IsPasswordMatch = true;
                        IsDisplayPassword = false;
                        IsDisplayReEnterPassword = false;
                    }));
            }
        }

        public RelayCommand CheckIsVaildPassword
        {
            get
            {
                return checkIsVaildPassword ?? (checkIsVaildPassword = new RelayCommand(
                    () => 
                    {
                        // An empty entry counts as valid, which keeps the password optional;
                        // anything else must be exactly six ASCII digits, so "12345" or "12a456"
                        // fails.
                        string pw = SecureStringHelper.GetPlainStringFromSecureString(Password);
                        if (string.IsNullOrEmpty(pw))
                        {
                            IsVaildPassword = true;
                        }
                        else
                        {
                            IsVaildPassword = Regex.IsMatch(pw, "^([0-9]{6})$");
                        }
                        // Releases the plain-text copy once the format check is done.
                        SecureStringHelper.DestroyPlainString(pw);

                        // The weak-pattern check runs only after the format passes, so a wrongly
                        // formatted code is never also judged on its digits.
                        if (IsVaildPassword)
                        {
                            CheckIsVaildPattern.Execute(null);
                        }
                    }));
            }
        }

        public RelayCommand CheckIsVaildPattern
        {
            get
            {
                return checkIsVaildPattern ?? (checkIsVaildPattern = new RelayCommand(
                    () => 
                    {
                        string pw = SecureStringHelper.GetPlainStringFromSecureString(Password);
                        if (string.IsNullOrEmpty(pw))
                        {
                            IsVaildPattern = true;
                        }
                        else
                        {
                            // Rejects three kinds of weak codes: six digits each one higher than
                            // the last (123456 or 012345), six digits each one lower (987654), and
                            // any digit repeated three times in a row anywhere (120003). A code
                            // such as 135790 passes all three tests. Each lookbehind, such as
                            // (?<=3)4, ties a digit to the one before it.
                            IsVaildPattern = !Regex.IsMatch(pw, "^\\d(?:(?<=0)1|(?<=1)2|(?<=2)3|(?<=3)4|(?<=4)5|(?<=5)6|(?<=6)7|(?<=7)8|(?<=8)9){5}$")
                                && !Regex.IsMatch(pw, "^\\d(?:(?<=9)8|(?<=8)7|(?<=7)6|(?<=6)5|(?<=5)4|(?<=4)3|(?<=3)2|(?<=2)1|(?<=1)0){5}$")
                                && !Regex.IsMatch(pw, "^(\\d)*(\\d)\\2{2}(\\d)*$");
                        }
                    }));
            }
        }

        public RelayCommand CheckIsPasswordMatch
        {
            get
            {
                return checkIsPasswordMatch ?? (checkIsPasswordMatch = new RelayCommand(
                    () =>
                    {
                        string pw = SecureStringHelper.GetPlainStringFromSecureString(Password);
                        string rpw = SecureStringHelper.GetPlainStringFromSecureString(ReEnterPassword);
                        // A mismatch is flagged only when both entries are non-empty, the first
                        // entry passed the format check, and the two strings differ. An empty
                        // confirmation or an invalid first password never shows the mismatch
                        // warning.
                        if (string.Empty != pw && string.Empty != rpw && IsVaildPassword && 0 != string.Compare(pw, rpw))
                        {
                            IsPasswordMatch = false;
                        }
                        else 
                        {
                            IsPasswordMatch = true;
                        }
                    }));
            }
        }

        #endregion Commands

        #region Private Properties
        /// <summary>
        /// Whether the selected USB drive was missing from the last device list; every write except
        /// the one in InitData goes through CurrentSelectedUSBDeviceDisconnected.
        /// </summary>
        private bool _currentSelectedUSBDeviceDisconnected;
        #endregion

        #region Public Method

        /// <summary>
        /// On a repeat visit it keeps the loaded tree, unchecks and collapses every root and
        /// reselects the first one. Otherwise it clears the tree and totals and requests the local
        /// files again. In both cases CheckedFilesChanged listeners receive the current totals.
        /// </summary>
        public void Refresh()
        {
            if (IsLoaded)
            {
                Roots.ForEach(t =>
 {
     t.IsChecked = false;
     t.IsExpanded = false;
 });
                if (Roots.Count > 0) { Roots[0].IsSelected = true; }
                // Setting false unchecks all six shortcut nodes only if QuickAccess was not
                // already false; the setter returns early otherwise.
                QuickAccess = false;
            }
            else
            {
                Roots = null;
                CheckedFileCount = 0;
                CheckedSize = 0;
                QuickAccess = false;
            }
            if (CheckedFilesChanged != null) { CheckedFilesChanged(CheckedFileCount, CheckedSize); }

            if (!IsLoaded)
            {
                // Removing the handler before adding it keeps repeated unloaded Refresh calls from
                // stacking duplicate handlers.
                PublicData.Instance.namedPipeClient.OnReceiveMessage -= NamedPipeClient_OnReceiveMessage;
                PublicData.Instance.namedPipeClient.OnReceiveMessage += NamedPipeClient_OnReceiveMessage;
                // The tree arrives later as a LocalFilesLoaded message, which
                // NamedPipeClient_OnReceiveMessage handles.
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.LoadLocalFiles, null);
            }
        }

        #endregion

        #region Pipe Message

        /// <summary>
        /// Reacts to only three message types and ignores the rest; LocalFilesLoadingCount carries
        /// a JSON number that becomes the progress count shown while loading.
        /// </summary>
        void NamedPipeClient_OnReceiveMessage(int type, object message)
        {
            switch ((TransDataType)type)
            {
                case TransDataType.LocalFilesLoaded:
                    ProcessLocalFiles((string)message);
                    break;
                case TransDataType.LocalFilesLoadingCount:
                    LoadItemCount = JsonHelper.FromJson<long>((string)message);
                    break;
                case TransDataType.USBDevicesUpdated:
                    OnUSBDevicesUpdated(message as string);
                    break;
            }
        }

        #region device changed
        /// <summary>
        /// 如果当前USB设备断开之后重新连接，就会触发这个事件，主窗体据此决定是否显示Warning窗口
        /// </summary>
        public event Action CurrentSelectedDeviceDisconnected;
        /// <summary>
        /// Raised when the selected drive shows up again after it was reported missing.
        /// </summary>
        public event Action CurrentSelectedDeviceReconnected;

        /// <summary>
        /// Raises an event only on a real change and only while no unfinished USB transfer session
        /// exists: false to true raises CurrentSelectedDeviceDisconnected, and true to false raises
        /// CurrentSelectedDeviceReconnected. BeginInvoke starts the handler on a thread-pool
        /// thread, so the setter does not wait for it. While a session is unfinished, the flag
        /// itself also stays unchanged.
        /// </summary>
        public bool CurrentSelectedUSBDeviceDisconnected
        {
            get
            {
                return _currentSelectedUSBDeviceDisconnected;
            }

            private set
            {
                if (PublicData.Instance.unfinishedUSBTransferSession == null)
                {
                    if (_currentSelectedUSBDeviceDisconnected != value)
                    {
                        // The old value shows which way the change goes, so it is tested before
                        // the field is overwritten.
                        if (_currentSelectedUSBDeviceDisconnected)
                        {
                            CurrentSelectedDeviceReconnected?.BeginInvoke(null, null);
                        }
                        else
                        {
                            CurrentSelectedDeviceDisconnected?.BeginInvoke(null, null);
                        }

                        _currentSelectedUSBDeviceDisconnected = value;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing until a drive has been chosen. The chosen drive counts as present when some
        /// entry in the new list matches its Name, VolumeLabel and TotalSize; the stored Guid is
        /// then copied from that entry. A null parse result is treated as the drive being gone.
        /// </summary>
        private void OnUSBDevicesUpdated(string message)
        {
            if (PublicData.Instance.currentSelectedUSBDeviceInfo != null)
            {
                bool _USBDisconnect = true;
                List<USBDeviceInfo> usbDevice = JsonHelper.FromJson<List<USBDeviceInfo>>(message);
                if (usbDevice != null)
                {
                    foreach (var item in usbDevice)
                    {
                        if (PublicData.Instance.currentSelectedUSBDeviceInfo.Name == item.Name
                        && PublicData.Instance.currentSelectedUSBDeviceInfo.VolumeLabel == item.VolumeLabel
                        && PublicData.Instance.currentSelectedUSBDeviceInfo.TotalSize == item.TotalSize)
                        {
                            PublicData.Instance.currentSelectedUSBDeviceInfo.Guid = item.Guid;
                            _USBDisconnect = false;
                        }
                    }
                    if (_USBDisconnect)
                    {
                        CurrentSelectedUSBDeviceDisconnected = true;
                    }
                    else
                    {
                        CurrentSelectedUSBDeviceDisconnected = false;
                    }
                }
                else
                {
                    CurrentSelectedUSBDeviceDisconnected = true;
                }
            }
        }

        #endregion

        /// <summary>
        /// Parses the hierarchy, builds the tree, selects the first root, publishes it as Roots and
        /// locates the shortcut nodes. Only after that does it raise LoadTreeviewComplete, so
        /// listeners see the shortcut nodes already set. Any exception is logged, and the loading
        /// overlay then stays visible.
        /// </summary>
        private void ProcessLocalFiles(string message)
        {
            try
            {
                LogHelper.Logger.Info("UI received local files");
                List<HierarchicalFileItem> filelist =JsonHelper.FromJson<List<HierarchicalFileItem>>(message);
                LogHelper.Logger.Info("UI parse local files json list complete");

                List<TreeViewFileItem> items = new List<TreeViewFileItem>();
                BuildTreeItem(filelist, items);
                LogHelper.Logger.Info("build ui tree complete");

                if (items.Count > 0) { items[0].IsSelected = true; }

                Roots = items;

                // Must follow the Roots assignment, because InitQuickAccess scans Roots.
                InitQuickAccess();

                if (LoadTreeviewComplete != null) LoadTreeviewComplete();
                IsShowLoading = false;
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error("TreeSelectVM:ProcessLocalFiles Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Recursively copies the parsed hierarchy into TreeViewFileItem nodes and wires each
        /// node's check callback to ItemChecked. It sets Parent links and FileCount from the leaves
        /// upward. A file counts 1, an empty Folder counts 1, and a node adds its children's
        /// counts, so a folder with two files and one empty subfolder gains 1 + 1 + 1 = 3. A
        /// category with no children gets no count of its own.
        /// </summary>
        private void BuildTreeItem(List<HierarchicalFileItem> filelist, List<TreeViewFileItem> treeitem)
        {
            // A null or empty child list leaves the target list untouched, which ends the
            // recursion at leaves.
            if (filelist == null || filelist.Count == 0)
            { 
                return; 
            }

            if (treeitem == null) { treeitem = new List<TreeViewFileItem>(); }
            treeitem.Clear();

            foreach (var item in filelist)
            {
                TreeViewFileItem titem = new TreeViewFileItem(item);
                
                titem.TreeviewItemIsCheckChanged = this.ItemChecked;

                if (titem.Type == CoreItemType.File)
                {
                    titem.FileCount = 1;
                }

                // Children are built before the loop below sums their counts, so each child's
                // FileCount is already final when it is added.
                BuildTreeItem(item.Children, titem.Children);

                if (titem.Type == CoreItemType.Folder && titem.Children.Count == 0)
                {
                    titem.FileCount = 1;
                }


                foreach (var child in titem.Children)
                {
                    child.Parent = titem;
                    titem.FileCount += child.FileCount;
                }

                treeitem.Add(titem);
            }
        }

        #endregion


        #region Helper Method
        public event Action<long, long> CheckedFilesChanged;
        /// <summary>
        /// Recomputes the totals from the roots on every check change instead of adjusting them, so
        /// they stay right however many nodes one click changes. A null item refreshes only the
        /// totals.
        /// </summary>
        private void ItemChecked(TreeViewFileItem item, bool? isChecked)
        {
            CheckedFileCount = Roots.Sum(i => i.CheckedFileCount);
            CheckedSize = Roots.Sum(i => i.CheckedSize);
            if (CheckedFilesChanged != null) CheckedFilesChanged(CheckedFileCount, CheckedSize);

            if (item == null) { return; }

            // Only a change on one of the six shortcut categories can alter the QuickAccess state.
            if (item.CategoryType == CoreCategoryType.Desktop ||
                item.CategoryType == CoreCategoryType.Documents ||
                item.CategoryType == CoreCategoryType.Downloads ||
                item.CategoryType == CoreCategoryType.Music ||
                item.CategoryType == CoreCategoryType.Pictures ||
                item.CategoryType == CoreCategoryType.Videos)
            {
                VerifyQuickAccessStatus();
            }

        }

        /// <summary>
        /// Sets QuickAccess to false when all six shortcut nodes are unchecked, to true when all
        /// are checked, and to null for any mix or a partly checked node. It writes the backing
        /// field directly, because the public setter would push the value back onto all six nodes.
        /// All six nodes must already have been assigned by InitQuickAccess.
        /// </summary>
        private void VerifyQuickAccessStatus()
        {
            if (DesktopTreeNode.IsChecked == false &&
                DocumentTreeNode.IsChecked == false &&
                PicturesTreeNode.IsChecked == false &&
                VideosTreeNode.IsChecked == false &&
                MusicTreeNode.IsChecked == false &&
                DownloadsTreeNode.IsChecked == false)
            {
                _quickAccess = false;
            }
            else if (DesktopTreeNode.IsChecked == true &&
            DocumentTreeNode.IsChecked == true &&
            PicturesTreeNode.IsChecked == true &&
            VideosTreeNode.IsChecked == true &&
            MusicTreeNode.IsChecked == true &&
            DownloadsTreeNode.IsChecked == true)
            {
                _quickAccess = true;
            }
            else
            {
                _quickAccess = null;
            }
            OnPropertyChanged("QuickAccess");
        }

        /// <summary>
        /// Returns the IDs to transfer, or null if the walk throws; an empty list means nothing is
        /// checked.
        /// </summary>
        public List<string> GetCheckdItemIds()
        {
            
            try
            {
                List<string> itemIds = new List<string>();
                foreach (var item in Roots)
                {
                    TraverseTree(item, itemIds);
                }
                return itemIds;
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error("TreeSelectVM:GetCheckdItemIds Exception: {0}", ex.Message);
                return null;
            }
            
        }

        /// <summary>
        /// Skips unchecked branches and descends into checked or partly checked folders and
        /// categories that have children. It adds the ID of a fully checked file, or of a fully
        /// checked folder or category with no children. A fully checked folder is still expanded,
        /// so only leaf IDs come back, and a partly checked leaf adds nothing.
        /// </summary>
        private void TraverseTree(TreeViewFileItem item, List<string> result)
        {
            if (item.IsChecked == false)
            {
                return;
            }
            if (item.Type == CoreItemType.Folder || item.Type == CoreItemType.Catogory)
            {
                if (item.Children.Count > 0)
                {
                    foreach (var child in item.Children)
                    {
                        TraverseTree(child, result);
                    }
                    return;
                }
                else
                {
                    // Empty folders and categories fall through to be added themselves, after
                    // their source path is written to the console.
                    Console.WriteLine(item.SrcPath);
                }
            }

            if (item.IsChecked == true)
            {
                result.Add(item.ID);
            }
        }

        #endregion

        #region Quick List
        /// <summary>
        /// Root nodes for the six user folders, assigned by InitQuickAccess from each root's
        /// CategoryType; a category missing from the roots leaves its property unchanged.
        /// </summary>
        public TreeViewFileItem DesktopTreeNode { get; set; }
        public TreeViewFileItem DocumentTreeNode { get; set; }
        public TreeViewFileItem PicturesTreeNode { get; set; }
        public TreeViewFileItem VideosTreeNode { get; set; }
        public TreeViewFileItem MusicTreeNode { get; set; }
        public TreeViewFileItem DownloadsTreeNode { get; set; }

        private bool? _quickAccess = false;
        /// <summary>
        /// Tri-state shortcut box. Assigning true or false checks or unchecks all six nodes,
        /// assigning null only stores the value and changes no node, and assigning the current
        /// value does nothing.
        /// </summary>
        public bool? QuickAccess
        {
            get
            {
                return _quickAccess;
            }

            set
            {
                if (value == _quickAccess)
                {
                    return;
                }
                _quickAccess = value;
                OnPropertyChanged("QuickAccess");
                if (value != null)
                {
                    DesktopTreeNode.IsChecked = value;
                    DocumentTreeNode.IsChecked = value;
                    PicturesTreeNode.IsChecked = value;
                    VideosTreeNode.IsChecked = value;
                    MusicTreeNode.IsChecked = value;
                    DownloadsTreeNode.IsChecked = value;
                }
            }
        }

        /// <summary>
        /// Scans only the top-level roots; the change notifications afterwards let bindings pick up
        /// the new nodes.
        /// </summary>
        private void InitQuickAccess()
        {
            foreach (var item in Roots)
            {
                switch (item.CategoryType)
                {
                    case CoreCategoryType.Desktop:
                        DesktopTreeNode = item;
                        break;
                    case CoreCategoryType.Documents:
                        DocumentTreeNode = item;
                        break;
                    case CoreCategoryType.Pictures:
                        PicturesTreeNode = item;
                        break;
                    case CoreCategoryType.Videos:
                        VideosTreeNode = item;
                        break;
                    case CoreCategoryType.Music:
                        MusicTreeNode = item;
                        break;
                    case CoreCategoryType.Downloads:
                        DownloadsTreeNode = item;
                        break;
                    default:
                        break;
                }
            }

            OnPropertyChanged("DesktopTreeNode");
            OnPropertyChanged("DocumentTreeNode");
            OnPropertyChanged("PicturesTreeNode");
            OnPropertyChanged("VideosTreeNode");
            OnPropertyChanged("MusicTreeNode");
            OnPropertyChanged("DownloadsTreeNode");

        }

        /// <summary>
        /// Adds the CheckedSize of every root except the last one, and returns 0 when there are
        /// zero roots or one; roots with checked sizes 10, 20 and 30 give 30.
        /// </summary>
        public long GetQuickAccessCheckedSize()
        {
            if (Roots.Count <= 1)
            {
                return 0;
            }
            else
            {
                long size = 0;

                for (int i = 0; i < Roots.Count - 1; i++)
                {
                    size = size + Roots[i].CheckedSize;
                }

                return size;
            }
        }
        #endregion

    }
}
