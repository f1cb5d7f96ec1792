/*
 * Startup dialog asking whether usage information may be sent. It dims a MainWindow owner while
 * open, sizes itself to its content once loaded, and each button writes a key through
 * RegisterHelper before closing. Choosing yes also sends a Welcome metrics event through the
 * shared named-pipe client. Closing by any route removes the owner's overlay again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using DataMigration.Model;
using DataMigration.Utilities.Helper;
using DataMigration.Properties;
using System.Diagnostics;

namespace DataMigration.Pages.Comm
{
    public partial class PCSettingDlgStartup : Window
    {
        public PCSettingDlgStartup()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Hooked to Closing so the overlay shown in Window_Loaded is removed however the
            // window is closed.
            Closing += PCSettingDlgStartup_Closing;
        }

        private void PCSettingDlgStartup_Closing(object sender, CancelEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(false);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(true);
            }

            // Sizing waits for Loaded so ActualHeight is measured; 50 units are added to the
            // content panel, e.g. a 200-unit panel gives a 250-unit window.
            this.Height = 50 + contentPanel.ActualHeight;

            // Each button takes the measured width of its label.
            this.btnYes.Width = this.lab_btnYes.ActualWidth;
            this.btnNo.Width = this.lab_btnNo.ActualWidth;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; swallowing it makes such a click do nothing.
                this.DragMove();
            }
            catch (Exception)
            { }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The close button writes only showedSettingDlgStartup and leaves canSendInfo
            // unchanged.
            RegisterHelper.Instance.WriteKey("showedSettingDlgStartup", "0");
            this.Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            RegisterHelper.Instance.WriteKey("canSendInfo", "0");
            this.Close();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            string eventContent = MetricsData.Instance.GetEventContent(ActionType.Welcome.ToString());
            // The Welcome event is sent before canSendInfo is written, whatever that flag held
            // before.
            PublicData.Instance.namedPipeClient.SendMessage((int)DMigration.NamedPipeProtocol.TransDataType.CM_ACTION, eventContent, null);

            RegisterHelper.Instance.WriteKey("canSendInfo", "1");
            this.Close();
        }

        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        {
            string privacyUrl = Properties.Resources.PrivacyURL;
            try
            {
                // Process.Start with a URL hands it to the shell's default handler; any failure is
                // swallowed and the dialog stays open.
                Process.Start(privacyUrl);
            }
            catch (Exception) { }
        }
    }
}
