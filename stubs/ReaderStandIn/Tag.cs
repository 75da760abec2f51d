// Part of the reader stand-in (see Program.cs): one tag in the reader's field, with its four
// memory banks and its lock state.
using System;

namespace ReaderStandIn
{
    public class Tag
    {
        /// <summary>Banks 0 reserved (kill and access passwords), 1 EPC (CRC, PC, EPC), 2 TID, 3 user.</summary>
        public readonly byte[][] Banks = new byte[4][];

        /// <summary>The lock action bits kept per area, two bits each from the high end: kill, access, EPC, TID, user.</summary>
        public int LockBits;

        /// <summary>Signal strength reported for this tag, in 0.1 dBm.</summary>
        public short Rssi = -500;

        public Tag(byte[] epc)
        {
            int words = (epc.Length + 1) / 2;
            Banks[0] = new byte[8];
            Banks[1] = new byte[4 + Math.Max(words, 8) * 2];
            Banks[1][2] = (byte)(words << 3);
            Array.Copy(epc, 0, Banks[1], 4, epc.Length);
            Banks[2] = new byte[12];
            Banks[3] = new byte[64];
        }

        public ushort PC => (ushort)(Banks[1][2] << 8 | Banks[1][3]);

        public byte[] Epc => Banks[1].AsSpan(4, Math.Min((PC >> 11) * 2, Banks[1].Length - 4)).ToArray();

        public uint KillPassword => Word32(0);

        public uint AccessPassword => Word32(4);

        uint Word32(int offset) => (uint)(Banks[0][offset] << 24 | Banks[0][offset + 1] << 16 | Banks[0][offset + 2] << 8 | Banks[0][offset + 3]);

        /// <summary>True when the bank holds the mask data over length bits from bit start.</summary>
        public bool Matches(int bank, int start, int length, byte[] mask)
        {
            byte[] data = Banks[bank & 3];
            if (start + length > data.Length * 8 || (length + 7) / 8 > mask.Length)
                return false;
            for (int i = 0; i < length; i++)
            {
                int bit = start + i;
                if ((data[bit / 8] >> (7 - bit % 8) & 1) != (mask[i / 8] >> (7 - i % 8) & 1))
                    return false;
            }
            return true;
        }

        /// <summary>The lock area of a word: 0 kill, 1 access, 2 EPC, 3 TID, 4 user.</summary>
        public static int Area(int bank, int word) => bank == 0 ? (word < 2 ? 0 : 1) : bank + 1;

        public bool IsLocked(int area) => (LockBits >> (9 - area * 2) & 1) != 0;
    }
}
