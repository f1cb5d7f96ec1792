using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// State of a USB transfer as its progress page shows it: status, drive and user names and
    /// the progress texts. Setting Status to a new value raises TransferStatusChangedEvent.
    /// </summary>
    public abstract class USBProgressViewModelBase : ViewModelBase
    {
        private USBTransferStatus _status;
        private string _usbName = string.Empty;
        private string _pcUserName = string.Empty;
        private int _transferPercent;
        private string _transferSize = string.Empty;
        private string _transferSpeed = string.Empty;
        private string _transferItemName = string.Empty;
        private string _timeRemaining = string.Empty;
        private string _timeRemainingNarrator = string.Empty;
        private RelayCommand _initData;

        public event Action<USBTransferStatus> TransferStatusChangedEvent;

        /// <summary>
        /// Clears the progress for a new transfer and takes the drive name from the selected USB
        /// device.
        /// </summary>
        public RelayCommand InitData
        {
            get
            {
                return _initData ?? (_initData = new RelayCommand(() =>
                {
                    var usb = PublicData.Instance.currentSelectedUSBDeviceInfo;
                    USBName = usb == null ? string.Empty : (string.IsNullOrEmpty(usb.VolumeLabel) ? usb.Name : usb.VolumeLabel);
                    TransferPercent = 0;
                    TransferSize = string.Empty;
                    TransferSpeed = string.Empty;
                    TransferItemName = string.Empty;
                    TimeRemaining = string.Empty;
                    TimeRemainingNarrator = string.Empty;
                }));
            }
        }

        public USBTransferStatus Status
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

        public string USBName
        {
            get { return _usbName; }
            set { Set(() => USBName, ref _usbName, value); }
        }

        public string PCUserName
        {
            get { return _pcUserName; }
            set { Set(() => PCUserName, ref _pcUserName, value); }
        }

        /// <summary>0..100.</summary>
        public int TransferPercent
        {
            get { return _transferPercent; }
            set { Set(() => TransferPercent, ref _transferPercent, value); }
        }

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

        public string TimeRemaining
        {
            get { return _timeRemaining; }
            set { Set(() => TimeRemaining, ref _timeRemaining, value); }
        }

        public string TimeRemainingNarrator
        {
            get { return _timeRemainingNarrator; }
            set { Set(() => TimeRemainingNarrator, ref _timeRemainingNarrator, value); }
        }
    }

    /// <summary>The USB backup's progress (BackupProgressPage). A singleton.</summary>
    public class USBBackupProgressViewModel : USBProgressViewModelBase
    {
        private static readonly object _lock = new object();
        private static USBBackupProgressViewModel _instance;

        public static USBBackupProgressViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new USBBackupProgressViewModel());
            }
        }
    }

    /// <summary>The USB restore's progress (RestoreProgressPage). A singleton.</summary>
    public class USBRestoreProgressViewModel : USBProgressViewModelBase
    {
        private static readonly object _lock = new object();
        private static USBRestoreProgressViewModel _instance;

        public static USBRestoreProgressViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new USBRestoreProgressViewModel());
            }
        }
    }
}
