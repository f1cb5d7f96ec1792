/*
 * Stand-in for the Windows WLAN API client (the managed wlanapi.dll wrapper: WlanClient with its
 * WlanInterface objects and the Wlan structures), which no package serves: the part the client's
 * discovery pages read, the SSID of each connected wireless interface. Without the WLAN API there
 * are no interfaces, so the pages fall back to their NetworkInterface check, as they do when the
 * real API fails.
 */
namespace NativeWifi
{
    public static class Wlan
    {
        /// <summary>An SSID: up to 32 bytes, of which SSIDLength are used.</summary>
        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanConnectionAttributes
        {
            public string profileName;
            public WlanAssociationAttributes wlanAssociationAttributes;
        }
    }

    /// <summary>The WLAN client handle; Interfaces lists the wireless interfaces.</summary>
    public class WlanClientHelper
    {
        public class WlanInterface
        {
            public Wlan.WlanConnectionAttributes CurrentConnection { get; internal set; }
        }

        public WlanInterface[] Interfaces
        {
            get { return new WlanInterface[0]; }
        }
    }
}
