/*
 * Shows the USB feedback page. Showing the page builds a page-view metric and sends it directly
 * through the named pipe client. The feedback button opens a modal feedback dialog owned by the
 * main window, followed by a thanks dialog when that dialog returns true. Back sets a metrics
 * retry flag, then returns to the previous page.
 */
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using System.Windows;

namespace DataMigration.Pages
{
    /// <summary>
    /// USBFeedbackPage.xaml 的交互逻辑
    /// </summary>
    public partial class USBFeedbackPage
    {
        public USBFeedbackPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps the last feedback dialog so a repeated click closes the old one before creating a
        /// new one.
        /// </summary>
        private Comm.FeedBackDlg m_FeedBackDlg = null;
        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            MetricsData.Instance.Send("Features.Transfer.NewPC.FeedbackButton", "Pages.DropboxFeedbackSelectionPage", "USB");

            if (null != this.m_FeedBackDlg)
            {
                m_FeedBackDlg.Close();
            }

            this.m_FeedBackDlg = new Pages.Comm.FeedBackDlg();
            this.m_FeedBackDlg.Owner = this.MainWindow;

            
            this.m_FeedBackDlg.ShowDialog();
            // DialogResult is a nullable bool; comparing with true treats null and false alike, so
            // only a true result shows the thanks dialog.
            if (true == this.m_FeedBackDlg.DialogResult)
            {
                DataMigration.Pages.Comm.ThanksDlg thanksDlg = new Pages.Comm.ThanksDlg();
                thanksDlg.Owner = this.MainWindow;
                thanksDlg.ShowDialog();
            }
        }

        public override void ShowPage()
        {
            base.ShowPage();

            var mcontent = MetricsData.Instance.GetEventContent("Pages.DropboxFeedbackSelectionPage", "Pages.MainWindow");
            // Unlike the other metrics here, the content is fetched with GetEventContent and sent
            // through the pipe client with 0 and null as the other arguments.
            PublicData.Instance.namedPipeClient.SendMessage(0, mcontent, null);
        }

        /// <summary>
        /// 返回按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before PrePage switches pages.
            PublicData.Instance.isRetryForMetrics = true;
            PrePage();
        }


        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.DropboxFeedbackSelectionPage");

            base.ClosePage();
        }
    }
}
