namespace DataMigration.Pages
{
    /// <summary>The button set of a PCMsgDlg.</summary>
    public enum MsgDialogType
    {
        Ok,
        OkCancel,
        YesNo,
        InstallNowOrLater,
        ContinueClose,
        RetrySkip,
        Custom,
        MigrateOrSignOut
    }
}
