/*
 * Hosts the sign-in flow in a WPF control. It chooses between single sign-on and the regular ID
 * sign-in page, opens a LoginPopupWindow owned by the hosting window for that page, and turns each
 * outcome passed to SetResult into a success or failure event for its owner. TryAutoLogin and
 * ShowLogin both initialise EvritraIdMgr before anything else. TryAutoLogin fetches the SSO
 * profile on a background thread and hands the result back to the UI thread, so callers learn the
 * outcome only through the events. The loginPopup field is shared by navigation and result
 * handling and holds the most recently opened popup.
 */
#region Usings

using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using EvvoVik.EvritraAccountUKI;
using EvvoVik.EvritraID;
using EvvoVik.EvritraID.EvritraID;
using EvvoVik.EvritraID.SSO;
using EvvoVik.View.Controls;
using EvvoVik.View.Controls.SSO;
using Microsoft.Win32;
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
#endregion


namespace EvvoVik.View.Container
{
    /// <summary>
    /// Interaction logic for ViewContainer.xaml
    /// </summary>
    public partial class ViewContainer : UserControl
    {
        #region Properties
        /// <summary>
        /// Holds the status from the most recent SetResult call; starting a new sign-in does not
        /// reset it.
        /// </summary>
        public EvritraIDOperationResult Result { get; private set; }
        #endregion

        #region Events
        /// <summary>
        /// Raised by SetResult for the four interactive success results and for SSO auto sign-in
        /// success; EvritraIDOperationFailed receives every other result, including
        /// SSOAutoSigninFailed.
        /// </summary>
        public event Action<LoginResult> EvritraIDOperationSuccess;
        public event Action<LoginResult> EvritraIDOperationFailed;
        /// <summary>
        /// Raised with 0, and only when ShowLogin falls back to the non-SSO sign-in page.
        /// </summary>
        public event Action<int> EvritraIDPageview;
        /// <summary>
        /// Raised through EnableGoBack; SetResult passes false after an interactive sign-in
        /// succeeds.
        /// </summary>
        public event Action<bool> BrowserCanGoBack;
        public event Action ReportCloseEvent;
        #endregion

        #region Fields

        /// <summary>
        /// Set by NavigateTo, which closes the previous popup before replacing it, or created by
        /// SetResult when a success arrives and no popup exists.
        /// </summary>
        LoginPopupWindow loginPopup = null;

        private bool _hasLoaded = false;
        #endregion
        
        public LoginPopupWindow LoginPopup { get { return loginPopup; } }
        #region Initialization


        public ViewContainer()
        {
            this.InitializeComponent();
            // The three handlers only write a line to the console when preferences, the palette or
            // the display settings change.
            SystemEvents.UserPreferenceChanging += SystemEvents_UserPreferenceChanging;
            SystemEvents.PaletteChanged += SystemEvents_PaletteChanged;
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        }

        static void SystemEvents_UserPreferenceChanging(object sender, UserPreferenceChangingEventArgs e)
        {
            Console.WriteLine("The user preference is changing. Category={0}",
                e.Category);
        }

        static void SystemEvents_PaletteChanged(object sender, EventArgs e)
        {
            Console.WriteLine("The palette changed.");
        }

        static void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            Console.WriteLine("The display settings changed.");
        }

