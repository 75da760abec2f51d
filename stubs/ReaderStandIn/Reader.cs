// Part of the reader stand-in (see Program.cs): the reader's state and its answer to each
// command, as RFIDReader sends them.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ReaderStandIn
{
    public class Reader
    {
        /// <summary>What SetFactoryDefaultSetting restores.</summary>
        class Settings
        {
            public byte Address;
            public byte BaudIndex = 4;
            public byte[] AntennaMask = { 0x00, 0x0F };
            public byte PowerOptions;
            public SortedDictionary<byte, byte[]> Powers = new SortedDictionary<byte, byte[]>
            {
                [1] = new byte[] { 0x0B, 0xB8, 0x0B, 0xB8 }, [2] = new byte[] { 0x0B, 0xB8, 0x0B, 0xB8 },
                [3] = new byte[] { 0x0B, 0xB8, 0x0B, 0xB8 }, [4] = new byte[] { 0x0B, 0xB8, 0x0B, 0xB8 },
            };
            public byte Region = 1;
            public List<int> Hopping = new List<int> { 920125, 920625, 921125, 921625 };
            public int InventoryTime = 200, DelayTime = 0, IdleTime = 0;
            public int[] WorkingTime = Enumerable.Repeat(200, 8).ToArray();
            public byte InventoryMode;
        }

        const byte OK = 0x01, ERR_NO_TAG = 0x01, ERR_OVERRUN = 0x03, ERR_LOCKED = 0x04;

        public readonly List<Tag> Field;
        public byte[] FirmwareVersion = { 1, 0, 0 };
        public string UniqueId = "STANDIN-0001";
        public Action<string> Log = _ => { };

        /// <summary>The last file received in boot mode.</summary>
        public string FirmwareName;
        public byte[] Firmware;

        Settings settings = new Settings();
        CancellationTokenSource inventory;
        /// <summary>The boot loader while the reader is in boot mode; null in normal mode.</summary>
        internal BootLoader Boot;

        public Reader(params string[] epcs)
        {
            Field = epcs.Select(e => new Tag(Convert.FromHexString(e))).ToList();
        }

        public byte Address => settings.Address;

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
        public int ListenTcp(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Run(new Link(this, client.GetStream()).Run);
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public SerialPort OpenSerial(string path)
        {
            var port = new SerialPort(path, 115200);
            port.Open();
            Run(new Link(this, port.BaseStream).Run);
            return port;
        }

        internal static void Run(ThreadStart body) => new Thread(body) { IsBackground = true }.Start();

        /// <summary>Runs one command; returns the reply payload, or null when none is sent.</summary>
        internal byte[] Execute(Link link, byte cmd, byte[] p)
        {
            lock (this)
            {
                if (Boot != null && cmd != 0x30)
                    return null;
                var s = settings;
                switch (cmd)
                {
                    case 0x02: return FirmwareVersion;
                    case 0x04: return System.Text.Encoding.ASCII.GetBytes(UniqueId);
                    case 0x7A: s.Address = p[0]; return new[] { OK };
                    case 0x66: s.BaudIndex = p[0]; return new[] { OK };
                    case 0x2A: return s.AntennaMask;
                    case 0x28: s.AntennaMask = p; return new[] { OK };
                    case 0x10:
                        if (p.Length < 6 || (p.Length - 1) % 5 != 0)
                            return new[] { OK };
                        s.PowerOptions = p[0];
                        for (int i = 1; i < p.Length; i += 5)
                            s.Powers[p[i]] = p[(i + 1)..(i + 5)];
                        return new byte[] { 0x00 };
                    case 0x12: return s.Powers.SelectMany(e => e.Value.Prepend(e.Key)).Prepend(s.PowerOptions).ToArray();
                    case 0x2E: return new[] { OK, s.Region };
                    case 0x2C: s.Region = p[1]; return new[] { OK };
                    case 0x16: return s.Hopping.SelectMany(f => Word(f, 3)).Prepend((byte)s.Hopping.Count).ToArray();
                    case 0x14:
                        s.Hopping = Enumerable.Range(0, p[0]).Select(i => p[1 + i * 3] << 16 | p[2 + i * 3] << 8 | p[3 + i * 3]).ToList();
                        return new[] { OK };
                    case 0x3E: return new[] { OK }.Concat(Word(s.InventoryTime, 2)).Concat(Word(s.DelayTime, 2)).ToArray();
                    case 0x3C: s.InventoryTime = p[1] << 8 | p[2]; s.DelayTime = p[3] << 8 | p[4]; return new[] { OK };
                    case 0x4C: return new[] { OK, p[0] }.Concat(Word(s.WorkingTime[p[0] & 7], 2)).ToArray();
                    case 0x4A: s.WorkingTime[p[0] & 7] = p[1] << 8 | p[2]; return new[] { OK };
                    case 0x50: return new[] { OK }.Concat(Word(s.IdleTime, 2)).ToArray();
                    case 0x4E: s.IdleTime = p[1] << 8 | p[2]; return new[] { OK };
                    case 0x78: return new[] { OK, s.InventoryMode };
                    case 0x76: s.InventoryMode = p[1]; return new[] { OK };
                    case 0x74: settings = new Settings(); return new[] { OK };
                    case 0x68: inventory?.Cancel(); return new[] { OK };
                    case 0x80:
                        var tag = Field.FirstOrDefault();
                        return tag == null ? new byte[0] : Report(tag, Antenna(p), 0);
                    case 0x82:
                        link.Send(cmd + 1, new[] { OK });
                        StartInventory(link, p[0] << 8 | p[1], Antenna(p));
                        return null;
                    case 0x8C: inventory?.Cancel(); return new[] { OK };
                    case 0x84: return ReadMemory(p);
                    case 0x86: return WriteMemory(p);
                    case 0x88: return LockMemory(p);
                    case 0x8A: return Kill(p);
                    case 0x30:
                        if (p.SequenceEqual(new byte[] { 0x01 }))
                            new BootLoader(this, link).Start();
                        else if (p.SequenceEqual(new byte[] { 0x00 }) || p.SequenceEqual(new byte[] { 0x91, 0xFA, 0x6D, 0x08 }))
                            Boot = null;
                        return null;
                    default: return null;
                }
            }
        }

        static byte[] Word(int value, int length) => Enumerable.Range(0, length).Select(i => (byte)(value >> (8 * (length - 1 - i)))).ToArray();

        byte Antenna(byte[] p)
        {
            if (p.Length > 2)
                return p[2];
            int mask = settings.AntennaMask.Length > 1 ? settings.AntennaMask[1] : 0;
            return (byte)(mask == 0 ? 1 : System.Numerics.BitOperations.TrailingZeroCount(mask) + 1);
        }

        /// <summary>A tag report: PC, EPC, RSSI, antenna, frequency (kHz) and phase.</summary>
        byte[] Report(Tag tag, byte antenna, int round)
        {
            int frequency = settings.Hopping.Count == 0 ? 0 : settings.Hopping[round % settings.Hopping.Count];
            return Word(tag.PC, 2).Concat(tag.Epc).Concat(Word(tag.Rssi, 2)).Append(antenna).Concat(Word(frequency, 3)).Append((byte)0).ToArray();
        }

        void StartInventory(Link link, int timeout, byte antenna)
        {
            inventory?.Cancel();
            var stop = inventory = new CancellationTokenSource();
            DateTime end = timeout == 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(timeout * 10);
            Run(() =>
            {
                for (int round = 0; !stop.IsCancellationRequested && DateTime.Now < end; round++)
                {
                    lock (this)
                    {
                        if (stop.IsCancellationRequested)
                            return;
                        foreach (var tag in Field)
                            if (!link.Send(0x83, Report(tag, antenna, round)))
                                return;
                    }
                    Thread.Sleep(20);
                }
            });
        }

        /// <summary>Reads AP MMB MSA MDL [MDATA] from p and picks the tag; returns the offset after them.</summary>
        Tag Select(byte[] p, bool withMask, out uint ap, out int offset)
        {
            ap = (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]);
            byte mmb = p[4];
            int msa = p[5] << 8 | p[6], mdl = p[7] << 8 | p[8];
            offset = 9;
            byte[] mask = new byte[0];
            if (withMask)
            {
                mask = p[9..(9 + (mdl + 7) / 8)];
                offset += mask.Length;
            }
            return Field.FirstOrDefault(t => mmb == 0 || t.Matches(mmb, msa, mdl, mask));
        }

        byte[] ReadMemory(byte[] p)
        {
            var tag = Select(p, p[4] != 0, out _, out int i);
            if (tag == null)
                return new byte[] { 0x00, ERR_NO_TAG };
            byte bank = p[i];
            int sa = p[i + 1] << 8 | p[i + 2], dl = p[i + 3] << 8 | p[i + 4];
            // Any bank, the reserved bank with its kill and access passwords included, is read
            // here without looking at LockBits or the access password. An EPC Gen2 tag differs:
            // once a password area is read/write-locked, it returns that password only in the
            // secured state, which means the right access password must be given first.
            byte[] data = tag.Banks[bank & 3];
            if ((sa + dl) * 2 > data.Length)
                return new byte[] { 0x00, ERR_OVERRUN };
            return new[] { OK, bank }.Concat(Word(dl, 2)).Concat(data.Skip(sa * 2).Take(dl * 2)).ToArray();
        }

        byte[] WriteMemory(byte[] p)
        {
            var tag = Select(p, true, out uint ap, out int i);
            if (tag == null)
                return new byte[] { 0x00, ERR_NO_TAG };
            byte bank = p[i];
            int sa = p[i + 1] << 8 | p[i + 2], dl = p[i + 3] << 8 | p[i + 4];
            byte[] data = tag.Banks[bank & 3];
            if ((sa + dl) * 2 > data.Length || p.Length < i + 5 + dl * 2)
                return new byte[] { 0x00, ERR_OVERRUN };
            for (int w = sa; w < sa + dl; w++)
                if (tag.IsLocked(Tag.Area(bank & 3, w)) && ap != tag.AccessPassword)
                    return new byte[] { 0x00, ERR_LOCKED };
            Array.Copy(p, i + 5, data, sa * 2, dl * 2);
            return new[] { OK, bank };
        }

        byte[] LockMemory(byte[] p)
        {
            var tag = Select(p, true, out uint ap, out int i);
            if (tag == null)
                return new byte[] { 0x00, ERR_NO_TAG };
            if (tag.AccessPassword != 0 && ap != tag.AccessPassword)
                return new byte[] { 0x00, ERR_LOCKED };
            int ld = p[i] << 16 | p[i + 1] << 8 | p[i + 2];
            int action = ld & 0x3FF, mask = ld >> 10 & 0x3FF;
            // The masked lock bits are overwritten every time, even when an area's permalock bit
            // is already set. On an EPC Gen2 tag, a permalocked area's lock state can't be changed
            // afterwards.
            tag.LockBits = tag.LockBits & ~mask | action & mask;
            return new[] { OK, p[i], p[i + 1], p[i + 2] };
        }

        byte[] Kill(byte[] p)
        {
            var tag = Select(p, true, out uint ap, out _);
            if (tag == null)
                return new byte[] { 0x00, ERR_NO_TAG };
            if (tag.KillPassword == 0 || ap != tag.KillPassword)
                return new byte[] { 0x00, ERR_LOCKED };
            Field.Remove(tag);
            return new[] { OK };
        }
    }
}
