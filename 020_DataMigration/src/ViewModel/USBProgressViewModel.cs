using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight.Command;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// State of a USB transfer as its progress page shows it: the status and progress texts of
    /// ProgressViewModelBase, and the drive and user names.
    /// </summary>
    public abstract class USBProgressViewModelBase : ProgressViewModelBase<USBTransferStatus>
    {
        private string _usbName = string.Empty;
        private string _pcUserName = string.Empty;
        private RelayCommand _initData;

        protected USBProgressViewModelBase()
            : base(USBTransferStatus.Init)
        {
        }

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
                    ClearProgress();
                }));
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
