using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// PCRecognitionPage's choice (old PC or new PC) and whether the service has answered the
    /// search for an interrupted backup session. A singleton.
    /// </summary>
    public class PCRecognitionViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static PCRecognitionViewModel _instance;

        private CurrentPCType _curPCType = CurrentPCType.none;
        private bool _getBackupSessionResult;
        private RelayCommand _initData;

        public static PCRecognitionViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new PCRecognitionViewModel());
            }
        }

        /// <summary>
        /// Clears the answer flag before a new session search; the previous choice is kept (the
        /// page loads the stored one from the registry).
        /// </summary>
        public RelayCommand InitData
        {
            get
            {
                return _initData ?? (_initData = new RelayCommand(() =>
                {
                    GetBackupSessionResult = false;
                }));
            }
        }

        public CurrentPCType CurPCType
        {
            get { return _curPCType; }
            set { Set(() => CurPCType, ref _curPCType, value); }
        }

        /// <summary>True once the backup session search has been answered.</summary>
        public bool GetBackupSessionResult
        {
            get { return _getBackupSessionResult; }
            set { Set(() => GetBackupSessionResult, ref _getBackupSessionResult, value); }
        }
    }
}
