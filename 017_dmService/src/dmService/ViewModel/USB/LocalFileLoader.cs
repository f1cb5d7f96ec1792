/*
 * Builds a tree of local folders and files for USB backup selection, starting from six user
 * special folders and then from each fixed drive that SpaceChecker does not report as external.
 * LoadData clears earlier results, creates those root items, then walks each root depth-first with
 * LoadChildren. LoadChildren lists a directory through CoreLongPathHelper, skips the exclude list,
 * keeps only entries that USBPathHelper accepts and adds each child's size into its parent folder.
 * Every item visited is also put in FileItemMap by ID, so callers can look items up without
 * walking the tree. The static m_LoadItemCount counts files as the walk runs, so another thread
 * can poll it for progress.
 */
using System;
using System.IO;
using System.Collections.Generic;
using DMigration.NamedPipeProtocol;
using NLog;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using System.Text;
using MRecentDocuments;
using dmService.helper;
using DataMigration.NativeAPI;

namespace dmService.ViewModel.USB
{
    /// <summary>
    /// 本地文件加载类
    /// </summary>
    public class LocalFileLoader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private List<HierarchicalFileItem> _roots;

        /// <summary>
        /// Paths passed to every ListDir call so the scan skips them; filled once in the
        /// constructor from the home drive's exclusion list.
        /// </summary>
        private List<string> excludeList;

        /// <summary>
        /// ID-to-item index of every root and descendant from the last load; it is cleared when
        /// each load starts, so it reflects only the latest walk.
        /// </summary>
        public Dictionary<string, FileItem> FileItemMap = new Dictionary<string, FileItem>();

        /// <summary>
        /// Static, so all loaders share it: it is reset to zero when a load starts and goes up by
        /// one for each file found, letting a caller read progress while a load runs on another
        /// thread.
        /// </summary>
        public static long m_LoadItemCount = 0;

        public LocalFileLoader()
        {
            excludeList = MRecentDocuments.RecentDocuments.GetExcludedScanList(MRecentDocuments.RecentDocuments.GetHomeDrive());
            var sb = new StringBuilder("USB Scan ExcludeList:\n");
            foreach (string path in excludeList)
            {
                sb.AppendLine(path);
            }
            logger.Debug(sb.ToString);
        }

        /// <summary>
        /// Created on first read when null, so callers always get a list to add to; the setter can
        /// replace it wholesale.
        /// </summary>
        public List<HierarchicalFileItem> Roots
        {
            get
            {
                if (this._roots == null)
                    this._roots = new List<HierarchicalFileItem>();
                return this._roots;
            }
            set
            {
                this._roots = value;
            }
        }

        public void LoadData()
        {
            this.LoadTree();
        }

        private string GetEnd(string str, char[] c)
        {
            string[] vs = str.TrimEnd(c).Split(c);
            if (vs == null || vs.Length == 0)
                return string.Empty;
            else
                return vs[vs.Length - 1];
        }

        /// <summary>
        /// Adds a top-level folder root; LoadChildren copies its category down to every descendant.
        /// </summary>
        private void AddSpecialPath(string path, CoreCategoryType ctype)
        {
            var hierarchicalFileItem = new HierarchicalFileItem();
            hierarchicalFileItem.Name = GetEnd(path, new char[] { '\\' });
            hierarchicalFileItem.SrcPath = path;
            hierarchicalFileItem.Type = CoreItemType.Folder;
            hierarchicalFileItem.CategoryType = ctype;

            this.Roots.Add(hierarchicalFileItem);
        }

