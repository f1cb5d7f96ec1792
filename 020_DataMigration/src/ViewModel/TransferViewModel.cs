using DataMigration.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The client's state of a custom LAN transfer on the new PC (TransferProgressPage and its
    /// older dialog form): status, progress texts and the two PCs' user names. A singleton, so the
    /// page and the dialog show the same figures. Setting Status to a new value raises
    /// TransferStatusChangedEvent. (The service has its own, different class of this name in
    /// dmService.exe.)
    /// </summary>
    public class TransferViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static TransferViewModel _instance;

        private TransferStatus _status = TransferStatus.Init;
        private TransferStatus _preStatus = TransferStatus.Init;
        private string _timeRemaining = string.Empty;
        private string _timeRemainingNarrator = string.Empty;
        private int _transferPercent;
        private string _transferSize = string.Empty;
        private string _transferSpeed = string.Empty;
        private string _transferItemName = string.Empty;
        private string _oldPcUserName = string.Empty;
        private string _newPcUserName = string.Empty;
        private RelayCommand _initData;

        public static TransferViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new TransferViewModel());
            }
        }

        public event Action<TransferStatus> TransferStatusChangedEvent;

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
                    Set(() => Status, ref _status, TransferStatus.Init);
                    PreStatus = TransferStatus.Init;
                    TimeRemaining = string.Empty;
                    TimeRemainingNarrator = string.Empty;
                    TransferPercent = 0;
                    TransferSize = string.Empty;
                    TransferSpeed = string.Empty;
                    TransferItemName = string.Empty;
                }));
            }
        }

        public TransferStatus Status
        {
            get { return _status; }
            set
            {
                if (Set(() => Status, ref _status, value))
                {
                    TransferStatusChangedEvent?.Invoke(value);
                }
            }
        }

        /// <summary>The status before a disconnect or reconnect, restored afterwards.</summary>
        public TransferStatus PreStatus
        {
            get { return _preStatus; }
            set { Set(() => PreStatus, ref _preStatus, value); }
        }

        public string TimeRemaining
        {
            get { return _timeRemaining; }
            set { Set(() => TimeRemaining, ref _timeRemaining, value); }
        }

        /// <summary>Spoken form of TimeRemaining for screen readers.</summary>
        public string TimeRemainingNarrator
        {
            get { return _timeRemainingNarrator; }
            set { Set(() => TimeRemainingNarrator, ref _timeRemainingNarrator, value); }
        }

        /// <summary>0..100.</summary>
        public int TransferPercent
        {
            get { return _transferPercent; }
            set { Set(() => TransferPercent, ref _transferPercent, value); }
        }

        /// <summary>"done / total" text.</summary>
        public string TransferSize
        {
            get { return _transferSize; }
            set { Set(() => TransferSize, ref _transferSize, value); }
        }

        public string TransferSpeed
        {
            get { return _transferSpeed; }
            set { Set(() => TransferSpeed, ref _transferSpeed, value); }
        }

        public string TransferItemName
        {
            get { return _transferItemName; }
            set { Set(() => TransferItemName, ref _transferItemName, value); }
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
