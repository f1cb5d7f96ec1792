namespace MigrationTool.Transfer.Helper
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using MigrationTool.Transfer.Native;
    using NamedPipeProtocol = DMigration.NamedPipeProtocol;

    /// <summary>
    /// The drives of this PC with their free space, and where each kind of file goes on it.
    /// </summary>
    public class SpaceChecker
    {
        private static readonly SpaceChecker instance = new SpaceChecker();

        public static SpaceChecker Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The fixed drives that are ready, with their free space.
        /// </summary>
        public IEnumerable<RootDriveInfo> GetCurrDrivesInfo()
        {
            return DriveInfo.GetDrives()
                .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select((drive, index) => new RootDriveInfo(index, drive.Name, drive.AvailableFreeSpace))
                .ToList();
        }

        /// <summary>
        /// Whether each drive of this PC has room for the selected items that would land on it
        /// (the folder of their category, or the save folder).
        /// </summary>
        public SpaceCheckResult PerformCheck(List<RootDrivesSelectedFilesInfo> items)
        {
            List<RootDriveInfo> drives = GetCurrDrivesInfo().ToList();
            var needed = new Dictionary<RootDriveInfo, long>();
            foreach (RootDrivesSelectedFilesInfo item in items)
            {
                int colon = item.FullName == null ? -1 : item.FullName.IndexOf(":\\");
                PathMapping mapping = GetMappingPath(item.CategoryType, colon > 0 ? item.FullName.Substring(0, colon) : null);
                string target = mapping != null ? mapping.NewPath : Core.ConfigurationManager.CurrentConfiguration.SavePath;
                RootDriveInfo drive = drives.Where(d => target.StartsWith(d.DriverLetter, System.StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.DriverLetter.Length).FirstOrDefault();
                if (drive != null)
                {
                    needed[drive] = (needed.ContainsKey(drive) ? needed[drive] : 0) + item.Size;
                }
            }
            return needed.All(pair => pair.Value <= pair.Key.TotalFreeSize) ? SpaceCheckResult.Sufficient : SpaceCheckResult.Insufficient;
        }

        /// <summary>
        /// The folder of this PC that takes files of the category; for "my computer" files, the
        /// same drive as on the old PC (driveRoot, such as "D"), when this PC has it. Null when
        /// there is none.
        /// </summary>
        public PathMapping GetMappingPath(NamedPipeProtocol.CoreCategoryType type, string driveRoot = null)
        {
            string path = null;
            switch (type)
            {
                case NamedPipeProtocol.CoreCategoryType.MUSIC:
                    path = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Music);
                    break;
                case NamedPipeProtocol.CoreCategoryType.DOCUMENT:
                    path = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Documents);
                    break;
                case NamedPipeProtocol.CoreCategoryType.PICTURE:
                    path = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Pictures);
                    break;
                case NamedPipeProtocol.CoreCategoryType.VIDEO:
                    path = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Videos);
                    break;
                case NamedPipeProtocol.CoreCategoryType.MYCOMPUTER:
                    string root = driveRoot + ":\\";
                    if (driveRoot != null && GetCurrDrivesInfo().Any(drive => string.Equals(drive.DriverLetter, root, System.StringComparison.OrdinalIgnoreCase)))
                    {
                        path = root;
                    }
                    break;
            }
            return path == null ? null : new PathMapping { OriginalPathRoot = driveRoot ?? string.Empty, NewPath = path };
        }

        /// <summary>
        /// The drives of the disks on the USB bus, without the trailing separator ("E:").
        /// </summary>
        public List<string> GetListDisk()
        {
            return RemovableDrives.UsbDisks.GetLogicalDisks();
        }

        /// <summary>
        /// Whether the drive ("E:\") lies on a disk on the USB bus.
        /// </summary>
        public bool IsExternalDisk(string drive)
        {
            return GetListDisk().Contains(drive.TrimEnd('\\'));
        }

        /// <summary>
        /// The folder of this PC's user that takes files of the category (the user's own Desktop,
        /// Documents, Downloads, Music, Pictures or Videos); null for other categories. The callers
        /// give no driveRoot.
        /// </summary>
        public string GetCategoryPath(NamedPipeProtocol.CoreCategoryType type, string driveRoot)
        {
            NativeMethods.KnownFolder folder;
            switch (type)
            {
                case NamedPipeProtocol.CoreCategoryType.Desktop:
                    folder = NativeMethods.KnownFolder.Desktop;
                    break;
                case NamedPipeProtocol.CoreCategoryType.Documents:
                    folder = NativeMethods.KnownFolder.Documents;
                    break;
                case NamedPipeProtocol.CoreCategoryType.Downloads:
                    folder = NativeMethods.KnownFolder.Downloads;
                    break;
                case NamedPipeProtocol.CoreCategoryType.Music:
                    folder = NativeMethods.KnownFolder.Music;
                    break;
                case NamedPipeProtocol.CoreCategoryType.Pictures:
                    folder = NativeMethods.KnownFolder.Pictures;
                    break;
                case NamedPipeProtocol.CoreCategoryType.Videos:
                    folder = NativeMethods.KnownFolder.Videos;
                    break;
                default:
                    return null;
            }
            return NativeMethods.GetKnownFolderPath(folder);
        }

        /// <summary>
        /// The drive ("C:\") of the category's folder; for a category without one, the drive of
        /// the user's profile.
        /// </summary>
        public string GetSystemFolderRootDrive(NamedPipeProtocol.CoreCategoryType type)
        {
            return Path.GetPathRoot(GetCategoryPath(type, null) ?? NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Profile));
        }
    }

    public enum SpaceCheckResult
    {
        Sufficient,
        Insufficient,

        SpaceEnough = Sufficient,
    }
}
