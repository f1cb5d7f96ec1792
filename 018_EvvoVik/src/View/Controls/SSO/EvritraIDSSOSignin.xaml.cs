/*
 * Runs single sign-on inside a hosted Windows Forms WebBrowser. When the control loads, CheckSSO
 * asks EvritraIDEntryCheck for the sign-in state. If a login is needed, SSO_Login gets the start
 * URI, navigates and starts a 30-second timer. Each completed document goes to EvritraIDSSOEx to
 * spot the result page; until that page appears the browser is shown, and once it does the profile
 * is read and a LoginResult goes to LoginPopupWindow.vContainer. A timeout stops the browser,
 * reports failure and shows the retry panel, whose button runs the whole check again.
 */
using DataMigration.Utilities.Helper;
using EvvoVik.EvritraID;
using EvvoVik.EvritraID.SSO;
using EvvoVik.Properties.Languages;
using EvvoVik.View.Container;
using MigrationTool.Transfer.Helper;
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace EvvoVik.View.Controls.SSO
{
    public partial class EvritraIDSSOSignin : UserControl
    {
        public enum Showing_Item
        {
            Browser = 0,
            Progress,
            Retry
        }

        private bool logOutStep = false;
        private bool startLogin = false;
        private bool bSetLang = false;
        /// <summary>
        /// Set by Page_TimeOut so that pages finishing after a timeout are ignored; only a
        /// successful SSO_Login clears it.
        /// </summary>
        private bool bStopAndRetry = false;
        private bool bLoginBySignUp = false;
        private bool canGoBack = false;
        private string mCurrentLang;

        private System.Windows.Threading.DispatcherTimer pageLoadTimer;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool InternetSetOption(
          int hInternet,
          int dwOption,
          IntPtr lpBuffer,
          int dwBufferLength);

        /// <summary>
        /// Builds the page and starts the SSO check when it is shown; a page that does not load
        /// within the timer's interval gives the retry page.
        /// </summary>
        public EvritraIDSSOSignin()
        {
            InitializeComponent();
            // The timer runs on the UI thread, so Page_TimeOut can touch the controls directly. It
            // is stopped by the first completed document, a timeout or a time error.
            pageLoadTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            pageLoadTimer.Tick += Page_TimeOut;
            SuppressWininetBehavior();
            // Loaded can fire again when the control is re-added to a tree, and each time the SSO
            // check runs again.
            Loaded += (sender, e) => CheckSSO();
        }

        /// <summary>
        /// Each loaded page is checked for the SSO result fields: with them the SSO user is read and
        /// reported to the container (SSOSigninSuccessful, or SSOSigninFailed when no user comes);
        /// without them the page is a sign-in step and is shown.
        /// </summary>
        private void EvritraIDWB_OnDocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            if (bStopAndRetry)
            {
                return;
            }
            // Any completed document stops the timer, so the limit covers only the wait for the
            // first page after SSO_Login.
            pageLoadTimer.Stop();
            if (!EvritraIDSSOEx.GetInstance().FindTokenOrErrorPage(evritraIDWB.Document?.DomDocument))
            {
                ShowPage(Showing_Item.Browser);
                return;
            }
            ShowPage(Showing_Item.Progress);
            EvritraIDSSOEx.SSO_Error_Type error;
            System.Security.SecureString userName, ukiData, token;
            EvritraIDEntryCheck.GetInstance().GetSSOUserProfile(out error, out userName, out ukiData, out token);
            LoginPopupWindow.vContainer.SetResult(error == EvritraIDSSOEx.SSO_Error_Type.NoError
                ? new LoginResult { Result = EvritraIDOperationResult.SSOSigninSuccessful, SecureUserName = userName, SecureUkiData = ukiData, SecureToken = token, LoginType = EvritraAccountUKI.LoginType.EvritraSSO }
                : new LoginResult { Result = EvritraIDOperationResult.SSOSigninFailed, LoginType = EvritraAccountUKI.LoginType.EvritraSSO });
        }

        /// <summary>
        /// A sign-in already in progress is signed out before a fresh login, and a time error shows
        /// the retry panel with the time message. Any other result leaves the page unchanged.
        /// </summary>
        private void CheckSSO()
        {
            var nRetCheck = EvritraIDEntryCheck.GetInstance().Init();
            if (EvritraIDEntry.SSO_InSigning == nRetCheck)
            {
                EvritraIDEntryCheck.GetInstance().SSOSignOut();
                SSO_Login();
            }
            else if (EvritraIDEntry.SSO_NeedToLogIn == nRetCheck)
            {
                SSO_Login();
            }
            else if (nRetCheck == EvritraIDEntry.SSO_TimeError)
            {
                Page_TimeError(null, null);
            }
        }

        /// <summary>
        /// On success the browser navigates behind the progress page. When no URI is available, an
        /// invalid system time shows the time-error panel without reporting a result. Every other
        /// failure goes through Page_TimeOut, which reports SSOSigninFailed. The language and retry
        /// flags are set only on the success path.
        /// </summary>
        private void SSO_Login()
        {
            canGoBack = false;
            startLogin = false;
            Uri uri;
            if (EvritraIDSSOEx.GetInstance().GetUri(out uri))
            {
                evritraIDWB.Navigate(uri);
                ShowPage(Showing_Item.Progress);
                pageLoadTimer.Start();
                logOutStep = false;
            }
            else
            {
                var error = EvritraIDSSOEx.GetInstance().GetLastSSOError();
                if (EvritraIDSSOEx.SSO_Error_Type.None != error)
                {
                    Logger.Error("SSO error: SSO_Login, " + error.ToString());
                }

                if (error == EvritraIDSSOEx.SSO_Error_Type.InvalidTime)
                {
                    Page_TimeError(null, null);
                }
                else
                {
                    Page_TimeOut(null, null);
                }
                return;
            }

            mCurrentLang = LanguageHelper.GetCurrentLangWithRegion();
            bSetLang = true;
            bStopAndRetry = false;
            pageLoadTimer.Start();
        }

        /// <summary>
        /// Called by the timer's Tick and directly by SSO_Login, which passes null for both
        /// arguments.
        /// </summary>
        private void Page_TimeOut(object sender, EventArgs e)
        {
            evritraIDWB.Stop();
            pageLoadTimer.Stop();
            bStopAndRetry = true;
            netFailNotify.Text = EvvoVik.Properties.Languages.Resources.HttpCannotConnection;

            LoginPopupWindow.vContainer.SetResult(new LoginResult // 发送登录验证结果
            {
                Result = EvritraIDOperationResult.SSOSigninFailed,
                LoginType = EvritraAccountUKI.LoginType.EvritraSSO,
            });
            ShowPage(Showing_Item.Retry);
        }

        /// <summary>
        /// Unlike Page_TimeOut, it neither stops the browser nor reports a result, and it leaves
        /// bStopAndRetry unchanged.
        /// </summary>
        private void Page_TimeError(object sender, EventArgs e)
        {
            pageLoadTimer.Stop();
            netFailNotify.Text = EvvoVik.Properties.Languages.Resources.SystemTimeError;
            ShowPage(Showing_Item.Retry);
        }

        /// <summary>
        /// While progress or retry is shown, the browser host is Hidden rather than Collapsed, so
        /// it keeps its layout space; other values change nothing.
        /// </summary>
        private void ShowPage(Showing_Item item)
        {
            switch (item)
            {
                case Showing_Item.Browser:
                    evritraIDWBHost.Visibility = Visibility.Visible;
                    progress.Visibility = Visibility.Collapsed;
                    retryPanel.Visibility = Visibility.Collapsed;
                    break;
                case Showing_Item.Progress:
                    progress.Visibility = Visibility.Visible;
                    retryPanel.Visibility = Visibility.Collapsed;
                    evritraIDWBHost.Visibility = Visibility.Hidden;
                    break;
                case Showing_Item.Retry:
                    progress.Visibility = Visibility.Collapsed;
                    retryPanel.Visibility = Visibility.Visible;
                    evritraIDWBHost.Visibility = Visibility.Hidden;
                    break;
                default:
                    break;
            }
        }

        private void OnRetry_Click(object sender, RoutedEventArgs e)
        {
            CheckSSO();
        }

        /// <summary>
        /// Writes a fixed four-byte value to unmanaged memory and passes it to InternetSetOption
        /// with a zero handle. The finally block frees the memory even if the call throws, and the
        /// call's return value is not checked.
        /// </summary>
        private void SuppressWininetBehavior()
        {
            int optionLength = sizeof(int);
            IntPtr optionPointer = Marshal.AllocHGlobal(optionLength);

            try
            {
                byte[] OptionValue = new byte[4] { 3, 0, 0, 0 };
                Marshal.Copy(OptionValue, 0, optionPointer, 4);
                InternetSetOption(0, 81, optionPointer, 4);
            }
            finally
            {
                Marshal.FreeHGlobal(optionPointer);
            }
        }


        /// <summary>
        /// Every new-window request is cancelled in finally. The target opens through the shell
        /// only when it parses as an absolute http or https URI, and a Win32Exception from a
        /// missing handler is swallowed.
        /// </summary>
        private void evritraIDWB_NewWindow3(ref object ppDisp, ref bool Cancel, uint dwFlags, string bstrUrlContext, string bstrUrl)
        {
            System.Diagnostics.ProcessStartInfo ps = new System.Diagnostics.ProcessStartInfo();
            ps.FileName = bstrUrl;
            ps.UseShellExecute = true;
            try
            {
                Uri target;
                if (Uri.TryCreate(bstrUrl, UriKind.Absolute, out target)
                    && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    System.Diagnostics.Process.Start(bstrUrl);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            finally
            {
                Cancel = true;
            }
        }

        private void evritraIDWB_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            // The null-conditional keeps the log line when the event has no URL.
            Logger.Debug("SSO evritraIDWB Navigating : " + e.Url?.ToString());
        }
    }
}
