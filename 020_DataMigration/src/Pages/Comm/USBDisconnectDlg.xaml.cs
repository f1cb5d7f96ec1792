/*
 * Shown when the USB drive of a running backup or restore is removed. It searches (spinner) until
 * the page reports the drive back (ShowConnected), then offers Continue. CancelMigration is true
 * for "cancel migration", false for Continue, and null when the dialog was closed otherwise.
 * HasReconnectedOnce tells the page whether this dialog already saw a reconnect.
 */
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// USBDisconnectDlg.xaml 的交互逻辑
    /// </summary>
    public partial class USBDisconnectDlg : Window
    {
        public bool? CancelMigration { get; private set; }

        public bool HasReconnectedOnce { get; private set; }

        public USBDisconnectDlg(string usbName)
        {
            InitializeComponent();
            Text1.Text = string.Format(Properties.Resources.USBDisconnect_Text1, usbName);
        }

        /// <summary>The drive is gone (again): wait for it, Continue disabled.</summary>
        public void ShowSearching()
        {
            SearchingPanel.Visibility = Visibility.Visible;
            ConnectedText.Visibility = Visibility.Collapsed;
            btnContinue.IsEnabled = false;
        }

        /// <summary>The drive is back: the user may continue.</summary>
        public void ShowConnected()
        {
            HasReconnectedOnce = true;
            SearchingPanel.Visibility = Visibility.Collapsed;
            ConnectedText.Visibility = Visibility.Visible;
            btnContinue.IsEnabled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(true);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(false);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            CancelMigration = false;
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelMigration = true;
            this.DialogResult = false;
        }
    }
}
