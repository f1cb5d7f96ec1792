using DataMigration.ViewModel.Module;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Download;
using NLog;

namespace DataMigration.ViewModel.Module
{
    /// <summary>
    /// Abstract Evritra Data Migration Assistant Module class, provide basic template for each module
    /// </summary>
    public abstract class LDMModule : ObservableObject
    {
        /// <summary>
        /// The logger is static and named after LDMModule, so every derived module writes under
        /// this same logger name.
        /// </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        protected IMessenger m_Messenger;
        protected bool m_Scanned;
        protected bool m_Finished;
        protected int m_ItemCount;
        protected int m_Progress;
        /// <summary>
        /// Construct a module
        /// </summary>
        /// <param name="messenger">Message to notify</param>
        public LDMModule(IMessenger messenger)
        {
            m_Messenger = messenger;
            // Not reset by Reset; a derived module has to clear it itself when a new transfer
            // starts.
            this.TransferFinished = false;
        }

        /// <summary>
        /// Module finished state
        /// </summary>
        public bool Finished
        {
            get
            {
                return m_Finished;
            }
            set
            {
                m_Finished = value;
                RaisePropertyChanged("Finished");
            }
        }
        /// <summary>
        /// Module scan finish state
        /// </summary>
        public bool Scanned
        {
            get
            {
                return m_Scanned;
            }
            set
            {
                m_Scanned = value;
                RaisePropertyChanged("Scanned");
            }
        }

        /// <summary>
        /// Gets data item count.
        /// </summary>
        public int ItemCount
        {
            get
            {
                return m_ItemCount;
            }
            set
            {
                m_ItemCount = value;
                RaisePropertyChanged("ItemCount");
            }
        }
        /// <summary>
        /// Gets progress.
        /// </summary>
        public int Progresss
        {
            get
            {
                return m_Progress;
            }
            set
            {
                m_Progress = value;
                RaisePropertyChanged("Progresss");
            }
        }

        /// <summary>
        /// Reset the module to its oritial state
        /// </summary>
        public virtual void Reset()
        {
            // TransferFinished is left unchanged. Each setter raises its own change notice, so
            // bindings see four updates in a row.
            this.Scanned = false;
            this.Progresss = 0;
            this.ItemCount = 0;
            this.Finished = false;
        }

        /// <summary>
        /// Cancel the module action.
        /// </summary>
        public virtual void Cancel()
        {

        }

        /// <summary>
        /// Judege if it's matched by coreitem's category
        /// </summary>
        /// <param name="coreItem">Channel item</param>
        /// <returns>Wether it's matched by coreitem's category</returns>
        public virtual bool Matched(CoreItemInfo coreItem)
        {
            // The base class matches nothing, so a module that does not override this gets no
            // items.
            return false;
        }

        /// <summary>
        /// Transfer finish, Gets whether the transfer triggered by the module is finished or not.
        /// </summary>
        public bool TransferFinished { get; set; }

        /// <summary>
        /// OnItemListReveived event handler
        /// </summary>
        /// <param name="context">Input context</param>
        /// <param name="coreItem">Channel item</param>
        public virtual void OnItemListReceived(CoreContext context, CoreItemInfo coreItem)
        {

        }

        /// <summary>
        /// OnItemStatusChange 
        /// <param name="coreItem">Channel item</param>
        /// <param name="oldStatus">Old status</param>
        /// </summary>
        public virtual void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {

        }

        /// <summary>
        /// Base does nothing; modules override this to track the bytes moved for their matched
        /// items.
        /// </summary>
        public virtual void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {

        }

        /// <summary>
        /// Compiled cmd processor
        /// </summary>
        /// <param name="context"></param>
        /// <param name="messageid"></param>
        /// <param name="cmd"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public virtual bool OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            // Returns false to mean the command was not handled by this module, so a caller can go
            // on trying other modules.
            return false;
        }
    }
}
