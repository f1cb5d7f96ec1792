/*
 * Reassembles files from an incoming byte stream. Each Write can first decrypt the caller's buffer
 * in place with AESCTR. It then splits the bytes among the CompressionProfile's items in list
 * order, using each item's Length as its size. When an item is complete, its bytes are checked
 * against ContentHash with SHA-256 and written to a temp file beside the target. The temp file is
 * then renamed into place, and the item is removed from the profile and reported through
 * OnItemUnCompressed. mCompressItem, mBaseStream and mItemWrittenLength carry the item in progress
 * across Write calls, so the bytes must arrive in item order.
 */
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Security.KeyAgreement;
using System.Threading;

namespace MigrationTool.Transfer.Security
{
    class CompressionSecureStream : MemoryStream
    {
        CompressionProfile mCompressionProfile;
        long totalOffset = 0;
        long mItemWrittenLength = 0;

        /// <summary>
        /// Buffers the current item's bytes. Null means no item is in progress, so the next write
        /// fetches a new one.
        /// </summary>
        MemoryStream mBaseStream = null;
        CompressionItem mCompressItem = null;
        public event Action<CompressionItem> OnItemUnCompressed;

        AESCTR m_AESEncryptor;

        public CompressionSecureStream(AESCTR aesEncryptor, CompressionProfile compressionProfile)
        {
            m_AESEncryptor = aesEncryptor;
            mCompressionProfile = compressionProfile;
            LogHelper.Logger.Debug("----------compressionProfile: {0}", compressionProfile);

        }
        /// <summary>
        /// Takes the first item in the list. Zero-length items are turned into empty files, and
        /// both they and negative-length items are removed and reported, until an item with a
        /// positive length comes up. An empty list makes First() throw InvalidOperationException,
        /// which SetupCompressionItem catches.
        /// </summary>
        CompressionItem FetchCompressionItem()
        {
            while (true)
            {
                mCompressItem = mCompressionProfile.CompressionItems.First();
                if (mCompressItem.Length == 0)
                {
                    CreateEmptyFile(mCompressItem); // create 0 length file

                    mCompressionProfile.CompressionItems.Remove(mCompressItem); // remove empty File item.
                    OnItemUnCompressed?.Invoke(mCompressItem);
                    continue;
                }
                else if (mCompressItem.Length < 0)
                {
                    mCompressionProfile.CompressionItems.Remove(mCompressItem);
                    OnItemUnCompressed?.Invoke(mCompressItem);
                    continue;
                }
                break;
            }
            return mCompressItem;
        }
        /// <summary>
        /// Starts a new item only when none is in progress. If the list is empty or the fetch
        /// fails, it returns false and the incoming bytes are dropped.
        /// </summary>
        bool SetupCompressionItem()
        {
            if (mBaseStream == null)
            {
                try
                {
                    mCompressItem = FetchCompressionItem();
                }
                catch
                {
                    mCompressItem = null;
                }

                if (mCompressItem == null)
                {
                    LogHelper.Logger.Error("no normal compression item was provided for the data.");
                    return false; // means underlying no compression item. will not write temp file
                }

                mBaseStream = new MemoryStream();
                mItemWrittenLength = 0;
            }
            return true;
        }
        /// <summary>
        /// Builds "&lt;target&gt;.$tmp" and deletes any existing copy. If that name still exists,
        /// it tries "&lt;target&gt;(1).$tmp", "&lt;target&gt;(2).$tmp" and so on. It also creates
        /// the target's directory so the temp write and the rename have a folder.
        /// </summary>
        public static void SetupTempName(string fullFileName, out string tempName)
        {
            int id = 1;
            tempName = string.Format("{0}.{1}", fullFileName, "$tmp");
            if (CoreLongPathHelper.Instance.FileExists(tempName))
                CoreLongPathHelper.Instance.DeleteTheFile(tempName);


            while (CoreLongPathHelper.Instance.FileExists(tempName))
            {
                tempName = string.Format("{0}({1}).{2}", fullFileName, id++, "$tmp");
            }
            string strDir = CoreLongPathHelper.Instance.GetDirectoryName(fullFileName);
            if (!CoreLongPathHelper.Instance.DirectoryExists(strDir))
                CoreLongPathHelper.Instance.CreateTheDirectory(strDir);
        }

        /// <summary>
        /// If the target already exists, FileNamingHelper supplies another name. The move is tried
        /// up to three times, with a five-second sleep after each failed try, so a move that keeps
        /// failing takes about 15 seconds before the IOException. newName returns the name actually
        /// used.
        /// </summary>
        private static void ManageFileRenaming(string tempFile, string fullname, out string newName)
        {

            if (CoreLongPathHelper.Instance.FileExists(fullname))
            {
                fullname = FileNamingHelper.GetNewName(fullname);
            }
            bool moved = false;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (CoreLongPathHelper.Instance.MoveTheFile(tempFile, fullname))
                    {
                        moved = true;
                        break;
                    }
                }

