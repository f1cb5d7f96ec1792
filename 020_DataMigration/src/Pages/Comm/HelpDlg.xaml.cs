/*
 * Shows help and opens a support address from the resources. The link handler first builds a
 * metrics event with MetricsData and sends it over the shared named pipe client, then starts the
 * URL.
 */
using DataMigration.Model;
using DataMigration.Properties;
using DataMigration.Utilities.Helper;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// HelpDlg.xaml 的交互逻辑
    /// </summary>
    public partial class HelpDlg : Window
    {
        public HelpDlg()
        {
            InitializeComponent();
            RegisterHelper.IsChinaGeo();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not pressed, so the exception is swallowed
            // rather than filtered by button.
            try
            {
                this.DragMove();
            }
            catch (Exception)
            {

            }
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void lmaLink_Click(object sender, RoutedEventArgs e)
        {
            // The metrics message is sent before the link is opened, so it goes out even if
            // opening the link fails.
            string message = MetricsData.Instance.GetEventContent("Features.MainWindow.LMAURLButton", "Pages.HelpPage", "");
            PublicData.Instance.namedPipeClient.SendMessage(0, message, null);
            try
            {
                // Any error from starting the URL is swallowed and the dialog stays open.
                System.Diagnostics.Process.Start(DataMigration.Properties.Resources.LmaURL);
            }
            catch (Exception) { }
        }
    }
}