        public bool TryAutoLogin()
        {
            // Without a connection it returns false before any initialisation is done.
            if (!ComputerSystemHelper.CheckInternet())
            {
                return false;
            }
            // Note: must Init first
            EvritraIdMgr.GetInstance().Init();

            // Auto sign-in starts only when IsUsingSSO holds and the entry check initialises with
            // NoError; otherwise false tells the caller that no attempt was started.
            if (IsUsingSSO() && EvritraIDEntryCheck.GetInstance().Init() == EvritraIDEntry.NoError)
            {
                // The profile lookup runs off the UI thread, but SetResult touches the popup and
                // raises events, so both branches return to the UI thread through
                // Dispatcher.Invoke.
                Action delayAction = new Action(() =>
                    {
                        EvritraIDSSOEx.SSO_Error_Type e;
                        SecureString userName, ukiData, token;
                        EvritraIDEntryCheck.GetInstance().GetSSOUserProfile(out e, out userName, out ukiData, out token);
                        if (e == EvritraIDSSOEx.SSO_Error_Type.NoError)
                        {
                            this.Dispatcher.Invoke(new Action(() =>    // synchronized invoke
                            {
                                SetResult(new LoginResult()
                                   {
                                       Result = EvritraIDOperationResult.SSOAutoSigninSuccessful,
                                       SecureUserName = userName,
                                       SecureUkiData = ukiData,
                                       SecureToken = token,
                                       LoginType = LoginType.EvritraSSO,
                                   });
                            }));
                        }
                        else
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                                {
                                    SetResult(new LoginResult() { Result = EvritraIDOperationResult.SSOAutoSigninFailed, LoginType = LoginType.EvritraSSO });
                                }));
                        }

                        return;
                    });

                // Delegate BeginInvoke queues the work on a thread-pool thread and returns at
                // once, so true only means an attempt has started; the outcome arrives later in
                // SetResult as SSOAutoSigninSuccessful or SSOAutoSigninFailed.
                delayAction.BeginInvoke(null, null);
                return true;
            }

            return false;
        }

        public void ShowLogin()
        {
            // Runs again on every call, including retries from RetryButton_OnClick.
            EvritraIdMgr.GetInstance().Init();


            if (IsUsingSSO())
            {
                LogHelper.LogInfo("Start load evritra SSO sign in page");

                NavigateTo(typeof(EvritraIDSSOSignin), null);
            }
            else
            {
                LogHelper.LogInfo("Start load evritra ID sign in page");

                if (EvritraIDPageview != null)
                    EvritraIDPageview(0);

                NavigateTo(typeof(EvritraIDSignin));
            }

            _hasLoaded = true;
        }

        public bool IsUsingSSO()
        {
            // SSO is used only when the entry check reports support, RegisterHelper.IsChinaGeo is
            // false and AdminHelper.IsWindows7orLater is false.
            return EvritraIDEntryCheck.GetInstance().IsSSOSupported() && !RegisterHelper.IsChinaGeo() && !AdminHelper.IsWindows7orLater();
        }

        #endregion

        #region Callback | Event Handlers

        void OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion
        


        /// <summary>
        /// Set the icon of the login popup
        /// </summary>
        public void SetLoginpopupIcon()
        {
            if (loginPopup == null)
                return;
            try
            {
                // If the LMALogo resource is missing, the as cast gives null and the Uri
                // constructor throws; the catch logs the error and leaves the icon unchanged.
                this.loginPopup.Icon = BitmapFrame.Create(new Uri(Application.Current.Resources["LMALogo"] as string, UriKind.RelativeOrAbsolute));
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, "SetLoginpopupIcon Exception");
            }
        }

        #region Navigation
        /// <summary>
        /// Every navigation replaces the popup: the old one is closed, and a new one is created
        /// with the window that contains this control as its owner.
        /// </summary>
        public void NavigateTo(Type sourceControlType, object param = null)
        {
            if (loginPopup != null)
            {
                loginPopup.Close(false);
            }
            loginPopup = new LoginPopupWindow(this);

            loginPopup.Owner = Window.GetWindow(this);

            // Adding the event field copies its current invocation list, so handlers attached to
            // this control after this point never reach this popup. If there are no subscribers
            // yet, nothing is added.
            loginPopup.ReportCloseEvent += ReportCloseEvent;     //related to cancel data migration
            loginPopup.NavigateTo(sourceControlType, param);
        }

        public void SetResult(LoginResult result)
        {
                    Result = result.Result;
                    // On an interactive success, listeners are notified first. A popup is then
                    // created if none exists, so LoginSuccess can run even when the result came
                    // without NavigateTo, and going back is disabled last.
                    if (Result == EvritraIDOperationResult.Successful || Result == EvritraIDOperationResult.SSOSigninSuccessful
                        || Result == EvritraIDOperationResult.LidSignUpSuccessful || Result == EvritraIDOperationResult.SSOSignUpSuccessful)
                    {
                        LogHelper.LogInfo("Sign in callback[success]");

                        if (EvritraIDOperationSuccess != null)
                            EvritraIDOperationSuccess(result);

                        if(loginPopup==null)
                        {
                            loginPopup = new LoginPopupWindow(this);
                            loginPopup.Owner = Window.GetWindow(this);
                        }
                        loginPopup.LoginSuccess();
                        EnableGoBack(false);
                    }
                    else if (Result == EvritraIDOperationResult.SSOAutoSigninSuccessful)
                    {
                        // On auto sign-in success only the success event is raised; the popup is
                        // not touched.
                        LogHelper.LogInfo("Auto login successful");

                        if (EvritraIDOperationSuccess != null)
                            EvritraIDOperationSuccess(result);
                    }
                    else
                    {
                        //This may lead to progress finished in list page
                        if (EvritraIDOperationFailed != null)
                            EvritraIDOperationFailed(result);     

                        LogHelper.LogInfo("Sign in callback[failure]");
                    }
        }

        public void EnableGoBack(bool isEnable)
        {
            if (BrowserCanGoBack != null)
                BrowserCanGoBack(isEnable);
        }
        #endregion

        #region Functions

        public void ReLoad()
        {
            OnLoaded(null, null);
        }

        /// <summary>
        /// SSO sign out
        /// </summary>
        public void SignOut()
        {
            // Signs out of SSO first, then queues OnLoaded on the dispatcher so it runs on the UI
            // thread after the current work finishes.
            EvritraIDEntryCheck.GetInstance().SSOSignOut();
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnLoaded(null, null);
                }));
        }

        public void GoBack()
        {
            ReLoad();
        }

        public void UnbindLoaded()
        {
            // After this, the Loaded event no longer calls OnLoaded; ReLoad and SignOut still call
            // it directly.
            this.Loaded -= OnLoaded;
        }
        #endregion

        private void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Reopens the sign-in page from scratch: the manager is initialised again and any open
            // popup is replaced.
            ShowLogin();
        }
        #region DayWin LID Toast

        public event Action LoginWindowLoadedEvent;

        public event Action LoginWindowClosingEvent;

        public void OnLoginWindowLoaded()
        {
            // Copying the delegate to a local means the null check and the call use the same
            // delegate, even if the last subscriber detaches between them.
            var handle = LoginWindowLoadedEvent;
            if (handle != null)
            {
                handle();
            }
        }

        public void OnLoginWindowClosing()
        {
            // Uses the same local-copy pattern as OnLoginWindowLoaded.
            var handle = LoginWindowClosingEvent;
            if (handle != null)
            {
                handle();
            }
        }

        #endregion

    }
}