                catch (Exception e)
                {
                    LogHelper.LogError(LogHelper.Logger, "ManageFileName: Caught unexpected exception:{0}", e.Message);
                }
                Thread.Sleep(5 * 1000);
            }
            if (!moved)
                throw new IOException("ManageFileName: failed to move file " + tempFile);
            newName = fullname;
        }
        public static void CreateEmptyFile(CompressionItem compressItem)
        {
            // StorePath is used instead of Path when it is set. A renamed target is recorded in
            // StorePath.
            SetupTempName(compressItem.StorePath == null ? compressItem.Path : compressItem.StorePath, out string tempFile);
            CoreLongPathHelper.Instance.CreateEmptyFile(tempFile);
            string newName;
            try
            {
                ManageFileRenaming(tempFile, compressItem.StorePath == null ? compressItem.Path : compressItem.StorePath, out newName);
            }
            catch (IOException e)
            {
                // The item is still reported, as failed, so the rest of the package goes on.
                compressItem.Success = false;
                LogHelper.LogError("CreateEmptyFile failed. {0}", e.Message);
                return;
            }
            if (compressItem.Path != newName)
                compressItem.StorePath = newName;
        }
        /// <summary>
        /// Fills the current item from the buffer, and once the item's Length is reached, feeds the
        /// rest of the buffer back in recursively. Example: with items of 10 and 5 bytes and a
        /// 12-byte write, 10 bytes finish the first item. A recursive call then puts 2 bytes into
        /// the second item, leaving mItemWrittenLength at 2.
        /// </summary>
        void WriteToCompressedItem(byte[] buffer, int offset, int count)
        {
            if (!SetupCompressionItem()) return; // means underlying no compression item. will not write temp file

            ///
            /// in some case when device not have enough space, the packages are received but there are only part of content. 
            /// use hash to identify that content as bad trunk of data 
            /// leading to the error "Failed to read data head: 0 bytes read"
            /// fix the size to avoid the error behavior
            /// 

            if (mItemWrittenLength + count < mCompressItem.Length)
            {
                mBaseStream.Write(buffer, offset, count);
                mItemWrittenLength += count;
                return;
            }

            int remain = (int)(mCompressItem.Length - mItemWrittenLength);
            mBaseStream.Write(buffer, offset, remain);
            var Datas = mBaseStream.ToArray();
            var hash = SHA256Helper.GetSHA256HexString(Datas);

            mBaseStream.Close();
            mBaseStream.Dispose();
            mBaseStream = null;
            // The temp name is set up before the hash check, so a stale temp file is removed even
            // when the content is rejected.
            SetupTempName(mCompressItem.StorePath == null ? mCompressItem.Path : mCompressItem.StorePath, out string tempFile);


            // On a mismatch the exception leaves Write before the item is removed. Because
            // mBaseStream is already null, the item stays first and a later Write restarts it from
            // zero bytes.
            if (mCompressItem.ContentHash != hash)
            {
                LogHelper.Logger.Debug("----------content with wrong hash :{0}", mCompressItem.Path);
                LogHelper.Logger.Debug("----------buffer data :{0}", mCompressItem.Path);
                throw new Exception("content with wrong hash");
            }

            // The item is removed before the file is written. A failed write or rename therefore
            // does not fetch it again; it is reported with Success set to false instead.
            mCompressionProfile.CompressionItems.Remove(mCompressItem);

            try
            {
                try
                {
                    using (Stream stream = CoreLongPathHelper.Instance.GetFileStream(tempFile,
                                                                FileMode.Append,
                                                                FileAccess.Write,
                                                                FileShare.ReadWrite))
                    {
                        if (stream != null)
                        {
                            stream.Write(Datas, 0, Datas.Count());
                            stream.Close();
                        }
                        else
                        {
                            LogHelper.LogError("WriteToCompressedItem :: can not get file stream");
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.LogError("WriteToCompressedItem got exception:{0}", e.Message);
                    throw;
                }
                ManageFileRenaming(tempFile, mCompressItem.StorePath == null ? mCompressItem.Path : mCompressItem.StorePath, out string newName);
                if (mCompressItem.Path != newName)
                    mCompressItem.StorePath = newName;

            }
            catch (Exception e)
            {
                // Write and rename failures end here. The item is still reported, and any leftover
                // bytes still go to the next item.
                mCompressItem.Success = false;
                LogHelper.LogError("Produce Compression Item failed. {0}", e.Message);
            }

            OnItemUnCompressed?.Invoke(mCompressItem);
            mCompressItem = null;

            // These are the bytes of this write beyond the finished item. The value is zero when
            // the write ended exactly on the item boundary.
            int remainLength = count - remain;
            if (remainLength != 0)
            {
                int newOffset = offset + remain;
                WriteToCompressedItem(buffer, newOffset, remainLength);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Decryption is done in place, so the caller's buffer holds the decrypted bytes after
            // the call.
            if (m_AESEncryptor != null)
                m_AESEncryptor.Decrypt(buffer, offset, count, buffer, offset);
            totalOffset += count;
            WriteToCompressedItem(buffer, offset, count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return -1;
        }

        public override void Close()
        {
            // A partly received item is dropped: its buffered bytes are discarded and no file is
            // written for it.
            if (mBaseStream != null)
            {
                mBaseStream.Close();
                mBaseStream = null;
            }
            mCompressItem = null;

            base.Close();
        }
    }
}
