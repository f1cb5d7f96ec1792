/*
 * One file's row in a transfer report. It holds the file's paths before and after transfer,
 * strings for display, the outcome as a CoreTransferErrorType with a reason text, and the file's
 * size and last write time.
 */
using System;

namespace DMigration.NamedPipeProtocol
{
    public class FileTransferReportItem
    {
        // 文件ID（唯一）
        public string ID { get; set; }

        // 文件类型
        public CoreCategoryType Category { get; set; }

        public string filePath_Old { get; set; }
        public string filePath_New { get; set; }
        public string filePath_Full { get; set; }
        public string fileName { get; set; }
        public Boolean isFolder { get; set; }
        public string fileIcon { get; set; }
        public string newPathColor { get; set; }
        public string failRason { get; set; }

        public CoreTransferErrorType ErrorType { get; set; }

        public Int64 size { get; set; }

        public DateTime lastWriteTime { get; set; }
    }
}
