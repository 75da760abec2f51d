/*
 * Picks one IPv4 address of this machine. It considers only interfaces that are up, are not
 * loopback and hold an IPv4 unicast address. One with an IPv4 gateway wins, otherwise the first in
 * enumeration order, and the result is null when none qualifies.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CommTcpLib
{
    /// <summary>
    /// 网络接口辅助类
    /// </summary>
    public static class NetworkInterfaceHelper
    {
        /// <summary>
        /// 获取本机主要的IPv4地址：第一个已启用的非回环网卡，优先有网关的网卡
        /// </summary>
        /// <returns>IPv4地址，没有时返回null</returns>
        public static IPAddress GetPrimaryLocalIPv4Address()
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .Where(p => p.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                .ToList();
            // OrderBy is stable, so among equals the first interface stays first.
            var chosen = adapters.OrderBy(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork) ? 0 : 1).FirstOrDefault();
            // First cannot throw here, because the filter above kept only interfaces that have an
            // IPv4 unicast address.
            return chosen?.UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
        }
    }
}
