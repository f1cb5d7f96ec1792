/*
 * A modal "loading" box the user cannot close: the page that opens it with ShowDialog closes it
 * with Close when the awaited work is done. The owner's float layer is dimmed while it is open.
 */
using Evritra.DropboxUI;
using System.Windows;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// LoadingDlg.xaml 的交互逻辑
    /// </summary>
    public partial class LoadingDlg : Window
    {
        public LoadingDlg()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(true);
            }
            else if (Owner is DropboxWindow)
            {
                (Owner as DropboxWindow).showFloatLayer(true);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(false);
            }
            else if (Owner is DropboxWindow)
            {
                (Owner as DropboxWindow).showFloatLayer(false);
            }
        }
    }
}
