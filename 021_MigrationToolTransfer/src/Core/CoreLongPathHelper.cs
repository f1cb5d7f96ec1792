namespace MigrationTool.Transfer.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

    /// <summary>
    /// What FindFile tells of a file, in the layout of Win32's WIN32_FIND_DATA.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATA
    {
        public FileAttributes dwFileAttributes;
        public FILETIME ftCreationTime;
        public FILETIME ftLastAccessTime;
        public FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    /// <summary>
    /// File and folder operations on paths of any length.
    /// </summary>
    public class CoreLongPathHelper
    {
        private static readonly CoreLongPathHelper instance = new CoreLongPathHelper();

        public static CoreLongPathHelper Instance
        {
            get { return instance; }
        }

        public static long MakeLong(int high, int low)
        {
            return MakeLong((uint)high, (uint)low);
        }

        public static long MakeLong(uint high, uint low)
        {
            return ((long)high << 32) | low;
        }

        private static FILETIME ToFileTime(DateTime time)
        {
            long ticks = time.ToFileTimeUtc();
            return new FILETIME { dwHighDateTime = (int)(ticks >> 32), dwLowDateTime = (int)ticks };
        }

        /// <summary>
        /// Fills findData for an existing file; false when there is none.
        /// </summary>
        public static bool FindFile(string path, out WIN32_FIND_DATA findData)
        {
            findData = new WIN32_FIND_DATA();
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return false;
            }
            findData.dwFileAttributes = info.Attributes;
            findData.ftCreationTime = ToFileTime(info.CreationTimeUtc);
            findData.ftLastAccessTime = ToFileTime(info.LastAccessTimeUtc);
            findData.ftLastWriteTime = ToFileTime(info.LastWriteTimeUtc);
            findData.nFileSizeHigh = (uint)(info.Length >> 32);
            findData.nFileSizeLow = (uint)info.Length;
            findData.cFileName = info.Name;
            return true;
        }

        /// <summary>
        /// True when another program holds the file so that it cannot be opened for reading.
        /// </summary>
        public static bool IsFileOccupied(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return File.Exists(path);
            }
        }

        /// <summary>
        /// Sets the last write time (isWriteTime) or the last access time of a file.
        /// </summary>
        public static void SetFileTimes(string path, DateTime localTime, bool isWriteTime)
        {
            if (isWriteTime)
            {
                File.SetLastWriteTime(path, localTime);
            }
            else
            {
                File.SetLastAccessTime(path, localTime);
            }
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateTheDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public void DeleteTheFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void CreateEmptyFile(string path)
        {
            using (File.Create(path))
            {
            }
        }

        public Stream GetFileStream(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }

        /// <summary>
        /// Deletes everything inside the folder and keeps the folder.
        /// </summary>
        public void ClearDirectory(string path)
        {
            var folder = new DirectoryInfo(path);
            if (!folder.Exists)
            {
                return;
            }
            foreach (var file in folder.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }
            foreach (var child in folder.GetDirectories())
            {
                child.Delete(true);
            }
        }

        /// <summary>
        /// Empties the folder, creating it when it is missing, so that it exists afterwards.
        /// </summary>
        public void DelectDir(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Moves a file, replacing the target; false when it could not be moved.
        /// </summary>
        public bool MoveTheFile(string source, string target)
        {
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(source, target);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void CopyTheFile(string source, string target)
        {
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Adds the folder's files and subfolders (each subfolder loaded first, so that its size
        /// and file count are known) to folder, leaving out entries with one of
        /// CoreItemInfo.ExcludedAttributes and the paths in excluded.
        /// </summary>
        public void EnumerateDir(CoreDirectoryInfo folder, List<string> excluded, StringConverterToCoreItemInfo.GetLoadItemCountHandler loadItemCount)
        {
            var info = new DirectoryInfo(folder.FullName);
            foreach (var entry in info.EnumerateFileSystemInfos())
            {
                if (((int)entry.Attributes & CoreItemInfo.ExcludedAttributes) != 0
                    || (excluded != null && excluded.Any(path => string.Equals(path.TrimEnd('\\', '/'), entry.FullName, StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }
                CoreItemInfo item;
                if (entry is DirectoryInfo)
                {
                    var child = new CoreDirectoryInfo(entry.FullName) { Root = folder.Root, Category = folder.Category };
                    child.LastWriteTime = entry.LastWriteTime;
                    child.loadDirectoryTree(excluded, loadItemCount);
                    item = child;
                }
                else
                {
                    item = new CoreFileInfo(entry.FullName, folder)
                    {
                        Length = ((FileInfo)entry).Length,
                        LastWriteTime = entry.LastWriteTime,
                        Root = folder.Root,
                        Category = folder.Category,
                    };
                }
                folder.addChild(item);
                loadItemCount?.Invoke(1);
            }
        }

        /// <summary>
        /// Adds the folder's own files and subfolders to folder, without reading the subfolders,
        /// leaving out what EnumerateDir leaves out and links (reparse points), whose targets are
        /// listed where they are. Children stays null when nothing is added.
        /// </summary>
        public void ListDir(CoreDirectoryInfo folder, List<string> excluded)
        {
            foreach (var entry in new DirectoryInfo(folder.FullName).EnumerateFileSystemInfos())
            {
                if (((int)entry.Attributes & (CoreItemInfo.ExcludedAttributes | (int)FileAttributes.ReparsePoint)) != 0
                    || (excluded != null && excluded.Any(path => string.Equals(path.TrimEnd('\\', '/'), entry.FullName, StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }
                if (entry is DirectoryInfo)
                {
                    folder.addChild(new CoreDirectoryInfo(entry.FullName) { LastWriteTime = entry.LastWriteTime });
                }
                else
                {
                    folder.addChild(new CoreFileInfo(entry.FullName, folder) { Length = ((FileInfo)entry).Length, LastWriteTime = entry.LastWriteTime });
                }
            }
        }

        public string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path);
        }

        /// <summary>
        /// A FILETIME (UTC, as FindFile gives it) as local time.
        /// </summary>
        public static DateTime FileTimeToDateTime(FILETIME time)
        {
            return DateTime.FromFileTime(MakeLong(time.dwHighDateTime, time.dwLowDateTime));
        }
    }

    public static class StringConverterToCoreItemInfo
    {
        /// <summary>
        /// Told of each item loaded while a folder tree is read.
        /// </summary>
        public delegate void GetLoadItemCountHandler(long count);

        /// <summary>
        /// Each existing path as an item: a file with its size and time, or a whole folder tree.
        /// </summary>
        public static IEnumerable<CoreItemInfo> ConverterToCoreItemInfo(string[] paths)
        {
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    var folder = new CoreDirectoryInfo(path, true) { LastWriteTime = Directory.GetLastWriteTime(path) };
                    folder.loadDirectoryTree();
                    yield return folder;
                }
                else if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    yield return new CoreFileInfo(path) { Length = info.Length, LastWriteTime = info.LastWriteTime };
                }
            }
        }
    }
}
