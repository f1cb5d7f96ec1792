/*
 * Confirmation dialog shown before the main window closes: the constructor reads the shared
 * transfer status once and sets the message text and which one of four status panels is visible.
 * Continue and Close report the user's choice through DialogResult, so ShowDialog returns true or
 * false to the caller. When the owner is a MainWindow, the dialog turns the owner's float layer on
 * at load and off at closing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;


namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// MainWindowCloseTip.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindowCloseTip : Window
    {
        public MainWindowCloseTip()
        {
            InitializeComponent();

            // The status is read only here, so a change after construction does not update the
            // dialog; each branch sets all four panels and leaves exactly one visible.
            switch (PublicData.Instance.TransferStatus)
            {
                // A completed transfer shows the Transferring panel with the third message.
                case TransferStatuses.TransferComplete:
                    {
                        this.Message.Text = Properties.Resources.MainWindowCloseTip3;
                        this.Unconnected.Visibility = Visibility.Collapsed;
                        this.Connecting.Visibility = Visibility.Collapsed;
                        this.Connected.Visibility = Visibility.Collapsed;
                        this.Transferring.Visibility = Visibility.Visible;
                        break;
                    }
                // An ongoing transfer shows the Connected panel, not Transferring, so panel names
                // do not map to statuses one to one.
                case TransferStatuses.Transfering:
                    {
                        this.Unconnected.Visibility = Visibility.Collapsed;
                        this.Connecting.Visibility = Visibility.Collapsed;
                        this.Connected.Visibility = Visibility.Visible;
                        this.Transferring.Visibility = Visibility.Collapsed;
                        this.Message.Text = Properties.Resources.MainWindowCloseTip2;
                        break;
                    }

                // A connected state shows the Connecting panel with the first message.
                case TransferStatuses.Connected:
                    {
                        this.Unconnected.Visibility = Visibility.Collapsed;
                        this.Connecting.Visibility = Visibility.Visible;
                        this.Connected.Visibility = Visibility.Collapsed;
                        this.Transferring.Visibility = Visibility.Collapsed;
                        this.Message.Text = Properties.Resources.MainWindowCloseTip1;
                        break;
                    }
                case TransferStatuses.Offline:
                    {
                        this.Unconnected.Visibility = Visibility.Visible;
                        this.Connecting.Visibility = Visibility.Collapsed;
                        this.Connected.Visibility = Visibility.Collapsed;
                        this.Transferring.Visibility = Visibility.Collapsed;
                        // The fourth message is a format string, and the app name fills its
                        // placeholder.
                        this.Message.Text = string.Format(Properties.Resources.MainWindowCloseTip4, Properties.Resources.AppName);
                        break;
                    }
                // Any other status gets the same look as Offline.
                default:
                    {
                        this.Unconnected.Visibility = Visibility.Visible;
                        this.Connecting.Visibility = Visibility.Collapsed;
                        this.Connected.Visibility = Visibility.Collapsed;
                        this.Transferring.Visibility = Visibility.Collapsed;
                        this.Message.Text = string.Format(Properties.Resources.MainWindowCloseTip4, Properties.Resources.AppName);
                        break;
                    }
            }
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true; it throws if the window was opened with Show.
            this.DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The type check skips the float layer when there is no owner or the owner is another
            // window type.
            if (this.Owner is MainWindow)
            {
                ((MainWindow)this.Owner).showFloatLayer(true);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so presses of other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Hides the layer shown at load, whichever button or route closed the dialog.
            if (this.Owner is MainWindow)
            {
                ((MainWindow)Owner).showFloatLayer(false);
            }
        }
    }
}
