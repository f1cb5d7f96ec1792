namespace dmService.USBEncryption.Model
{
    /// <summary>
    /// 表示一个文件片断，用于文件流的读写
    /// </summary>
    public class FileSegment
    {
        /// <summary>
        /// 片段在源文件中偏移地址
        /// </summary>
        public long SourceFileOffset { get; set; }

        /// <summary>
        /// 片段大小
        /// </summary>
        public long Size { get; set; }
    }
}
