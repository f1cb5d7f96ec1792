/*
 * The old PC runs an incompatible version. OK (re-enter the code) closes with true; the "continue
 * anyway" link closes with false, and the discovery page then pairs once without the version check.
 */
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// OldPCVersionIncompatibleErrorDlg.xaml 的交互逻辑
    /// </summary>
    public partial class OldPCVersionIncompatibleErrorDlg : Window
    {
        public OldPCVersionIncompatibleErrorDlg()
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

        private void ContinueAnyway_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
