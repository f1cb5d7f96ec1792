using DataMigration.Utilities;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Interface;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Data migration manager view model locator
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Default messenger
        /// </summary>
        private static IMessenger DefaultMessenger = new Messenger();

        /// <summary>
        /// Discover view model
        /// </summary>
        private static DiscoverViewMode ViewModel_Discover;

        /// <summary>
        /// New pc transfer view model
        /// </summary> 
        private static NewPCTransferExViewModel ViewModel_NewPCTransfer;

        /// <summary>
        /// Old pc transfer view model
        /// </summary>
        private static OldPCTransferViewModel ViewModel_OldPCTransfer;



        /// <summary>
        /// Gets message
        /// </summary>
        public static IMessenger Messenger
        {
            // One messenger is shared by every view model made here, so tokens from Tokens are
            // delivered across them.
            get
            {
                return DefaultMessenger;
            }
        }

        /// <summary>
        /// Gets discover view model
        /// </summary>
        public static DiscoverViewMode Discover
        {
            get
            {
                // Created lazily on first access and not thread-safe, so the first access is
                // expected from a single thread such as the UI thread.
                if (ViewModel_Discover == null)
                {
                    ViewModel_Discover = new DiscoverViewMode(DefaultMessenger);
                }
                return ViewModel_Discover;
            }
        }

        /// <summary>
        /// Gets new pc transfer view model
        /// </summary>
        public static NewPCTransferExViewModel NewPCTransferEx
        {
            get
            {
                // The service's start (PreLoadDll) and its first pipe commands reach it from two
                // threads.
                lock (NewPCTransferLock)
                {
                    if (ViewModel_NewPCTransfer == null)
                    {
                        ViewModel_NewPCTransfer = new NewPCTransferExViewModel(DefaultMessenger);
                    }
                    return ViewModel_NewPCTransfer;
                }
            }
        }

        private static readonly object NewPCTransferLock = new object();

        /// <summary>
        /// Gets old pc transfer view model
        /// </summary>
        public static OldPCTransferViewModel OldPCTransfer
        {
            get
            {
                if (ViewModel_OldPCTransfer == null)
                {
                    ViewModel_OldPCTransfer = new OldPCTransferViewModel(DefaultMessenger);
                }
                return ViewModel_OldPCTransfer;
            }
        }

        /// <summary>
        /// Clean up view mode
        /// </summary>
        public static void Cleanup()
        {
            //clean up the view model
            if (ViewModel_Discover != null)
            {
                // Each instance is cleaned and then set to null, so the next access builds a new
                // view model instead of handing back one whose handlers were removed.
                ViewModel_Discover.Cleanup();
                ViewModel_Discover = null;
            }
            if (ViewModel_NewPCTransfer != null)
            {
                ViewModel_NewPCTransfer.Cleanup();
                ViewModel_NewPCTransfer = null;
            }
            if (ViewModel_OldPCTransfer != null)
            {
                ViewModel_OldPCTransfer.Cleanup();
                ViewModel_OldPCTransfer = null;
            }
        }
    }
}
