/*
 * Decides whether this PC's drives can hold a stored USB backup and, if so, gives every backed-up
 * item a destination drive and rewrites its paths. CheckSpace groups items through
 * CalculateFilesCollectionSize and then reserves free space group by group on the shared
 * RootDriveInfo objects. When every group fits, MapDestinationForFiles applies
 * CheckAndRelocateDestination to each item and raises DestinationMappedEvent. Results go back to
 * the client as JSON over the named pipe.
 */
using DataMigration.Model;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using dmService.USBEncryption;
using dmService.USBEncryption.Interface;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;

namespace dmService.ViewModel.USB
{
    /// <summary>
    /// One space-accounting group: Size totals its items, FullName holds the source path root for
    /// FILE groups and is empty otherwise, and DstDrive receives the chosen drive's DriverLetter
    /// (empty for PrivateData).
    /// </summary>
    public class FilesCollection {
        public Int64 Size { get; set; }
        public CoreCategoryType CategoryType { get; set; }
        public string FullName { get; set; }
        public string DstDrive { get; set; }
    }

    public class USBToPCSpaceChecker
    {
        private static USBToPCSpaceChecker _instance;
        public static USBToPCSpaceChecker Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new USBToPCSpaceChecker();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Sums free space over every current drive; this total is only reported to the client and
        /// plays no part in the per-drive placement done by CheckSpace.
        /// </summary>
        private Int64 GetTotalPCFreeSize()
        {
            Int64 totalFreeSpace = 0;
            IEnumerable<RootDriveInfo> drive_infos = SpaceChecker.Instance.GetCurrDrivesInfo();
            foreach (RootDriveInfo item in drive_infos)
                totalFreeSpace += item.TotalFreeSize;
            return totalFreeSpace;
        }

        /// <summary>
        /// FILE items get one group per source drive, matched case-sensitively on the first
        /// character of SrcPath, while every other category gets a single group. For example, C:\a
        /// 10, C:\b 5, D:\c 3 and two items of another category sized 4 and 7 give FILE groups of
        /// 15 and 3 and one group of 11 for that category. An empty SrcPath makes Substring throw.
        /// </summary>
        private Dictionary<CoreCategoryType, List<FilesCollection>> CalculateFilesCollectionSize(List<FileItem> file_list)
        {
            Dictionary<CoreCategoryType, List<FilesCollection>> dic = new Dictionary<CoreCategoryType, List<FilesCollection>>();

            foreach(FileItem item in file_list)
            {
                FilesCollection col = null;
                CoreCategoryType cat = item.CategoryType;
                if (cat == CoreCategoryType.FILE)
                {
                    if (!dic.ContainsKey(cat))
                    {
                        dic[cat] = new List<FilesCollection>();
                    }

                    var firstAlp = item.SrcPath.Substring(0, 1);
                    foreach (var fc in dic[cat])
                    {
                        if (fc.FullName.Substring(0, 1).Equals(firstAlp))
                        {
                            col = fc;
                        }
                    }

                    if (col == null)
                    {
                        FilesCollection nFc = new FilesCollection() { 
                            Size = 0, 
                            FullName = CoreLongPathHelper.Instance.GetPathRoot(item.SrcPath), 
                            CategoryType = cat
                        };
                        dic[cat].Add(nFc);
                        col = nFc;
                    }

                }
                else
                {
                    if (!dic.ContainsKey(cat))
                    {
                        dic[cat] = new List<FilesCollection>();
                        dic[cat].Add(new FilesCollection() { CategoryType = cat, Size = 0, FullName = string.Empty });
                    }

                    col = dic[cat].ElementAt(0);
                }

                col.Size += item.Size;
            }
            
            return dic;
        }

        /// <summary>
        /// Compares a given size with the summed free space of all drives, where an equal size
        /// counts as enough, and replies with USB_BACKUP_SPACE_COMPARE_END.
        /// </summary>
        public void CompareSpaceForBackup(Int64 backup_size)
        {
            Int64 pcFreeSpace = GetTotalPCFreeSize();
            bool spaceEnough = backup_size <= pcFreeSpace;

            string data = Newtonsoft.Json.JsonConvert.SerializeObject(new { SpaceEnough = spaceEnough, PCFreeSpace = pcFreeSpace });
            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.USB_BACKUP_SPACE_COMPARE_END, data);
        }

