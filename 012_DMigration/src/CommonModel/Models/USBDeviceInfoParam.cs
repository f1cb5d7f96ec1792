/*
 * Pairs a USB device's info with its file count and file size, both already held as strings.
 */
using CommonModel.Models;

namespace CommonModel.Models
{
    public class USBDeviceInfoParam
    {
        public USBDeviceInfo Info { get; set; }
        public string FileCount { get; set; }
        public string FileSize { get; set; }
    }
}
