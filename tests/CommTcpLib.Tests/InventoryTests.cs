using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CommTcpLib.Tests
{
    public class InventoryTests
    {
        const string Epc1 = "E2003414013301001038D2B5", Epc2 = "300833B2DDD9014000000001", Epc3 = "AABBCCDD";
        /// <summary>
        /// Four and two zero bytes, passed wherever a password, mask start, mask length or start
        /// address is zero.
        /// </summary>
        static readonly byte[] Zero4 = new byte[4], Zero2 = new byte[2];

        [Fact]
        public void SingleInventoryReportsAFieldTag()
        {
            using var standIn = new StandIn(1, Epc1, Epc2);

            var result = standIn.Api.SingleInventory(50);
            Assert.True(result.FoundTag);
            Assert.Equal(Epc1, Convert.ToHexString(result.Tag.EPC));
            Assert.Equal(0x3000, result.Tag.PC);
            Assert.Equal(-50.0, result.Tag.RSSI);
            Assert.Equal(1, result.Tag.Antenna);
            // The frequency is the first hopping entry, 920125 kHz, because round 0 indexes entry
            // 0, and it arrives as 920.125.
            Assert.Equal(920.125, result.Tag.Frequency);
            Assert.Equal(3, standIn.Api.SingleInventory(50, 3).Tag.Antenna);

            standIn.Device.Field.Clear();
            result = standIn.Api.SingleInventory(50);
            Assert.False(result.FoundTag);
            Assert.Equal(0, result.ErrorCode);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void MultiTagInventoryReportsEveryTagUntilStopped(int linkMode)
        {
            using var standIn = new StandIn(linkMode, Epc1, Epc2, Epc3);
            var api = standIn.Api;
            var seen = new List<string>();

            // The callback runs on the scan thread, so additions to seen are made under its lock.
            Assert.Equal(0, api.StartMultiFunction(r => { lock (seen) seen.Add(Convert.ToHexString(r.Tag.EPC)); }));
            Thread scan = api.GetBackEndScanThread();
            Assert.True(scan.IsAlive);
            // Polls for at most 40 × 50 ms = 2 s until all three EPCs have been reported.
            for (int i = 0; i < 40 && seen.Distinct().Count() < 3; i++)
                Thread.Sleep(50);
            Assert.Equal(0, api.StopInventoryNoResp());
            // Two counts taken 300 ms apart must match, showing that no report arrives once the
            // stop command has settled.
            Thread.Sleep(300);
            int count;
            lock (seen) count = seen.Count;
            Thread.Sleep(300);
            api.StopMultiFunction();

            // Every round reports each tag again, so only the distinct EPCs are compared, put back
            // into field order.
            Assert.Equal(new[] { Epc1, Epc2, Epc3 }, seen.Distinct().OrderBy(e => Array.IndexOf(new[] { Epc1, Epc2, Epc3 }, e)));
            Assert.Equal(count, seen.Count);
            Assert.Null(api.GetBackEndScanThread());

            // Started again at once: the stopped thread still ends, and only the new one reads.
            Assert.Equal(0, api.StartMultiFunction(_ => { }));
            Thread again = api.GetBackEndScanThread();
            Assert.True(scan.Join(2000));
            Assert.Equal(0, api.StopInventoryNoResp());
            api.StopMultiFunction();
            Assert.True(again.Join(2000));
            api.ClearReadBuff();
            Assert.Equal(0, api.StopInventory());
        }

        /// <summary>
        /// Builds a frame as 0xAA, address, 0x00, total frame length (payload + 8), command,
        /// payload, XOR check, CR LF. For example, a 4-byte payload gives a length byte of 12.
        /// </summary>
        static byte[] Frame(byte addr, byte cmd, params byte[] payload)
        {
            var frame = new List<byte> { 0xAA, addr, 0x00, (byte)(payload.Length + 8), cmd };
            frame.AddRange(payload);
            // Skip(1) leaves the 0xAA header out of the check, so the XOR covers the address
            // through the last payload byte.
            frame.Add(frame.Skip(1).Aggregate((byte)0, (x, b) => (byte)(x ^ b)));
            frame.AddRange(new byte[] { 0x0D, 0x0A });
            return frame.ToArray();
        }

        [Fact]
        public void ParserYieldsEveryFrameOfOneSendAndSkipsBadOnes()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            using var server = listener.AcceptSocket();
            // Stopping the listener only ends new accepts, and the accepted server socket stays
            // connected.
            listener.Stop();
            var parser = new ActiveProtocolParser(client, 1);
            byte[] first = Frame(0x00, 0x83, 0x30, 0x00, 0xAB, 0xCD), second = Frame(0x05, 0x8D, 0x01);
            byte[] bad = Frame(0x00, 0x83, 0x05, 0x06);
            // bad[^3] is the check byte just ahead of CR LF, so flipping it leaves a well-shaped
            // frame with a wrong check.
            bad[^3] ^= 0xFF;

            // Both frames go out in one send, so the parser must split a single read into two
            // packets.
            server.Send(first.Concat(second).ToArray());
            Assert.True(parser.ReadPacket(1000, out Packet packet));
            Assert.Equal(first, parser.PacketToArray(packet));
            Assert.True(parser.ReadPacket(1000, out packet));
            Assert.Equal(second, parser.PacketToArray(packet));

            // The stray bytes ending in CR LF and the bad-check frame must both be dropped,
            // leaving second as the only packet, with nothing more within 200 ms.
            server.Send(new byte[] { 0x11, 0x0D, 0x0A }.Concat(bad).Concat(second).ToArray());
            Assert.True(parser.ReadPacket(1000, out packet));
            Assert.Equal(second, parser.PacketToArray(packet));
            Assert.False(parser.ReadPacket(200, out _));
        }

        [Fact]
        public void ParserClosesAfterItsSerialPortIsClosed()
        {
            // The port is never opened, so Dispose must cope with a closed serial port without
            // throwing.
            var parser = new ActiveProtocolParser(new SerialPort(), 0);

            Assert.Null(Record.Exception(parser.Dispose));
        }

        [Fact]
        public void WrittenWordsReadBackFromTheSelectedTag()
        {
            using var standIn = new StandIn(1, Epc1, Epc2);
            var api = standIn.Api;
            byte[] epc2 = Convert.FromHexString(Epc2);
            byte[] words = { 0x12, 0x34, 0xAB, 0xCD };

            // The mask covers bank 1 from bit 0x20, where the EPC starts after CRC and PC, for
            // 0x60 = 96 bits, which is Epc2's whole 12-byte EPC. The two words therefore land in
            // bank 3, words 1–2, of the second tag.
            Assert.Equal(0, api.WriteTagData(Zero4, 1, new byte[] { 0x00, 0x20 }, new byte[] { 0x00, 0x60 }, epc2, 3, new byte[] { 0, 1 }, new byte[] { 0, 2 }, words));
            Assert.Equal(0, api.ReadTagData(Zero4, 1, new byte[] { 0x00, 0x20 }, new byte[] { 0x00, 0x60 }, epc2, 3, Zero2, new byte[] { 0, 4 }, out byte[] data));
            // Reading words 0–3 back shows that only words 1 and 2 changed.
            Assert.Equal(new byte[] { 0, 0, 0x12, 0x34, 0xAB, 0xCD, 0, 0 }, data);
            // MMB 0 selects without a mask, which picks the first field tag. Its bank 3 is still
            // zero, so the write touched only the masked tag.
            Assert.Equal(0, api.ReadTagData(Zero4, 0, Zero2, Zero2, null, 3, Zero2, new byte[] { 0, 4 }, out data));
            Assert.Equal(new byte[8], data);
            // Bank 1 from word 2 for 6 words is Epc1's 12-byte EPC.
            Assert.Equal(0, api.ReadTagData(Zero4, 0, Zero2, Zero2, null, 1, new byte[] { 0, 2 }, new byte[] { 0, 6 }, out data));
            Assert.Equal(Epc1, Convert.ToHexString(data));

            // 40 words run past the end of the bank, so the read fails and data comes back null.
            api.ReadTagData(Zero4, 0, Zero2, Zero2, null, 3, Zero2, new byte[] { 0, 40 }, out data);
            Assert.Null(data);
            // A mask of 0x99 over 8 bits matches neither EPC, so the write finds no tag and
            // returns -1.
            Assert.Equal(-1, api.WriteTagData(Zero4, 1, new byte[] { 0x00, 0x20 }, new byte[] { 0x00, 0x08 }, new byte[] { 0x99 }, 3, Zero2, new byte[] { 0, 1 }, words[..2]));
        }

        [Fact]
        public void LockedMemoryTakesWritesOnlyWithTheAccessPassword()
        {
            using var standIn = new StandIn(1, Epc1);
            var api = standIn.Api;
            byte[] password = { 0x76, 0x00, 0x39, 0xAD }, wrong = { 0x76, 0x00, 0x39, 0xAE };
            byte[] lockUser = { 0x00, 0x0C, 0x02 }, timeout = { 0x00, 0x64 };
            byte[] empty = new byte[0];

            // Words 2–3 of bank 0 hold the access password, and writing them sets it to 760039AD.
            Assert.Equal(0, api.WriteTagData(Zero4, 0, Zero2, Zero2, empty, 0, new byte[] { 0, 2 }, new byte[] { 0, 2 }, password));
            Assert.Equal(-1, api.LockTagData(wrong, 0, Zero2, Zero2, empty, lockUser, timeout));
            Assert.Equal(0, api.LockTagData(password, 0, Zero2, Zero2, empty, lockUser, timeout));

            Assert.Equal(-1, api.WriteTagData(wrong, 0, Zero2, Zero2, empty, 3, Zero2, new byte[] { 0, 1 }, new byte[] { 0x55, 0x66 }));
            // The EPC bank is outside that lock, so it takes a write even with the wrong password.
            Assert.Equal(0, api.WriteTagData(wrong, 0, Zero2, Zero2, empty, 1, new byte[] { 0, 2 }, new byte[] { 0, 1 }, new byte[] { 0x30, 0x00 }));
            Assert.Equal(0, api.WriteTagData(password, 0, Zero2, Zero2, empty, 3, Zero2, new byte[] { 0, 1 }, new byte[] { 0x55, 0x66 }));
            // Reading needs no password, and word 0 of bank 3 shows the value written with the
            // right one.
            Assert.Equal(0, api.ReadTagData(Zero4, 0, Zero2, Zero2, null, 3, Zero2, new byte[] { 0, 1 }, out byte[] data));
            Assert.Equal(new byte[] { 0x55, 0x66 }, data);
        }

        [Fact]
        public void KillNeedsTheKillPasswordAndRemovesTheTag()
        {
            using var standIn = new StandIn(1, Epc1);
            var api = standIn.Api;
            byte[] password = { 0x01, 0x02, 0x03, 0x04 };
            byte[] mask = Convert.FromHexString(Epc1);

            Assert.Equal(-1, api.KillTag(Zero4, 1, new byte[] { 0x00, 0x20 }, new byte[] { 0x00, 0x60 }, mask));
            // Words 0–1 of bank 0 hold the kill password, and this sets it to 01020304.
            Assert.Equal(0, api.WriteTagData(Zero4, 0, Zero2, Zero2, new byte[0], 0, Zero2, new byte[] { 0, 2 }, password));
            Assert.Equal(-1, api.KillTag(new byte[] { 0x01, 0x02, 0x03, 0x05 }, 1, new byte[] { 0x00, 0x20 }, new byte[] { 0x00, 0x60 }, mask));
            // A refused kill leaves the tag in the field.
            Assert.True(api.SingleInventory(50).FoundTag);

            Assert.Equal(0, api.KillTag(password, 1, new byte[] { 0x00, 0x20 }, new byte[] { 0x00, 0x60 }, mask));
            Assert.False(api.SingleInventory(50).FoundTag);
        }
    }
}
