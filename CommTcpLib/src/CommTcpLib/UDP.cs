/*
 * Wraps one UdpClient bound to a chosen local IP for request and response exchanges. Sends go to
 * TargetIP on the port given to the constructor, and receives wait at most three seconds. Send and
 * Receive both swallow errors: Send drops the socket so the next call rebuilds it, and Receive
 * returns null.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace CommTcpLib
{
    public class UDP
    {
        /// <summary>
        /// The address that InitUDP sends to; the broadcast address unless set.
        /// </summary>
        public static string TargetIP = "255.255.255.255";
        private UdpClient udpClient = null;
        private IPEndPoint sender = null;
        private string Ip = "";
        private int Port = 0;
        public UDP(string ip, int port)
        {
            Ip = ip;
            Port = port;

            InitUDP(ip, port);
        }
        private void InitUDP(string ip, int port)
        {
            // Port 0 lets the OS pick the local port; the 3000 ms timeout makes a silent peer end
            // Receive with null instead of blocking forever.
            udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 0));
            udpClient.Client.ReceiveTimeout = 3000;
            // TargetIP is read only here, so changing it affects only sockets built afterwards.
            sender = new IPEndPoint(IPAddress.Parse(TargetIP), port);
        }
        [SupportedOSPlatform("windows")]
        public static string GetUsedNetworkAdapterIP()
        {
            return NetworkInterfaceHelper.GetPrimaryLocalIPv4Address().ToString();
        }
        public void Send(byte[] bytes, int len)
        {
            if (Ip == null) { return; }
            // The socket is rebuilt only after a failed send dropped it; the client is never
            // connected, so Connected says nothing here.
            if (udpClient == null || udpClient.Client == null)
            {
                InitUDP(Ip, Port);
            }
            try
            {
                if (udpClient != null)
                    len = udpClient.Send(bytes, len, sender);

            }
            catch
            {
                if (udpClient != null)
                {
                    udpClient.Close();
                    udpClient = null;
                }
            }
        }

        public byte[]? Receive()
        {
            byte[]? res;

            try
            {
                if (udpClient != null)
                {
                    // Receive overwrites sender with the datagram's source, so later sends go to
                    // the last responder rather than TargetIP until the socket is rebuilt.
                    res = udpClient.Receive(ref sender);
                    return res;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception)
            {
                return null;
            }
        }

        internal void Close()
        {
            if (udpClient != null)
            {
                udpClient.Close();
            }
        }
    }
}
