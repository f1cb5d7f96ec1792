/*
 * Represents one file in the transfer tree. Its path is normally derived from the parent folder's
 * path plus its name; a stored path is used only for files created without a parent. Disk checks
 * go through long-path helpers. A file counts as downloaded when it exists and its last-write time
 * matches the recorded one to the millisecond. Selection has only two states, and every status
 * change is broadcast through the MVVM Light messenger unless UpdateNodeStatusWithoutNotify is
 * used.
 */
using System;
using System.IO;
using DMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using NLog;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.HttpServer;


namespace MigrationTool.Transfer.Core
{
    public class CoreFileInfo : CoreItemInfo
    {
        CoreItemStatus status;
        /// <summary>
        /// Stored path, set by the constructor only for a parentless file or through the setter.
        /// When it is empty, FullName is derived from Parent.
        /// </summary>
        string fullName;

        public CoreFileInfo(string fullname, CoreDirectoryInfo parent = null, string id = null) : base(id)
        {
            if (string.IsNullOrEmpty(fullname))
            {
                throw new System.ArgumentNullException("fullname");
            }

            IsPathInvalid(fullname);

            Type = CoreItemType.File;
            this.Name = Path.GetFileName(fullname);
            // New files start unchecked.
            this.Checked = false;
            this.Parent = parent;
            if(parent == null)
            {
                //this is a metadata file, we don't know it's parent, in this case, store the full name.
                FullName = fullname;
            }

        }

        /// <summary>
        /// fullName is not copied, so the copy's path comes only from Parent and Name. Root takes
        /// the given value even when it is null.
        /// </summary>
        public CoreFileInfo(CoreFileInfo other, CoreDirectoryInfo root)
            : base(other.ID)
        {

            status = other.status;
            Type = CoreItemType.File;
            this.Name = other.Name;

            this.Parent = other.Parent;
            this.Root = root;
            this.Checked = other.Checked;
            this.SpecialFileID = other.SpecialFileID;
            this.Length = other.Length;
            this.LastWriteTime = other.LastWriteTime;
            this.ShareType = other.ShareType;
            this.Session = other.Session;
            this.Context = other.Context;
        }

        public override string FullName
        {
            get
            {
                // An empty stored path falls back to the parent's path combined with Name, e.g.
                // D:\Photos and a.jpg give D:\Photos\a.jpg. With no parent the result is null.
                if (string.IsNullOrEmpty(fullName))
                {
                    if (Parent == null)
                    {
                        return null;
                    }
                    return Path.Combine(Parent.FullName, Name);
                }
                else
                {
                    return fullName;
                }
            }

            set
            {
                fullName = value;
            }
        }

        public CoreLongPathFileInfo FileInfo
        {
            get
            {
                // Builds a new long-path file object on every access. When no path can be formed,
                // it logs an error and returns null.
                if (FullName != null)
                {
                    return new CoreLongPathFileInfo(FullName);
                }
                else
                {
                    LogHelper.LogError(Logger, "FileInfo.get::coreItemInfo.full name can not be null");
                    return null;
                }
            }
        }

        public string SpecialFileID { get; set; }
        public CoreFileType FileType { get; set; }

        public bool IsImage
        {
            get
            {
                // Classification uses the MIME type prefix looked up from the file name.
                return HttpMimeType.GetMimeType(this.Name).StartsWith("image");
            }
        }

        public bool IsAudio
        {
            get
            {
                return HttpMimeType.GetMimeType(this.Name).StartsWith("audio");
            }
        }

        public bool IsVideo
        {
            get
            {
                return HttpMimeType.GetMimeType(this.Name).StartsWith("video");
            }
        }
		

