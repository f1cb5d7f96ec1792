/*
 * Defines the abstract base for migration modules that share one set of bindable state: a scanned
 * flag, a finished flag, an item count and a progress value. Each property setter stores the value
 * and then raises a change notification under the property's own name, so bound views refresh.
 * Subclasses override the hooks for item lists, item status, byte counts and commands. In this
 * class those hooks do nothing, and Matched and OnCmdReceived return false. The messenger is only
 * stored here for subclasses to use, and Reset returns the four bindable values to their starting
 * state.
 */
using MigrationTool.Transfer.Core;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using NLog;

namespace DataMigration.ViewModel.Module
{
    public abstract class LDMModule : ObservableObject
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once by the constructor and not read anywhere in this class; it is protected so that
        /// subclasses can use it.
        /// </summary>
        protected IMessenger m_Messenger;

        protected bool m_Scanned;
        protected bool m_Finished;
        protected int m_ItemCount;
        protected int m_Progress;

        public LDMModule(IMessenger messenger)
        {
            m_Messenger = messenger;
            // TransferFinished starts false, and the constructor is the only place in this class
            // that sets it.
            TransferFinished = false;
        }

        #region Local Propertites

        public bool Finished
        {
            get { return m_Finished; }
            set
            {
                m_Finished = value;
                RaisePropertyChanged("Finished");
            }
        }

        public bool Scanned
        {
            get { return m_Scanned; }
            set
            {
                m_Scanned = value;
                RaisePropertyChanged("Scanned");
            }
        }

        public int ItemCount
        {
            get { return m_ItemCount; }
            set
            {
                m_ItemCount = value;
                RaisePropertyChanged("ItemCount");
            }
        }

        /// <summary>
        /// The name string passed to RaisePropertyChanged must match the property name exactly,
        /// triple s included, or bindings to it will not refresh.
        /// </summary>
        public int Progresss
        {
            get { return m_Progress; }
            set
            {
                m_Progress = value;
                RaisePropertyChanged("Progresss");
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Goes through the setters rather than the fields, so each of the four values raises its
        /// own change notification. TransferFinished is left as it is.
        /// </summary>
        public virtual void Reset()
        {
            Scanned = false;
            Progresss = 0;
            ItemCount = 0;
            Finished = false;
        }

        public virtual void Cancel()
        { }

        /// <summary>
        /// The base version answers false for every item. A subclass overrides it to return true
        /// for the items it handles.
        /// </summary>
        public virtual bool Matched(CoreItemInfo coreItem)
        {
            return false;
        }

        /// <summary>
        /// A plain auto-property: unlike the other state it raises no change notification, and
        /// Reset does not clear it.
        /// </summary>
        public bool TransferFinished
        {
            get;
            set;
        }

        #endregion

        #region Virtual Methods
        public virtual void OnItemListReceived(CoreContext context, CoreItemInfo coreItem)
        {

        }

        public virtual void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
        }

        public virtual void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
        }


        /// <summary>
        /// The base version returns false for every command.
        /// </summary>
        public virtual bool OnCmdReceived(CoreContext context, string messageid,int cmd, string param)
        {
            return false;
        }

        #endregion
    }
}
