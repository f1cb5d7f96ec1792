namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Idle is 0 and is the default before any backup or restore has run.
    /// </summary>
    public enum USBFileStatus
    {
        Idle,//刚启动的时候
        BackupComplete,//备份完成
        Error,//备份出错
        RestoreComplete,//还原成功

        // The USB transfer's names of the same states.
        Normal = Idle,
        WAITING = Idle,
        Ok = BackupComplete,
        Completed = BackupComplete,
        Failed = Error,
        ENCYPT_FAILED = Error,
    }
}
