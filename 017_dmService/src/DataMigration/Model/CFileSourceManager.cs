/*
 * Collects what the old PC offers and keeps the new PC's choice of it. The settings capture runs
 * through MigrationManagerCaller into PublicData.CaptureSettingsPath. The file scan runs on its
 * own thread and publishes its categories only when it ends. After a scan, the selection methods
 * change the Checked flags of the scanned items. The read methods turn those items and flags into
 * list items, JSON summaries or the item list to send. The capture callback, the scan thread and
 * the callers share m_Aborted, m_Categories and m_CategoryFolders, so a scan must finish before
 * selection or listing finds anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataMigration.Model.CmdParam;
using DataMigration.OSSettings;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MRecentDocuments;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataMigration.Model
{
    /// <summary>
    /// What the old PC offers the new PC: its system settings, captured by the settings modules
    /// into PublicData.CaptureSettingsPath, and its files by category (the user's folders, and the
    /// files of the profile changed lately), with the new PC's selection of them.
    /// </summary>
    class CFileSourceManager
    {
        /// <summary>
        /// The recent-files category holds the profile's files changed within these days.
        /// </summary>
        private const int RecentDays = 30;

        /// <summary>
        /// The scan thread replaces this list as a whole when it ends and never fills it in place,
        /// so readers see either the old list or a complete new one.
        /// </summary>
        private List<FileCategoryInfo> m_Categories = new List<FileCategoryInfo>();
        /// <summary>
        /// A folder category's folder by the category's ID: the root of what is sent, so that the
        /// new PC puts its contents into its own folder of the category.
        /// </summary>
        private readonly Dictionary<string, CoreDirectoryInfo> m_CategoryFolders = new Dictionary<string, CoreDirectoryInfo>();
        /// <summary>
        /// Volatile because AbortCapture sets it on the caller's thread while the scan thread and
        /// the capture status callback read it.
        /// </summary>
        private volatile bool m_Aborted;

        /// <summary>
        /// Items found so far by the file scan.
        /// </summary>
        public long m_LoadItemCount;

        public event EventHandler SystemSettingsReady;
        public event EventHandler SystemSettingsFailed;
        public event EventHandler RecentFilesReady;

        #region Capture
        /// <summary>
        /// Captures every settings module into the settings folder in the background;
        /// SystemSettingsReady, or SystemSettingsFailed when nothing was captured, tells the end.
        /// </summary>
        public void CaptureSystemSettings(bool bEncrypt)
        {
            // Resets the flag so that an earlier abort does not swallow this capture's completion.
            m_Aborted = false;
            Directory.CreateDirectory(PublicData.Instance.CaptureSettingsPath);
            // Removing the handler before adding it keeps repeated calls from attaching it twice
            // and raising the result event twice.
            MigrationManagerCaller.Instance().StatusChanged -= OnSettingsStatusChanged;
            MigrationManagerCaller.Instance().StatusChanged += OnSettingsStatusChanged;
            MigrationManagerCaller.Instance().Capture(PublicData.Instance.CaptureSettingsPath, new List<MigrationType>(), 0, bEncrypt);
        }

        private void OnSettingsStatusChanged(string moduleID, MigrationStatus status, int nErrorCode, string strMessage, int nUserData)
        {
            // Only module "0" reaching STATUS_COMPLETE ends the capture here; every other status
            // is ignored, and so is anything that arrives after an abort.
            if (moduleID != "0" || status != MigrationStatus.STATUS_COMPLETE || m_Aborted)
            {
                return;
            }
            // Detaches so that a later completion status cannot raise the result events a second
            // time.
            MigrationManagerCaller.Instance().StatusChanged -= OnSettingsStatusChanged;
            // Success is judged only by whether the settings folder holds any entry; an empty
            // folder counts as failure whatever the error codes said.
            bool captured = Directory.EnumerateFileSystemEntries(PublicData.Instance.CaptureSettingsPath).Any();
            (captured ? SystemSettingsReady : SystemSettingsFailed)?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Scans the files of the categories in the background; RecentFilesReady tells the end.
        /// </summary>
        public void GetRecentDocuments(CoreCategoryType[] types)
        {
            m_Aborted = false;
            // The scan thread adds to this counter through Interlocked, so a caller can poll it
            // for progress while the scan runs.
            m_LoadItemCount = 0;
            // Distinct keeps a category that is passed twice from being scanned twice; as a
            // background thread, the scan does not keep the process alive.
            new Thread(() => LoadCategories(types.Distinct().ToArray())) { IsBackground = true }.Start();
        }

        private void LoadCategories(CoreCategoryType[] types)
        {
            // Built locally and published only at the end, so callers never see a half-built list.
            var categories = new List<FileCategoryInfo>();
            try
            {
                // This one exclusion list serves both the folder trees (loadDirectoryTree) and the
                // recent-files walk (IsExcluded).
                List<string> excluded = RecentDocuments.GetExcludedScanList(RecentDocuments.GetHomeDrive());
                foreach (CoreCategoryType type in types)
                {
                    // The user's own folder of the category; none for the recent files.
                    string root = SpaceChecker.Instance.GetCategoryPath(type, null);
                    // A type with no folder or a missing folder is skipped, and so is every
                    // remaining type after an abort.
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root) || m_Aborted)
                    {
                        continue;
                    }
                    var folder = new CoreDirectoryInfo(root, true) { Category = type, LastWriteTime = Directory.GetLastWriteTime(root) };
                    // The callback adds each reported batch of items to the progress counter.
                    folder.loadDirectoryTree(excluded, count => Interlocked.Add(ref m_LoadItemCount, count));
                    // The folder's children become the category's items, and the folder itself is
                    // recorded as the category's root.
                    AddCategory(categories, type, folder, folder.Children, folder.LastWriteTime);
                }
                if (types.Contains(CoreCategoryType.LastModified) && !m_Aborted)
                {
                    var recentFiles = new List<CoreItemInfo>();
                    // The cutoff is RecentDays before now, so a file written 29 days ago is taken
                    // and one written 31 days ago is not.
                    FindRecentFiles(new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), excluded, DateTime.Now.AddDays(-RecentDays), recentFiles);
                    // Passing no folder marks this as the recent-files category;
                    // GetCategoryInfoByType, GetFilesInfo and RootDrivesSelectedFilesInfo tell the
                    // two kinds of category apart by that null.
                    AddCategory(categories, CoreCategoryType.LastModified, null, recentFiles, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                // A failure ends the scan early, but the categories found so far are still
                // published below.
                LogHelper.LogError(LogHelper.Logger, "CFileSourceManager: scanning files failed: {0}", ex.Message);
            }
            // An aborted scan publishes nothing and raises no event, so the previous categories
            // stay in place.
            if (!m_Aborted)
            {
                m_Categories = categories;
                RecentFilesReady?.Invoke(this, EventArgs.Empty);
            }
        }

        private void AddCategory(List<FileCategoryInfo> categories, CoreCategoryType type, CoreDirectoryInfo folder, IEnumerable<CoreItemInfo> items, DateTime lastWriteTime)
        {
            var category = new FileCategoryInfo(type) { FileList = items, LastWriteTime = lastWriteTime };
            // Each category gets an entry, null for the recent files, so that later lookups by
            // category ID find it; a repeated ID keeps the last folder.
            m_CategoryFolders[category.ID] = folder;
            categories.Add(category);
        }

        private static bool IsExcluded(FileSystemInfo entry, List<string> excluded)
        {
            // An entry is excluded if it has any attribute bit of ExcludedAttributes, or if its
            // full path equals an excluded path once trailing separators are trimmed, ignoring
            // case. For example, "C:\Users\A\AppData\" matches the directory C:\Users\A\AppData,
            // and since that directory is skipped, nothing below it is walked.
            return ((int)entry.Attributes & CoreItemInfo.ExcludedAttributes) != 0
                || excluded.Any(path => string.Equals(path.TrimEnd('\\', '/'), entry.FullName, StringComparison.OrdinalIgnoreCase));
        }

        private void FindRecentFiles(DirectoryInfo folder, List<string> excluded, DateTime since, List<CoreItemInfo> found)
        {
            try
            {
                // A depth-first walk. When a folder cannot be read, the catch below skips the rest
                // of that folder only, because each recursive call has its own catch.
                foreach (FileSystemInfo entry in folder.EnumerateFileSystemInfos())
                {
                    // After an abort the loop still runs over the remaining entries, but it does
                    // no work on them.
                    if (m_Aborted || IsExcluded(entry, excluded))
                    {
                        continue;
                    }
                    if (entry is DirectoryInfo)
                    {
                        FindRecentFiles((DirectoryInfo)entry, excluded, since, found);
                    }
                    else if (entry.LastWriteTime >= since)
                    {
                        Interlocked.Increment(ref m_LoadItemCount);
                        // The entry is not a directory here, so its length is read through
                        // FileInfo.
                        found.Add(new CoreFileInfo(entry.FullName) { Length = ((FileInfo)entry).Length, LastWriteTime = entry.LastWriteTime, Category = CoreCategoryType.LastModified });
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public void AbortCapture()
        {
            // Setting the flag stops the scan thread's loops and makes a pending capture
            // completion be ignored.
            m_Aborted = true;
            MigrationManagerCaller.Instance().StatusChanged -= OnSettingsStatusChanged;
            MigrationManagerCaller.Instance().Abort();
        }

        public void Clear()
        {
            // Aborting first keeps a running scan from publishing into the state that is being
            // cleared.
            AbortCapture();
            m_Categories = new List<FileCategoryInfo>();
            m_CategoryFolders.Clear();
        }
        #endregion

        #region Selection
        /// <summary>
        /// The category as it was sent, for a recovery: a folder category's one top item is its
        /// folder, the recent files are each their own.
        /// </summary>
        public FileCategoryInfo GetCategoryInfoByType(CoreCategoryType type)
        {
            FileCategoryInfo category = FindCategory(type);
            // Returns null when that type was not scanned; for a folder category it returns a new
            // category with the same ID and time whose only item is the root folder.
            CoreDirectoryInfo folder = category == null ? null : m_CategoryFolders[category.ID];
            return folder == null ? category : new FileCategoryInfo(type) { ID = category.ID, LastWriteTime = category.LastWriteTime, FileList = new[] { folder } };
        }

        private FileCategoryInfo FindCategory(CoreCategoryType type)
        {
            return m_Categories.FirstOrDefault(category => category.Category == type);
        }

        public void UncheckAll()
        {
            // Only the top items of each category are set here; whether that reaches the items
            // inside a folder is up to CoreItemInfo.
            foreach (CoreItemInfo item in m_Categories.SelectMany(category => category.FileList))
            {
                item.Checked = false;
            }
        }

        /// <summary>
        /// Fast migration: the files of the user's folders changed within days, when the user chose
        /// them.
        /// </summary>
        public void SelectAllSystemFolderFiles(int days)
        {
            // Nothing is unchecked first, so this adds to whatever is already chosen.
            if (PublicData.Instance.SystemFolderFilesChosenInFastMigration)
            {
                DateTime since = DateTime.Now.AddDays(-days);
                // With days = 7, a file in a user folder written 3 days ago is checked, and one
                // written 10 days ago keeps its current flag.
                CheckFiles(m_Categories.Where(category => category.Category != CoreCategoryType.LastModified).SelectMany(category => category.FileList), file => file.LastWriteTime >= since);
            }
        }

        /// <summary>
        /// Fast migration: the recent files changed within days that lie outside the user's
        /// folders, when the user chose them.
        /// </summary>
        public void SelectRecentFilesExceptThoseInSysFolders(int days)
        {
            FileCategoryInfo recent = FindCategory(CoreCategoryType.LastModified);
            if (PublicData.Instance.RecentFilesChosenInFastMigration && recent != null)
            {
                DateTime since = DateTime.Now.AddDays(-days);
                // Each root gets a trailing separator, so that C:\Users\A\Documents does not also
                // match C:\Users\A\DocumentsOld\x.
                List<string> systemFolders = m_CategoryFolders.Values.Where(folder => folder != null)
                    .Select(folder => folder.FullName.TrimEnd('\\', '/') + Path.DirectorySeparatorChar).ToList();
                CheckFiles(recent.FileList, file => file.LastWriteTime >= since
                    && !systemFolders.Any(root => file.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Recurses into folders and checks only the files that pick accepts; it never sets a
        /// folder's own flag here and never unchecks anything.
        /// </summary>
        private static void CheckFiles(IEnumerable<CoreItemInfo> items, Func<CoreItemInfo, bool> pick)
        {
            foreach (CoreItemInfo item in items)
            {
                var folder = item as CoreDirectoryInfo;
                if (folder != null)
                {
                    CheckFiles(folder.Children, pick);
                }
                else if (pick(item))
                {
                    item.Checked = true;
                }
            }
        }

        public void SelectFile(CoreCategoryType category, string id, bool isChecked, FileSelectResponse response)
        {
            FileCategoryInfo info = FindCategory(category);
            // An ID equal to the category's own ID sets all of its top items at once.
            if (info != null && info.ID == id)
            {
                foreach (CoreItemInfo item in info.FileList)
                {
                    item.Checked = isChecked;
                }
                return;
            }
            // Any other ID is searched for in the tree; an unknown category or ID leaves
            // everything as it was and answers PARM_ERROR.
            CoreItemInfo found = info == null ? null : FindItem(info.FileList, id);
            if (found == null)
            {
                response.Code = (int)CmdResp.PARM_ERROR;
                return;
            }
            found.Checked = isChecked;
        }

        /// <summary>
        /// Depth-first, so the first item with that ID wins; returns null when none has it.
        /// </summary>
        private static CoreItemInfo FindItem(IEnumerable<CoreItemInfo> items, string id)
        {
            foreach (CoreItemInfo item in items)
            {
                if (item.ID == id)
                {
                    return item;
                }
                var folder = item as CoreDirectoryInfo;
                CoreItemInfo found = folder == null ? null : FindItem(folder.Children, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
        #endregion

        #region What the new PC reads
        /// <summary>
        /// No ID: the categories; a category's ID: its top items; a folder's ID: its children.
        /// </summary>
        public void GetFileListByID(CoreCategoryType category, string id, FileListResponse response)
        {
            // An empty ID lists the categories whatever category is passed.
            if (string.IsNullOrEmpty(id))
            {
                response.Children = m_Categories.Select(ToListItem).ToList();
                return;
            }
            FileCategoryInfo info = FindCategory(category);
            // A category ID gives its top items and a folder ID gives its children; a file's ID or
            // an unknown ID gives null, which is answered as PARM_ERROR.
            IEnumerable<CoreItemInfo> children = info == null ? null
                : info.ID == id ? info.FileList
                : (FindItem(info.FileList, id) as CoreDirectoryInfo)?.Children;
            if (children == null)
            {
                response.Code = (int)CmdResp.PARM_ERROR;
                return;
            }
            response.Children = children.Select(ToListItem).ToList();
        }

        private static FileList_Item ToListItem(FileCategoryInfo category)
        {
            // Materialised once because the item list is enumerated several times below.
            List<CoreItemInfo> items = category.FileList.ToList();
            return new FileList_Item
            {
                ID = category.ID,
                Name = category.Category.ToString(),
                DisplayName = category.Category.ToString(),
                Type = CoreItemType.Folder,
                Category = category.Category,
                Length = items.Sum(item => item.Length),
                Checked = items.All(item => item.Checked == true) ? true : items.All(item => item.Checked == false) ? (bool?)false : null,
                Count = (int)items.Sum(item => item is CoreDirectoryInfo ? ((CoreDirectoryInfo)item).FileCount : 1),
                SubFolderCount = items.Sum(item => item.SubFolderCount),
                LastWriteTime = category.LastWriteTime,
            };
        }

        private static FileList_Item ToListItem(CoreItemInfo item)
        {
            return new FileList_Item
            {
                ID = item.ID,
                Name = item.Name,
                DisplayName = item.Name,
                Type = item.Type,
                Category = item.Category,
                Length = item.Length,
                Checked = item.Checked,
                Count = item is CoreDirectoryInfo ? (int)((CoreDirectoryInfo)item).FileCount : 1,
                SubFolderCount = item.SubFolderCount,
                LastWriteTime = item.LastWriteTime,
            };
        }

        /// <summary>
        /// Per category: {id, size, type, childcount} of what is chosen.
        /// </summary>
        public string RecentFilesInfo
        {
            get
            {
                // Sizes and counts come from each top item's SelectedLength and SelectedCount, so
                // unchosen parts add nothing.
                return new JArray(m_Categories.Select(category => new JObject(
                    new JProperty("id", category.ID),
                    new JProperty("size", category.FileList.Sum(item => item.SelectedLength)),
                    new JProperty("type", category.Category.ToString()),
                    new JProperty("childcount", category.FileList.Sum(item => item.SelectedCount))))).ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Per chosen top item: {id, size, type, category_path_len, fullname}, for the new PC's
        /// free space check.
        /// </summary>
        public string RootDrivesSelectedFilesInfo
        {
            get
            {
                // Includes top items that are checked or partly checked (null); category_path_len
                // is the length of the category root's path, or 0 for the recent files, which have
                // no root.
                return new JArray(m_Categories.SelectMany(category => category.FileList
                    .Where(item => item.Checked != false)
                    .Select(item => new JObject(
                        new JProperty("id", item.ID),
                        new JProperty("size", item.SelectedLength),
                        new JProperty("type", category.Category.ToString()),
                        new JProperty("category_path_len", m_CategoryFolders[category.ID]?.FullName.Length ?? 0),
                        new JProperty("fullname", item.FullName))))).ToString(Formatting.None);
            }
        }

        /// <summary>
        /// The chosen files to send: a folder category's folder, whole or cut down to its chosen
        /// contents, and the chosen recent files.
        /// </summary>
        public void GetFilesInfo(ref List<CoreItemInfo> items)
        {
            foreach (FileCategoryInfo category in m_Categories)
            {
                CoreDirectoryInfo folder = m_CategoryFolders[category.ID];
                // The recent files have no root folder and are sent one by one, but only those
                // fully checked.
                if (folder == null)
                {
                    items.AddRange(category.FileList.Where(item => item.Checked == true));
                }
                else if (folder.Checked != false)
                {
                    // A fully checked folder is sent as the live tree; a partly checked one (null)
                    // is sent as a clone.
                    items.Add(folder.Checked == true ? folder : folder.Clone(null));
                }
            }
        }

        /// <summary>
        /// The settings package that StartTransfer packed, when settings are chosen.
        /// </summary>
        public void GetSystemSettingsInfo(ref List<CoreItemInfo> items)
        {
            // The file name is appended directly, so CaptureFilePath must already end with a
            // separator.
            string package = PublicData.Instance.CaptureFilePath + "settings.gz";
            if (PublicData.Settings > SettingsType.NonSet && File.Exists(package))
            {
                items.Add(new CoreFileInfo(package) { Length = new FileInfo(package).Length, Category = CoreCategoryType.SystemSettings });
            }
        }

        /// <summary>
        /// The captured files and folders of the chosen settings, for their size.
        /// </summary>
        public void GetSystemSettingsInfoForCountSize(ref List<CoreItemInfo> items, SettingsType settings)
        {
            var files = new List<string>();
            var folders = new List<string>();
            // The files and the folders are merged into one list of items, and their size is then
            // taken from those items.
            MigrationManagerCaller.Instance().GetFilesAndDirsBySettingsType(settings, PublicData.Instance.CaptureSettingsPath, ref files, ref folders);
            items.AddRange(StringConverterToCoreItemInfo.ConverterToCoreItemInfo(files.Concat(folders).ToArray()));
        }
        #endregion
    }
}
