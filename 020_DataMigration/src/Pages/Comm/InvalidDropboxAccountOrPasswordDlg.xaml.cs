/*
 * Reports a wrong cloud storage login and returns the user's choice through DialogResult: false
 * for OK, true for the sign-up link. While open it calls showFloatLayer on a DropboxWindow owner,
 * with true on load and false on closing.
 */
using DataMigration.Model;
using Evritra.DropboxUI;
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// InvalidDropboxAccountOrPasswordDlg.xaml 的交互逻辑
    /// </summary>
    public partial class InvalidDropboxAccountOrPasswordDlg : Window
    {
        public InvalidDropboxAccountOrPasswordDlg()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner is DropboxWindow)
            {
                (Owner as DropboxWindow).showFloatLayer(true);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so only that button starts a
            // drag.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Owner is DropboxWindow)
            {
                (Owner as DropboxWindow).showFloatLayer(false);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // OK returns false, so a caller must not take false as a cancel of the sign-up choice.
            this.DialogResult = false;
        }

        private void OnNavigateToSignUp(object sender, RoutedEventArgs e)
        {
            // Only the sign-up link returns true; the caller decides what to open from that
            // result.
            this.DialogResult = true;
        }
    }
}
