/*
 * Nodes of a file-list tree, in which each FileList_Item may hold child items. A companion type
 * carries an item's children as one serialized string, keyed by the item's ID.
 */
using System;
using System.Collections.Generic;

namespace DMigration.NamedPipeProtocol
{
    public class FileList_Item
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public CoreItemType Type { get; set; }
        public CoreCategoryType Category { get; set; }
        public Int64 Length { get; set; }
        public Boolean? Checked { get; set; }
        public int Count { get; set; }
        public int SubFolderCount { get; set; }
        public DateTime LastWriteTime { get; set; }
        /// <summary>
        /// Unlike HierarchicalFileItem.Children, this is not created on demand. It stays null
        /// unless assigned.
        /// </summary>
        public IEnumerable<FileList_Item> Children { get; set; }
    }

    public class FileList_ItemEx
    {
        // 子文件序列化后的文字列，供Report页面直接显示
        public string ID { get; set; }
        public string Data_Children { get; set; }
    }
}
