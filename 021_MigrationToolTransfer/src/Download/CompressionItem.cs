using System.Collections.Generic;

namespace MigrationTool.Transfer.Download
{
    public class CompressionItem
    {
        /// <summary>
        /// File source path
        /// </summary>
        public string Path { get; set; }

        public string StorePath { get; set; }
        /// <summary>
        /// offset in压缩包
        /// </summary>
        public long Offset { get; set; }
        /// <summary>
        /// Document length
        /// </summary>
        public long Length { get; set; }
        /// <summary>
        /// File last modified time
        /// </summary>
        public long ModifyTime { get; set; }
        /// <summary>
        /// Document SHA256
        /// </summary>
        public string ContentHash { get; set; }
        /// <summary>
        /// Whether the read file is normal. The unrecognized file's length is -1 Since after decompression, it is judged by whether the generated target file is successful
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool Success { get; set; } = true;
    }
    public class CompressionProfile
    {
        /// <summary>
        /// Whether to decompress the package
        /// </summary>
        /// <param name="isUnCompression">yes means uncompressed package or normal package </param>
        public CompressionProfile(bool isUnCompression = false)
        {
            CompressionItems = new List<CompressionItem>();
            if (isUnCompression)
            {
                umCompressionItem = new List<string>();
            }
        }
        /// <summary>
        /// Compression package index
        /// </summary>
        public int PortionId { get; set; }
        /// <summary>
        /// Total number of compression packages
        /// </summary>
        public int PortionCount { get; set; }
        /// <summary>
        /// session
        /// </summary>
        public string SessionId { get; set; }
        /// <summary>
        /// The last modification time of the file
        /// </summary>
        public long LastWriteTime { get; set; }
        /// <summary>
        /// 压缩包路径
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// 压缩包长度
        /// </summary>
        public long Length { get; set; }
        /// <summary>
        /// Compressed package file information
        /// </summary>
        public List<CompressionItem> CompressionItems { get; set; }
        /// <summary>
        /// Uncompressed package
        /// </summary>
        public List<string> umCompressionItem { get; set;}
    }
    /// <summary>
    /// Compressed package files have been received
    /// </summary>
    public class CompressionProfileAck
    {
        public CompressionProfileAck() { }
        /// <summary>
        /// Compressed file data
        /// </summary>
        public CompressionProfile CompressionProfile { get; set; }

        /// <summary>
        /// Compressed file has been received
        /// </summary>
        public bool ACK { get; set; }
    }
}
