using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using CommTcpLib;
using ReaderStandIn;
using Xunit;

// RFIDReader keeps its link mode, callback and buffers in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommTcpLib.Tests
{
    /// <summary>
    /// A reader stand-in on a free loopback port (and, for serial, one end of a socat pair),
    /// with an RFIDReader linked to it over TCP (linkMode 1) or serial (linkMode 0).
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly Reader Device;
        public readonly RFIDReader Api;
        public readonly List<string> Log = new List<string>();
        readonly int linkMode;
        Process socat;
        SerialPort devicePort;
        string folder;

        public StandIn(int linkMode, params string[] epcs)
        {
            this.linkMode = linkMode;
            Device = new Reader(epcs);
            // com_mode is static and is set before the RFIDReader is built, so each StandIn picks
            // the link mode for the whole process.
            RFIDReader.com_mode = linkMode;
            Api = new RFIDReader(line => { lock (Log) Log.Add(line); });
            if (linkMode == 1)
            {
                Assert.Equal(0, Api.TcpConnect("127.0.0.1", Device.ListenTcp(0)));
                return;
            }
            folder = Directory.CreateTempSubdirectory("standin").FullName;
            string a = Path.Combine(folder, "A"), b = Path.Combine(folder, "B");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}") { RedirectStandardError = true });
            // Waits at most 100 × 50 ms = 5 s for socat to create both links, then goes on either
            // way.
            for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++)
                Thread.Sleep(50);
            devicePort = Device.OpenSerial(a);
            Assert.Equal(0, Api.OpenPort(b, 115200, 8, Parity.None, StopBits.One));
        }

        public bool Logged(string text)
        {
            // Takes the same lock as the callback, so a search never runs while a line is being
            // added.
            lock (Log) return Log.Exists(l => l.Contains(text));
        }

        public void Dispose()
        {
            Api.StopMultiFunction();
            if (linkMode == 1)
            {
                Api.CloseTcp();
                return;
            }
            Api.ClosePort();
            devicePort.Close();
            // socat is waited for before the folder holding its links is deleted.
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
