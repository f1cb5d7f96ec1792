/*
 * Shown when, during a USB backup or restore, another drive is plugged in instead of the one in
 * use (errMsg is the new drive's display name). The user either plugs the original drive back in
 * (the page then closes this dialog) or cancels the migration: CancelMigration true. SetNewUSB
 * updates the names when yet another drive appears while the dialog is open.
 */
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// NewUSBDetectedDlg.xaml 的交互逻辑
    /// </summary>
    public partial class NewUSBDetectedDlg : Window
    {
        public bool? CancelMigration { get; private set; }

        public NewUSBDetectedDlg(string usbName, string errMsg)
        {
            InitializeComponent();
            SetNewUSB(usbName, errMsg);
        }

        /// <param name="usbName">the drive the migration uses</param>
        /// <param name="newUSBName">the drive that was plugged in</param>
        public void SetNewUSB(string usbName, string newUSBName)
        {
            Text1.Text = string.Format(Properties.Resources.NewUSBDetectedDlg_Text1, newUSBName);
            Text2.Text = string.Format(Properties.Resources.NewUSBDetectedDlg_Text2, usbName);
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

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelMigration = true;
            this.DialogResult = false;
        }
    }
}
