/*
 * Takes a one-time snapshot of a file's metadata through CoreLongPathHelper.FindFile and caches
 * the local and UTC write and access times. Getters serve the cached values and return
 * default(DateTime) for a missing file. Setters update the cache and push the time to the file
 * through SetFileTimes. IsOccupied asks the helper afresh on every read, and Length throws when
 * the file was not found.
 */
namespace MigrationTool.Transfer.Core
{
    using System;
    using System.IO;

    public class CoreLongPathFileInfo
    {
        private bool exists;
        private string fullName = string.Empty;
        public WIN32_FIND_DATA findData;
        private DateTime lastWriteTime;
        private DateTime lastWriteTimeUtc;
        private DateTime lastAccessTime;
        private DateTime lastAccessTimeUtc;

        public CoreLongPathFileInfo(string fileFullName)
        {
            // FindFile fills findData and reports whether the file was found. exists is never
            // refreshed, so a file created later still reads as missing, and its getters keep
            // returning defaults even after a setter runs.
            exists = CoreLongPathHelper.FindFile(fileFullName, out findData);
            fullName = fileFullName;

            if (exists)
            {
                // Each FILETIME arrives as two 32-bit halves that MakeLong joins into one count of
                // 100-nanosecond intervals since 1601 UTC. FromFileTime gives the local time and
                // FromFileTimeUtc the UTC time of the same instant.
                lastWriteTime = DateTime.FromFileTime(CoreLongPathHelper.MakeLong(findData.ftLastWriteTime.dwHighDateTime, findData.ftLastWriteTime.dwLowDateTime));
                lastWriteTimeUtc = DateTime.FromFileTimeUtc(CoreLongPathHelper.MakeLong(findData.ftLastWriteTime.dwHighDateTime, findData.ftLastWriteTime.dwLowDateTime));
                lastAccessTime = DateTime.FromFileTime(CoreLongPathHelper.MakeLong(findData.ftLastAccessTime.dwHighDateTime, findData.ftLastAccessTime.dwLowDateTime));
                lastAccessTimeUtc = DateTime.FromFileTimeUtc(CoreLongPathHelper.MakeLong(findData.ftLastAccessTime.dwHighDateTime, findData.ftLastAccessTime.dwLowDateTime));
            }
        }

        public bool Exists
        {
            get { return exists; }
        }

        public bool IsOccupied
        {
            get { return CoreLongPathHelper.IsFileOccupied(fullName); }
        }

        public string FullName
        {
            get { return fullName; }
        }

        public DateTime LastWriteTime
        {
            get
            {
                if (!exists)
                    return default(DateTime);
                return lastWriteTime;
            }
            set
            {
                lastWriteTime = value;
                // The UTC cache is recomputed from the new local value. SetFileTimes receives
                // local time, with true passed by the write-time setters and false by the
                // access-time setters.
                lastWriteTimeUtc = TimeZone.CurrentTimeZone.ToUniversalTime(lastWriteTime);
                CoreLongPathHelper.SetFileTimes(fullName, lastWriteTime, true);
            }
        }

        public DateTime LastWriteTimeUtc
        {
            get
            {
                if (!exists)
                    return default(DateTime);
                return lastWriteTimeUtc;
            }
            set
            {
                lastWriteTimeUtc = value;

                // Converted to local time so SetFileTimes gets the same kind of value as it does
                // from the LastWriteTime setter.
                var localTime = TimeZone.CurrentTimeZone.ToLocalTime(lastWriteTimeUtc);
                CoreLongPathHelper.SetFileTimes(fullName, localTime, true);
            }
        }

        public DateTime LastAccessTime
        {
            get
            {
                if (!exists)
                    return default(DateTime);
                return lastAccessTime;
            }
            set
            {
                lastAccessTime = value;
                CoreLongPathHelper.SetFileTimes(fullName, lastAccessTime, false);
            }
        }

        public DateTime LastAccessTimeUtc
        {
            get
            {
                if (!exists)
                    return default(DateTime);
                return lastAccessTimeUtc;
            }
            set
            {
                lastAccessTimeUtc = value;
                var localTime = TimeZone.CurrentTimeZone.ToLocalTime(lastAccessTimeUtc);
                CoreLongPathHelper.SetFileTimes(fullName, localTime, false);
            }
        }

        public long Length
        {
            get
            {
                if (!exists)
                    throw new FileNotFoundException();
                // The size is joined from its high and low halves. Unlike the time getters, a
                // missing file throws instead of returning a default.
                return CoreLongPathHelper.MakeLong(findData.nFileSizeHigh, findData.nFileSizeLow);
            }
        }
    }
}
