/*
 * "Where is my code?": tells the user to start the tool on the old PC, which shows the 4-digit
 * code to type on this PC. Opened from the discovery page's "click here" link.
 */
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.NewPage
{
    /// <summary>
    /// PinCodeDespDlg.xaml 的交互逻辑
    /// </summary>
    public partial class PinCodeDespDlg : Window
    {
        public PinCodeDespDlg()
        {
            InitializeComponent();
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

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
