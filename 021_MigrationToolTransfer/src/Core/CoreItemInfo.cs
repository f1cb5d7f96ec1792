/*
 * Abstract base for a file or folder node in a transfer tree. It holds the identity, timing, error
 * and selection data shared by every node. Progress travels upward: setting BytesTransferred on a
 * child adds the change to its parent, and so on up to the node with no Parent, which broadcasts
 * the change through the MvvmLight Messenger under a token from CoreMessageTokens. TransferRate is
 * broadcast the same way. Context and Session are virtual so that derived nodes can push them
 * through a whole subtree. Subclasses supply status, existence checks, size totals and cloning.
 */
using System;
using System.Timers;
using System.IO;

using NamedPipeProtocol = DMigration.NamedPipeProtocol;

namespace MigrationTool.Transfer.Core
{
    using MigrationTool.Transfer.Download;
    using NLog;

    public abstract class CoreItemInfo
    {
        /// <summary>
        /// With no id given, a new GUID in "N" format is used: 32 hex digits with no hyphens. Every
        /// node starts with a successful transfer result, so only a failure has to set the error.
        /// </summary>
        protected CoreItemInfo(string id = null)
        {
            this.ID = id ?? Guid.NewGuid().ToString("N");
            this.TransferError = NamedPipeProtocol.CoreTransferErrorType.SUCCESSFUL;
        }

        /// <summary>
        /// A new mask is built on each read and returned as an int, so it can be ANDed with raw
        /// attribute values, including the two bits written as literals below.
        /// </summary>
        public static int ExcludedAttributes {
            get
            {
                return (int)(
                          System.IO.FileAttributes.Hidden
                        | System.IO.FileAttributes.System
                        | System.IO.FileAttributes.Device
                        | System.IO.FileAttributes.Temporary
                        | System.IO.FileAttributes.SparseFile
                        | System.IO.FileAttributes.Offline
                        | System.IO.FileAttributes.Encrypted
                        | System.IO.FileAttributes.IntegrityStream
                        | System.IO.FileAttributes.NoScrubData
                        )
                        | 0x400000   // recall on data access
                        | 0x40000;   // recall on open
            }
        }

        /// <summary>
        /// ID for item, used to communite between server & client.
        /// </summary>
        public string ID { get; set; }

        public string Name { get; internal set; }
        /// <summary>
        /// The base returns null and discards any assignment. Only a subclass that overrides it has
        /// a real full path, and DisplayName falls back to this value last.
        /// </summary>
        public virtual string FullName
        {
            get { return null; }
            set { }
        }

        string displayName;
        public string DisplayName {
            set {
                this.displayName = value;
            }
            // The order of fallback is: an explicit display name, then Name, then FullName. For
            // example, with no display name set and Name "a.txt", this returns "a.txt". Empty
            // strings count as unset, the same as null.
            get
            {
                if (string.IsNullOrEmpty(this.displayName) == false)
                {
                    return this.displayName;
                }
                if(string.IsNullOrEmpty(this.Name) == false)
                {
                    return this.Name;
                }
                return this.FullName;
            }
        }

        public string RemoteLocalPath { get;internal set; }

        public NamedPipeProtocol.CoreItemType Type { get; set; }

        public long Length { get; set; }

        public DateTime TransferBeginTime { get; set; }
        public DateTime TransferEndTime { get; set; }

        public DateTime LastWriteTime { get; set; }
        public DateTime LastAccessTime { get; set; }

        /// <summary>
        /// item status
        /// </summary>
        public abstract CoreItemStatus Status { get; set; }

        /// <summary>
        /// context
        /// </summary>
        public virtual CoreContext Context { get; set; }
        /// <summary>
        /// The base version assigns only this node. It is virtual so that a container can pass the
        /// same context down to its descendants.
        /// </summary>
        internal virtual void UpdateWholeTreeContext(CoreContext context)
        {
            this.Context = context;
        }

        public CoreShareType ShareType { get; set; }

        public NamedPipeProtocol.CoreCategoryType Category { get; set; }

