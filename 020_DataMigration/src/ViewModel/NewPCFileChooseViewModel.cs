using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The system settings chosen for a LAN migration on the new PC (bit flags of SettingsType).
    /// A new value is passed to the service (Data_NewPC_SettingsChanged, the number of the
    /// flags), which migrates only those settings. The transfer pages read it to know whether a
    /// settings phase will come. A singleton.
    /// </summary>
    public class NewPCFileChooseViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static NewPCFileChooseViewModel _instance;

        private SettingsType _settings = SettingsType.All;

        public static NewPCFileChooseViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new NewPCFileChooseViewModel());
            }
        }

        public SettingsType Settings
        {
            get { return _settings; }
            set
            {
                if (Set(() => Settings, ref _settings, value) && PublicData.Instance.namedPipeClient != null)
                {
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_NewPC_SettingsChanged, ((int)value).ToString());
                }
            }
        }
    }
}
