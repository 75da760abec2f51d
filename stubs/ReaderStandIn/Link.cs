// Part of the reader stand-in (see Program.cs): one link to the reader, a TCP client or the
// serial port. It cuts the incoming bytes into frames, or into boot-loader blocks while this
// link holds the reader in boot mode, and writes the replies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ReaderStandIn
{
    internal class Link
    {
        readonly Reader reader;
        readonly Stream stream;
        readonly object writeLock = new object();
        readonly List<byte> buffer = new List<byte>();

        public Link(Reader reader, Stream stream)
        {
            this.reader = reader;
            this.stream = stream;
        }

        public void Run()
        {
            byte[] chunk = new byte[4096];
            try
            {
                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.AddRange(chunk.Take(n));
                    Process();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        void Process()
        {
            while (buffer.Count > 0)
            {
                var boot = reader.Boot;
                if (boot != null && boot.Link == this && buffer[0] != 0xAA)
                {
                    int used = boot.Take(buffer);
                    if (used == 0)
                        return;
                    buffer.RemoveRange(0, used);
                    continue;
                }
                if (buffer[0] != 0xAA)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                if (buffer.Count < 4)
                    return;
                int length = buffer[2] << 8 | buffer[3];
                if (length < 8)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                if (buffer.Count < length)
                    return;
                if (buffer[length - 3] != Check(buffer.GetRange(2, length - 5)) || buffer[length - 2] != 0x0D || buffer[length - 1] != 0x0A)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                byte cmd = buffer[4];
                byte[] payload = buffer.GetRange(5, length - 8).ToArray();
                buffer.RemoveRange(0, length);
                byte[] reply = reader.Execute(this, cmd, payload);
                if (reply != null)
                    Send(cmd + 1, reply);
            }
        }

        /// <summary>Writes one frame: AA addr lenH lenL cmd payload check 0D 0A.</summary>
        public bool Send(int cmd, byte[] payload)
        {
            int length = payload.Length + 8;
            var frame = new List<byte> { 0xAA, reader.Address, (byte)(length >> 8), (byte)length, (byte)cmd };
            frame.AddRange(payload);
            frame.Add(Check(frame.Skip(2)));
            frame.Add(0x0D);
            frame.Add(0x0A);
            return Write(frame.ToArray());
        }

        /// <summary>The check byte: XOR of the bytes from the length to the end of the payload.</summary>
        static byte Check(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b));

        public bool Write(byte[] bytes)
        {
            lock (writeLock)
            {
                try
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                    return true;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return false;
                }
            }
        }
    }
}
