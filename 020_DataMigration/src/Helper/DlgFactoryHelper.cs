/*
 * Builds the application's message dialogs through small factory classes. Each factory overrides
 * GetPopupDlg to create a new PCMsgDlg from a message resource, a fixed title label and a button
 * type. DlgFactoryHelper.GetPopupDlg only calls the given factory's override, so callers choose
 * the dialog by the factory they pass in. The main-window close factory is the one that depends on
 * shared state: it reads the current transfer status from the PublicData singleton at the moment
 * it is called.
 */
using DataMigration.Pages;
using System;

namespace DataMigration.Helper
{
    class DlgFactoryHelper
    {
        /// <summary>
        /// A null factory throws NullReferenceException here. Nothing is cached, so each call
        /// yields a new dialog.
        /// </summary>
        public static PCMsgDlg GetPopupDlg(PopupDlgFactoryBase factory)
        {
            return factory.GetPopupDlg();
        }
    }

    class MainWindowCloseDlgFactory : PopupDlgFactoryBase
    {
        public override PCMsgDlg GetPopupDlg()
        {
            MsgDialogType type;
            string msg = String.Empty;
            string title = String.Empty;

            // Every branch keeps Yes/No buttons; only the title and message vary with the status.
            type = MsgDialogType.YesNo;
            // The status is read once per call, so the text reflects the status at the moment the
            // dialog is built.
            switch (Model.PublicData.Instance.TransferStatus)
            {
                case DMigration.NamedPipeProtocol.TransferStatuses.TransferringData:
                    title = @"TransferringTips";
                    msg = Properties.Resources.CancelTransferFeedback_Title2;
                    break;
                // Finished and disconnected transfers share the same title and message.
                case DMigration.NamedPipeProtocol.TransferStatuses.TransferComplete:
                case DMigration.NamedPipeProtocol.TransferStatuses.EntityDisConnected:
                    title = @"ConnectedTips";
                    msg = Properties.Resources.MainWindowCloseTip2;
                    break;
                case DMigration.NamedPipeProtocol.TransferStatuses.TransferReady:
                    title = @"ConnectingTips";
                    msg = Properties.Resources.MainWindowCloseTip1;
                    break;
                case DMigration.NamedPipeProtocol.TransferStatuses.SearchingPC:
                    title = @"Unconnect";
                    // The searching state and the default case both fill the app name into the
                    // format.
                    msg = String.Format(Properties.Resources.MainWindowCloseTip4, Properties.Resources.AppName);
                    break;
                default:
                    title = @"Unconnect";
                    msg = String.Format(Properties.Resources.MainWindowCloseTip4, Properties.Resources.AppName);
                    break;
            }
            return new PCMsgDlg(msg, title, type);
        }
    }

    class LoseConnectionWarningDlgFactory : PopupDlgFactoryBase
    {
        public override PCMsgDlg GetPopupDlg()
        {
            MsgDialogType type;
            type = MsgDialogType.Ok;
            return new PCMsgDlg(Properties.Resources.LoseConnectionWarnning, @"LoseConnection", type);
        }
    }

    class IncompleteBackupWarningDlgFactory : PopupDlgFactoryBase
    {
        public override PCMsgDlg GetPopupDlg()
        {
            MsgDialogType type;
            type = MsgDialogType.Ok;
            return new PCMsgDlg(Properties.Resources.USB_RecoverTips, @"TransferringTips", type);
        }
    }

    class FinishTipDlgFactory : PopupDlgFactoryBase
    {
        public override PCMsgDlg GetPopupDlg()
        {
            // Unlike the other factories, this one takes its message from a separate resource
            // class and uses the ContinueClose button type.
            return new PCMsgDlg(Properties.AboutSupplymentaryResource.FinishTips, @"FinishTips", MsgDialogType.ContinueClose);
        }
    }

    class FileOccupiedDlgFactory : PopupDlgFactoryBase
    {
        public override PCMsgDlg GetPopupDlg()
        {
            // Uses the RetrySkip button type and reuses the LoseConnection title label.
            return new PCMsgDlg(Properties.Resources.FileOccupiedTip, @"LoseConnection", MsgDialogType.RetrySkip);
        }
    }

    class PCLoginOutDlgFactory : PopupDlgFactoryBase
    {
        public override PCMsgDlg GetPopupDlg()
        {
            Pages.UserControls.PCLoginOutUserControl luc = new Pages.UserControls.PCLoginOutUserControl();
            // Hosts a user control instead of a text message. The Thickness is 32 left and right,
            // 40 top and 56 bottom, the two resource strings are the button texts, and a close
            // button is shown with no caption.
            return new PCMsgDlg(luc, new System.Windows.Thickness() { Left = 32, Top = 40, Right = 32, Bottom = 56 }, 
                Properties.Resources.LoginOutWnd_StartMigration, Properties.Resources.ButtonText_SignOut, caption: null,
                showCloseBtn: true, type: MsgDialogType.MigrateOrSignOut);
        }
    }
}
