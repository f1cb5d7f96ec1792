/*
 * Dialog that shows reconnection progress: while it is open, callers append log text and update
 * the attempt count. When MainWindow owns it, it calls showFloatLayer with true on load and with
 * false on closing, and its close button returns DialogResult true.
 */
using norrevex.WpfControls.ImageButton;
using System;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataMigration.Pages.Comm {
    /// <summary>
    /// Interaction logic for reconnectdetailsdlg.xaml
    /// </summary>
    public partial class ReconnectDetailsDlg : Window {
        public ReconnectDetailsDlg() {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = true;
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                this.DragMove();
            } catch (Exception) {
            }
        }

        public void AppendText(string logs) {
            // Invoke runs the append on the UI thread and blocks the caller until it finishes, so
            // background threads can log here.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => {
                TextBox1.AppendText(logs);
            }));
        }

        public void UpdateReconnecTimes(int times) {
            // Unlike AppendText, this sets controls directly, so it must run on the UI thread.
            // Counts above 1 take the plural suffix; 1, 0 and negative counts take the singular
            // one.
            tbSubTitlePart2.Text = times.ToString();
            if (times > 1)
                tbSubTitlePart3.Text = Properties.Resources.TriedTimesPart2 + Properties.Resources.Period;
            else
                tbSubTitlePart3.Text = Properties.Resources.TriedTimesPart2Singular + Properties.Resources.Period;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            if (Owner is MainWindow) {
                ((MainWindow)Owner).showFloatLayer(true);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (Owner is MainWindow) {
                ((MainWindow)Owner).showFloatLayer(false);
            }
        }
    }
}
