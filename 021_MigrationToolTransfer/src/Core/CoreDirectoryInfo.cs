/*
 * Represents a folder in a transfer selection tree. Its children list is filled from disk on first
 * access to Children, unless a constructor, addChild or createChildren has already created it.
 * Most aggregate members (selection state, sizes, counts, completion checks) recurse through
 * Children, so reading them can enumerate subfolders that are not yet loaded. The copy constructor
 * builds a filtered tree: either the checked part of the selection, or only the items that did not
 * finish, reset to Idle for another pass. Non-Idle status changes are broadcast through the MVVM
 * Light messenger, and Pending or Canceled cascade to descendants; UpdateNodeStatusWithoutNotify
 * sets statuses silently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using NLog;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Helper;
using System.Diagnostics;

namespace MigrationTool.Transfer.Core
{
    public sealed class CoreDirectoryInfo : CoreItemInfo
    {
        /// <summary>
        /// Backing field for Status. The copy constructor and UpdateNodeStatusWithoutNotify write
        /// it directly, which skips the cascade and the message.
        /// </summary>
        CoreItemStatus status;
        /// <summary>
        /// Null means not yet loaded, and Children enumerates the folder the first time it sees
        /// null. An empty list means loaded with nothing in it.
        /// </summary>
        List<CoreItemInfo> children;
        /// <summary>
        /// Passes no id, so children stays null and the folder is loaded from disk on first use.
        /// </summary>
        public CoreDirectoryInfo(String fullname, bool root)
            : this(fullname, null, root)
        {
        }


        public CoreDirectoryInfo(String fullname, string id = null, bool root = false) : base(id)
        {
            if (string.IsNullOrEmpty(fullname))
            {
                throw new System.ArgumentNullException("fullname");
            }
            this.IsPathInvalid(fullname);
            // A non-null id gets an empty list up front, which counts as already loaded and stops
            // Children from enumerating the disk. The contents then come only from addChild.
            if (id != null)
            {
                children = new List<CoreItemInfo>();
            }
            Type = CoreItemType.Directory;
            FullName = fullname;
            // Takes the last path segment, e.g. C:\Data\Photos gives Photos; a path ending in a
            // separator gives an empty name.
            Name = Path.GetFileName(FullName);
            this.bChecked = false;

            // Only the root flag sets Root here; otherwise Root is left for other code to assign.
            if (root)
            {
                Root = this;
            }
        }

        /// <summary>
        /// Copies this node's fields, then a filtered subset of the children. Parent still points
        /// at the source's parent, while each added child is reparented to the copy by addChild.
        /// </summary>
        public CoreDirectoryInfo(CoreDirectoryInfo other, CoreDirectoryInfo root, bool fetchFailedItem = false) : base(other.ID)
        {
            children = new List<CoreItemInfo>();
            Type = CoreItemType.Directory;
            FullName = other.FullName;
            Name = other.Name;
            //if root is null, set the root to itself.
            Root = root == null ? this : root;
            Parent = other.Parent;
            ShareType = other.ShareType;
            status = other.status;
            Session = other.Session;
            Context = other.Context;
            this.bChecked = other.bChecked;
            this.Category = other.Category;

            if (other.children != null)    //do not clone uninitialized children. (children == null)
            {
                // Retry mode keeps only items that did not all succeed; otherwise the checked
                // selection is copied.
                if (fetchFailedItem)
                {
                    FetchFailedChild(other.children);
                }
                else
                {
                    CloneChild(other.children);
                }
            }
        }
        /// <summary>
        /// Moves, rather than copies, each selected child that has any unsuccessful item under it.
        /// A failed subfolder comes over whole, including any of its own children that succeeded,
        /// and addChild reparents the child object to this copy.
        /// </summary>
        void FetchFailedChild(IEnumerable<CoreItemInfo> children)
        {
            foreach (var child in children)
            {
                if (child.Checked == null || child.Checked == true)
                {
                    if (!child.IsAllSuccessful())
                    {
                        // For a folder, Idle stores the value without cascading or notifying, so
                        // its descendants keep their previous statuses.
                        child.Status = CoreItemStatus.Idle;
                        addChild(child);
                    }
                }
            }
        }

        /// <summary>
        /// Example: children A true, B false, and C null (holding C1 true and C2 false) give a copy
        /// holding A itself and a clone of C that holds C1 itself.
        /// </summary>
        void CloneChild(IEnumerable<CoreItemInfo> children)
        {
            foreach (var child in children)
            {
                if ((child.Checked == null || child.Checked == true))
                {
                    // Fully checked children are shared with the source tree, not copied. Partly
                    // checked ones are cloned, which filters their own children the same way.
                    CoreItemInfo newChild = (child.Checked != null) ? child : child.Clone(Root);
                    addChild(newChild);
                }
            }
        }

        public override string FullName
        {
            get;
            set;
        }

        public override CoreContext Context
        {
            get
            {
                return base.Context;
            }

            set
            {
                base.Context = value;
            }
        }

        /// <summary>
        /// Sets the context here and recurses through Children, so any unloaded subfolder is
        /// enumerated from disk on the way.
        /// </summary>
        internal override void UpdateWholeTreeContext(CoreContext context)
        {
            this.Context = context;
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    child.UpdateWholeTreeContext(context);
                }
            }
        }

        internal override CoreSession Session
        {
            get
            {
                return base.Session;
            }

            set
            {
                base.Session = value;
            }
        }

        /// <summary>
        /// Same walk as UpdateWholeTreeContext, and it also loads unloaded subfolders.
        /// </summary>
        internal override void UpdateWholeTreeSession(CoreSession session)
        {
            this.Session = session;
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    child.UpdateWholeTreeSession(session);
                }
            }
        }

        /// <summary>
        /// Recomputes Length as the recursive sum of actual lengths. This overwrites the totals
        /// that addChild accumulated on this node and on every subfolder. An empty folder yields 0.
        /// </summary>
        public override long ActualLength()
        {
            Length = Children.Sum(child => child.ActualLength());
            return Length;
        }

        public override CoreItemStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                // Returning early on an unchanged value means a repeated assignment causes no
                // cascade and no message.
                if (status == value)
                {
                    return;
                }

                CoreItemStatus oldStatus = status;
                this.status = value;

                // Pending and Canceled are pushed to every child, and each child sends its own
                // message before this node does. Idle is stored silently, and any other value is
                // announced for this node only.
                switch (value)
                {
                    case CoreItemStatus.Pending:
                    case CoreItemStatus.Canceled:
                        foreach (CoreItemInfo item in Children)
                        {
                            item.Status = value;
                        }
                        break;
                    case CoreItemStatus.Idle:
                        return;
                }

                // A messenger failure is logged at Debug level; the status already stored stays
                // changed.
                try
                {
                    Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.PropertyChangedMessage<CoreItemStatus>(this, oldStatus,
                            value, "ItemStatus"), "ItemStatusToken");
                }
                catch (System.Exception exc)
                {
                    Logger.Debug(exc);
                }
            }
        }

        public override bool? Checked
        {
            get
            {
                // A folder with no loaded children reports its own stored flag. The check reads
                // the field, so it never triggers enumeration.
                if (children == null || ChildrenCount() == 0)
                {
                    return base.Checked;
                }

                bool? result;
                result = null;
                int allSelectedCount = 0; int noneSelectedCount = 0;
                // Tri-state roll-up: any partly checked child makes the folder partial at once.
                // Otherwise all true gives true, all false gives false, and a mix gives null.
                // Example: children true, true, false give counts 2 and 1, neither equals 3, so
                // null.
                foreach (CoreItemInfo item in Children)
                {
                    bool? curCheckedStatus = item.Checked;
                    if (curCheckedStatus == null)
                    {
                        return null;
                    }

                    if ((bool)curCheckedStatus)
                    {
                        allSelectedCount++;
                    }
                    else
                    {
                        noneSelectedCount++;
                    }
                }

                if (allSelectedCount == ChildrenCount())
                {
                    result = true;
                }
                else if (noneSelectedCount == ChildrenCount())
                {
                    result = false;
                }
                else
                {
                    result = null;
                }

                return result;
            }

            set
            {
                // ChildrenCount reads the field directly, so the list must already exist. With
                // children present, the value is only pushed down and the folder's own stored flag
                // is left as it was.
                if (ChildrenCount() == 0)
                {
                    base.Checked = value;
                    return;
                }

                foreach (CoreItemInfo item in Children)
                {
                    // A file turns null into false, so setting null on a folder clears every file
                    // beneath it.
                    item.Checked = value;
                }
            }

        }

        public override int SelectedCount
        {
            get
            {
                // Counts the checked files in the subtree. Folders contribute only through their
                // files, and an empty folder gives 0.
                return Children.Sum(child => child.SelectedCount);

            }
        }

        public override long SelectedLength
        {
            get
            {
                // A fully checked folder returns its Length and an unchecked one returns 0. Only a
                // partly checked folder sums its children's selected lengths. Length is whatever
                // addChild or ActualLength last left.
                var check = Checked;
                if (check == null)
                {
                    return Children.Sum(child => child.SelectedLength);
                }
                else
                {
                    return (bool)check ? Length : 0;
                }
            }
        }

        public override CoreItemInfo Clone(CoreDirectoryInfo root)
        {
            // Uses the copy constructor without retry mode, so the clone holds only the checked
            // selection.
            return new CoreDirectoryInfo(this, root);
        }

        /// <summary>
        /// Count the subfolder of Direcotry Path.excluding current folder
        /// </summary>
        public override int SubFolderCount
        {
            get
            {
                // Counts direct children of Directory type only, not deeper levels.
                return Children.Count(child => child.Type == CoreItemType.Directory);
            }
        }

        public override bool IsAllSuccessful()
        {
            // An empty folder in Error fails. An empty folder in any other status passes, because
            // the loop below finds nothing. A null list falls through to the loop and triggers
            // loading.
            if ((children == null || children.Count == 0) && this.Status == CoreItemStatus.Error)
            {
                return false;
            }
            foreach (CoreItemInfo child in Children)
            {
                if (!child.IsAllSuccessful())
                {
                    return false;
                }
            }
            return true;
        }

        public override bool IsTransferred()
        {
            // Transferred, Canceled and Error all count as finished. An empty folder is judged by
            // its own status, a populated one only by its children.
            bool allTransferred = false;
            if (children == null || children.Count == 0)
            {
                allTransferred = (this.Status == CoreItemStatus.Transferred ||
                                    this.Status == CoreItemStatus.Canceled ||
                                    this.Status == CoreItemStatus.Error);
            }
            else
            {
                allTransferred = Children.All(child => child.IsTransferred());
            }

            return allTransferred;
        }

        /// <summary>
        /// Splits the exclusion list into entries under this folder and the rest. Matching entries
        /// come back in curExcludeList (null if none), excludeItemList is replaced by the
        /// remainder, and the result tells whether the folder itself is listed. Example: for C:\A
        /// with entries C:\A, C:\A\b.txt and C:\AB\c, it returns true, curExcludeList holds
        /// C:\A\b.txt, and the list keeps C:\A and C:\AB\c.
        /// </summary>
        private bool FetchExcludeItemList(DirectoryInfo directoryInfo, ref List<string> excludeItemList, out List<string> curExcludeList)
        {
            curExcludeList = new List<string>();
            List<string> otherList = new List<string>();
            bool isCurFolderExcluded = false;
            foreach (string excludeItem in excludeItemList)
            {
                if (excludeItem.Equals(directoryInfo.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    isCurFolderExcluded = true;
                }
                // The trailing backslash in the prefix keeps a sibling such as C:\AB from matching
                // C:\A. An exact match is not longer than the prefix, so it compares as empty and
                // goes to the other list.
                int prefixLength = directoryInfo.FullName.Length + 1;
                if ((excludeItem.Length > prefixLength ? excludeItem.Substring(0, prefixLength) : "")
                    .Equals(directoryInfo.FullName + "\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    //sub folder item
                    curExcludeList.Add(excludeItem);
                }
                else
                {
                    otherList.Add(excludeItem);
                }
            }
            if (curExcludeList.Count == 0)
            {
                curExcludeList = null;
            }
            excludeItemList = otherList;
            return isCurFolderExcluded;
        }

        public void loadDirectoryTree(List<string> excludedItemList = null, StringConverterToCoreItemInfo.GetLoadItemCountHandler loadItemCountHandler = null)
        {
            // Enumeration happens only while the list is null. Once it exists, even empty, later
            // calls do nothing, including calls that pass a different exclusion list. The list is
            // created before enumeration starts.
            if (children == null)
            {
                children = new List<CoreItemInfo>();
                //the below sentence add all the children item info of current directory.
                CoreLongPathHelper.Instance.EnumerateDir(this, excludedItemList, loadItemCountHandler);
            }
        }

        /// <summary>
        /// Only do enumerate once. Children being null is not handled. The caller need to guarantee that children is not null.
        /// </summary>
        public IEnumerable<CoreItemInfo> Children
        {
            get
            {
                // Any read can hit the disk the first time; ChildrenWithoutAutoLoad inspects
                // without loading.
                loadDirectoryTree();
                return children;
            }
        }

        public IEnumerable<CoreItemInfo> ChildrenWithoutAutoLoad
        {
            get
            {
                // Returns the field as it is, which is null for a folder not yet loaded.
                return children;
            }
        }

        public void createChildren()
        {
            // Marks the folder as loaded with no children, so later Children reads skip
            // enumeration.
            if (children == null)
            {
                children = new List<CoreItemInfo>();
            }
        }

        /// <summary>
        /// Updates this folder's Length and FileCount but not its ancestors'. Duplicates are not
        /// checked, so adding an item twice counts it twice. Example: adding a 100-byte file and a
        /// subfolder holding 3 files raises FileCount by 4 and Length by 100 plus the subfolder's
        /// Length.
        /// </summary>
        public void addChild(CoreItemInfo item)
        {
            if (children == null)
            {
                children = new List<CoreItemInfo>();
            }

            this.Length += item.Length;
            var dirInfo = item as CoreDirectoryInfo;
            if (dirInfo == null)
            {
                this.FileCount ++;
            }
            else
            {
                this.FileCount += dirInfo.FileCount;
            }
            // Setting Parent here is what gives a file its derived FullName.
            item.Parent = this;
            children.Add(item);
        }

        public int ChildrenCount()
        {
            // Reads the field without loading, so the list must already exist.
            return children.Count;
        }

        /// <summary>
        /// for tree view, only file items will be showed.
        /// </summary>
        public long FileCount { get; set; }

        /// <summary>
        /// for tree view, only file items will be showed.
        /// </summary>
        public long ActualFileCount()
        {
            // Counts files only: a subfolder adds its own file total, not one, and every folder's
            // FileCount is refreshed. Example: two files plus a subfolder with three files give 5.
            FileCount = Children.Sum(child =>
            {
                var dirInfo = child as CoreDirectoryInfo;
                if (dirInfo == null)
                {
                    return 1L;
                }
                else
                {
                    return dirInfo.ActualFileCount();
                }
            });
            return FileCount;

        }

        public override bool IsDownloaded()
        {
            // Uses the field, so an unloaded folder is treated as empty and nothing is enumerated.
            // An existing empty folder is marked Transferred, which sends a message; a populated
            // folder's own status is not changed here.
            if (children == null || children.Count == 0)
            {
                if (Exists())
                {
                    Status = CoreItemStatus.Transferred;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (Exists())
                {
                    // All stops at the first child that is not downloaded, so later children are
                    // neither checked nor marked.
                    return children.All(child => child.IsDownloaded());
                }
                return false;
            }
        }

        public override bool Exists()
        {
            return CoreLongPathHelper.Instance.DirectoryExists(FullName);
        }

        /// <summary>
        /// Find file item according to fileID recursively
        /// </summary>
        /// <param name="metaDataID"></param>
        /// <returns></returns>
        internal CoreFileInfo GetChildByID(string metaDataID)
        {
            // Searches depth-first in child order, matching files by FullName against the id, and
            // returns the first hit or null. Each folder visited is loaded if needed.
            foreach (CoreItemInfo child in this.Children)
            {
                CoreFileInfo fileInfo = child as CoreFileInfo;
                if (fileInfo != null)
                {
                    if (fileInfo.FullName == metaDataID)
                    {
                        //found meta data file
                        return fileInfo;
                    }
                }
                else
                {
                    CoreDirectoryInfo dirInfo = child as CoreDirectoryInfo;
                    if (dirInfo != null)
                    {
                        //trace into directory
                        CoreFileInfo result = dirInfo.GetChildByID(metaDataID);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
            }
            return null;
        }
        protected override bool IsPathInvalid(string path)
        {
            return true;
        }
        public override void UpdateNodeStatusWithoutNotify(CoreItemStatus status, bool updateDescendants = false)
        {
            // Writes the field directly, with no cascade and no message. With updateDescendants
            // the same value goes to the whole subtree, loading unloaded folders on the way.
            this.status = status;
            if (updateDescendants && Children != null)
            {
                foreach (var child in Children)
                {
                    child.UpdateNodeStatusWithoutNotify(status, updateDescendants);
                }
            }
        }
        #region Implement CoreItemInfo
        public override long GetNoneTransferedItemSize()
        {
            // Sums the sizes of unfinished files. Files in Transferred, Canceled or Error add 0,
            // and a folder's own status is not consulted.
            long result = 0;
            foreach (var child in Children)
            {
                result+=child.GetNoneTransferedItemSize();
            }
            return result;
        }
        #endregion
    }
}
