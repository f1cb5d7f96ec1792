using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using DataMigration.Helper;
using DataMigration.Model;
using DataMigration.Pages;
using DataMigration.Pages.Comm;
using DataMigration.Utilities;
using DataMigration.NamedPipeProtocol;
using DMigration.NamedPipeProtocol;
using EvvoVik.View.Container;

namespace DataMigration
{
    /// <summary>
    /// The wizard's window. It holds every page in one grid, shows one at a time through its
    /// Navigator, and keeps the Navigator's Flow (the pages of the chosen flow, in order) in step
    /// with the user's choices: transfer method, old or new PC, peer, fast or customized migration.
    /// It also carries the account sign-in/out, the float layer behind dialogs and the bottom panel.
    /// </summary>
    public partial class MainWindow : Window
    {
        public readonly Navigator Navigator = new Navigator();

        public PCUserGuidePage pcUserGuidePage = new PCUserGuidePage();
        public TransferMethodSelectionPage transferMethodSelectionPage = new TransferMethodSelectionPage();
        public PCRecognitionPage pcRecognitionPage = new PCRecognitionPage();

        public OldPCPeerChoosePage oldPCPeerChoosePage = new OldPCPeerChoosePage();
        public OldPCDiscoveryPage oldPCDiscoveryPage = new OldPCDiscoveryPage();
        public OldPCReadyPage oldPCReadyPage = new OldPCReadyPage();
        public OldPCCloudSignInPage oldPCCloudSignInPage = new OldPCCloudSignInPage();
        public OldPCCloudSignUpPage oldPCCloudSignUpPage = new OldPCCloudSignUpPage();
        public OldPCCloudGuidePage oldPCCloudGuidePage = new OldPCCloudGuidePage();

        public NewPCUserGuidePage newPCUserGuidePage = new NewPCUserGuidePage();
        public NewPCDiscoveryPage newPCDiscoveryPage = new NewPCDiscoveryPage();
        public NewPCPeerChoosePage newPCPeerChoosePage = new NewPCPeerChoosePage();
        public NewPCScanPage newPCScanPage = new NewPCScanPage();
        public NewPCTransferPage newPCTransferPage = new NewPCTransferPage();
        public NewPCFileChoosePage newPCFileChoose = new NewPCFileChoosePage();
        public TransferProgressPage TransferProgressPage = new TransferProgressPage();
        public NewPCTransferResultDetailPage newPCTransferResultDetailPage = new NewPCTransferResultDetailPage();
        public NewPCDropboxFeedbackSelectionPage newPCDropboxFeedbackSelectionPage = new NewPCDropboxFeedbackSelectionPage();

        public BackupDeviceSelectPage backupDeviceSelectPage = new BackupDeviceSelectPage();
        public USBFileChoosePage usbFileChoosePage = new USBFileChoosePage();
        public BackupProgressPage backupProgressPage = new BackupProgressPage();
        public RestoreFolderSelectPage restoreFolderSelectPage = new RestoreFolderSelectPage();
        public RestoreProgressPage restoreProgressPage = new RestoreProgressPage();
        public USBFileReportPage usbFileReportPage = new USBFileReportPage();
        public USBFeedbackPage usbFeedbackPage = new USBFeedbackPage();

        private readonly List<PageBase> pages;
        private TransferMethod transferMethod = TransferMethod.WLAN;

        public MainWindow()
        {
            InitializeComponent();
            Title = Properties.Resources.AppName;
            btnBack.Content = Properties.Resources.ButtonText_Back;
            btnClose.Content = Properties.Resources.ButtonText_Close;
            signIn.Content = Properties.Resources.TextBlock_SignIn;
            signOut.Content = Properties.Resources.ButtonText_SignOut;
            btnHelp.Content = Properties.Resources.Toolbar_Help;
            clickDownloadTipsText.Text = Properties.Resources.ClickDownload;
            evritraLoginTooltipText.Text = Properties.Resources.EvritraIDLoginTip;

            pages = new List<PageBase>
            {
                pcUserGuidePage, transferMethodSelectionPage, pcRecognitionPage,
                oldPCPeerChoosePage, oldPCDiscoveryPage, oldPCReadyPage, oldPCCloudSignInPage, oldPCCloudSignUpPage, oldPCCloudGuidePage,
                newPCUserGuidePage, newPCDiscoveryPage, newPCPeerChoosePage, newPCScanPage, newPCTransferPage, newPCFileChoose,
                TransferProgressPage, newPCTransferResultDetailPage, newPCDropboxFeedbackSelectionPage,
                backupDeviceSelectPage, usbFileChoosePage, backupProgressPage, restoreFolderSelectPage, restoreProgressPage,
                usbFileReportPage, usbFeedbackPage
            };
            foreach (PageBase page in pages)
            {
                page.MainWindow = this;
                page.Navigator = Navigator;
                pageGrid.Children.Add(page);
            }

            // The flow is worked out again from the choices whenever a page ends or the
            // navigator moves along it.
            pcUserGuidePage.showEnd += () => Navigator.GoToPage(transferMethodSelectionPage);
            transferMethodSelectionPage.TransferMethodeSelectedEvent += OnTransferMethodSelected;
            pcRecognitionPage.End += UpdateFlow;
            pcRecognitionPage.ShowSignIn += () => viewContainer.ShowLogin();
            oldPCPeerChoosePage.End += UpdateFlow;
            newPCUserGuidePage.End += UpdateFlow;
            newPCDiscoveryPage.End += UpdateFlow;
            newPCPeerChoosePage.End += OnNewPCPeerChosen;
            Navigator.Moving += UpdateFlow;
            Navigator.PageShown += page => btnBack.Visibility = page.CanGoBack ? Visibility.Visible : Visibility.Hidden;

            viewContainer.EvritraIDOperationSuccess += OnSignedIn;
            UpdateFlow();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateLoginState();
            Navigator.GoToPage(pcUserGuidePage);
        }

