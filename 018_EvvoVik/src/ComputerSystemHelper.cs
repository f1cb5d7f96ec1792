using System.Net.NetworkInformation;

namespace EvvoVik
{
    public static class ComputerSystemHelper
    {
        /// <summary>
        /// True when a network connection is up (the ID service is reached over it).
        /// </summary>
        public static bool CheckInternet()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
