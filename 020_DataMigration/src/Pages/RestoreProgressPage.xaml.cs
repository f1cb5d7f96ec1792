/*
 * Runs the USB restore progress screen. ShowPage resets the shared view model, subscribes to
 * named-pipe messages and status changes, and asks the other end of the pipe for either a whole
 * restore session or a recovery of the saved unfinished one. Incoming pipe messages update
 * progress, the current file, the device name and completion, and errors open the disconnect or
 * new-device dialogs. Pause, resume and cancel set the view model status first and then send the
 * matching pipe command. Status changes restart or stop the remaining-time calculator, and
 * HidePage removes the subscriptions and sends a cancel unless the restore completed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using DataMigration.Helper;
using DataMigration.Pages.Comm;
using MigrationPipe;
using DataMigration.Properties;

namespace DataMigration.Pages
{
    public partial class RestoreProgressPage : PageBase
    {
        /// <summary>
        /// Shared instance from GetInstance, so its values outlive this page; ShowPage runs
        /// InitData to clear what a previous run left behind.
        /// </summary>
        USBRestoreProgressViewModel transferViewModel = USBRestoreProgressViewModel.GetInstance();
        /// <summary>
        /// The dialog fields are kept so a later pipe message can reuse a dialog that is still
        /// visible, and so HidePage can close whichever ones are open.
        /// </summary>
        CancelTransferFeedbackDlg cancelDlg;
        USBDisconnectDlg usbDisconnectDlg;
        NewUSBDetectedDlg newUSBDetectedDlg;

        /// <summary>
        /// Replaced by a new instance on every ShowPage; it stays null until the first show.
        /// </summary>
        RemainingTimeCalculator calculator;

        public RestoreProgressPage()
        {
            InitializeComponent();
        }

        public override void ShowPage()
        {
            transferViewModel.InitData.Execute(null);

            // Removing each handler before adding it leaves exactly one subscription however often
            // the page is shown. Without the removal, every message would be handled once per
            // earlier show.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            transferViewModel.TransferStatusChangedEvent -= OnTransferStatusChanged;
            transferViewModel.TransferStatusChangedEvent += OnTransferStatusChanged;
            // The status starts at Idle and moves to Transferring only when
            // USB_TransferStartSuccessfully arrives or the user resumes.
            transferViewModel.Status = USBTransferStatus.Idle;
            transferViewModel.PCUserName = Environment.UserName;

            // With no saved unfinished session, a WholeSession restore is requested. Otherwise
            // Recover is requested, followed by USB_SetupRestoreTask with the saved SessionID, in
            // that order.
            if (PublicData.Instance.unfinishedUSBTransferSession == null)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_GetRestoreSession, TransferKind.WholeSession);
            }
            else
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_GetRestoreSession, TransferKind.Recover);
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_SetupRestoreTask, PublicData.Instance.unfinishedUSBTransferSession.SessionID);
            }

            MetricsData.Instance.Send("Pages.RestoreProgressPage.Show", "Pages.MainWindow");
            // Created after the session requests are sent. Progress messages and status changes
            // use this fresh instance, not one from an earlier show.
            calculator = new RemainingTimeCalculator();
            base.ShowPage();
        }

        /// <summary>
        /// Only Transferring restarts the timing. Paused, Canceled, Completed and Idle stop it and
        /// clear TimeRemaining, so no stale estimate stays on screen.
        /// </summary>
        void OnTransferStatusChanged(USBTransferStatus status)
        {
            if(status == USBTransferStatus.Transferring)
            {
                calculator?.Restart();
            }
            else
            {
                if(calculator != null)
                {
                    calculator.Stop();
                    transferViewModel.TimeRemaining = string.Empty;
                }
            }
        }

        /// <summary>
        /// The local status changes before the command is sent. Focus then moves to the Resume
        /// button, the counterpart of this one.
        /// </summary>
        private void pause_Click(object sender, RoutedEventArgs e)
        {
            transferViewModel.Status = USBTransferStatus.Paused;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_PauseTransfer);
            Resume_Button.Focus();
        }

        private void resume_Click(object sender, RoutedEventArgs e)
        {
            transferViewModel.Status = USBTransferStatus.Transferring;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_ResumeTransfer);
            Pause_Button.Focus();
        }

        /// <summary>
        /// Once the restore has completed there is nothing left to cancel, so the click is ignored.
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            //Already restore completely
            if (transferViewModel.Status == USBTransferStatus.Completed)
            {
                return;
            }

            // Closes a confirmation dialog left from an earlier click before a new one is created.
            cancelDlg?.Close();

            //Show cancel feedback dialog
            cancelDlg = new CancelTransferFeedbackDlg(false, false);
            cancelDlg.Owner = this.MainWindow;
            cancelDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            cancelDlg.ShowDialog();

            // The status is checked again because a USB_Completed message can arrive while the
            // modal dialog is open.
            if (cancelDlg.DialogResult == true)
            {
                //Have no time to display cancelDlg, already finish restore
                if (transferViewModel.Status == USBTransferStatus.Completed)
                {
                    return;
                }

                // Clearing the unfinished session makes the next ShowPage request a WholeSession.
                // The cancel command is sent before the status update, which carries the
                // encryption flag.
                transferViewModel.Status = USBTransferStatus.Canceled;
                PublicData.Instance.unfinishedUSBTransferSession = null;
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_CancelTransfer);
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_UpdateRestoreStatus, PublicData.Instance.IsEncryptedUSBTransfer);

                MetricsData.Instance.Send("Features.RestoreProgressPage.CancelButton", "Pages.RestoreProgressPage");

                PrePage();
            }
        }

        /// <summary>
        /// Handles every named-pipe message. The int type is cast to TransDataType, and structured
        /// payloads arrive in args and are parsed as JSON from args.ToString(); types not listed
        /// are ignored.
        /// </summary>
        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            TransDataType val = (TransDataType)type;
            switch (val)
            {
                case TransDataType.USB_RestoreCanceled:
                    transferViewModel.Status = USBTransferStatus.Idle;
                    break;
                case TransDataType.USB_TransferStartSuccessfully:
                    transferViewModel.Status = USBTransferStatus.Transferring;
                    break;
                case TransDataType.USB_SendTransferProgress:
                    try
                    {
                        // Percent is a fraction that is multiplied by 100 and truncated, so 0.427
                        // gives 42.
                        USBTransferProgressInfo progressArg = JsonHelper.FromJson<USBTransferProgressInfo>(args.ToString());
                        string narrator = string.Empty;

                        string strTime = calculator.GetFormattedRemainingTime(
                                    progressArg.CalculatingInterval,
                                    progressArg.TotalSize,
                                    progressArg.TransferredSize,
                                    progressArg.Speed,
                                    (int)(progressArg.Percent * 100));

                        // The narrator text is the same string as the visible remaining time.
                        narrator = strTime;

                        string strTransferredSize = FileSizeHelper.byteSzieToString(progressArg.TransferredSize);
                        string strTotalSize = FileSizeHelper.byteSzieToString(progressArg.TotalSize);
                        double speed = progressArg.Speed;
                        double percent = progressArg.Percent;
                        string transferInfo = string.Format("{0}/{1}", strTransferredSize, strTotalSize);

                        // Invoke waits until the UI update has run.
                        this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
                        {
                            transferViewModel.TimeRemaining = strTime;
                            transferViewModel.TimeRemainingNarrator = narrator;

                            transferViewModel.TransferSize = transferInfo;
                            transferViewModel.TransferPercent = (int)(percent * 100);
                            TaskbarProgressHelper.SetValue(transferViewModel.TransferPercent, 100);

                            // Speed is divided by 1024 for KB/s, so it is in bytes per second. For
                            // example, 524288 is below 1048576 and shows "512.00 KB/s", while
                            // 3145728 shows "3.00 MB/s".
                            if (speed < 1024 * 1024)
                            {
                                transferViewModel.TransferSpeed = (speed / 1024).ToString("F2") + " KB/s";
                            }
                            else
                            {
                                transferViewModel.TransferSpeed = (speed / 1024 / 1024).ToString("F2") + " MB/s";
                            }
                        }));

                        // This break leaves the case on success. If parsing or formatting throws,
                        // the exception is logged and the break after the catch ends the case.
                        break;
                    }
                    catch (Exception exc)
                    {
                        PageBase.Logger.Debug("Show usb transfer progress error:" + exc.ToString());                        
                    }

                    break;
                case TransDataType.USB_FileStartTransfer:
                    try
                    {
                        FileItem fileItem = JsonHelper.FromJson<FileItem>(args.ToString());
                        // A payload that parses to null leaves the current file name unchanged.
                        if (fileItem == null)
                        {
                            break;
                        }

                        // BeginInvoke queues the name update and does not wait for it.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                        {
                            transferViewModel.TransferItemName = fileItem.Name;
                        }));
                        break;
                    }
                    catch (Exception exc)
                    {
                        PageBase.Logger.Debug("Show current file error:" + exc.ToString());
                    }
                    break;
                case TransDataType.USB_Completed:
                    // Clearing the unfinished session and reporting the restore status come before
                    // the UI shows completion.
                    PublicData.Instance.unfinishedUSBTransferSession = null;

                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_UpdateRestoreStatus, PublicData.Instance.IsEncryptedUSBTransfer);

                    this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        // Percent is forced to 100 and the remaining time is cleared, whatever the
                        // last progress message reported.
                        transferViewModel.Status = USBTransferStatus.Completed;

                        transferViewModel.TransferPercent = 100;
                        transferViewModel.TimeRemaining = string.Empty;
                        transferViewModel.TimeRemainingNarrator = transferViewModel.TimeRemaining;
                        TaskbarProgressHelper.SetValue(transferViewModel.TransferPercent, 100);
                        TaskbarProgressHelper.FlashTaskbar();
                    }));

                    // Blocks the thread running this handler for one second, so the completed
                    // state stays visible before the page moves on.
                    System.Threading.Thread.Sleep(1000);
                    this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        // NextPage runs only if the page is still visible, since the user may have
                        // left it during the pause.
                        if (this.Visibility == Visibility.Visible)
                        {
                            NextPage();
                        }
                    }));
                    break;
                case TransDataType.USB_Error:
                    try
                    {
                        USBTransferError error = JsonHelper.FromJson<USBTransferError>(args.ToString());
                        if (error == null)
                        {
                            // Returning here has the same effect as break: nothing is shown for a
                            // null error.
                            return;
                        }

                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                        {
                            switch (error.errType)
                            {
                                // Not enough space pauses the transfer and shows a message with
                                // errMsg inserted into the resource text. The dialog is registered
                                // in dialogCollection, which HidePage clears.
                                case USBTransferErrorType.NOT_ENOUGH_SPACE:
                                    transferViewModel.Status = USBTransferStatus.Paused;
                                    PublicData.MessageBox(string.Format(Properties.Resources.TransferStopWithNoEnoughSpace, error.errMsg), this.MainWindow, null, dialogCollection, null, true);
                                    break;
                                case USBTransferErrorType.REMOVED:
                                    // A repeated REMOVED while the disconnect dialog is open only
                                    // switches that dialog to its searching state, so no second
                                    // dialog opens.
                                    if (usbDisconnectDlg?.IsVisible ?? false)
                                    {
                                        usbDisconnectDlg.ShowSearching();
                                    }
                                    else
                                    {
                                        // Timing stops while the device is gone. The modal dialog
                                        // below blocks this queued callback until the user
                                        // answers.
                                        calculator.Stop();
                                        MetricsData.Instance.Send("Dialog.USBDisconnectDlg", "Pages.RestoreProgressPage");
                                        usbDisconnectDlg = new USBDisconnectDlg(transferViewModel.USBName);
                                        usbDisconnectDlg.Owner = this.MainWindow;
                                        usbDisconnectDlg.ShowDialog();

                                        // CancelMigration is nullable. True cancels just like the
                                        // cancel button, false restarts timing and sends
                                        // USB_Continue, and null does nothing.
                                        if (usbDisconnectDlg.CancelMigration == true)
                                        {
                                            transferViewModel.Status = USBTransferStatus.Canceled;
                                            PublicData.Instance.unfinishedUSBTransferSession = null;
                                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_CancelTransfer);
                                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_UpdateRestoreStatus, PublicData.Instance.IsEncryptedUSBTransfer);

                                            MetricsData.Instance.Send("Features.USBDisconnect.CancelButton", "Dialog.USBDisconnectDlg", "Restore");

                                            PrePage();
                                        }
                                        else if (usbDisconnectDlg.CancelMigration == false)
                                        {
                                            calculator.Restart();
                                            MetricsData.Instance.Send("Features.USBDisconnect.ContinueButton", "Dialog.USBDisconnectDlg", "Restore");
                                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_Continue);
                                        }
                                    }
                                    break;
                                case USBTransferErrorType.WHITELIST_CHANGED:
                                    // A visible new-device dialog is updated with the device names
                                    // rather than replaced.
                                    if (newUSBDetectedDlg?.IsVisible ?? false)
                                    {
                                        newUSBDetectedDlg.SetNewUSB(transferViewModel.USBName, error.errMsg);
                                    }
                                    else
                                    {
                                        newUSBDetectedDlg = new NewUSBDetectedDlg(transferViewModel.USBName, error.errMsg);
                                        newUSBDetectedDlg.Owner = this.MainWindow;
                                        newUSBDetectedDlg.ShowDialog();

                                        // Only a true result cancels. Any other result closes the
                                        // dialog and leaves the transfer state as it was.
                                        if (newUSBDetectedDlg.CancelMigration == true)
                                        {
                                            transferViewModel.Status = USBTransferStatus.Canceled;
                                            PublicData.Instance.unfinishedUSBTransferSession = null;
                                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_CancelTransfer);
                                            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_UpdateRestoreStatus, PublicData.Instance.IsEncryptedUSBTransfer);

                                            PrePage();
                                        }
                                    }
                                    break;
                                default:
                                    // Other error types are only logged and the transfer state is
                                    // not changed.
                                    PageBase.Logger.Debug("USB restore transfer error:" + error.errType + "," + error.errMsg);
                                    break;
                            }
                        }));
                    }
                    catch (Exception exc)
                    {
                        PageBase.Logger.Debug("Show Error message error:" + exc.ToString());
                    }
                    break;
                // The payload is the USB device name, and a null payload keeps the previous name.
                case TransDataType.USB_GetTransferSessionSucess:
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                                (Action)(() =>
                                                {
                                                    if (args != null)
                                                    {
                                                        transferViewModel.USBName = args.ToString();
                                                    }
                                                }));
                    break;
                // Acts only while the disconnect dialog is visible: the dialog switches to its
                // connected state, and a visible new-device dialog is closed.
                case TransDataType.USB_Continue:
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                                  (Action)(() =>
                                                  {
                                                      if (usbDisconnectDlg?.IsVisible ?? false)
                                                      {
                                                          MetricsData.Instance.Send("USBReconnect", "1", "Backup", "Success");
                                                          usbDisconnectDlg.ShowConnected();
                                                          if (newUSBDetectedDlg?.IsVisible ?? false)
                                                          {
                                                              newUSBDetectedDlg?.Close();
                                                          }
                                                      }
                                                  }));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Closes every dialog this page may have opened before the cancel is decided. A cancel is
        /// sent for any status other than Completed, including Idle and Paused.
        /// </summary>
        public override void HidePage()
        {
            cancelDlg?.Close();
            usbDisconnectDlg?.Close();
            newUSBDetectedDlg?.Close();

            if (transferViewModel.Status != USBTransferStatus.Completed)
            {
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_CancelTransfer);
            }

            // Both handlers are removed so that messages arriving after the page is hidden no
            // longer touch it. The taskbar progress is then reset to 0 of 100 in the Normal state.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            transferViewModel.TransferStatusChangedEvent -= OnTransferStatusChanged;
            dialogCollection.Clear();

            TaskbarProgressHelper.SetValue(0, 100);
            TaskbarProgressHelper.SetState(TaskbarProgressHelper.TaskbarStates.Normal);

            base.HidePage();
        }

        /// <summary>
        /// Unlike HidePage, this sends the cancel command without checking the status.
        /// </summary>
        public override void ClosePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_CancelTransfer);
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.RestoreProgressPage", "Restore");

            base.ClosePage();
        }
    }
}
