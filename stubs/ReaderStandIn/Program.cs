// Stand-in for the UHF RFID reader device, which these machines lack; it is not the device or
// its firmware. It holds a reader's state in memory and answers RFIDReader's frames from it over
// TCP on 127.0.0.1 and a serial port, and the network module's search and configuration over UDP
// on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ReaderStandIn
{
    public static class Program
    {
        /// <summary>
        /// Options: --tcp PORT (default 6000), --serial PATH, --udp PORT, --name DEVICENAME,
        /// --ip MODULEIP; every other argument is the EPC, in hex, of a tag in the field.
        /// </summary>
        public static void Main(string[] args)
        {
            int tcpPort = 6000, udpPort = 0;
            string serial = null, name = "ReaderStandIn", ip = "127.0.0.1";
            var epcs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--tcp": tcpPort = int.Parse(args[++i]); break;
                    case "--serial": serial = args[++i]; break;
                    case "--udp": udpPort = int.Parse(args[++i]); break;
                    case "--name": name = args[++i]; break;
                    case "--ip": ip = args[++i]; break;
                    default: epcs.Add(args[i]); break;
                }
            }
            var reader = new Reader(epcs.ToArray()) { Log = Console.WriteLine };
            Console.WriteLine($"Reader stand-in: TCP 127.0.0.1:{reader.ListenTcp(tcpPort)}, {epcs.Count} tag(s) in the field");
            if (serial != null)
            {
                reader.OpenSerial(serial);
                Console.WriteLine($"Serial port {serial}");
            }
            if (udpPort != 0)
            {
                var module = new NetworkModule(name, ip);
                Console.WriteLine($"Network module '{name}' ({ip}): UDP 127.0.0.1:{module.Listen(udpPort)}");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
