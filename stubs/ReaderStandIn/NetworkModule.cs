// Part of the reader stand-in (see Program.cs): the reader's network module, found and configured
// over UDP on 127.0.0.1. It answers "SERH" with its configuration and takes a configuration sent
// with the option "CNFG".
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using CommTcpLib;

namespace ReaderStandIn
{
    public class NetworkModule
    {
        public SEC.CFGBody Config;

        public NetworkModule(string deviceName, string ip)
        {
            Config = (SEC.CFGBody)SEC.BytesToStuct(new byte[Marshal.SizeOf<SEC.CFGBody>()], typeof(SEC.CFGBody));
            Encoding.ASCII.GetBytes(SEC.Search).CopyTo(Config.option, 0);
            Encoding.ASCII.GetBytes(deviceName).CopyTo(Config.DeviceName, 0);
            IPAddress.Parse(ip).GetAddressBytes().CopyTo(Config.LocalIP, 0);
        }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
        public int Listen(int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Reader.Run(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request;
                    try
                    {
                        request = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    if (SEC.BytesToStuct(request, typeof(SEC.CFGBody)) is SEC.CFGBody body && Encoding.ASCII.GetString(body.option) == SEC.Config)
                        Config = body;
                    else if (Encoding.ASCII.GetString(request) != SEC.Search)
                        continue;
                    byte[] reply = SEC.StructToBytes(Config);
                    udp.Send(reply, reply.Length, from);
                }
            });
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }
    }
}
