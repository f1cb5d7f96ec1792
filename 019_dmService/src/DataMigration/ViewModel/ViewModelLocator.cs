/*
 * Provides one shared messenger and lazily created single instances of three view models, each
 * built with that messenger. Cleanup calls Cleanup on each instance that has been created and
 * forgets it, so the next read builds a fresh one with the same messenger.
 */
using GalaSoft.MvvmLight.Messaging;

namespace DataMigration.ViewModel
{
    public class ViewModelLocator
    {
        /// <summary>
        /// Created once in the static constructor and never replaced. Every view model from this
        /// locator shares it, even across calls to Cleanup.
        /// </summary>
        private static IMessenger DefaultMessenger = null;

        static ViewModelLocator()
        {
            DefaultMessenger = new Messenger();
        }

        public static IMessenger Messenger
        {
            get
            {
                return DefaultMessenger;
            }
        }

        private static DiscoverViewMode ViewModel_Discover = null;
        public static DiscoverViewMode Discover
        {
            get
            {
                // The instance is created on the first read, and later reads return that same
                // instance until Cleanup clears it. The other two properties follow the same
                // pattern.
                if (null == ViewModel_Discover)
                {
                    ViewModel_Discover = new DiscoverViewMode(DefaultMessenger);
                }
                return ViewModel_Discover;
            }
        }

        private static NewPCTransferExViewModel ViewModel_NewPCTransfer = null;
        public static NewPCTransferExViewModel NewPCTransferEx
        {
            get
            {
                if (null == ViewModel_NewPCTransfer)
                {
                    ViewModel_NewPCTransfer = new NewPCTransferExViewModel(DefaultMessenger);
                }
                return ViewModel_NewPCTransfer;
            }
        }

        private static OldPCTransferViewModel ViewModel_OldPCTransfer = null;

        public static OldPCTransferViewModel OldPCTransfer
        {
            get
            {
                if (null == ViewModel_OldPCTransfer)
                {
                    ViewModel_OldPCTransfer = new OldPCTransferViewModel(DefaultMessenger);
                }
                return ViewModel_OldPCTransfer;
            }
        }

        /// <summary>
        /// Only instances that have been created are cleaned up. Nulling each one ensures that a
        /// later read builds a new view model rather than handing back one that has already been
        /// cleaned up.
        /// </summary>
        public static void Cleanup()
        {
            if (null != ViewModel_Discover)
            {
                ViewModel_Discover.Cleanup();
                ViewModel_Discover = null;
            }
            if (null != ViewModel_NewPCTransfer)
            {
                ViewModel_NewPCTransfer.Cleanup();
                ViewModel_NewPCTransfer = null;
            }
            if (null != ViewModel_OldPCTransfer)
            {
                ViewModel_OldPCTransfer.Cleanup();
                ViewModel_OldPCTransfer = null;
            }
        }
    }
}
