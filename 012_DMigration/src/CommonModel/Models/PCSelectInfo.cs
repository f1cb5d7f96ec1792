/*
 * Holds the currently selected entry together with a long timestamp and a device id.
 */
namespace CommonModel.Models
{
    public class PCSelectInfo
    {
        public string CurrentSelected { get; set; }

        public long TimeStamp { get; set; }

        public string DeviceId { get; set; }
    }
}
