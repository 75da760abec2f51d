// Part of the reader stand-in (see Program.cs): the reader's boot (IAP) mode. It asks for a
// transfer with 'C' until one starts, then takes the blocks that Upgrade sends: block 0 (SOH) with
// the file's name and length, 1024-byte STX blocks, EOT, and the closing all-zero SOH block.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ReaderStandIn
{
    internal class BootLoader
    {
        const byte SOH = 0x01, STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15;

        readonly Reader reader;
        /// <summary>The link whose bytes the boot loader takes.</summary>
        public readonly Link Link;
        bool started;
        byte next;
        string name;
        long length;
        readonly MemoryStream file = new MemoryStream();

        public BootLoader(Reader reader, Link link)
        {
            this.reader = reader;
            Link = link;
        }

        public void Start()
        {
            reader.Boot = this;
            reader.Log("Boot mode");
            Reader.Run(() =>
            {
                while (reader.Boot == this && !started && Link.Write(new[] { (byte)'C' }))
                    Thread.Sleep(200);
            });
        }

        /// <summary>Takes one block or byte from the front of the buffer; returns the bytes used, 0 when more are needed.</summary>
        public int Take(List<byte> buffer)
        {
            if (buffer[0] == EOT)
            {
                Link.Write(new[] { ACK });
                return 1;
            }
            if (buffer[0] != SOH && buffer[0] != STX)
                return 1;
            int size = buffer[0] == SOH ? 128 : 1024;
            if (buffer.Count < size + 5)
                return 0;
            byte[] data = buffer.GetRange(3, size).ToArray();
            bool good = buffer[1] == (byte)~buffer[2] && Crc16(data) == (buffer[size + 3] << 8 | buffer[size + 4]);
            if (!good || (buffer[0] == STX && (!started || buffer[1] != next)))
            {
                Link.Write(new[] { NAK });
                return size + 5;
            }
            if (buffer[0] == STX)
            {
                file.Write(data, 0, data.Length);
                next++;
            }
            else if (!started)
            {
                started = true;
                next = 1;
                int zero = Array.IndexOf(data, (byte)0);
                name = Encoding.UTF8.GetString(data, 0, zero);
                length = long.Parse(Encoding.ASCII.GetString(data.Skip(zero + 1).TakeWhile(b => b != 0).ToArray()));
            }
            else if (data.All(b => b == 0))
            {
                reader.Firmware = file.ToArray().Take((int)Math.Min(length, file.Length)).ToArray();
                reader.FirmwareName = name;
                reader.Log($"Received firmware {name}, {reader.Firmware.Length} bytes");
                started = false;
                file.SetLength(0);
            }
            Link.Write(new[] { ACK });
            return size + 5;
        }

        /// <summary>CRC-16/XMODEM: polynomial 0x1021, initial value 0.</summary>
        static int Crc16(byte[] data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF;
            }
            return crc;
        }
    }
}
