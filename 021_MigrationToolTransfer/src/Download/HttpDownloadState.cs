/*
 * Carries the state of one file download: the target CoreFileInfo, its local file, a temp file
 * named after it with a ".$tmp" suffix, and a retry count. When the temp file already exists at
 * construction, its length is copied into BytesTransferred, so a partial download counts as
 * already transferred.
 */
namespace MigrationTool.Transfer.Download
{
    using MigrationTool.Transfer.Core;
    using System;
    using System.IO;

    public class HttpDownloadState
    {
        public HttpDownloadState(CoreFileInfo fileinfo)
        {
            if (fileinfo == null)
                throw new ArgumentNullException("fileinfo");
            FileInfo = fileinfo;
            LocalFile = fileinfo.FileInfo;
            if (LocalFile != null)
                TempFile = string.Format("{0}.{1}", LocalFile.FullName, "$tmp");
            if (CoreLongPathHelper.Instance.FileExists(TempFile))
            {
                CoreLongPathFileInfo tempFileInfo = new CoreLongPathFileInfo(TempFile);
                FileInfo.BytesTransferred = tempFileInfo.Length;
            }
        }

        public CoreFileInfo FileInfo { get; private set; }

        public CoreLongPathFileInfo LocalFile { get; private set; }

        public string TempFile { get; set; }

        public int Retry { get; set; }

        /// <summary>
        /// Builds the same name the constructor uses, for example C:\Data\a.zip gives
        /// C:\Data\a.zip.$tmp.
        /// </summary>
        public static string GetTempName(string fullFileName)
        {
            return string.Format("{0}.{1}", fullFileName, "$tmp");
        }
    }
}
