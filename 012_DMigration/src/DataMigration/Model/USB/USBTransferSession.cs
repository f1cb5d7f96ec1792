using DMigration.NamedPipeProtocol;

namespace DataMigration.Model.USB
{
    /// <summary>
    /// USB文件传输的Session
    /// </summary>
    public class USBTransferSession
    {
        /// <summary>
        /// Session ID
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// 传输模式
        /// </summary>
        public TransferMode Mode { get; set; }

        /// <summary>
        /// USB设备上备份文件的文件夹
        /// </summary>
        public string TaskFolder { get; set; }

        /// <summary>
        /// U盘名字
        /// </summary>
        public string USBName { get; set; }
    }
}
