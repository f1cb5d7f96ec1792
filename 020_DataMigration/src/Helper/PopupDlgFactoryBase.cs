using DataMigration.Pages;

namespace DataMigration.Helper
{
    /// <summary>Builds one kind of message box (see DlgFactoryHelper).</summary>
    abstract class PopupDlgFactoryBase
    {
        public abstract PCMsgDlg GetPopupDlg();
    }
}
