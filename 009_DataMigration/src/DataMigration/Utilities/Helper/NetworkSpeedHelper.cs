using System.Linq;
using System.Net.NetworkInformation;

namespace DataMigration.Utilities.Helper
{
    public static class NetworkSpeedHelper
    {
        /// <summary>
        /// The speed, in bits per second, of the network adapter that has the address ip; 0 when
        /// no adapter has it.
        /// </summary>
        public static double NetworkAdapterSpeed(string ip)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.GetIPProperties().UnicastAddresses.Any(address => address.Address.ToString() == ip))
                .Select(adapter => (double)adapter.Speed)
                .FirstOrDefault();
        }
    }
}
