using DataMigration.Helper;
using DataMigration.Model;
using GalaSoft.MvvmLight;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The signed-in account as the sign-out dialog and the pages show it, and the account's
    /// migration count that the service answers (PCLoginOutUserControl fills UseCount and
    /// HaveFinishMigrationLeft). A singleton.
    /// </summary>
    public class LoginOutDlgViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static LoginOutDlgViewModel _instance;

        private string _useCount = string.Empty;
        private string _haveFinishMigrationLeft = string.Empty;

        public static LoginOutDlgViewModel Instance
        {
            get
            {
                lock (_lock)
                {
                    return _instance ?? (_instance = new LoginOutDlgViewModel());
                }
            }
        }

        /// <summary>
        /// The account name of the current sign-in (PublicData.LoginResult), or "" when signed
        /// out.
        /// </summary>
        public string EvritraIDAccountPlainText
        {
            get
            {
                var login = PublicData.Instance.LoginResult;
                if (login == null || login.SecureUserName == null)
                {
                    return string.Empty;
                }
                return SecureStringHelper.GetPlainStringFromSecureString(login.SecureUserName) ?? string.Empty;
            }
        }

        public string UseCount
        {
            get { return _useCount; }
            set { Set(() => UseCount, ref _useCount, value); }
        }

        public string HaveFinishMigrationLeft
        {
            get { return _haveFinishMigrationLeft; }
            set { Set(() => HaveFinishMigrationLeft, ref _haveFinishMigrationLeft, value); }
        }
    }
}
