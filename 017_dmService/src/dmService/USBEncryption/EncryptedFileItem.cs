using System.Collections.Generic;
using System.Linq;
using DMigration.NamedPipeProtocol;
using dmService.USBEncryption.Interface;
using dmService.USBEncryption.Model;

namespace dmService.USBEncryption
{
    /// <summary>
    /// A file of an encrypted USB transfer with the segments of it that are on the drive: each
    /// segment is a range of the file, encrypted on its own (one IEncryption call) and kept at the
    /// same offset in the file on the drive.
    /// </summary>
    public class EncryptedFileItem : IEncryptedFileItem
    {
        public EncryptedFileItem(FileItem originalItem, List<FileSegment> segments)
        {
            OriginalItem = originalItem;
            Segments = segments;
        }

        public List<FileSegment> Segments { get; set; }

        public FileItem OriginalItem { get; private set; }

        public bool IsEmpty
        {
            get { return Segments.Count == 0; }
        }

        public List<FileSegment> GetSegments(long offSet, long length)
        {
            return Segments.Where(segment => segment.SourceFileOffset < offSet + length && segment.SourceFileOffset + segment.Size > offSet).ToList();
        }

        public FileSegment GetPosition(long position)
        {
            return Segments.FirstOrDefault(segment => segment.SourceFileOffset <= position && position < segment.SourceFileOffset + segment.Size);
        }

        public void AddSegment(FileSegment segment)
        {
            Segments.Add(segment);
        }
    }
}
