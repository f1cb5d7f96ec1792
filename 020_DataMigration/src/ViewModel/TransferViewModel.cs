using DataMigration.Model;
using GalaSoft.MvvmLight.Command;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The client's state of a custom LAN transfer on the new PC (TransferProgressPage and its
    /// older dialog form): status, progress texts and the two PCs' user names. A singleton, so the
    /// page and the dialog show the same figures. Setting Status to a new value raises
    /// TransferStatusChangedEvent. (The service has its own, different class of this name in
    /// dmService.exe.)
    /// </summary>
    public class TransferViewModel : ProgressViewModelBase<TransferStatus>
    {
        private static readonly object _lock = new object();
        private static TransferViewModel _instance;

        private TransferStatus _preStatus = TransferStatus.Init;
        private string _oldPcUserName = string.Empty;
        private string _newPcUserName = string.Empty;
        private RelayCommand _initData;

        public TransferViewModel()
            : base(TransferStatus.Init)
        {
        }

        public static TransferViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new TransferViewModel());
            }
        }

        /// <summary>
        /// Clears the progress texts for a new transfer; the status goes back to Init without
        /// raising the event.
        /// </summary>
        public RelayCommand InitData
        {
            get
            {
                return _initData ?? (_initData = new RelayCommand(() =>
                {
                    ResetStatus(TransferStatus.Init);
                    PreStatus = TransferStatus.Init;
                    ClearProgress();
                }));
            }
        }

        /// <summary>The status before a disconnect or reconnect, restored afterwards.</summary>
        public TransferStatus PreStatus
        {
            get { return _preStatus; }
            set { Set(() => PreStatus, ref _preStatus, value); }
        }

        public string OldPcUserName
        {
            get { return _oldPcUserName; }
            set { Set(() => OldPcUserName, ref _oldPcUserName, value); }
        }

        public string NewPcUserName
        {
            get { return _newPcUserName; }
            set { Set(() => NewPcUserName, ref _newPcUserName, value); }
        }
    }
}
