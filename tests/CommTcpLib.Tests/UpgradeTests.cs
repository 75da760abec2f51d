using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CommTcpLib.Tests
{
    public class UpgradeTests
    {
        static (Upgrade upgrade, List<int> progress, List<bool> finished) Run(RFIDReader api, string path)
        {
            // fName carries only the file name, which the device ends up recording, while
            // fPathName is the full path of the file that is sent.
            var upgrade = new Upgrade(api) { fName = Path.GetFileName(path), fPathName = path, ThreadFlag = 1 };
            var progress = new List<int>();
            var finished = new List<bool>();
            var thread = new Thread(upgrade.IAPThreadProcess);
            thread.Start(new Upgrade.RefreshDelegate { refreshProgBarDelegate = progress.Add, refreshIAPModuleDelegate = finished.Add });
            // The Join timeout turns a hung upgrade into a failed assertion instead of a stuck
            // test run.
            Assert.True(thread.Join(30000));
            return (upgrade, progress, finished);
        }

        [Theory]
        [InlineData(1, 2500)]
        [InlineData(0, 2048)]
        public void FirmwareArrivesByteForByte(int linkMode, int size)
        {
            using var standIn = new StandIn(linkMode);
            var api = standIn.Api;
            byte[] firmware = new byte[size];
            // Seeding Random with the size makes the firmware bytes the same on every run.
            new Random(size).NextBytes(firmware);
            string path = Path.Combine(Directory.CreateTempSubdirectory("firmware").FullName, "reader-v2.bin");
            File.WriteAllBytes(path, firmware);

            // The reader is put into boot mode and stale bytes are cleared before the upgrade
            // thread starts reading replies.
            Assert.Equal(1, api.EnterIAPStatus(1));
            api.ClearReadBuff();
            var (upgrade, progress, finished) = Run(api, path);
            for (int i = 0; i < 40 && standIn.Device.Firmware == null; i++)
                Thread.Sleep(50);

            Assert.True(upgrade.Download_Success_flag);
            Assert.Equal(new[] { 0, 1, 2 }, progress);
            Assert.Equal(new[] { true }, finished);
            Assert.Equal("reader-v2.bin", standIn.Device.FirmwareName);
            Assert.Equal(firmware, standIn.Device.Firmware);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void UpgradeGivesUpWhenTheReaderIsNotInBootMode()
        {
            using var standIn = new StandIn(1);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[100]);

            // EnterIAPStatus is never called, so no CONNECT_FLAG arrives and the thread gives up
            // without sending any firmware.
            var (upgrade, _, finished) = Run(standIn.Api, path);

            Assert.False(upgrade.Download_Success_flag);
            Assert.Equal(new[] { true }, finished);
            Assert.True(standIn.Logged("Not received CONNECT_FLAG,Download failed."));
            Assert.Null(standIn.Device.Firmware);
            File.Delete(path);
        }

        [Fact]
        public void UpgradeFailsWhenABlockIsNotAcknowledged()
        {
            // Port 0 lets the system choose a free port; the listener is stopped once its single
            // connection has been accepted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // com_mode is static, so it is set before the RFIDReader is built and TcpConnect is
            // called.
            RFIDReader.com_mode = 1;
            var api = new RFIDReader(_ => { });
            Assert.Equal(0, api.TcpConnect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            using var device = listener.AcceptSocket();
            listener.Stop();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[100]);

            // More ready bytes than ClearReadBuff's 500-byte buffer are all drained.
            device.Send(Enumerable.Repeat(Upgrade.CONNECT_FLAG, 600).ToArray());
            // The pause lets all 600 bytes reach the reader's socket before ClearReadBuff runs;
            // the 100 ms wait afterwards confirms that none were left.
            Thread.Sleep(200);
            api.ClearReadBuff();
            Assert.False(api.IsWaitOneByte(Upgrade.CONNECT_FLAG, 100));
            device.Send(new[] { Upgrade.CONNECT_FLAG });
            // One fresh CONNECT_FLAG starts the upgrade, but nothing answers the 133-byte header,
            // so no block is counted and the download fails.
            var (upgrade, progress, finished) = Run(api, path);

            Assert.False(upgrade.Download_Success_flag);
            Assert.Empty(progress);
            Assert.Equal(new[] { true }, finished);
            // Only that header was sent before the thread gave up.
            Assert.Equal(133, device.Receive(new byte[200]));

            // The header is acknowledged but the last, partial block is refused (NAK); the ACK
            // that the end of transmission gets must not turn that into a success.
            var receiver = new Thread(() =>
            {
                // The timeout makes Receive throw once data stops arriving, which ends this thread
                // so that Join returns.
                device.ReceiveTimeout = 1500;
                device.Send(new[] { Upgrade.CONNECT_FLAG });
                try
                {
                    foreach (var (size, reply) in new[] { (133, Upgrade.PACKAGE_ACK), (1029, (byte)0x15), (1, Upgrade.PACKAGE_ACK) })
                    {
                        // Receive may return fewer bytes than requested, so each reply is sent
                        // only after the whole expected frame has arrived.
                        for (int got = 0; got < size;)
                            got += device.Receive(new byte[size], got, size - got, SocketFlags.None);
                        device.Send(new[] { reply });
                    }
                }
                catch (SocketException) { }
            });
            receiver.Start();
            (upgrade, _, finished) = Run(api, path);
            receiver.Join();

            Assert.False(upgrade.Download_Success_flag);
            Assert.Equal(new[] { true }, finished);
            api.CloseTcp();
            File.Delete(path);
        }

        [Fact]
        public void SerialCommandsSeeBootModeUntilItIsLeft()
        {
            using var standIn = new StandIn(0);
            var api = standIn.Api;

            api.EnterIAPStatus(1);
            Thread.Sleep(500);
            // While the reader is in boot mode a version query returns -1, and the log notes boot
            // mode.
            Assert.Equal(-1, api.GetFirmwareVersion(out _));
            Assert.True(Upgrade.InUpgradeMode);
            Assert.True(standIn.Logged("Device is in boot mode"));

            api.ClearReadBuff();
            api.EnterIAPStatus(0);
            Assert.False(Upgrade.InUpgradeMode);
            Assert.Equal(0, api.GetFirmwareVersion(out string version));
            Assert.Equal("V1.0.0", version);
        }
    }
}
