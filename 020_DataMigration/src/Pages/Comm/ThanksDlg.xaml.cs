/*
 * Thanks window that, when MainWindow owns it, calls the owner's showFloatLayer with true on load
 * and with false on closing, so either way of closing undoes the first call. The close and OK
 * buttons report false and true through DialogResult to a ShowDialog caller.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.Comm {
    public partial class ThanksDlg : Window {
        public ThanksDlg() {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            if (Owner is MainWindow) {
                ((MainWindow)Owner).showFloatLayer(true);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                this.DragMove();
            } catch(Exception) {
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (Owner is MainWindow) {
                ((MainWindow)Owner).showFloatLayer(false);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            // Setting DialogResult only works on a window shown with ShowDialog; otherwise WPF
            // throws.
            this.DialogResult = false;
            this.Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = true;
            this.Close();
        }
    }
}
