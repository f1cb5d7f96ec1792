namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// None = 0 means no error. Other members take implicit values, so only append new ones.
    /// </summary>
    public enum USBFileErrorType
    {
        None = 0,
        FileNotFound,//原始文件不存在
        FileOccupied,//文件被占用
        UserSkipped,//用户取消
        FilePathIllegal,//文件名非法
        Unknown,//未知错误
        FileMetadataLost,//文件元数据丢失
        // 正常
        No_Error = None,
        // 传输中
        Transferring = FileMetadataLost + 1,
        // 发生错误
        Error_Occrued,
        // UUID错误
        UUID_Error,
    }
}
