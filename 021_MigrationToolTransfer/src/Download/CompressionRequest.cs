using System.Collections.Generic;

namespace MigrationTool.Transfer.Download
{
    public class CompressionRequest
    {
        public CompressionRequest()
        {
            SmallFileList = new List<string>();
        }

        public CompressionRequest(string id)
        {
            this.SessionId = id;
            SmallFileList = new List<string>();
        }
        /// <summary>
        /// Compression request index
        /// </summary>
        public int PortionId { get; set; }

        /// <summary>
        /// Total number of compression requests
        /// </summary>
        public int PortionCount { get; set; }

        /// <summary>
        /// session
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// File list
        /// </summary>
        public List<string> SmallFileList {get;private set;}
    }

    /// <summary>
    /// Compressed package request received
    /// </summary>
    public class CompressionRequestAck
    {
        public CompressionRequestAck() { }

        public CompressionRequestAck(CompressionRequest Request)
        {
            this.Request = Request;
        }

        /// <summary>
        /// Request
        /// </summary>
        public CompressionRequest Request { get; set; }

        /// <summary>
        /// Acknowledge received requests
        /// </summary>
        public bool ACK { get; set; }
    }
}