        /// <summary>
        /// The reply is sent from the load callback, so it can arrive after this method returns. An
        /// unknown backup_guid replies at once with SpaceEnough false, because only an explicit
        /// true counts as enough. PCFreeSpace is measured before CheckSpace reserves anything.
        /// </summary>
        public void CheckSpaceForBackup(string backup_guid)
        {
            bool? space_enough = null;

            CommonModel.Models.MigrateFolder folder = USBMigrateFolderManager.Instance.GetMigrateFolderByGuid(backup_guid);
            Int64 pc_free_space = GetTotalPCFreeSize();

            var returnCheckResult = new Action<bool?, Int64>((spaceEnough, pcFreeSpace) => {
                bool spaceEnoughTemp = true;
                if (spaceEnough == true)
                    spaceEnoughTemp = true;
                else
                    spaceEnoughTemp = false;

                string data = JsonConvert.SerializeObject(new { SpaceEnough = spaceEnoughTemp, PCFreeSpace = pcFreeSpace });
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.USB_BACKUP_SPACE_CHECK_END, data);
            });
            if (folder != null)
            {
                string fullPath = Path.Combine(folder.DriveName, folder.FolderName);
                if (PublicData.Instance.IsEncryptedUSBMigration)
                {
                    Services.USBEncryptedMigrateTaskBackupService.Instance.LoadSessionContentByTaskFolderAsync(fullPath, (List<IEncryptedFileItem> list, string userFolder) =>
                    {
                        List<FileItem> file_list = list.Select(item => item.OriginalItem).ToList();
                        AdjustUserFolder(file_list, userFolder);
                        space_enough = CheckSpace(file_list);
                        // Only when everything fits are items whose encryption failed reset to
                        // WAITING with zero transferred bytes and the whole list made the current
                        // EncryptedFileGroup; on a shortfall neither happens.
                        if (space_enough.Value)
                        {
                            foreach (IEncryptedFileItem enfileItem in list)
                            {
                                if (enfileItem.OriginalItem.FileStatus == USBFileStatus.ENCYPT_FAILED)
                                {
                                    enfileItem.OriginalItem.FileStatus = USBFileStatus.WAITING;
                                    enfileItem.OriginalItem.TransferredSize = 0;
                                }
                            }
                            EncryptedFileGroup.Current = new EncryptedFileGroup(list);
                        }
                        returnCheckResult(space_enough, pc_free_space);
                    });
                }
                else
                {
                    Services.USBMigrateTaskBackupService.Instance.LoadSessionContentByTaskFolderAsync(fullPath, (List<FileItem> list, string userFolder) =>
                    {
                        AdjustUserFolder(list, userFolder);
                        space_enough = CheckSpace(list);
                        returnCheckResult(space_enough, pc_free_space);
                    });
                }
            }
            else
                returnCheckResult(space_enough, pc_free_space);
        }

        /// <summary>
        /// Replaces the stored user folder in FILE source paths with this PC's profile path before
        /// CheckSpace runs, so grouping and relocation see the rewritten paths. Contains and
        /// Replace are both case-sensitive, and Replace changes every occurrence.
        /// </summary>
        private void AdjustUserFolder(List<FileItem> file_list, string userFolder)
        {
            foreach (var file in file_list)
            {
                if (file.CategoryType == CoreCategoryType.FILE && file.SrcPath.Contains(userFolder))
                {
                    file.SrcPath = file.SrcPath.Replace(userFolder, MigrationTool.Transfer.Native.NativeMethods.GetKnownFolderPath(MigrationTool.Transfer.Native.NativeMethods.KnownFolder.Profile));
                }
            }
        }

        /// <summary>
        /// Returns false when no drives are reported and true for an empty list; that early true
        /// skips MapDestinationForFiles, so DestinationMappedEvent is not raised. Otherwise each
        /// reservation lowers the shared drive figures seen by later groups. The first group that
        /// fits nowhere ends the search with false, leaving earlier reservations subtracted and no
        /// paths changed.
        /// </summary>
        public bool CheckSpace(List<FileItem> file_list)
        {
            bool retVal = true;
            var size_map = CalculateFilesCollectionSize(file_list);
            IEnumerable<RootDriveInfo> targetDrives = SpaceChecker.Instance.GetCurrDrivesInfo();
            if (targetDrives == null || targetDrives.Count() <= 0)
                return false;
            if (size_map.Keys.Count() <= 0)
                return true;
            foreach (var lst in size_map.Values)
            {
                foreach (var col in lst)
                {
                    // PrivateData takes no space, and its empty DstDrive still passes the null
                    // test in MapDestinationForFiles.
                    if (col.CategoryType == CoreCategoryType.PrivateData)
                        col.DstDrive = string.Empty;
                    else
                    {
                        RootDriveInfo fittingDrive = null;
                        string driveLetter = null;
                        if (col.CategoryType != CoreCategoryType.FILE)
                        {
                            driveLetter = SpaceChecker.Instance.GetSystemFolderRootDrive(col.CategoryType);

                        }
                        else
                        {
                            driveLetter = col.FullName;
                        }


                        // First-fit with a preferred drive, which is the category's system-folder
                        // drive or, for FILE, the group's own source root. Example: C has 50 free,
                        // D has 100 free, and a 30 group prefers D. C is reserved first (20 left);
                        // at D, C goes back to 50, D drops to 70 and D is chosen.
                        foreach (var drive in targetDrives)
                        {
                            if (((col.Size <= drive.TotalFreeSize) && (fittingDrive == null)))
                            {
                                drive.TotalFreeSize -= col.Size;
                                fittingDrive = drive;
                            }

                            // This letter match is case-sensitive, unlike the one in
                            // CheckAndRelocateDestination. If the preferred drive is too small and
                            // nothing earlier fit, the loop continues and keeps the first later
                            // drive with room.
                            if (drive.DriverLetter.Substring(0, 1).Equals(driveLetter.Substring(0, 1)))
                            {
                                if (fittingDrive != null && drive != fittingDrive && col.Size <= drive.TotalFreeSize)
                                {
                                    fittingDrive.TotalFreeSize += col.Size;
                                    drive.TotalFreeSize -= col.Size;
                                    fittingDrive = drive;
                                }

                                if (fittingDrive != null)
                                {
                                    break;
                                }
                            }
                        }

                        if (fittingDrive != null)
                        {
                            col.DstDrive = fittingDrive.DriverLetter;
                            retVal = true;
                        }
                        else
                        {
                            retVal = false;
                            break;
                        }
                    }


                }

                if (!retVal)
                    break;
            }

            if (retVal)
            {
                MapDestinationForFiles(file_list, size_map);
            }

            return retVal;
        }

        /// <summary>
        /// Assumes size_map was built from this same list, because every category must be a key or
        /// the lookup throws. Each item takes its group by the same first-character rule, and the
        /// event carries the whole list after rewriting.
        /// </summary>
        private void MapDestinationForFiles(List<FileItem> file_list, Dictionary<CoreCategoryType, List<FilesCollection>> size_map) 
        {
            foreach (var file in file_list)
            {
                FilesCollection col = null;
                CoreCategoryType cat = file.CategoryType;
                if(cat == CoreCategoryType.FILE)
                {
                    foreach (var fc in size_map[cat])
                    {
                        if (fc.FullName.Substring(0, 1).Equals(file.SrcPath.Substring(0, 1)))
                        {
                            col = fc;
                        }
                    }
                }
                else {
                    col = size_map[cat].ElementAt(0);
                }
                
                if (col != null && col.DstDrive != null)
                {
                    file.CheckAndRelocateDestination(col.DstDrive);
                }
            }

            if (DestinationMappedEvent != null)
                DestinationMappedEvent(file_list);
        }

        public event Action<List<FileItem>> DestinationMappedEvent;
    }

    static class FileItemExtendMethod
    {
        /// <summary>
        /// Computes the new destination from the mapped drive, then moves the old DstPath into
        /// SrcPath and the new path into DstPath. Every branch that does not throw sets newPath, so
        /// the swap always happens, and a second call would shift the paths again.
        /// </summary>
        public static void CheckAndRelocateDestination(this FileItem item, string drive_letter)
        {
            string newPath = null;
            if (item.CategoryType == CoreCategoryType.FILE)
            {
                // An empty SrcPath or drive_letter throws ArgumentException, and matching first
                // letters keep the path unchanged. Otherwise the root span is replaced by a folder
                // named after the source letter; for example, C:\Users\a.txt mapped to D:\, with
                // the root returned as C:\ and trimmed to C:, becomes D:\C_Drive\Users\a.txt.
                if (item.SrcPath.Length > 0 && drive_letter.Length > 0)
                {
                    //the server file's first drive is different from the target drive mapped, relocate
                    bool relocate = !item.SrcPath.Substring(0,1).Equals(drive_letter.Substring(0, 1), StringComparison.InvariantCultureIgnoreCase);
                    string rootPath = CoreLongPathHelper.Instance.GetPathRoot(item.SrcPath).TrimEnd(@"\".ToArray());
                    StringBuilder sb=new StringBuilder(item.SrcPath);
                    if (relocate)
                    {
                        string newRootPath = Path.Combine(drive_letter, item.SrcPath.Substring(0, 1) + "_Drive");
                        sb.Replace(rootPath, newRootPath, 0, rootPath.Length); 

                    }
                    newPath = sb.ToString();
                } 
                else
                {
                    throw new ArgumentException(String.Format("The incoming parameter for {0} file item is not correct in FileItem.CheckAndRelocateDestination", item.CategoryType.ToString()));
                }
            }
            else if(item.CategoryType == CoreCategoryType.PrivateData)
            {
                // Replaces only a leading Settings\ with ApplyFilePath and leaves other DstPaths
                // unchanged; a DstPath shorter than that prefix makes Replace throw, because the
                // span runs past the end.
                string origHead = @"Settings\";
                string newHead = PublicData.Instance.ApplyFilePath;
                StringBuilder sb = new StringBuilder(item.DstPath);
                sb.Replace(origHead, newHead, 0, origHead.Length);
                newPath = sb.ToString();
            }
            else if (drive_letter.Length > 0)
            {
                //the server file's first drive is different from the target drive mapped, relocate
                    bool relocate = !SpaceChecker.Instance.GetSystemFolderRootDrive(item.CategoryType).Substring(0, 1).Equals(drive_letter.Substring(0, 1), StringComparison.InvariantCultureIgnoreCase);
                    string newHead = null;
                    // If the mapped drive is the one holding this category's system folder, the
                    // head becomes that folder's local path; otherwise it is a folder named after
                    // the category on the mapped drive.
                    if (!relocate)
                    {
                        newHead = SpaceChecker.Instance.GetCategoryPath(item.CategoryType, null)?.TrimEnd(@"\".ToArray());
                        if (newHead == null)
                        {
                            string msg = @"The category path is null";
                            LogHelper.LogError(msg);
                            throw new Exception(msg);
                        }
                    }
                    else
                    {
                        newHead = Path.Combine(drive_letter, item.CategoryType.ToString());
                    }
                    // Only a category name at the very start of DstPath is swapped for the head,
                    // so a relocated DstPath of the name followed by \x.txt, mapped to D:\,
                    // becomes D:\ plus the name plus \x.txt.
                    StringBuilder sb = new StringBuilder(item.DstPath);
                    string categoryStr = item.CategoryType.ToString();
                    sb.Replace(categoryStr, newHead, 0, categoryStr.Length);
                    newPath = sb.ToString();
            }
            else
            {
                throw new ArgumentException(String.Format("The incoming parameter for {0} file item is not correct in FileItem.CheckAndRelocateDestination", item.CategoryType.ToString()));
            }

            if (newPath != null)
            {
                item.SrcPath = item.DstPath;
                item.DstPath = newPath; 
            }
        }
    }
}
