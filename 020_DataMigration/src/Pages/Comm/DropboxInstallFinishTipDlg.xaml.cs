/*
 * Shows a one-button notice whose text and button label come from the caller, and always closes
 * with DialogResult true. Between Loaded and Closing it calls showFloatLayer on a DropboxWindow
 * owner, with true and then false.
 */
using DataMigration.Properties;
using DataMigration.Utilities;
using Evritra.DropboxUI;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// DropboxInstallFinishTipDlg.xaml 的交互逻辑
    /// </summary>
    public partial class DropboxInstallFinishTipDlg : Window
    {
        public DropboxInstallFinishTipDlg(string message, string boldMessage,
            string buttonText)
        {
            InitializeComponent();
            // The font size is set in code here, so the same size applies whatever message is
            // passed in.
            labContent.FontSize = 14.0;
            // The message is appended as inline text, after any inlines already defined in XAML.
            labContent.Inlines.Add(message);
            if (!string.IsNullOrEmpty(boldMessage))
                labContent.Inlines.Add(new Bold(new Run(boldMessage)));
            btnOk.Content = buttonText;
            // The Closing handler is attached in code, so it also runs when the window closes
            // through DialogResult.
            this.Closing += DropboxInstallFinishTipDlg_Closing;
        }

        private void DropboxInstallFinishTipDlg_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Owner is DropboxWindow)
            {
                (Owner as DropboxWindow).showFloatLayer(false);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so other buttons are filtered
            // out.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner is DropboxWindow)
            {
                (Owner as DropboxWindow).showFloatLayer(true);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The close button gives the same result as OK, so callers cannot tell the two apart.
            this.DialogResult = true;
        }
    }
}
