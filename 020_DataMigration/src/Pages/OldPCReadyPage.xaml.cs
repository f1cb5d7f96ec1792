/*
 * Drives the old PC's side of a pairing and data transfer by reacting to messages from a named
 * pipe client. ShowPage initializes the shared ReadyViewModel, subscribes to OnReceiveMessage and
 * tells the pipe the page is shown, and HidePage unsubscribes, so the two must be called in pairs
 * or the handler runs twice per message. The pipe callback moves each message onto the UI thread
 * and maps connection events and the latest transfer command onto the view model status, the
 * shared TransferStatus, the page's own progress status and sign-out availability. GoBack and
 * ClosePage then read that progress status to choose a confirmation dialog or metrics event.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.MemoryMappedFiles;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationPipe;

namespace DataMigration.Pages
{
    /// <summary>
    /// Interaction logic for OldPCReadyPage.xaml
    /// </summary>
    public partial class OldPCReadyPage : PageBase
    {
        #region properties
        /// <summary>
        /// Null until the first instance is constructed; the IsEnableSignout getter and setter rely
        /// on the constructor having registered it first.
        /// </summary>
        private static DependencyProperty isEnableSignoutProperty;
        public bool IsEnableSignout
        {
            get
            {
                return (bool)GetValue(isEnableSignoutProperty);
            }
            set
            {
                SetValue(isEnableSignoutProperty, value);
            }
        }
        /// <summary>
        /// Taken from ReadyViewModel.GetInstance; the pipe callback writes Status, PreStatus and
        /// both user names into it, and ShowPage runs its InitData command.
        /// </summary>
        private ReadyViewModel readyViewModel = ReadyViewModel.GetInstance();
       #endregion

        public OldPCReadyPage()
        {
            // The property is registered on the first constructor run only, into a static field; the
            // value is set before InitializeComponent so bindings read true on first load.
            isEnableSignoutProperty = isEnableSignoutProperty ?? DependencyProperty.Register("IsEnableSignout", typeof(bool),typeof(OldPCReadyPage));
            IsEnableSignout = true;
            InitializeComponent();

            // Back navigation stays enabled for the whole life of this page; GoBack decides per
            // status whether to ask first.
            CanGoBack = true;
        }

        public override void LoginOut()
        {
            // Re-enabled before the base sign-out logic runs, so the page can still be left
            // afterwards.
            CanGoBack = true;
            base.LoginOut();
        }

        public override void GoBack()
        {
            // Ready and Transferring each ask for confirmation with their own warning text and
            // metrics event; declining leaves the page as is. Any other status, such as Failed,
            // returns to the recognition page without a dialog.
            if(status == PageProgressStatus.Ready)
            {
                if (new PCMsgDlg(Properties.Resources.OldPCGoBackWarnText1, MsgDialogType.YesNo, null, false) { Owner = MainWindow }.ShowDialog() == true)
                {
                    Model.MetricsData.Instance.Send("Features.Peer.OldPC.PairedCancelButton", "Pages.OldPCReadyPage", "");
                    GoToPage(((MainWindow)this.MainWindow).pcRecognitionPage);
                }
            }
            else if(status == PageProgressStatus.Transferring)
            {
                if (new PCMsgDlg(Properties.Resources.OldPCGoBackWarnText2, MsgDialogType.YesNo, null, false) { Owner = MainWindow }.ShowDialog() == true)
                {
                    Model.MetricsData.Instance.Send("OldPCTransferProcess", "1", "", "cancel");
                    GoToPage(((MainWindow)this.MainWindow).pcRecognitionPage);
                }
            }
            else
            {
                GoToPage(((MainWindow)this.MainWindow).pcRecognitionPage);
            }

        }

        public override void ShowPage()
        {
            // Order matters: the view model is reset and status set to Ready before the handler is
            // attached, and the handler is attached before the messages below are sent, so replies
            // they trigger reach this page.
            LogHelper.LogTrace(Logger, "OldPCReadyPage::ShowPage entered");

            //Begin init Data
            readyViewModel.InitData.Execute(null);
            status = PageProgressStatus.Ready;

            //Begin receive message
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Page_DisableSwitch, "OldPCReadyPage_Show");



            base.ShowPage();
            // Sent only after base.ShowPage, whereas the disable-switch message goes out before
            // it.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Page_OldPCReadyPage_Shown, string.Empty);
            //****Update the top status info in Main Window
            PublicData.Instance.TransferStatus = TransferStatuses.Preparing;
        }

        public override void HidePage()
        {
            LogHelper.LogTrace(Logger, "OldPCReadyPage::HidePage entered");
            // The hide notice is sent while the handler is still attached, then the handler is
            // removed before base.HidePage.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Page_DisableSwitch, "OldPCReadyPage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            base.HidePage();
        }

        //callback for named pipe
        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            // Messages may arrive off the UI thread, so every case that touches the page or view
            // model goes through Dispatcher.Invoke, which blocks the caller until the delegate
            // finishes. Message types not listed here are ignored.
            switch ((TransDataType)type)
            {
                case TransDataType.Page_Connection:
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        // Matching is on the exact text of args; any other string falls through
                        // all branches and changes nothing.
                        if (args.ToString() == "Connected")
                        {
                            LogHelper.LogTrace(Logger, "OldPCReadyPage:named pipe received Connected commamd");

                            // The pairing success event is sent through the pipe as a frame event
                            // rather than with MetricsData.Send.
                            var content = MetricsData.Instance.GetEventContent("OldPCPaired", "1", "", "success");
                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Frame_SendEvent, content);

                            status = PageProgressStatus.Ready;
                            // Restores the status saved by LosingConnection: a transfer in
                            // progress goes Transfering, then Reconnect, then back to Transfering
                            // once Connected arrives.
                            readyViewModel.Status = readyViewModel.PreStatus;

                        }
                        else if (args.ToString() == "Disconnected")
                        {
                            LogHelper.LogTrace(Logger, "OldPCReadyPage:named pipe received Disonnected commamd");

                            readyViewModel.Status = TransferStatus.Disconnect;

                            PCMsgDlg dlg = Helper.DlgFactoryHelper.GetPopupDlg(new Helper.LoseConnectionWarningDlgFactory());
                            dlg.Owner = MainWindow;
                            // The modal dialog blocks here, so status becomes Failed and PrePage
                            // runs only after the user closes it.
                            dlg.ShowDialog();

                            status = PageProgressStatus.Failed;

                            MetricsData.Instance.Send("OldPCTransferProcess", "1", "", "fail,Disconnected");
                            PrePage();


                        }
                        else if (args.ToString() == "ManuallyDisconnected")
                        {
                            // Same outcome as Disconnected, but with no warning dialog and a
                            // different metrics reason.
                            LogHelper.LogTrace(Logger, "OldPCReadyPage:named pipe received ManuallyDisconnected commamd");

                            readyViewModel.Status = TransferStatus.Disconnect;
                            MetricsData.Instance.Send("OldPCTransferProcess", "1", "", "fail,ManuallyDisconnected");
                            status = PageProgressStatus.Failed;
                            PrePage();
                        }
                        else if (args.ToString() == "LosingConnection")
                        {
                            LogHelper.LogTrace(Logger, "OldPCReadyPage:named pipe received LosingConnection commamd");

                            // PreStatus is what the Connected branch restores later.
                            readyViewModel.PreStatus = readyViewModel.Status;
                            readyViewModel.Status = TransferStatus.Reconnect;
                        }
                    }));
                    break;

                case TransDataType.Page_ContextStatus:
                    // Parsed on the calling thread before the Invoke; the cast needs args to be a
                    // string, and only the last entry of the list is used below.
                    ObservableCollection<ContextStatusInfo> msg_list = JsonHelper.FromJson<ObservableCollection<ContextStatusInfo>>((string)args);

                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        if (msg_list != null && msg_list.Count > 0)
                        {
                            ContextStatusInfo latest = msg_list[msg_list.Count - 1];

                            IsEnableSignout = !(latest.Cmd == TransferCmd.Packet_CmdStartTransfer);

                            // Sign-out is disabled while the last command is StartTransfer,
                            // ProgressDataSuccess, PauseSuccess or TransferOldAppPathsListSuccess,
                            // and enabled for any other command, such as Complete or UserCancel.
                            IsEnableSignout = (latest.Cmd != TransferCmd.Packet_CmdStartTransfer && latest.Cmd != TransferCmd.Packet_CmdProgressDataSuccess
                                && latest.Cmd != TransferCmd.Packet_CmdPauseSuccess && latest.Cmd != TransferCmd.Packet_CmdTransferOldAppPathsListSuccess);


                            // These four commands mark the page Transferring. PauseSuccess changes
                            // only the view model, so the page stays Transferring and GoBack still
                            // shows the transfer warning; cancel commands reset the view model to
                            // Init without changing page status.
                            if (latest.Cmd == TransferCmd.Packet_CmdStartTransfer || 
                                latest.Cmd == TransferCmd.Packet_CmdProgressDataSuccess || 
                                latest.Cmd == TransferCmd.Packet_CmdTransferOldAppPathsListSuccess ||
                                latest.Cmd == TransferCmd.Packet_CmdResumeSuccess)
                            {
                                readyViewModel.Status = TransferStatus.Transfering;
                                PublicData.Instance.TransferStatus = TransferStatuses.Running;
                                status = PageProgressStatus.Transferring;
                            }
                            else if (latest.Cmd == TransferCmd.Packet_CmdComplete)
                            {
                                readyViewModel.Status = TransferStatus.Complete;
                                PublicData.Instance.TransferStatus = TransferStatuses.Completed;

                                // Back to Ready, so GoBack and ClosePage now take their Ready
                                // paths.
                                status = PageProgressStatus.Ready;




                            }
                            else if (latest.Cmd == TransferCmd.Packet_CmdPauseSuccess)
                            {
                                readyViewModel.Status = TransferStatus.Pause;
                            }
                            else if (latest.Cmd == TransferCmd.Packet_CmdUserCancel || latest.Cmd == TransferCmd.Packet_CmdCancelSuccess)
                            {
                                readyViewModel.Status = TransferStatus.Init;
                            }

                            // Metrics are sent separately from the status mapping; CancelSuccess,
                            // ProgressDataSuccess and TransferOldAppPathsListSuccess send none.
                            switch (latest.Cmd)
                            {
                                case TransferCmd.Packet_CmdStartTransfer:
                                    MetricsData.Instance.Send("OldPCTransferProcess", "1", "", "start");
                                    break;
                                case TransferCmd.Packet_CmdPauseSuccess:
                                    MetricsData.Instance.Send("OldPCTransferProcess", "1", "", "pause");
                                    break;
                                case TransferCmd.Packet_CmdResumeSuccess:
                                    MetricsData.Instance.Send("OldPCTransferProcess", "1", "", "resume");
                                    break;
                                case TransferCmd.Packet_CmdComplete:
                                    MetricsData.Instance.Send("OldPCTransferProcess", "1", "", "complete");
                                    // On completion, if the main window's sign-out element is
                                    // visible, a sign-out request carrying the account text is
                                    // sent over the pipe.
                                    if (((MainWindow)this.MainWindow).tbSignOut.Visibility == Visibility.Visible)
                                        PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Frame_LoginOut, ViewModel.LoginOutDlgViewModel.Instance.EvritraIDAccountPlainText, null);
                                    break;
                                case TransferCmd.Packet_CmdUserCancel:
                                    MetricsData.Instance.Send("OldPCTransferProcess", "1", "", "cancel");
                                    break;
                            }

                        }
                    }));


                    break;

                case TransDataType.Page_UserName:
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                     {
                         // Expects at least three '|'-separated fields but uses only the first;
                         // "a|b|c" sets "a", while "a|b" is ignored.
                         string[] v_s = args.ToString().Split(new char[] { '|' });
                         if (v_s.Length >= 3)
                         {
                             readyViewModel.NewPcUserName = v_s[0];
                         }
                     }));
                    break;

                case TransDataType.Page_SetOldPCInfo:
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate
                    {
                        // Same format as Page_UserName, but fills the old PC user name.
                        string[] v_s = args.ToString().Split(new char[] { '|' });
                        if (v_s.Length >= 3)
                        {
                            readyViewModel.OldPcUserName = v_s[0];
                        }
                    }));
                    break;

            }
        }

        private void btnCanel_Click(object sender, RoutedEventArgs e)
        {
            // The cancel button shares GoBack, so it gets the same status-based confirmation.
            GoBack();
        }

        #region metrics
        public override void ClosePage()
        {
            // Only Ready and Transferring send a close metric; any other status, such as Failed,
            // sends none, and base.ClosePage runs in every case.
            if (status == PageProgressStatus.Ready)
            {
                MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.OldPCPairedPage", "OldPC");
            }
            else if (status == PageProgressStatus.Transferring)
            {
                MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.OldPCTransferringPage", "OldPC");
            }
            base.ClosePage();
        }

        #endregion
    }
}
