/*
 * Shows how many migrations the signed-in account has left, using a reply received over the named
 * pipe. The constructor binds to the shared LoginOutDlgViewModel instance and clears its count. It
 * then subscribes to pipe messages, sends a used-count request with EvritraIDAccountPlainText,
 * and blocks for up to 5 seconds until the reply handler signals. A click on the feedback link
 * raises feedbackClicked for the hosting window.
 */
using DataMigration.ViewModel;
using System.Windows;
using System.Windows.Controls;
using Path = System.IO.Path;
using System.Threading;
using Newtonsoft.Json;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Pages.UserControls
{
    /// <summary>
    /// PCLoginOutUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class PCLoginOutUserControl : UserControl
    {
        public delegate void FeedbackClicked();
        public event FeedbackClicked feedbackClicked;

        /// <summary>
        /// A singleton, so clearing UseCount here also clears it for any other view bound to the
        /// same instance.
        /// </summary>
        LoginOutDlgViewModel viewModel = LoginOutDlgViewModel.Instance;
        ManualResetEvent mre = new ManualResetEvent(false);
        /// <summary>
        /// ctor
        /// </summary>
        public PCLoginOutUserControl()
        {
            InitializeComponent();

            DataContext = viewModel;
            viewModel.UseCount = string.Empty;

            // Removing the handler before adding it keeps this instance subscribed exactly once.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            Unloaded += (s, e) => PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            Loaded += (s, e) =>
            {
                PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
                PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            };
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.CMD_UI_APP_UPLOG_UsedCount, viewModel.EvritraIDAccountPlainText);
            // If no reply arrives within 5000 ms, construction continues with UseCount still
            // empty. A reply that arrives later still updates the view model.
            mre.WaitOne(5000);
            mre.Reset();
        }

        /// <summary>
        /// Feedback链接单击的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FeedbackLink_Click(object sender, RoutedEventArgs e)
        {
            if (feedbackClicked != null)
            {
                feedbackClicked();
            }
        }

        /// <summary>
        /// Loaded event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PCLoginOutControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Ignores every message type except the used-count reply. The reply's payload is used as
        /// text both for the count and inside the localized "left" message.
        /// </summary>
        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            TransDataType transDataType = (TransDataType)type;
            if (transDataType == TransDataType.CMD_APP_UI_UPLOG_UsedCount)
            {
                viewModel.HaveFinishMigrationLeft = string.Format(DataMigration.Properties.Resources.LoginOutWnd_HaveFinishMigrationLeft, args.ToString());
                viewModel.UseCount = args.ToString();
                mre.Set();
            }
        }
    }
}
