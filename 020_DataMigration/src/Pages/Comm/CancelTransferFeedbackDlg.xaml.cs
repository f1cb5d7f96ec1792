/*
 * Asks why a transfer was cancelled and sends the answer through the view model returned by
 * GetInstance. The constructor writes IsExitApp and IsEncrypt into it before the XAML is built,
 * Window_Loaded runs InitData, and Yes_Click runs SendFeedback before closing with true.
 * showFloatLayer on a MainWindow owner is called with true on load and false on closing.
 */
using DataMigration.Model;
using DataMigration.Properties;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// CancelTransferFeedbackDlg.xaml 的交互逻辑
    /// </summary>
    public partial class CancelTransferFeedbackDlg : Window
    {
        private CancelTransferFeedbackViewModel transferFeedbackViewModel = CancelTransferFeedbackViewModel.GetInstance();
        public CancelTransferFeedbackDlg( bool IsExitApp, bool IsEncrypt)
        {
            transferFeedbackViewModel.IsExitApp = IsExitApp;
            transferFeedbackViewModel.IsEncrypt = IsEncrypt;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            transferFeedbackViewModel.InitData.Execute(null);
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(true);
            }
        }

        /// <summary>
        /// DragMove throws unless the left button is pressed, so the ChangedButton check keeps
        /// other buttons from reaching it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(false);
            }
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            transferFeedbackViewModel.SendFeedback.Execute(null);
            this.DialogResult = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog; the close button and NO
            // both report false and send nothing.
            this.DialogResult = false;       }

        private void NO_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the free-text box sets the reason to Others, whatever option was chosen
            // before.
            transferFeedbackViewModel.FeedbackContent = "Others";          
        }

        private void OtherRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The field can still be null if Checked fires while InitializeComponent is building
            // the window.
            if (OtherReason_TextBox != null)
            {
                OtherReason_TextBox.Focus();
                // Puts the caret after the existing text with nothing selected, e.g. at index 5
                // for five characters.
                OtherReason_TextBox.Select(OtherReason_TextBox.Text.Length, 0);
            }
        }
    }
}
