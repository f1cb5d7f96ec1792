/*
 * Supplies the IP list used for discovery, with addresses held as uint values: a given list is
 * returned as it is, and null is replaced by the local IP list from CommonMethod.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PCMigrator.Utilities.Helper;

namespace DataMigration.Helper.Discovery
{
    public static class IpInfoHelper
    {
        public static List<uint> CreateIPListInfo(List<uint> IpList)
        {
            // A non-null list, even an empty one, is returned as the same instance, not a copy.
            if (IpList == null)
            {
                // Obtain a local IP address list.
                IpList = CommonMethod.GetLocalIPList();
            }

            return IpList;
        }

        private static List<IPAddress> ToAddr(List<uint> ipList)
        {
            return ipList.Select(item => IPAddress.Parse(item.ToString())).ToList();
        }
    }
}