        internal virtual CoreSession Session { get; set; }
        /// <summary>
        /// Like UpdateWholeTreeContext, this sets the session on this node only, unless an override
        /// passes it on.
        /// </summary>
        internal virtual void UpdateWholeTreeSession(CoreSession session)
        {
            this.Session = session;
        }

        public abstract bool IsTransferred();

        public abstract bool IsDownloaded();

        public abstract bool Exists();

        public abstract bool IsAllSuccessful();

        protected abstract bool IsPathInvalid(string path);

        long bytesTransferred;
        public long BytesTransferred {
            get
            {
                return this.bytesTransferred;
            }
            // A root node broadcasts its old and new values. A child instead sends only the change
            // to its parent, whose own setter repeats the step, so the total rises through every
            // ancestor until the root broadcasts it.
            set
            {
                if (this.Parent == null)
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.PropertyChangedMessage<Int64>>(
                    new GalaSoft.MvvmLight.Messaging.PropertyChangedMessage<Int64>(
                            this, this.bytesTransferred, value, "BytesTransferred"), CoreMessageTokens.BytesTransferredToken);

                }
                else
                {
                    // Worked example: a child going from 100 to 150 has an increment of 50, so a
                    // parent at 1000 is set to 1050.
                    long parentValue = this.Parent.BytesTransferred;
                    long increment = value - this.bytesTransferred;
                    this.Parent.BytesTransferred = parentValue + increment;
                }

                // The field is stored last because the increment above and the broadcast both need
                // the old value. Storing it first would make the increment zero.
                this.bytesTransferred = value;
            }
        }

        internal long? PreviousBytesTransferred { get; set; }

        /// <summary>
        /// 文件错误
        /// </summary>
        public Channels.UnsecureProtocol.ErrorType Error { get; set; }

        /// <summary>
        /// 传输错误
        /// </summary>
        public NamedPipeProtocol.CoreTransferErrorType TransferError { get; set; }

        public string TransferErrorStr { get; set; }

        public abstract long ActualLength();

        public CoreDirectoryInfo Parent { get; set; }
        public CoreDirectoryInfo Root { get; set; }
        public System.Action TransferBegan { get; set; }
        public System.Action TransferEnded { get; set; }

        public System.Timers.Timer TransferTimer { get; set; }

        long transferRate;
        public long TransferRate {
            get { return transferRate; }
            set
            {
                // The broadcast happens before the assignment so that the message carries both the
                // previous rate and the new one.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.PropertyChangedMessage<Int64>>(
                    new GalaSoft.MvvmLight.Messaging.PropertyChangedMessage<Int64>(
                        this, transferRate, value, "TransferRate"), CoreMessageTokens.ItemTransferRateToken);
                transferRate = value;
            }
        }
        protected bool? bChecked;
        /// <summary>
        /// A nullable tri-state selection flag. Null can stand for a partly selected container, and
        /// subclasses may override it to cascade the value.
        /// </summary>
        public virtual bool? Checked {
            get {
                return bChecked;
            }
            set {
                bChecked = value;
            }
        }

        public abstract int SelectedCount { get; }
        public abstract int SubFolderCount { get; }

        public abstract long SelectedLength { get; }

        /// <summary>
        /// Update whole tree node status. DO NOT NotifyPropertypeChanged
        /// </summary>
        public abstract void UpdateNodeStatusWithoutNotify(CoreItemStatus status, bool updateDescendants = false);

        /// <summary>
        /// Get the size of the items that not to have been transferred.
        ///  Pending | Downloadable | Transferring | None
        /// </summary>
        public abstract long GetNoneTransferedItemSize();

        /// <summary>
        /// to string
        /// </summary>
        public override string ToString()
        {
            // This depends on FullName, so a subclass that keeps the base FullName shows an empty
            // path here.
            return string.Format("{0}: {1}", Type, FullName);
        }

        public abstract CoreItemInfo Clone(CoreDirectoryInfo root);

        public CompressionStrategy CompressionStrategy { get; set; }

        public CompressionProfile CompressionProfile { get; set; }

        /// <summary>
        /// Declared in this base class, so every subclass shares this one logger, named after
        /// CoreItemInfo.
        /// </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
