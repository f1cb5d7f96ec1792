using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvvoVik.EvritraAccountUKI;
using EvvoVik.EvritraID;
using EvvoVik.View.Container;
using MigrationTool.Transfer.Helper;

namespace EvvoVik.View.Controls
{
    /// <summary>
    /// The regular ID sign-in form (account and password) shown in the LoginPopupWindow. It signs in
    /// through EvritraIdMgr and reports the outcome to the container as a LoginResult: success
    /// (Successful) closes the popup there; a failure shows its message here and is reported as
    /// LidSigninFailed.
    /// </summary>
    public partial class EvritraIDSignin : UserControl
    {
        public EvritraIDSignin()
        {
            InitializeComponent();
        }

        private void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(accountBox.Text) || string.IsNullOrEmpty(pwdBox.Password))
            {
                messageCtrl.SetMessageText(StringLoader.Instance.GetString("UnkownError"));
                return;
            }
            if (!ComputerSystemHelper.CheckInternet())
            {
                messageCtrl.SetMessageText(StringLoader.Instance.GetInternetDisconnection());
                return;
            }
            messageCtrl.ClearMessageText();
            ShowBusy(true);
            EvritraIdMgr.GetInstance().LoginFinished += OnLoginFinished;
            EvritraIdMgr.GetInstance().LoginAsync(SecureStringHelper.GetSecureStringFromPlaintring(accountBox.Text, true, false),
                SecureStringHelper.GetSecureStringFromPlaintring(pwdBox.Password, true, false));
        }

        /// <summary>
        /// Raised on a thread-pool thread; the result goes to the container on the UI thread.
        /// </summary>
        private void OnLoginFinished(LoginResult result)
        {
            EvritraIdMgr.GetInstance().LoginFinished -= OnLoginFinished;
            Dispatcher.Invoke(new Action(() =>
            {
                ShowBusy(false);
                bool ok = result.Errortype == EErrorType.ERROR_NONE;
                result.Result = ok ? EvritraIDOperationResult.Successful : EvritraIDOperationResult.LidSigninFailed;
                result.LoginType = LoginType.EvritraID;
                if (!ok)
                {
                    messageCtrl.SetMessageText(result.Errortype == EErrorType.E_ErrorType_Network
                        ? StringLoader.Instance.GetInternetDisconnection() : StringLoader.Instance.GetString("UnkownError"));
                }
                LoginPopupWindow.vContainer?.SetResult(result);
            }));
        }

        private void ShowBusy(bool busy)
        {
            progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            accountBox.IsEnabled = !busy;
            pwdBox.IsEnabled = !busy;
            signInButton.IsEnabled = !busy;
        }

        private void OnEnterKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && signInButton.IsEnabled)
            {
                SignInButton_Click(null, null);
            }
        }
    }
}
