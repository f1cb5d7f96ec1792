/*
 * Pairing took too long: the user retries (true) or gives up (false). The discovery page holds one
 * and closes it when it is hidden.
 */
using System.Windows;

namespace DataMigration.Pages.NewPage
{
    /// <summary>
    /// ParingTimeout.xaml 的交互逻辑
    /// </summary>
    public partial class ParingTimeout : Window
    {
        public ParingTimeout()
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

        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
