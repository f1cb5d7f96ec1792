/*
 * Shows a message in a draggable window that the OK button closes; a null or empty message keeps
 * the text block's default from the XAML.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.Comm {
    public partial class CommonMessageDlg : Window {
        public CommonMessageDlg(string message) {
            InitializeComponent();
            if (!string.IsNullOrEmpty(message)) {
                MessageTextBlock.Text = message;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                // DragMove throws if the left button is already released, and the empty catch
                // ignores that.
                this.DragMove();
            } catch(Exception) {
            }
        }
        private void btnOK_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
    }
}