        /// <summary>
        /// Any exception here is logged and ends the load, keeping whatever roots and map entries
        /// were built up to that point.
        /// </summary>
        private void LoadTree()
        {
            try
            {
                // Reset before the new walk so a progress reader counts from zero.
                LocalFileLoader.m_LoadItemCount = 0L;
                FileItemMap.Clear();
                Roots.Clear();

                string rootPath0 = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);    // desktop
                string rootPath1 = Environment.GetFolderPath(Environment.SpecialFolder.Personal);   // documents
                string rootPath2 = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);   // music
                string rootPath3 = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);// images
                string rootPath5 = KnownFolders.GetPath(KnownFolder.Videos);   //videos
                string rootPath4 = KnownFolders.GetPath(KnownFolder.Downloads);

                AddSpecialPath(rootPath0, CoreCategoryType.Desktop);
                AddSpecialPath(rootPath1, CoreCategoryType.Documents);
                AddSpecialPath(rootPath2, CoreCategoryType.Music);
                AddSpecialPath(rootPath3, CoreCategoryType.Pictures);
                AddSpecialPath(rootPath5, CoreCategoryType.Videos);
                AddSpecialPath(rootPath4, CoreCategoryType.Downloads);

                // Only fixed drives that SpaceChecker does not report as external become Disk
                // roots; removable and other drive types are left out.
                foreach (string drive in Environment.GetLogicalDrives())
                {
                    var p = new DriveInfo(drive);
                    if ((p.DriveType == DriveType.Fixed) && !SpaceChecker.Instance.IsExternalDisk(drive))
                    {
                        var hierarchicalFileItem = new HierarchicalFileItem();
                        hierarchicalFileItem.Name = drive;
                        hierarchicalFileItem.SrcPath = drive;
                        hierarchicalFileItem.Type = CoreItemType.Drive;
                        hierarchicalFileItem.CategoryType = CoreCategoryType.Disk;
                        this.Roots.Add(hierarchicalFileItem);
                    }
                }

                StringBuilder sb = new StringBuilder("USB Scan RootList:\n");
                foreach (HierarchicalFileItem item in Roots)
                {
                    // Children are loaded before the root itself goes into the map; a root whose
                    // ID is already present makes Add throw, which the outer catch logs, and the
                    // remaining roots are not processed.
                    LoadChildren(item);
                    FileItemMap.Add(item.ID, item);
                    sb.AppendLine(item.SrcPath);
                }

                logger.Debug(sb.ToString);
            }
            catch (System.Exception ex)
            {
                DataMigration.Utilities.LogHelper.Logger.Error("USBMigrate:LoadTree Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Fills the item's children recursively and sets Size to the sum of all file lengths
        /// beneath it. A path that is not an existing directory keeps no children and size 0.
        /// </summary>
        private void LoadChildren(HierarchicalFileItem pitem)
        {
            pitem.Children.Clear();
            pitem.Size = 0;
            try
            {
                string pfullpath = pitem.SrcPath;
                if (CoreLongPathHelper.Instance.DirectoryExists(pfullpath))
                {
                    // Lists the directory without auto-loading children, honouring the exclude
                    // list.
                    CoreDirectoryInfo pItemList = new CoreDirectoryInfo(pfullpath, null, false);
                    CoreLongPathHelper.Instance.ListDir(pItemList, excludeList);
                    if (pItemList.ChildrenWithoutAutoLoad != null)
                    {
                        foreach (var item in pItemList.ChildrenWithoutAutoLoad)
                        {
                            // Entries that USBPathHelper.IsCurrentUserFolder rejects are skipped
                            // together with their whole subtree.
                            if (USBPathHelper.IsCurrentUserFolder(item.FullName) != false)
                            {
                                var hier = new HierarchicalFileItem();
                                hier.Name = item.Name;
                                hier.SrcPath = item.FullName;
                                hier.CategoryType = pitem.CategoryType;
                                hier.Type = item.Type;
                                hier.LastWriteTime = item.LastWriteTime;
                                // A folder recurses first, so its Size already includes everything
                                // below it when it is added to the parent a few lines down; only
                                // files raise the progress count.
                                if (item.Type == CoreItemType.Folder)
                                {
                                    this.LoadChildren(hier);
                                }
                                else if (item.Type == CoreItemType.File)
                                {
                                    hier.Size = item.Length;
                                    LocalFileLoader.m_LoadItemCount++;
                                }
                                pitem.Children.Add(hier);
                                pitem.Size += hier.Size;
                                // A duplicate ID makes Add throw; the general catch below logs it
                                // and the rest of this folder's entries are skipped.
                                this.FileItemMap.Add(hier.ID, hier);
                            }
                        }
                    }
                    else
                    {
                        // A directory whose listing yields no child collection still counts as one
                        // loaded item.
                        LocalFileLoader.m_LoadItemCount++;
                    }
                }
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (System.Exception ex)
            {
                // Access-denied errors are dropped without logging by the catch above; other
                // errors are logged here. Either way the folder keeps the children gathered so
                // far.
                DataMigration.Utilities.LogHelper.Logger.Error("USBMigrate:LoadChildren Exception: {0}", ex.Message);
            }
        }
    }
}
