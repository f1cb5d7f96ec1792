/*
 * Produces FileSegment lists for a source offset and size, and keeps a current position that
 * GoToPosition moves to a segment.
 */
using System.Collections.Generic;
using dmService.USBEncryption.Model;

namespace dmService.USBEncryption.Interface
{
    public interface IFileSegmentsGenerator
    {
        void GoToPosition(FileSegment segment);
        List<FileSegment> CreateFileSegments(long sourceFileOffset, long size);
        FileSegment CurrentPosition { get; }
    }
}
