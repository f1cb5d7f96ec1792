/*
 * Moves browser bookmarks between machines in two phases that a migration host drives through the
 * MTemplate overrides. Capture copies the user's Favorites folder into Bookmark\IE under a save
 * path. When a Chrome registry key exists, it also copies Chrome's Default-profile Bookmarks file
 * into Bookmark\GC, then writes Bookmark.xml describing both locations. Apply reads the same
 * layout back: it moves the IE files into Favorites and merges the saved Chrome JSON into the
 * local Bookmarks file. Encryption is left to the host's AES event handlers, and progress goes out
 * through OnProgress.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;

using MigrationTool.Transfer.Core;

using DataMigration.Utilities;

using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace DataMigration.OSSettings
{
    public class MBookmarkTransfer : MTemplate
    {
        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;
        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;

        private const string MODULE_XML_NAME = "Bookmark.xml";
        /// <summary>
        /// True whenever the HKLM key SOFTWARE\Google\Chrome can be opened; Capture and Apply both
        /// use it to decide whether to touch Chrome bookmarks.
        /// </summary>
        private bool IsChromeInstalled
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine)
                {
                    using (RegistryKey soft = key.OpenSubKey(@"SOFTWARE\Google\Chrome"))
                    {
                        if (soft == null)
                            return false;
                        else
                            return true;
                    }
                }
            }
        }
        private string _kModuleID = "MBookmarkTransfer";
        private string chromePath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data\Default");

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public MBookmarkTransfer()
        {
        }

        /// <summary>
        /// Progress is reported as 0, 10, 40, then 100. If the config file is absent, the method
        /// logs and returns after reporting 0. Any exception is logged and swallowed, so callers
        /// never see a failure.
        /// </summary>
        public override void Apply(string lpszSavePath, string lpszConfigFilePath)
        {
            Logger.Info("MBookmarkTransfer Apply enter.");
            try
            {
                OnProgressUpdated(_kModuleID, 0);
                if (CoreLongPathHelper.Instance.FileExists(lpszConfigFilePath))
                {
                    // The config file goes to the host's decrypt handler and then its encrypt
                    // handler, in that order, before any bookmarks are touched.
                    OnAESCBCDecrypt(lpszConfigFilePath);
                    OnAESCBCEncrypt(lpszConfigFilePath);
                }
                else
                {
                    LogHelper.LogError(LogHelper.Logger, "xml file not exits: " + lpszConfigFilePath);
                    return;
                }
                OnProgressUpdated(_kModuleID, 10);
                string destDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Favorites);
                string srcDir = System.IO.Path.Combine(lpszSavePath, @"Bookmark\IE\");
                OnProgressUpdated(_kModuleID, 40);
                // Passing false makes CopyFolder move files rather than copy them, so they leave
                // the save path as they land in Favorites.
                CopyFolder(srcDir, destDir, false);
                if (IsChromeInstalled)
                {
                    destDir = chromePath;
                    // Chrome data is merged only when the saved Bookmarks file exists and the
                    // Chrome key is present locally.
                    srcDir = System.IO.Path.Combine(lpszSavePath, @"Bookmark\GC\Bookmarks");
                    if (CoreLongPathHelper.Instance.FileExists(srcDir))
                        MergeChromeBookmarks(System.IO.Path.Combine(chromePath, "Bookmarks"), srcDir);
                }
                OnProgressUpdated(_kModuleID, 100);
            }
            catch (Exception ex)
            {
                Logger.Error("MBookmark error: " + ex.Message);
            }
        }

        private void CopyFile(string srcFile, string destDir, bool bEncrypt)
        {
            try
            {
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                string strNewFile = System.IO.Path.Combine(destDir, System.IO.Path.GetFileName(srcFile));
                // With true, a plain copy is made, which throws if the target exists, and that
                // error is logged. With false, the target is overwritten and the source deleted,
                // making it a move.
                if (bEncrypt)
                    File.Copy(srcFile, strNewFile);
                else
                {
                    File.Copy(srcFile, strNewFile, true);
                    File.Delete(srcFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("MBookmark CopyFile error: " + ex.Message);
            }
        }

        /// <summary>
        /// Depth-first: the files of srcDir go first, then each subdirectory into a same-named
        /// subdirectory of destDir. An exception ends only the current call, so the remaining
        /// entries at that level are skipped.
        /// </summary>
        private void CopyFolder(string srcDir, string destDir,bool bEncrypt)
        {
            Logger.Info("MBookmarkTransfer CopyFolder.");
            try
            {
                Directory.CreateDirectory(destDir);

                // Only directories are walked; if srcDir names a file, destDir is created and
                // nothing else happens.
                if ((File.GetAttributes(srcDir) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    DirectoryInfo info = new DirectoryInfo(srcDir);
                    FileInfo[] fileArray = info.GetFiles();
                    foreach (FileInfo file in fileArray)
                    {
                        string targetFile = System.IO.Path.Combine(destDir, file.Name);
                        string strTmpName = targetFile;
                        // Existing targets are never overwritten; FileNamingHelper supplies a
                        // different name, so an incoming "News.url" beside a local "News.url"
                        // keeps both.
                        if (CoreLongPathHelper.Instance.FileExists(targetFile))
                        {
                            strTmpName = MigrationTool.Transfer.Helper.FileNamingHelper.GetNewName(targetFile);
                        }
                        if (bEncrypt)
                        {
                            CoreLongPathHelper.Instance.CopyTheFile(file.FullName, strTmpName);
                        }
                        else {
                            CoreLongPathHelper.Instance.MoveTheFile(file.FullName, strTmpName);
                        }
                    }
                    DirectoryInfo[] dirArray = info.GetDirectories();
                    foreach (DirectoryInfo dir in dirArray)
                    {
                        CopyFolder(dir.FullName, System.IO.Path.Combine(destDir, dir.Name), bEncrypt);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("MBookmark CopyFolder error: " + ex.Message);
            }
        }
        /// <summary>
        /// Empties folderPath but leaves the folder itself; a missing folder does nothing.
        /// Exceptions propagate, and in Capture they land in its catch.
        /// </summary>
        private void DeleteFolder(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                DirectoryInfo di = new DirectoryInfo(folderPath);

                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }

                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    // Attributes are reset to Normal first so that read-only entries inside do not
                    // stop the recursive delete.
                    setAttributesNormal(dir);
                    dir.Delete(true);
                }
            }
        }
        /// <summary>
        /// Resets the deepest subdirectories first, then each directory's own attributes, then the
        /// files at this level.
        /// </summary>
        private void setAttributesNormal(DirectoryInfo dir)
        {
            foreach (var subDir in dir.GetDirectories())
            {
                setAttributesNormal(subDir);
                subDir.Attributes = FileAttributes.Normal;
            }
            foreach (var file in dir.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
            }
        }
        public override string GetModuleID()
        {
            return _kModuleID;
        }

        public override int GetGroup()
        {
            return 0;
        }

        public override MigrationType GetSettingType()
        {
            return MigrationType.MigrationType_Setting_Bookmark;
        }

        /// <summary>
        /// The layout written here is what Apply reads back. Errors are logged and swallowed, so a
        /// failure partway can leave a partial capture with no XML.
        /// </summary>
        public override void Capture(string lpszSavePath)
        {
            Logger.Info("MBookmarkTransfer Capture enter.");
            try
            {
                string srcDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Favorites);
                string dstDir = System.IO.Path.Combine(lpszSavePath, @"Bookmark\IE\");

                // Clearing the target first keeps files from an earlier capture out of this one.
                DeleteFolder(dstDir);
                CopyFolder(srcDir, dstDir, true);

                if (IsChromeInstalled)
                {
                    srcDir = System.IO.Path.Combine(chromePath, "Bookmarks");
                    dstDir = System.IO.Path.Combine(lpszSavePath, @"Bookmark\GC\");
                    DeleteFolder(dstDir);
                    // For Chrome, only the Bookmarks JSON is copied, not the rest of the profile.
                    CopyFile(srcDir, dstDir,true);
                }

                // 生成xml文件
                FileStream fs = new FileStream(System.IO.Path.Combine(lpszSavePath, MODULE_XML_NAME), FileMode.Create);
                XmlTextWriter w = new XmlTextWriter(fs, Encoding.UTF8);

                // Produces a migration element carrying the module ID, with one browser element
                // per captured browser. Each browser holds a location whose directory is relative
                // to the save path.
                w.WriteStartDocument();

                w.WriteStartElement("migration");
                w.WriteAttributeString("id", _kModuleID);

                // capture IE Bookmark
                w.WriteStartElement("browser");
                w.WriteAttributeString("name", "Internet Explorer");
                w.WriteStartElement("location");
                w.WriteAttributeString("directory", @"Bookmark\IE");
                w.WriteEndElement();
                w.WriteEndElement();

                // capture Chrome Bookmark
                if (IsChromeInstalled)
                {
                    w.WriteStartElement("browser");
                    w.WriteAttributeString("name", "Google Chrome");
                    w.WriteStartElement("location");
                    w.WriteAttributeString("directory", @"Bookmark\GC");
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                // The writer and stream are closed before the encrypt handler runs, so the file is
                // complete on disk when the handler gets it.
                w.Close();
                fs.Close();

                // 对xml文件进行加密
                OnAESCBCEncrypt(System.IO.Path.Combine(lpszSavePath, MODULE_XML_NAME));
            }
            catch (Exception ex)
            {
                Logger.Error("Bookmark Capture Failed:{0}", ex.Message);
            }
        }
        /// <summary>
        /// Progress is dropped silently when no handler is subscribed.
        /// </summary>
        private void OnProgressUpdated(string mid, int progress)
        {
            OnProgress?.Invoke(mid, progress);
        }

        /// <summary>
        /// p1 is the local Chrome Bookmarks file and p2 the saved one; the merged result overwrites
        /// p1.
        /// </summary>
        private void MergeChromeBookmarks(string p1, string p2)
        {
            // With no local file, the saved one is copied in whole, and the profile directory is
            // created if needed.
            if (!File.Exists(p1))
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p1));
                File.Copy(p2, p1);
                return;
            }
            StreamReader file1 = new StreamReader(p1);
            StreamReader file2 = new StreamReader(p2);
            string sJson1 = file1.ReadToEnd();
            string sJson2 = file2.ReadToEnd();
            file1.Close();
            file2.Close();

            var json1 = JObject.Parse(sJson1);
            var json2 = JObject.Parse(sJson2);
            // Scalar values from the saved JSON replace local ones. Under Union, array items that
            // are deeply equal appear once. So a bookmark node identical in both files is kept
            // once, while one differing in any field, such as its id, ends up twice.
            json1.Merge(json2, new JsonMergeSettings
            {
                MergeArrayHandling = MergeArrayHandling.Union
            });

            string json = json1.ToString(Newtonsoft.Json.Formatting.Indented);

            // write JSON directly to a file
            using (StreamWriter file = new StreamWriter(p1, false))
            {
                file.WriteLine(json);
            }
        }
    }
}
