/*
 * Describes one network endpoint and the adapter details that go with it: the IP endpoint, mask,
 * gateway, physical address, DNS suffix, adapter type and name, and a working flag. The
 * constructors that take arguments check their input before storing an endpoint; the parameterless
 * one leaves every property unset.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;

namespace MigrationTool.Transfer.Core
{
    public class CoreEndPoint
    {
        public CoreEndPoint()
        {
        }

        public CoreEndPoint(string ip, int port)
        {
            // Null and empty are both rejected here. A malformed but non-empty string gets past
            // this check and fails in IPAddress.Parse, which throws FormatException.
            if (string.IsNullOrEmpty(ip))
            {
                throw new ArgumentNullException("ip");
            }
            IPAddress ipaddr = IPAddress.Parse(ip);
            EndPoint = new IPEndPoint(ipaddr, port);
        }

        public CoreEndPoint(IPEndPoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }
            EndPoint = endpoint;
        }

        public bool IsWorking { get; set; }

        /// <summary>
        /// 网卡类型
        /// </summary>
        public CoreNetworkType Type { get; set; }

        /// <summary>
        /// 网卡名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 点地址
        /// </summary>
        public IPEndPoint EndPoint { get; set; }

        /// <summary>
        /// 子网掩码
        /// </summary>
        public IPAddress Mask { get; set; }

        /// <summary>
        /// 网关地址
        /// </summary>
        public IPAddress Gateway { get; set; }

        /// <summary>
        /// 物理地址
        /// </summary>
        public PhysicalAddress PhysicalAddress { get; set; }

        /// <summary>
        /// DNS后缀名，一般机器此值为空
        /// </summary>
        public string DnsSuffix { get; set; }

        [DebuggerStepThrough]
        public override string ToString()
        {
            // Writes the adapter type as its integer value, then the address and the gateway,
            // separated by colons. A null Gateway prints as an empty field. EndPoint must be set,
            // so an instance built with the parameterless constructor needs it assigned first.
            return string.Format("{0}:{1}:{2}", (int)Type, EndPoint.Address,Gateway);
        }
    }
}
