/*
 * Runs a USB backup from the UI side by talking to a named-pipe client: showing the page
 * subscribes to pipe messages and to status changes of the shared view model, then asks the other
 * end to start a new transfer or continue an unfinished session. Incoming messages are dispatched
 * by integer type; progress, current item, completion, errors and USB connect or reconnect notices
 * are mostly marshalled through the Dispatcher to update the view model, the taskbar progress and
 * modal dialogs. Pause, resume and cancel buttons set the status locally and send the matching
 * pipe command. A remaining-time calculator, created anew on each show, is restarted when the
 * status becomes started and stopped on any other status. Hiding the page closes its dialogs,
 * cancels an unfinished transfer and removes both subscriptions.
 */
using DataMigration.Helper;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using DataMigration.Pages.Comm;
using DataMigration.Properties;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using MigrationPipe;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DataMigration.Pages
{
    /// <summary>
    /// BackupProgressPage.xaml 的交互逻辑
    /// </summary>
    public partial class BackupProgressPage
    {
        /// <summary>
        /// Obtained through GetInstance when the page is built; ShowPage runs its InitData command
        /// before each run.
        /// </summary>
        private USBBackupProgressViewModel transferViewModel = USBBackupProgressViewModel.GetInstance();

        /// <summary>
        /// Dialog references are kept so a later pipe message can update, close or replace a dialog
        /// that is already open, and so HidePage can close each of them.
        /// </summary>
        private Comm.CancelTransferFeedbackDlg cancelDlg;
        private Comm.USBDisconnectDlg usbDisconnectDlg;
        private Comm.NewUSBDetectedDlg newUSBDetectedDlg;
        private PCMsgDlg FileOccupiedTip;
        /// <summary>
        /// Null until the first ShowPage. OnTransferStatusChanged checks for null, but the progress
        /// and USB-disconnect branches call it directly.
        /// </summary>
        private Helper.RemainingTimeCalculator calculator;

        public BackupProgressPage()
        {
            this.InitializeComponent();
        }

        public override void ShowPage()
        {
            transferViewModel.InitData.Execute(null);
            // Removing before adding keeps a single handler attached when the page is shown again.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            transferViewModel.TransferStatusChangedEvent -= OnTransferStatusChanged;
            transferViewModel.TransferStatusChangedEvent += OnTransferStatusChanged;

            transferViewModel.Status = USBTransferStatus.uninit;
            transferViewModel.PCUserName = Environment.UserName;
            // Start mode 1 asks for a new transfer; mode 2 continues the saved session, whose
            // SessionID is sent in a second message right after the mode.
            if (null == PublicData.Instance.unfinishedUSBTransferSession)
            {
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.StartUSBTransfer, 1);
            }
            else
            {
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.StartUSBTransfer, 2);
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.UnfinishedSession, PublicData.Instance.unfinishedUSBTransferSession.SessionID);
            }
            // A new calculator per show, so timing from an earlier run does not carry over.
            calculator = new Helper.RemainingTimeCalculator();

            MetricsData.Instance.Send("Pages.BackupProgressPage.Show", "Pages.MainWindow");
            base.ShowPage();
        }

        /// <summary>
        /// Only the started status restarts timing. Every other status stops the calculator and
        /// clears the displayed remaining time. The started branch leaves the old text until the
        /// next progress message.
        /// </summary>
        private void OnTransferStatusChanged(USBTransferStatus status)
        {
            if (status == USBTransferStatus.started)
                calculator?.Restart();
            else
            {
                if (calculator != null)
                {
                    calculator.Stop();
                    transferViewModel.TimeRemaining = string.Empty;
                }
            }
        }
        private void pause_Click(object sender, RoutedEventArgs e)
        {
            // The status is set before the other side confirms; PauseCompleted later sets paused
            // again, and ResumeCompleted does the same for the resume button.
            transferViewModel.Status = USBTransferStatus.paused;
            PublicData.Instance.namedPipeClient.SendMessage(TransDataType.PauseUSBTransfer);
            Resume_Button.Focus();
        }

        private void resume_Click(object sender, RoutedEventArgs e)
        {
            transferViewModel.Status = USBTransferStatus.started;
            PublicData.Instance.namedPipeClient.SendMessage(TransDataType.ResumeUSBTransfer);
            Pause_Button.Focus();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            // A finished transfer cannot be cancelled, so the button does nothing then.
            if (transferViewModel.Status == USBTransferStatus.finished)
                return;
            // Any earlier cancel dialog is closed before a new one replaces the reference.
            cancelDlg?.Close();
            cancelDlg = new CancelTransferFeedbackDlg(false, PublicData.Instance.IsUsbBackupEncrypt);
            cancelDlg.Owner = MainWindow;
            cancelDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            cancelDlg.ShowDialog();
            if (cancelDlg.DialogResult == true)
            {
                // Checked again because ShowDialog keeps pumping dispatcher messages, so a
                // TransferCompleted callback can mark the run finished while the dialog is open.
                if (transferViewModel.Status == USBTransferStatus.finished)
                    return;
                transferViewModel.Status = USBTransferStatus.canceled;
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.CancelUSBTransfer);
                // Clearing the saved session makes the next ShowPage send start mode 1. The same
                // clear-then-SetUSBTransferState sequence follows completion and a cancel from the
                // disconnect or USB-switch dialogs.
                PublicData.Instance.unfinishedUSBTransferSession = null;
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.SetUSBTransferState, PublicData.Instance.IsEncryptedUSBTransfer);
                MetricsData.Instance.Send("Features.BackupProgressPage.CancelButton", "Pages.BackupProgressPage");

                PrePrePage();
            }
        }

        // notify by pipe
        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            // Cases that touch dialogs or most view-model fields go through the Dispatcher. The
            // pause and resume confirmations set Status directly.
            switch (type)
            {
                // A finished pause keeps the status at paused; any status but
                // started stops the timer.
                case (int)TransDataType.PauseCompleted:
                    //pause completed
                    transferViewModel.Status = USBTransferStatus.paused;
                    break;
                case (int)TransDataType.ResumeCompleted:
                    //resume completed
                    //resume success, set button status
                    transferViewModel.Status = USBTransferStatus.started;
                    break;
                case (int)TransDataType.USB_SendTransferProgress:
                    try
                    {
                        // args arrives as JSON text. Percent is a fraction, scaled to a whole
                        // percentage with a truncating cast, e.g. 0.375 becomes 37.
                        var progressInfo = JsonHelper.FromJson<USBTransferProgressInfo>(args.ToString());
                        var narrator = string.Empty;
                        var strTime = calculator.GetFormattedRemainingTime(progressInfo.CalculatingInterval,
                            progressInfo.TotalSize, progressInfo.TransferredSize, progressInfo.Speed,
                            (int) (progressInfo.Percent*100));
                        // The narrator text is the same formatted string as the visible remaining
                        // time.
                        narrator = strTime;

                        var alreadyTransfer = FileSizeHelper.byteSzieToString(progressInfo.TransferredSize);
                        var totalSize = FileSizeHelper.byteSzieToString(progressInfo.TotalSize);
                        var speed = progressInfo.Speed;
                        var percent = progressInfo.Percent;
                        string transferInfo = string.Format("{0}/{1}", alreadyTransfer, totalSize);


                        // Invoke is synchronous, so the thread that raised the callback waits
                        // until the UI has applied this update.
                        Dispatcher.Invoke(
                            DispatcherPriority.Background, new Action(
                                () =>
                                {
                                    transferViewModel.TimeRemaining = strTime;
                                    transferViewModel.TimeRemainingNarrator = narrator;
                                    transferViewModel.TransferSize = transferInfo;
                                    transferViewModel.TransferPercent = (int) (percent*100);
                                    TaskbarProgressHelper.SetValue(transferViewModel.TransferPercent, 100);

                                    // Speed is divided as bytes per second. Below 1024*1024 it
                                    // shows in KB/s, e.g. 524288 gives "512.00 KB/s"; from there
                                    // on in MB/s, e.g. 3145728 gives "3.00 MB/s".
                                    if (speed < 1024*1024)
                                    {
                                        transferViewModel.TransferSpeed = (speed/1024).ToString("F2") + " KB/s";
                                    }
                                    else
                                    {
                                        transferViewModel.TransferSpeed = (speed/1024/1024).ToString("F2") + " MB/s";
                                    }
                                }
                            ));
                    }
                    catch (Exception ex)
                    {
                        // A malformed or failing progress message is only logged at debug level;
                        // the display keeps its previous values.
                        Logger.Debug("Show usb transfer progress error:" + ex);
                    }
                    break;
                case (int)TransDataType.CurrentTransferItem:
                    try
                    {
                        FileItem currentTransferFile = JsonHelper.FromJson<FileItem>(args.ToString());
                        // Returning here leaves the whole handler, which has the same effect as
                        // break for this case.
                        if (null == currentTransferFile)
                            return;
                        // BeginInvoke queues the name update without waiting, unlike the progress
                        // case.
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                            () =>
                            {
                                transferViewModel.TransferItemName = currentTransferFile.Name;
                            }
                            ));
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Show current file error:" + ex);
                    }

                    break;
                case (int)TransDataType.TransferCompleted:
                    // The session is cleared and the encryption state sent before the UI shows
                    // completion.
                    PublicData.Instance.unfinishedUSBTransferSession = null;
                    PublicData.Instance.namedPipeClient.SendMessage(TransDataType.SetUSBTransferState,
                        PublicData.Instance.IsEncryptedUSBTransfer);
                    Dispatcher.Invoke(
                        DispatcherPriority.Background, new Action(
                            () =>
                            {
                                // Sets finished, full progress, empty time texts and a taskbar
                                // flash in one synchronous step, so the page shows 100% before the
                                // pause that follows.
                                transferViewModel.Status = USBTransferStatus.finished;
                                transferViewModel.TransferPercent = 100;
                                transferViewModel.TimeRemaining = string.Empty;
                                transferViewModel.TimeRemainingNarrator = string.Empty;
                                TaskbarProgressHelper.SetValue(transferViewModel.TransferPercent, 100);
                                TaskbarProgressHelper.FlashTaskbar();
                            }
                        ));
                    // Blocks the calling thread for one second so the finished state stays visible
                    // before NextPage runs in a second synchronous dispatch.
                    Thread.Sleep(1000);

                    Dispatcher.Invoke(
                        DispatcherPriority.Background, new Action(
                            () =>
                            {
                                NextPage();
                            }
                        ));

                    break;
                case (int)TransDataType.TransferError:
                    try
                    {
                        // errType chooses the reaction. errMsg means something different per type:
                        // a JSON list of paths for occupied files, the new device name for a
                        // switched USB.
                        USBTransferError erroInfo = JsonHelper.FromJson<USBTransferError>(args.ToString());
                        if (null == erroInfo)
                            return;
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                            () =>
                            {
                                switch (erroInfo.errType)
                                {
                                    case USBTransferErrorType.FileOccupied:
                                        OnFileOccupiedError(erroInfo.errMsg);
                                        break;
                                    case USBTransferErrorType.USBFull:
                                        // A full drive leaves the transfer paused locally and
                                        // shows a message box registered in dialogCollection,
                                        // which HidePage clears.
                                        transferViewModel.Status = USBTransferStatus.paused;
                                        DataMigration.Model.PublicData.MessageBox(
                                            Properties.Resources.USBTransferUSBFull, MainWindow, null, dialogCollection);
                                        break;
                                    case USBTransferErrorType.USBDisconnected:
                                        // A repeated disconnect while the dialog is open switches
                                        // it to its searching state instead of opening a second
                                        // one.
                                        if (usbDisconnectDlg?.IsVisible == true)
                                        {
                                            usbDisconnectDlg.ShowSearching();
                                        }
                                        else
                                        {
                                            // Timing stops while the device is missing; it
                                            // restarts only if the user chooses to continue.
                                            calculator.Stop();
                                            MetricsData.Instance.Send("Dialog.USBDisconnectDlg",
                                                "Pages.BackupProgressPage");
                                            usbDisconnectDlg = new USBDisconnectDlg(transferViewModel.USBName);
                                            usbDisconnectDlg.Owner = MainWindow;
                                            usbDisconnectDlg.ShowDialog();
                                            // Cancel ends the run like the cancel button. Continue
                                            // restarts the timer and sends USBReconnect.
                                            // ShowDialog blocks here, and a USBReconnect message
                                            // meanwhile updates this open dialog through
                                            // ShowConnected.
                                            if (usbDisconnectDlg.CancelMigration == true)
                                            {
                                                transferViewModel.Status = USBTransferStatus.canceled;
                                                PublicData.Instance.unfinishedUSBTransferSession = null;
                                                PublicData.Instance.namedPipeClient.SendMessage(
                                                    TransDataType.CancelUSBTransfer);
                                                PublicData.Instance.namedPipeClient.SendMessage(
                                                    TransDataType.SetUSBTransferState,
                                                    PublicData.Instance.IsEncryptedUSBTransfer);
                                                MetricsData.Instance.Send("Features.USBDisconnect.CancelButton",
                                                    "Dialog.USBDisconnectDlg", "Backup");
                                                PrePrePage();
                                            }
                                            else if (usbDisconnectDlg.CancelMigration == false)
                                            {
                                                calculator.Restart();
                                                MetricsData.Instance.Send("Features.USBDisconnect.ContinueButton",
                                                    "Dialog.USBDisconnectDlg", "Backup");
                                                PublicData.Instance.namedPipeClient.SendMessage(
                                                    TransDataType.USBReconnect);
                                            }
                                        }

                                        break;
                                    case USBTransferErrorType.USBSwitched:
                                        // An open dialog only gets the new device name. Otherwise
                                        // a new dialog is shown, and only a cancel choice sends
                                        // anything from this page.
                                        if (newUSBDetectedDlg?.IsVisible == true)
                                        {
                                            newUSBDetectedDlg.SetNewUSB(transferViewModel.USBName, erroInfo.errMsg);
                                        }
                                        else
                                        {
                                            newUSBDetectedDlg = new NewUSBDetectedDlg(transferViewModel.USBName,
                                                erroInfo.errMsg);
                                            newUSBDetectedDlg.Owner = MainWindow;
                                            newUSBDetectedDlg.ShowDialog();
                                            if (newUSBDetectedDlg.CancelMigration == true)
                                            {
                                                transferViewModel.Status = USBTransferStatus.canceled;
                                                PublicData.Instance.unfinishedUSBTransferSession = null;
                                                PublicData.Instance.namedPipeClient.SendMessage(
                                                    TransDataType.CancelUSBTransfer);
                                                PublicData.Instance.namedPipeClient.SendMessage(
                                                    TransDataType.SetUSBTransferState,
                                                    PublicData.Instance.IsEncryptedUSBTransfer);
                                                PrePrePage();
                                            }
                                        }
                                        break;
                                    default:
                                        Logger.Debug("USB backup transfer error:" + erroInfo.errType + "," +
                                                     erroInfo.errMsg);
                                        break;
                                }
                            }));
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Show Error message error:" + ex);
                    }
                    break;
                // The name stored here is the one the disconnect and switch dialogs show later; a
                // null args leaves the previous name.
                case (int)TransDataType.USBConnect:
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                        () =>
                        {
                            if (args != null)
                                transferViewModel.USBName = args.ToString();
                        }));
                    break;
                // Scan, statistics, space and backup-info messages need no handling on this page.
                case (int)TransDataType.ScanStarted:
                case (int)TransDataType.ScanCompleted:
                case (int)TransDataType.Scan:
                case (int)TransDataType.Statistics:
                case (int)TransDataType.CreateSpaceResult:
                case (int)TransDataType.BackupToUSBInfo:
                    break;
                case (int)TransDataType.USBReconnect:
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                    () =>
                    {
                        // Reconnect only matters while the disconnect dialog is shown. The metric
                        // is sent just for that dialog's first reconnect, and a USB-switch dialog
                        // still open is closed.
                        if (usbDisconnectDlg?.IsVisible == true)
                        {
                            if (!usbDisconnectDlg.HasReconnectedOnce)
                                MetricsData.Instance.Send("USBReconnect", "1", "Backup", "Success");
                            usbDisconnectDlg.ShowConnected();
                            if (newUSBDetectedDlg?.IsVisible == true)
                                newUSBDetectedDlg?.Close();
                        }
                    }));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// args is the raw JSON text of the occupied-file list. It is deserialized here, but the
        /// reply below sends the text itself.
        /// </summary>
        private void OnFileOccupiedError(string args)
        {
            var fileOccupied = JsonHelper.FromJson<List<string>>(args);

            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                () =>
                {
                    // Only one file-occupied dialog exists at a time; an earlier one is closed
                    // first.
                    FileOccupiedTip?.Close();
                    FileOccupiedTip = DlgFactoryHelper.GetPopupDlg(new FileOccupiedDlgFactory());
                    FileOccupiedTip.Owner = MainWindow;
                    FileOccupiedTip.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    FileOccupiedTip.ShowDialog();
                    // Confirming sends ResumeAskUSBTransfer without data. Any other result sends
                    // it with the original occupied-file text.
                    if (FileOccupiedTip.DialogResult == true)
                    {
                        PublicData.Instance.namedPipeClient.SendMessage(TransDataType.ResumeAskUSBTransfer);
                    }
                    else
                    {
                        PublicData.Instance.namedPipeClient.SendMessage(TransDataType.ResumeAskUSBTransfer, args);
                    }
                }));
        }

        public override void HidePage()
        {
            // Every dialog is closed before the cancel message, so none stays open over the next
            // page.
            cancelDlg?.Close();
            usbDisconnectDlg?.Close();
            newUSBDetectedDlg?.Close();
            FileOccupiedTip?.Close();
            //If current transferring isn't finished, cancel it automatically
            if (transferViewModel.Status != USBTransferStatus.finished)
            {
                PublicData.Instance.namedPipeClient.SendMessage(TransDataType.CancelUSBTransfer);
            }
            // Both subscriptions are removed so a hidden page no longer reacts to pipe messages or
            // status changes. ShowPage adds them again.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            transferViewModel.TransferStatusChangedEvent -= OnTransferStatusChanged;

            dialogCollection.Clear();
            // Resets the taskbar progress to 0 of 100 and its normal state, clearing the progress
            // and flash from this run.
            TaskbarProgressHelper.SetValue(0, 100);
            TaskbarProgressHelper.SetState(TaskbarProgressHelper.TaskbarStates.Normal);
            base.HidePage();
        }

        public override void ClosePage()
        {
            // Cancel is sent on every close, whatever the current status, unlike HidePage, which
            // skips it once the transfer has finished.
            PublicData.Instance.namedPipeClient.SendMessage(TransDataType.CancelUSBTransfer);
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.BackupProgressPage", "Backup");
            base.ClosePage();
        }
    }
}
