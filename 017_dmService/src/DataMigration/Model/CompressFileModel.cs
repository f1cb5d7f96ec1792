/*
 * Packs a directory tree, or chosen files and folders beneath it, into one gzip stream, and
 * unpacks such a stream back into a directory. CompressFile writes each file as one record and
 * DecompressFile reads it back: a 4-byte name length in characters, the relative path as 2-byte
 * chars, a 4-byte content length, then the content bytes. All numbers are in machine byte order
 * via BitConverter. The public compress methods cut the input directory off each absolute path
 * before writing. DecompressToDirectory calls DecompressFile until it reports the end, retrying
 * both opening and decompression up to 20 times with 500 ms pauses.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using NLog;
using MigrationTool.Transfer.Core;
using DataMigration.Utilities;

namespace DataMigration.Model
{
    public class CompressFileModel
    {
        /// <summary>
        /// Receives the relative path of each file just before it is packed or unpacked.
        /// </summary>
        public delegate void ProgressDelegate(string sMessage);
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Appends one record for the file at sDir joined with sRelativePath. Example: "a\b.txt"
        /// writes 7, then 14 bytes of chars, then the file's length and its bytes. The whole file
        /// is loaded into memory before it is written.
        /// </summary>
        private static void CompressFile(string sDir, string sRelativePath, GZipStream zipStream)
        {
            //Compress file name
            char[] charArray = sRelativePath.ToCharArray();
            zipStream.Write(BitConverter.GetBytes(charArray.Length), 0, sizeof(int));
            foreach (char c in charArray)
            {
                zipStream.Write(BitConverter.GetBytes(c), 0, sizeof(char));
            }

            //Compress file content
            byte[] data = File.ReadAllBytes(Path.Combine(sDir, sRelativePath));
            zipStream.Write(BitConverter.GetBytes(data.Length), 0, sizeof(int));
            zipStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Loops because a GZipStream read may return fewer bytes than asked. It stops early when
        /// Read returns 0 at end of stream, so the returned total can be less than count;
        /// DecompressFile uses that shortfall to detect the end.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Tells whether sFileName resolves to a path under sDir, ignoring case; an empty sDir
        /// means the current directory. GetFullPath resolves ".." segments before the comparison.
        /// The trailing separator stops a base of C:\out from matching C:\outside\x.txt.
        /// </summary>
        private static bool IsInsideDirectory(string sDir, string sFileName)
        {
            string sBase = Path.GetFullPath(string.IsNullOrEmpty(sDir) ? "." : sDir);
            if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                sBase += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(sFileName).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads one record and writes its file under sDir. Returns false when fewer than 4 bytes
        /// remain for the name length, which is how a complete stream ends, or when no directory
        /// name can be taken from the target path. Returns true after writing or skipping an entry,
        /// so the caller keeps reading.
        /// </summary>
        private static bool DecompressFile(string sDir, GZipStream zipStream, ProgressDelegate progress)
        {
            //Decompress file name
            byte[] bytes = new byte[sizeof(int)];
            int Readsize = ReadFully(zipStream, bytes, sizeof(int));
            if (Readsize < sizeof(int))
            {
                return false;
            }
            int nFileNameLen = BitConverter.ToInt32(bytes, 0);

            bytes = new byte[sizeof(char)];
            StringBuilder relativeFileName = new StringBuilder();
            for (int i = 0; i < nFileNameLen; i++)
            {
                ReadFully(zipStream, bytes, sizeof(char));
                char c = BitConverter.ToChar(bytes, 0);
                relativeFileName.Append(c);
            }
            string sRelativeFileName = relativeFileName.ToString();
            if (progress != null)
            {
                progress(sRelativeFileName);
            }

            //Decompress file content
            bytes = new byte[sizeof(int)];
            ReadFully(zipStream, bytes, sizeof(int));
            int fileContentLength = BitConverter.ToInt32(bytes, 0);
            // The buffer is sized from the record's declared length, so the whole file is held in
            // memory before it is written.
            bytes = new byte[fileContentLength];
            ReadFully(zipStream, bytes, bytes.Length);
            string sFileName = Path.Combine(sDir, sRelativeFileName);
            // An entry whose combined path leaves sDir, through ".." segments or a rooted name, is
            // logged and skipped. Returning true lets the remaining entries be read, since this
            // entry's content has already been consumed from the stream.
            if (!IsInsideDirectory(sDir, sFileName))
            {
                Logger.Error("DecompressFile skipped entry outside target directory: {0}", sRelativeFileName);
                return true;
            }

            string sCurFileDir = CoreLongPathHelper.Instance.GetDirectoryName(sFileName);
            if (sCurFileDir == null)
            {
                return false;
            }
            if (!Directory.Exists(sCurFileDir))
            {
                Directory.CreateDirectory(sCurFileDir);
            }

            // FileMode.Create overwrites an existing file, so when a name repeats, the last
            // record's content wins.
            using (FileStream fs = new FileStream(sFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, fileContentLength);
            }
            return true;
        }

        /// <summary>
        /// Packs every file under sInDir recursively into sOutFile, which is created or truncated.
        /// Exceptions are only logged, leaving whatever part of sOutFile was already written.
        /// </summary>
        public static void CompressDirectory(string sInDir, string sOutFile, ProgressDelegate progress = null)
        {
            try
            {
                string[] sFiles = Directory.GetFiles(sInDir, "*.*", SearchOption.AllDirectories);
                // Length of the prefix to strip from each full path, including one separator.
                // Example: "C:\in" gives 6, so "C:\in\x.txt" becomes "x.txt"; "C:\in\" also gives
                // 6.
                int nInDirLen = (sInDir[sInDir.Length - 1] == Path.DirectorySeparatorChar) ? sInDir.Length : sInDir.Length + 1;
                using (FileStream outFile = new FileStream(sOutFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (GZipStream zipStream = new GZipStream(outFile, CompressionMode.Compress))
                    {
                        foreach (var sFile in sFiles)
                        {
                            string sRelativePath = sFile.Substring(nInDirLen);
                            if (progress != null)
                            {
                                progress(sRelativePath);
                            }
                            CompressFile(sInDir, sRelativePath, zipStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {   
                Logger.Error("CompressDirectory error: {0}", ex.Message);
            }
        }

        /// <remarks> 
        /// Compress some of files in given directory into a .gz file 
        /// <param name="sInDir">The dir need to be compressed</param> 
        /// <param name="sOutFile">The output file</param> 
        /// </remarks> 
        public static void CompressDirectoryEx(string sInDir, string sOutFile, ProgressDelegate progress, List<string> fileSpecified, List<string> dirSpecified)
        {
            // Each path in fileSpecified, and every file found under the folders in dirSpecified,
            // must start with sInDir, because relative paths come from cutting nInDirLen
            // characters off the front. Listed files are written first, then folder contents. A
            // file named in both is written twice and unpacks to the later copy.
            try
            {
                int nInDirLen = (sInDir[sInDir.Length - 1] == Path.DirectorySeparatorChar) ? sInDir.Length : sInDir.Length + 1;
                using (FileStream outFile = new FileStream(sOutFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (GZipStream zipStream = new GZipStream(outFile, CompressionMode.Compress))
                    {
                        foreach (string item in fileSpecified)
                        {
                            string sRelativePath = item.Substring(nInDirLen);
                            if (progress != null)
                            {
                                progress(sRelativePath);
                            }
                            CompressFile(sInDir, sRelativePath, zipStream);
                        }
                        foreach (string item in dirSpecified)
                        {
                            string[] sFiles = Directory.GetFiles(item, "*.*", SearchOption.AllDirectories);
                            foreach (var sFile in sFiles)
                            {
                                string sRelativePath = sFile.Substring(nInDirLen);
                                if (progress != null)
                                {
                                    progress(sRelativePath);
                                }
                                CompressFile(sInDir, sRelativePath, zipStream);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CompressDirectory error: {0}", ex.Message);
            }
        }

        /// <remarks> 
        /// Decompress a .gz file into a given dir 
        /// <param name="sCompressedFile">The input file</param> 
        /// <param name="sDir">The directory of decompress file</param> 
        /// </remarks> 
        public static void DecompressToDirectory(string sCompressedFile, string sDir, ProgressDelegate progress)
        {
            // iTryCount doubles as the loop flag. Setting it to 100 ends the loop after success or
            // a missing file. Other exceptions, such as the file still being locked, count toward
            // 20 attempts with 500 ms sleeps.
            int iTryCount = 0;
            FileStream inFile = null;
            while (iTryCount < 20)
            {
                try
                {
                    inFile = new FileStream(sCompressedFile, FileMode.Open, FileAccess.Read, FileShare.None);
                    iTryCount = 100;
                }
                catch (FileNotFoundException)
                {
                    LogHelper.LogError(LogHelper.Logger, "{0} doesn't exist when decompress!!!", sCompressedFile);
                    iTryCount = 100;
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(LogHelper.Logger, "Catch Exception when open {0}!!! e.Message={1}", sCompressedFile, ex.Message);
                    System.Threading.Thread.Sleep(500);
                    iTryCount++;
                }
            }
            if (inFile == null)
            {
                LogHelper.LogError(LogHelper.Logger, "can not open {0}!!! already retry {1} times", sCompressedFile, iTryCount);
                return;
            }
            iTryCount = 0;

            while (iTryCount < 20)
            {
                GZipStream zipStream = null;
                try
                {
                    // Each attempt rewinds to the start and builds a new GZipStream that leaves
                    // inFile open. A retry therefore re-extracts every entry from the beginning
                    // and overwrites files already written.
                    inFile.Position = 0;
                    zipStream = new GZipStream(inFile, CompressionMode.Decompress, true);
                    while (DecompressFile(sDir, zipStream, progress)) ;
                    iTryCount = 100;
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(LogHelper.Logger, "Catch Exception when decompress {0}!!! e.Message={1}", sCompressedFile, ex.Message);
                    iTryCount++;
                    if (iTryCount >= 20)
                    {
                        // The callers take a missing folder for a failed decompression.
                        Directory.Delete(sDir, true);
                        // Leaving here skips the sleep after the last failed attempt; inFile is
                        // still closed below.
                        break;
                    }
                    System.Threading.Thread.Sleep(500);
                }
                finally
                {
                    if (zipStream != null)
                    {
                        zipStream.Close();
                    }
                }
            }
            if (inFile != null)
            {
                inFile.Close();
            }
        }
    }
}
