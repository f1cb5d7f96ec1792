using DataMigration.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PCMigrator.Utilities.Helper
{
    /// <summary>
    /// Network helpers for discovery.
    /// </summary>
    public static class CommonMethod
    {
        /// <summary>
        /// The IPv4 unicast addresses of the adapters that are up, loopback excluded, each as the
        /// number whose decimal text IPAddress.Parse reads back as the address (first byte
        /// highest), as LANDiscovery does with the list: 192.168.1.10 gives 0xC0A8010A.
        /// </summary>
        public static List<uint> GetLocalIPList()
        {
            List<uint> ips = new List<uint>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address))
                        {
                            byte[] b = addr.Address.GetAddressBytes();
                            uint ip = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
                            if (!ips.Contains(ip))
                            {
                                ips.Add(ip);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("GetLocalIPList failed: {0}", ex.Message);
            }
            return ips;
        }
    }
}
