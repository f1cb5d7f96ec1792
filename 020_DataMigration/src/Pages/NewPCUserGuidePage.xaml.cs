/*
 * Shows the new-computer pairing guide, listens to the named pipe client for connection updates
 * while visible, and moves on either when the user starts pairing or at once when a backup session
 * is already loaded. ShowPage subscribes the callback and HidePage removes it, so the two must
 * stay paired or handlers pile up. When already connected, and again whenever a Connected message
 * arrives, it asks the pipe for the connection status.
 */
using DataMigration.Model;
using DataMigration.Properties;
using MigrationPipe;
using System;
using System.Windows;
using System.Windows.Controls;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Pages
{
    public partial class NewPCUserGuidePage : PageBase
    {
        public event Action End;
        private System.Windows.Documents.Hyperlink DownloadSite;
        /// <summary>
        /// One-shot flag that ShowPage clears; while it is set, the automatic jump ahead is skipped
        /// for that showing.
        /// </summary>
        public bool IsNavigatedFromDiscoveryPage = false;

        public NewPCUserGuidePage()
        {
            CanGoBack = true;
            InitializeComponent();
        }

        public override void GoBack()
        {
            Navigator.Back();
        }

        public override void ShowPage()
        {
            PublicData.Instance.TransferStatus = TransferStatuses.Idle;
            // Coming from the discovery page, the guide is always shown even if a backup session
            // exists, and the flag is reset so the next showing checks the session again.
            if (IsNavigatedFromDiscoveryPage)
                IsNavigatedFromDiscoveryPage = false;
            else if (PublicData.Instance.CurrentSession != null && PublicData.Instance.CurrentSession.BackupSessionInfo != null)
            {
                // Returns before subscribing to the pipe, so this early path leaves no handler
                // attached.
                End?.Invoke();
                NextPage();
                return;
            }
            MetricsData.Instance.Send("Pages.NewPCUserGuidePage", "Pages.MainWindow");
            base.ShowPage();
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            if (PublicData.Instance.IsConnected)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.GetConnectionStatus, -1);
            }
        }
        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            base.HidePage();
        }
        public void namedPipeClient_CallBackTOUI(int type, object args)
        {
            TransDataType tType = (TransDataType)type;
            switch (tType)
            {
                case TransDataType.Connecting:
                    {
                        // Any Connecting message whose text contains "Connected," triggers a fresh
                        // status request, and every other message type is ignored.
                        string commands = args.ToString();
                        if (commands != null && commands.Contains("Connected,"))
                        {
                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.GetConnectionStatus, -1);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        private void BtnOK_OnClick(object sender, RoutedEventArgs e)
        {
            MetricsData.Instance.Send("Features.Peer.NewPC.StartPairingButton", "Pages.NewPCUserGuidePage", "");
            End?.Invoke();
            Navigator.Next();
        }

        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.NewPCUserGuidePage", "NewPC");
            base.ClosePage();
        }

        private void lmaLink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(string.Format(Properties.Resources.LmaURL)));
        }
    }
}