        private void OnTransferMethodSelected(TransferMethod method)
        {
            transferMethod = method;
            if (method == TransferMethod.USB)
                ViewModel.USB.USBDeviceMonitor.Instance.Init();
            UpdateFlow();
            Navigator.Next();
        }

        /// <summary>
        /// On the new PC, the cloud is migrated in the Dropbox window, opened over the feedback
        /// page once the peer page has moved on to it.
        /// </summary>
        private void OnNewPCPeerChosen()
        {
            UpdateFlow();
            if (PublicData.Instance.PeerType == MIGRATE_PEER_TYPE.kMigratePeerCloud)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => newPCDropboxFeedbackSelectionPage.ShowDropboxWindow()));
            }
        }

        /// <summary>
        /// The pages of the current flow, from the transfer method page on (client.md §1 "Flow").
        /// </summary>
        private void UpdateFlow()
        {
            List<PageBase> flow = new List<PageBase> { transferMethodSelectionPage, pcRecognitionPage };
            bool oldPC = PublicData.Instance.PCType == MIGRATE_MODE.kMigrateModeBackup;
            bool cloud = PublicData.Instance.PeerType == MIGRATE_PEER_TYPE.kMigratePeerCloud;
            if (transferMethod == TransferMethod.USB)
            {
                usbFileReportPage.IsUSBRestore = !oldPC;
                if (oldPC)
                    flow.AddRange(new PageBase[] { backupDeviceSelectPage, usbFileChoosePage, backupProgressPage });
                else
                    flow.AddRange(new PageBase[] { restoreFolderSelectPage, restoreProgressPage });
                flow.AddRange(new PageBase[] { usbFileReportPage, usbFeedbackPage });
            }
            else if (oldPC)
            {
                flow.Add(oldPCPeerChoosePage);
                if (cloud)
                    flow.AddRange(new PageBase[] { oldPCCloudSignInPage, oldPCCloudSignUpPage, oldPCCloudGuidePage });
                else
                    flow.AddRange(new PageBase[] { oldPCDiscoveryPage, oldPCReadyPage });
            }
            else
            {
                flow.AddRange(new PageBase[] { newPCUserGuidePage, newPCDiscoveryPage, newPCPeerChoosePage });
                if (!cloud)
                {
                    flow.Add(newPCScanPage);
                    ClientSession session = PublicData.Instance.CurrentSession;
                    if (session != null && session.IsCustomizeMigration)
                        flow.Add(newPCFileChoose);
                    flow.Add(TransferProgressPage);
                    flow.Add(newPCTransferResultDetailPage);
                }
                flow.Add(newPCDropboxFeedbackSelectionPage);
            }
            Navigator.Flow.Clear();
            Navigator.Flow.AddRange(flow);
        }

        public void showFloatLayer(bool show)
        {
            floatLayer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public void showWinBottomPanel(bool show)
        {
            winBottomPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The hint to sign in, shown only while signed out.</summary>
        public void ShowEvritraLoginTooltip(bool show)
        {
            evritraLoginTooltip.Visibility = show && !PublicData.Instance.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        public void showClickDownloadTips()
        {
            clickDownloadTips.Visibility = Visibility.Visible;
        }

        public void hideClickDownloadTips(object sender, RoutedEventArgs e)
        {
            clickDownloadTips.Visibility = Visibility.Collapsed;
        }

        /// <summary>The account's token no longer works: signed out, the sign-in starts over.</summary>
        public void ReloadLogin()
        {
            PublicData.Instance.LoginResult = null;
            UpdateLoginState();
            viewContainer.ReLoad();
        }

        private void OnSignedIn(LoginResult result)
        {
            PublicData.Instance.LoginResult = result;
            UpdateLoginState();
            ShowEvritraLoginTooltip(false);
        }

        private void UpdateLoginState()
        {
            LoginResult login = PublicData.Instance.LoginResult;
            bool signedIn = login != null;
            tbSignOut.Text = signedIn ? SecureStringHelper.GetPlainStringFromSecureString(login.SecureUserName) : string.Empty;
            tbSignOut.Visibility = signOut.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            signIn.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        }

        private void signIn_Click(object sender, RoutedEventArgs e)
        {
            viewContainer.ShowLogin();
        }

        /// <summary>Asks first (the dialog's sign-out button gives true), then tells every page.</summary>
        private void signOut_Click(object sender, RoutedEventArgs e)
        {
            PCMsgDlg dlg = DlgFactoryHelper.GetPopupDlg(new PCLoginOutDlgFactory());
            dlg.Owner = this;
            if (dlg.ShowDialog() != true)
                return;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Frame_LoginOut, tbSignOut.Text);
            viewContainer.SignOut();
            PublicData.Instance.LoginResult = null;
            UpdateLoginState();
            foreach (PageBase page in pages)
                page.LoginOut();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            Navigator.Current?.GoBack();
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            new HelpDlg { Owner = this }.ShowDialog();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Unless the app is told to exit directly, the user confirms first; then every page
        /// closes (each reports its close metric and stops its work).
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!PublicData.Instance.ExitDirectly)
            {
                PCMsgDlg dlg = DlgFactoryHelper.GetPopupDlg(new MainWindowCloseDlgFactory());
                dlg.Owner = this;
                if (dlg.ShowDialog() != true)
                {
                    e.Cancel = true;
                    return;
                }
            }
            foreach (PageBase page in pages)
            {
                try
                {
                    page.ClosePage();
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(ex, "ClosePage of {0}", page.GetType().Name);
                }
            }
        }
    }
}
