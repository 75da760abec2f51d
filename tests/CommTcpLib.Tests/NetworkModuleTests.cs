/*
 * Runs the SEC search and configuration calls over UDP, either against an in-process NetworkModule
 * or against a port where nothing listens. SEC keeps its results in static state (SearchStatus,
 * CfgbodyList), and UDP.TargetIP is static too, so each test sets the target before building its
 * UDP.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ReaderStandIn;
using Xunit;

namespace CommTcpLib.Tests
{
    public class NetworkModuleTests
    {
        /// <summary>
        /// Polls SearchStatus every 100 ms for up to 10 s, and fails the test if the search never
        /// reaches Finished.
        /// </summary>
        static void Search(UDP udp)
        {
            SEC.Search_client(udp);
            for (int i = 0; i < 100 && SEC.SearchStatus != SEC.SearchStatusStruct.Finished; i++)
                Thread.Sleep(100);
            Assert.Equal(SEC.SearchStatusStruct.Finished, SEC.SearchStatus);
        }

        /// <summary>
        /// Trailing NUL padding is trimmed from DeviceName before comparing.
        /// </summary>
        static string Name(SEC.CFGBody body) => Encoding.ASCII.GetString(body.DeviceName).TrimEnd('\0');

        [Fact]
        public void SearchFindsTheModuleAndAConfigurationChangeShows()
        {
            UDP.TargetIP = "127.0.0.1";
            var udp = new UDP("127.0.0.1", new NetworkModule("Gate-7", "127.0.0.9").Listen(0));

            Search(udp);
            var body = Assert.Single(SEC.CfgbodyList);
            Assert.Equal("Gate-7", Name(body));
            Assert.Equal(new byte[] { 127, 0, 0, 9 }, body.LocalIP);

            // The new name is padded with NULs to 16 bytes before being sent back in the body.
            body.DeviceName = Encoding.ASCII.GetBytes("Dock-2".PadRight(16, '\0'));
            Assert.True(SEC.ConfigSet(udp, body));
            Search(udp);
            Assert.Equal("Dock-2", Name(Assert.Single(SEC.CfgbodyList)));
        }

        [Fact]
        public void NothingAnsweringGivesAnEmptySearchAndAFailedConfiguration()
        {
            UDP.TargetIP = "127.0.0.1";
            // Binding and then closing a UdpClient yields a port that was free and now has nobody
            // listening.
            var closed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)closed.Client.LocalEndPoint).Port;
            closed.Close();
            var udp = new UDP("127.0.0.1", port);

            Search(udp);
            Assert.Empty(SEC.CfgbodyList);
            // The body is built from zero bytes of the struct's size, and with no module listening
            // ConfigSet must report failure.
            var body = (SEC.CFGBody)SEC.BytesToStuct(new byte[new SEC().GetSizeofStruct()], typeof(SEC.CFGBody));
            Assert.False(SEC.ConfigSet(udp, body));
        }

        [Fact]
        public void SendsGoOutThroughOneSocket()
        {
            UDP.TargetIP = "127.0.0.1";
            using var module = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var udp = new UDP("127.0.0.1", ((IPEndPoint)module.Client.LocalEndPoint).Port);
            IPEndPoint first = null, second = null;

            udp.Send(Encoding.ASCII.GetBytes(SEC.Search), 4);
            module.Receive(ref first);
            udp.Send(Encoding.ASCII.GetBytes(SEC.Search), 4);
            module.Receive(ref second);
            // Both datagrams arrive from the same source endpoint, so UDP sends through one socket
            // rather than opening one per send.
            Assert.Equal(first, second);
        }

        [Fact]
        public void UsedAdapterIpBelongsToAnInterfaceThatIsUp()
        {
            var address = IPAddress.Parse(UDP.GetUsedNetworkAdapterIP());

            Assert.Equal(AddressFamily.InterNetwork, address.AddressFamily);
            Assert.Contains(address, NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address)));
        }
    }
}
