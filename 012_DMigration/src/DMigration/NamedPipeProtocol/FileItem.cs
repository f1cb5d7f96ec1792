/*
 * FileItem is the record of one transferred file. HierarchicalFileItem is a tree-node form of it
 * that adds a list of child nodes, created on first use.
 */
using System;
using System.Collections.Generic;

namespace DMigration.NamedPipeProtocol
{
    public class FileItem
    {
        // 文件ID（唯一）
        public string ID { get; set; }
        // Session ID
        public string SessionId { get; set; }
        // 文件名
        public string Name { get; set; }
        // 文件大小
        public Int64 Size { get; set; }
        // 文件原路径(存储时为相对路径，每次使用时要转换成绝对路径)
        public string SrcPath { get; set; }
        // 文件原路径的绝对路径
        public string RealSrcPath { get; set; }
        // 文件目标路径(存储时为相对路径，每次使用时要转换成绝对路径)
        public string DstPath { get; set; }
        // 文件目标路径的绝对路径
        public string RealDstPath { get; set; }
        // 文件临时路径(存储时为相对路径，每次使用时要转换成绝对路径)
        public string TmpPath { get; set; }
        // 已传输大小
        public Int64 TransferredSize { get; set; }
        public DateTime LastWriteTime { get; set; }
        public USBFileStatus FileStatus { get; set; }
        public USBFileErrorType ErrorType { get; set; }
        public CoreItemType Type { get; set; }
        public CoreCategoryType CategoryType { get; set; }
        public string ErrorMsg { get; set; }
        public FileItem(string id = null)
        {
            // A null id is replaced by a new GUID in format N, which is 32 hex digits with no
            // hyphens. An empty string is not null and is kept as the id.
            ID = id ?? Guid.NewGuid().ToString("N");
        }
    }

    public class HierarchicalFileItem : FileItem
    {
        private List<HierarchicalFileItem> _children;

        /// <summary>
        /// Always passes null to the base constructor, so each node gets a freshly generated ID.
        /// The ID setter can still replace it afterwards.
        /// </summary>
        public HierarchicalFileItem() : base(null) { }

        public List<HierarchicalFileItem> Children
        {
            // The getter creates and stores an empty list on the first read. Children is therefore
            // never null when read, even after it was set to null.
            get { return _children ?? (_children = new List<HierarchicalFileItem>()); }
            set { _children = value; }
        }
    }
}