        public override long ActualLength()
        {
            try
            {
                // If there is no path or any exception occurs, the stored Length is returned.
                // Unlike a folder's ActualLength, this never overwrites Length.
                if(FileInfo != null)
                {
                    return FileInfo.Length;
                }
            }
            catch (Exception ex)
            {
                DataMigration.Utilities.LogHelper.LogError(LogHelper.Logger, "CoreFileInfo>>Caught an exception when getting the file length: {0}", ex.Message);
            }
            return Length;
        }

        public override CoreItemStatus Status
        {
            get
            {
                return status;
            }

            set
            {
                if (status == value)
                {
                    return;
                }

                CoreItemStatus oldStatus = status;
                status = value;

                // Unlike folders, every change is announced, Idle included, and a messenger
                // exception is not caught here.
                Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.PropertyChangedMessage<CoreItemStatus>(this, oldStatus,
                    value, "ItemStatus"), "ItemStatusToken");
            }
        }

        public override bool IsDownloaded()
        {
            bool downloaded = false;
            if(FileInfo != null)
            {
                // Both times are divided down to whole milliseconds, so values that differ only
                // below a millisecond still match; e.g. ticks 15 and 9999 both become 0.
                downloaded = (Exists() && FileInfo.LastWriteTimeUtc.Ticks / TimeSpan.TicksPerMillisecond == LastWriteTime.Ticks / TimeSpan.TicksPerMillisecond);
            }

            if (downloaded)
            {
                // A match marks the file Transferred, which sends a message, and records the
                // on-disk length as BytesTransferred.
                Status = CoreItemStatus.Transferred;
                this.BytesTransferred = ActualLength();
            }

            return downloaded;
        }

        public override bool Exists()
        {
            // A null path returns false without touching the disk.
            return FullName != null && CoreLongPathHelper.Instance.FileExists(FullName);
        }

        public override bool IsAllSuccessful()
        {
            // Only Transferred counts as success; Canceled and Error do not.
            return this.Status == CoreItemStatus.Transferred;
        }

        public override bool IsTransferred()
        {
            // Transferred, Canceled and Error all count as finished.
            return this.Status == CoreItemStatus.Transferred || this.Status == CoreItemStatus.Canceled || this.Status == CoreItemStatus.Error;
        }

        protected override bool IsPathInvalid(string path)
        {
            try
            {
                return true;
            }
            catch (System.IO.PathTooLongException)
            {
                return true;
            }
            catch (System.Exception) //if there are other cases, catch it and do handlering in upper layer.
            {
                throw;
            }
        }

        #region Implement CoreItemInfo
        public override bool? Checked
        {
            get
            {
                return base.Checked;
            }

            set
            {
                // Files are never partly selected, so null is stored as false.
                if (value != null)
                {
                    base.Checked = value;
                }
                else
                {
                    base.Checked = false;
                }
            }
        }

        public override int SelectedCount
        {
            get
            {
                // A checked file counts as one selected item and an unchecked file as zero;
                // SelectedLength below follows the same rule with Length.
                if (Checked != null)
                {
                    return Checked == true ? 1 : 0;
                }
                else
                {
                    return 0;
                }

            }
        }

        public override long SelectedLength
        {
            get
            {
                if (Checked != null)
                {
                    return Checked == true ? Length : 0;
                }
                else
                {
                    return 0;
                }
            }
        }

        public override CoreItemInfo Clone(CoreDirectoryInfo root)
        {
            return new CoreFileInfo(this, root);
        }

        public override int SubFolderCount
        {
            get { return 0; }
        }


        #endregion
        public override void UpdateNodeStatusWithoutNotify(CoreItemStatus status, bool updateDescendants = false)
        {
            // Sets the field without sending a message. A file has no descendants, so
            // updateDescendants has no effect.
            this.status = status;
        }
        #region Implement CoreItemInfo
        public override long GetNoneTransferedItemSize()
        {
            // An unfinished file reports its stored Length; Transferred, Canceled or Error give 0.
            if (!IsTransferred())
            {
                return Length;
            }
            return 0;
        }
        #endregion

    }
}
