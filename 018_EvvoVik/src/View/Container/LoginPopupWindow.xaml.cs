/*
 * Hosts the sign-in pages in a draggable window. NavigateTo swaps one UserControl into
 * ContentPanel, shows the window modally on the first call, and on later calls only makes it
 * visible. The static vContainer is shared with the hosted controls, which report through it. It
 * is also told when the window loads and when it closes. Any close raises ReportCloseEvent unless
 * it came through Close(false), as LoginSuccess does.
 */
using EvvoVik.EvritraID;
using EvvoVik.EvritraAccountUKI;
using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DataMigration.Utilities;

namespace EvvoVik.View.Container
{
    public partial class LoginPopupWindow : Window
    {
        /// <summary>
        /// Static and set by the first constructor call that finds it null, so a later window built
        /// with another container still uses the first one.
        /// </summary>
        public static ViewContainer vContainer;

        private bool firstLoginSuccess = false;
        bool reportCloseEvent = true;
        public event Action ReportCloseEvent = null;
        /// <summary>
        /// Hooks no Loaded handler, so windows built this way skip both the icon and the
        /// container's load notice.
        /// </summary>
        public LoginPopupWindow()
        {
            InitializeComponent();
        }

        public LoginPopupWindow(ViewContainer vc)
        {
            if(LoginPopupWindow.vContainer == null)
            {
                LoginPopupWindow.vContainer = vc;
            }

            InitializeComponent();
            this.Loaded += LoginPopupWindow_Loaded;
        }

        private void LoginPopupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing or non-string resource, or an image that cannot be loaded, lands in
                // the catch and is logged, and the window keeps its default icon.
                this.Icon = BitmapFrame.Create(new Uri(Application.Current.Resources["LMALogo"] as string, UriKind.RelativeOrAbsolute));
            }
            catch(System.Exception ex)
            {
                DataMigration.Utilities.LogHelper.LogError(ex, "LoginPopupWindow_Loaded Set Icon Exception");
            }

            if (vContainer != null)
            {
                vContainer.OnLoginWindowLoaded();
            }
        }

        //拖动整个页面
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer down, so the exception is
                // swallowed and the click does nothing.
                this.DragMove();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// switch account 的时候会调用
        /// </summary>
        /// <param name="sourceControlType"></param>
        /// <param name="param">为null的时候直接调用createInstance，不为null的时候带参数创建</param>
        public void NavigateTo(Type sourceControlType, object param = null)
        {
            // With a null param the type must have a parameterless constructor.
            // EvritraIDSocialSSO has none, so it always needs a param.
            UserControl uc = null;
            if (param == null)
            {
                uc = (UserControl)Activator.CreateInstance(sourceControlType);
            }
            else
            {
                uc = (UserControl)Activator.CreateInstance(sourceControlType, param);
            }

            this.ContentPanel.Children.Clear();
            this.ContentPanel.Children.Add(uc);

            // The flag is set before ShowDialog because ShowDialog blocks until the window closes.
            // A NavigateTo made while the dialog is open therefore only replaces the content.
            if (this.firstLoginSuccess == false)
            {
                this.firstLoginSuccess = true;
                this.ShowDialog();
            }
            else
            {
                this.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 有的时候可能调用两次close，所以设立一个flag
        /// </summary>
        public void LoginSuccess()
        {
            Close(false);
        }

        public void Close(bool reportEvent)
        {
            // Example: LoginSuccess passes false, so OnClosing skips ReportCloseEvent and sets the
            // flag back to true. A later close through the close button then finds the flag true
            // and raises the event.
            this.reportCloseEvent = reportEvent;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if(this.reportCloseEvent)
            {
                if(this.ReportCloseEvent != null)
                {
                    this.ReportCloseEvent();
                }
            }
            else
            {
                this.reportCloseEvent = true;
            }

            // The container is told on every close, whether or not the event was raised.
            if(vContainer != null)
            {
                vContainer.OnLoginWindowClosing();
            }
            
            base.OnClosing(e);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
