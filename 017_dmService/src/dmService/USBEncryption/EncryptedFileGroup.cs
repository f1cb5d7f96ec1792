using System.Collections.Generic;
using System.Linq;
using DMigration.NamedPipeProtocol;
using dmService.USBEncryption.Interface;

namespace dmService.USBEncryption
{
    /// <summary>
    /// The files of the current encrypted USB transfer with their segments: built from the
    /// selection when an encrypted backup starts, or from the task records on the drive before a
    /// restore.
    /// </summary>
    public class EncryptedFileGroup
    {
        public static EncryptedFileGroup Current { get; set; }

        public EncryptedFileGroup(List<IEncryptedFileItem> fileList)
        {
            FileList = fileList;
        }

        public List<IEncryptedFileItem> FileList { get; private set; }

        /// <summary>
        /// Null when the group has no file of that id.
        /// </summary>
        public IEncryptedFileItem FindFileByID(string id)
        {
            return FileList.FirstOrDefault(file => file.OriginalItem.ID == id);
        }

        /// <summary>
        /// A failed file keeps no segments: a retry writes it again from its start.
        /// </summary>
        public void UpdateSegmentsForFailedFile(FileItem fileItem)
        {
            FindFileByID(fileItem.ID).Segments.Clear();
        }
    }
}
