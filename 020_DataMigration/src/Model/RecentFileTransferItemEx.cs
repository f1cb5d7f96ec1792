/*
 * Combines per-file transfer records, keyed by item ID, into one observable entry that tracks
 * total and transferred bytes, a progress fraction, an overall status and whether every file
 * succeeded. Files are registered with AddItemInfo. As progress arrives, UpdateTransferSize adds
 * each file's byte delta. UpdateStatus moves the status from NotStarted to Pending, and to Ok once
 * every file has reached a final state, then recomputes IsAllSuccessful.
 */
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using System.Collections.Generic;
using System.Linq;

namespace DataMigration.Model
{
    public class RecentFileTransferItemEx : TransferItemEx
    {
        #region Fields
        private CoreCategoryType m_Category;
        private long m_TotalSize;
        private long m_TransferredSize;
        private Dictionary<string, CoreItemInfo> m_Files = new Dictionary<string, CoreItemInfo>();
        private CoreItemStatus m_Status;
        /// <summary>
        /// Starts true, so the entry reads as successful until CheckSuccessfull finds a file that
        /// did not succeed.
        /// </summary>
        private bool m_IsAllSuccessful = true;
        #endregion
        #region Properties
        public CoreCategoryType Category
        {
            get
            {
                return m_Category;
            }

            set
            {
                m_Category = value;
                this.RaisePropertyChanged("Category");
            }
        }
        public long TotalSize
        {
            get
            {
                return m_TotalSize;
            }

            set
            {
                m_TotalSize = value;
                this.RaisePropertyChanged("TotalSize");
            }
        }

        public long TransferredSize
        {
            get
            {
                return m_TransferredSize;
            }

            set
            {
                m_TransferredSize = value;
                RaisePropertyChanged("TransferredSize");
                // TransferredPercent has no setter, so its change notification is raised here
                // whenever the byte count changes.
                RaisePropertyChanged("TransferredPercent");
            }
        }

        public double TransferredPercent
        {
            get
            {
                // A zero total counts as complete and returns 1.0 instead of dividing by zero.
                if (TotalSize == 0)
                {
                    return 1.0;
                }
                return (double)m_TransferredSize / (double)TotalSize;
            }
        }

        public CoreItemStatus Status
        {
            get
            {
                return m_Status;
            }

            set
            {
                // Skips the notification when the status is unchanged.
                if (value == m_Status)
                {
                    return;
                }
                m_Status = value;
                RaisePropertyChanged("Status");
            }
        }

        public bool IsAllSuccessful
        {
            get
            {
                return m_IsAllSuccessful;
            }

            set
            {
                m_IsAllSuccessful = value;
                RaisePropertyChanged("IsAllSuccessful");
            }
        }

        public int Count
        {
            get
            {
                return m_Files.Count;
            }
        }
        #endregion

        #region Public Methods
        public void AddItemInfo(CoreItemInfo coreItem)
        {
            // Dictionary.Add throws if an item with the same ID was already added.
            m_Files.Add(coreItem.ID, coreItem);
        }
        public Dictionary<string, CoreItemInfo> Files
        {
            get
            {
                return m_Files;
            }
        }
        public void UpdateTransferSize(CoreItemInfo coreItem, long size)
        {
            // Adds only the growth since the file's last reported count: with BytesTransferred at
            // 300 and size 500, 200 bytes are added, so BytesTransferred must still hold the old
            // value when this runs.
            var incresedSize = size - coreItem.BytesTransferred;
            TransferredSize = TransferredSize + incresedSize;
        }
        public bool IsTransferred()
        {
            // Error, Exists and Ok count as final states, and an empty set of files counts as
            // transferred.
            return m_Files.Values.All(item => (item.Status == CoreItemStatus.Error) || (item.Status == CoreItemStatus.Exists) || (item.Status == CoreItemStatus.Ok));
        }
        public void UpdateStatus(CoreItemInfo coreItem)
        {
            // Pending is taken only from NotStarted, so a later Pending report cannot move the
            // status back from Ok.
            if (m_Status == CoreItemStatus.NotStarted && coreItem.Status == CoreItemStatus.Pending)
            {
                Status = CoreItemStatus.Pending;
            }
            if (IsTransferred())
            {
                Status = CoreItemStatus.Ok;
                CheckSuccessfull();
            }
        }
        public void CheckSuccessfull()
        {
            IsAllSuccessful = m_Files.Values.All(item => item.IsAllSuccessful());
        }
        #endregion
    }
}
