using DataMigration.Model;
using DataMigration.Pages;
using DataMigration.Pages.NewPage;
using DMigration.NamedPipeProtocol;
using System;
using System.Windows;

namespace DataMigration.Utilities.UI.Controls.Common
{
    /// <summary>
    /// The fast-migration space check of NewPCScanPage. The page shows the waiting box
    /// (ShowLoading), sends the check (SendCheckSpaceRequest: the service sums the selected files
    /// per drive and answers "yes" or "no", which the page passes to HandleCheckSpaceResponse) and
    /// any transfer-time estimate (HandleTransferTime). On "yes" the user confirms the start:
    /// OK raises OnCheckOk, Cancel raises OnCheckCancel; on "no" a not-enough-space message is
    /// shown and OnCheckCancel is raised. Replies may come on the pipe thread; dialogs are shown on
    /// the page's dispatcher.
    /// </summary>
    public class TransferFlowHelper
    {
        private readonly PageBase page;
        private ScannPageWaitingforDlg loadingDlg;
        private PCMsgDlg messageDlg;
        private long estimatedSeconds = -1;

        public event Action OnCheckOk;
        public event Action OnCheckCancel;

        public TransferFlowHelper(PageBase page)
        {
            this.page = page;
        }

        /// <summary>
        /// Shows (true) or closes (false) the modeless waiting box owned by the page's window.
        /// </summary>
        public void ShowLoading(bool show = true)
        {
            OnUI(() =>
            {
                if (show)
                {
                    if (loadingDlg == null)
                    {
                        loadingDlg = new ScannPageWaitingforDlg { Owner = page.MainWindow };
                        loadingDlg.Show();
                    }
                }
                else if (loadingDlg != null)
                {
                    ScannPageWaitingforDlg dlg = loadingDlg;
                    loadingDlg = null;
                    CloseWindow(dlg);
                }
            });
        }

        /// <summary>
        /// Closes an open confirmation or space message (its answer is then ignored).
        /// </summary>
        public void CleanDialog()
        {
            OnUI(() =>
            {
                if (messageDlg != null)
                {
                    PCMsgDlg dlg = messageDlg;
                    messageDlg = null;
                    CloseWindow(dlg);
                }
            });
        }

        public void SendCheckSpaceRequest()
        {
            estimatedSeconds = -1;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_NewPC_RequestCheckSpace, string.Empty);
        }

        /// <summary>
        /// The estimated transfer time in seconds (the first '|' field; text that is not a number
        /// is ignored), shown in the confirmation.
        /// </summary>
        public void HandleTransferTime(object args)
        {
            long seconds;
            string text = args == null ? string.Empty : args.ToString().Split('|')[0];
            if (long.TryParse(text, out seconds) && seconds >= 0)
            {
                estimatedSeconds = seconds;
            }
        }

        public void HandleCheckSpaceResponse(object args)
        {
            bool enough = args != null && string.Equals(args.ToString(), "yes", StringComparison.OrdinalIgnoreCase);
            OnUI(() =>
            {
                ShowLoading(false);
                bool ok = false;
                if (enough)
                {
                    ok = ShowMessage(ConfirmText(), MsgDialogType.OkCancel) == true;
                }
                else
                {
                    ShowMessage(Properties.Resources.NotEnoughSpace, MsgDialogType.Ok);
                }

                if (ok)
                {
                    OnCheckOk?.Invoke();
                }
                else
                {
                    OnCheckCancel?.Invoke();
                }
            });
        }

        private string ConfirmText()
        {
            string content = Properties.Resources.SpaceCheckDlgContent;
            if (estimatedSeconds < 0)
            {
                return content;
            }
            string narrator;
            string time = DataMigration.Helper.TimeHelper.Int64ToRemainingTime(estimatedSeconds, out narrator);
            try
            {
                return string.Format(content, time);
            }
            catch (FormatException)
            {
                return content;
            }
        }

        private bool? ShowMessage(string text, MsgDialogType type)
        {
            messageDlg = new PCMsgDlg(text, type) { Owner = page.MainWindow };
            PCMsgDlg dlg = messageDlg;
            bool? result = dlg.ShowDialog();
            // Cleared by CleanDialog while open: the page has moved on, so the answer counts as
            // cancel.
            if (messageDlg != dlg)
            {
                return false;
            }
            messageDlg = null;
            return result;
        }

        private static void CloseWindow(Window w)
        {
            try
            {
                w.Close();
            }
            catch (InvalidOperationException)
            {
                // Already closing.
            }
        }

        private void OnUI(Action action)
        {
            if (page.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                page.Dispatcher.Invoke(action);
            }
        }
    }
}
