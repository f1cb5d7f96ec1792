/*
 * Stand-in for the Windows WLAN API wrapper (namespace NativeWifi, wlanapi.dll), which no package
 * serves: the two calls the service makes for its transfer metrics. The adapter comes from
 * System.Net.NetworkInformation; the channel frequency is known only to the WLAN API, so there is
 * no current Wi-Fi information and the callers report 0.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace NativeWifi
{
    public class WifiInfo
    {
        /// <summary>Channel centre frequency of the current connection, in kHz.</summary>
        public long Frequency { get; set; }
    }

    public static class WifiHelper
    {
        public static WifiInfo GetCurrentWifiInfo()
        {
            return null;
        }

        /// <summary>Description of the first wireless adapter that is up, or "" without one.</summary>
        public static string GetAdapterDescription()
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.OperationalStatus == OperationalStatus.Up);
            return adapter == null ? "" : adapter.Description;
        }
    }
}
