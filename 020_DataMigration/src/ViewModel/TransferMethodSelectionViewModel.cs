/*
 * Keeps one process-wide record of the chosen transfer method, WLAN until changed, which the pages
 * read and write through GetInstance.
 */
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The transfer method chosen on TransferMethodSelectionPage (LAN or USB). A singleton.
    /// </summary>
    public class TransferMethodSelectionViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static TransferMethodSelectionViewModel _instance;

        private TransferMethod _curTransferMethod = TransferMethod.WLAN;

        public static TransferMethodSelectionViewModel GetInstance()
        {
            lock (_lock)
            {
                // The lock makes the lazy creation happen once even when several threads ask at
                // the same time, so every caller shares one instance.
                return _instance ?? (_instance = new TransferMethodSelectionViewModel());
            }
        }

        public TransferMethod CurTransferMethod
        {
            get { return _curTransferMethod; }
            set { Set(() => CurTransferMethod, ref _curTransferMethod, value); }
        }
    }
}
