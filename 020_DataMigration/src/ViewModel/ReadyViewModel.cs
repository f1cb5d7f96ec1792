using DataMigration.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The old PC's view of a running transfer (OldPCReadyPage): the transfer status reported by
    /// the new PC and the two PCs' user names. A singleton.
    /// </summary>
    public class ReadyViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static ReadyViewModel _instance;

        private TransferStatus _status = TransferStatus.Init;
        private TransferStatus _preStatus = TransferStatus.Init;
        private string _oldPcUserName = string.Empty;
        private string _newPcUserName = string.Empty;
        private RelayCommand _initData;

        public static ReadyViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new ReadyViewModel());
            }
        }

        /// <summary>
        /// Back to Init with this PC's user as the old PC and no peer yet.
        /// </summary>
        public RelayCommand InitData
        {
            get
            {
                return _initData ?? (_initData = new RelayCommand(() =>
                {
                    Status = TransferStatus.Init;
                    PreStatus = TransferStatus.Init;
                    OldPcUserName = System.Environment.UserName;
                    NewPcUserName = string.Empty;
                }));
            }
        }

        public TransferStatus Status
        {
            get { return _status; }
            set { Set(() => Status, ref _status, value); }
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
