/*
 * Describes a file item held as a list of FileSegment pieces, alongside the FileItem it came from.
 * Segments are added one at a time and looked up by offset and length, or by position.
 */
using System.Collections.Generic;
using dmService.USBEncryption.Model;

namespace dmService.USBEncryption.Interface
{
    public interface IEncryptedFileItem
    {
        /// <summary>
        /// 获取在加密文件的片段数组
        /// </summary>
        List<FileSegment> Segments { get; set; }

        DMigration.NamedPipeProtocol.FileItem OriginalItem { get; }

        /// <summary>
        /// 判断片段数组是否为空
        /// </summary>
        bool IsEmpty { get; }

        List<FileSegment> GetSegments(long offSet, long length);
        FileSegment GetPosition(long position);
        void AddSegment(FileSegment segment);
    }
}
