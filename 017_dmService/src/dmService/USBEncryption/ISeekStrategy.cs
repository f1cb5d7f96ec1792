/*
 * Declares a seek step that takes a segment list and an offset and returns one FileSegment.
 */
using System.Collections.Generic;
using dmService.USBEncryption.Model;
using dmService.USBEncryption.Interface;

namespace dmService.USBEncryption
{
    interface ISeekStrategy
    {
        FileSegment Seek(List<FileSegment> segments, long offSet);
    }
}
