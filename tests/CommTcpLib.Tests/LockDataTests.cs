/*
 * Checks the lock command layout of Sheet80ProtocolHelper. The data part is AP (4 bytes), MMB, MSA
 * (2), MDL (2), then the filter as MDL bits rounded up to whole bytes, then three bytes holding
 * MaskBits << 10 | ActionBits. The frame adds 0xAA, address, 0x00, a length one more than the data
 * part, command 0x88, an XOR check over command and data, and CR LF.
 */
using System;
using CommTcpLib;
using Xunit;

namespace CommTcpLib.Tests
{
    public class LockDataTests
    {
        static Sheet80LockData Sample(ushort bits, byte[] filter) => new Sheet80LockData
        {
            AccessPassword = 0x760039AD,
            MemoryBank = 0x2,
            StartAddress = 0x0102,
            DataLength = bits,
            FilterData = filter,
            ActionBits = 0x2A0,
            MaskBits = 0x3F0
        };

        [Fact]
        public void DemoPrintsTheSampleParsedBackAndItsFrame()
        {
            string output = ConsoleOutput.Of(CommTcpLib.Program.Main);

            // The last three bytes, 0F C2 A0, are 0x3F0 << 10 | 0x2A0 = 0xFC2A0.
            Assert.Contains("数据部分: 76 00 39 AD 02 00 00 00 60 E2 00 34 14 01 33 01 00 10 38 D2 B5 0F C2 A0", output);
            Assert.Contains("AP: 0x760039AD", output);
            Assert.Contains("MMB: 0x02", output);
            Assert.Contains("MSA: 0", output);
            Assert.Contains("MDL: 96", output);
            Assert.Contains("Action Bits: 0x2A0", output);
            Assert.Contains("Mask Bits: 0x3F0", output);
            // Length 0x19 = 25 is the 24-byte data part plus one.
            Assert.Contains("完整帧: AA 00 00 19 88 76 00 39 AD 02 00 00 00 60 E2 00 34 14 01 33 01 00 10 38 D2 B5 0F C2 A0 DB 0D 0A", output);
        }

        [Theory]
        [InlineData(96, 12)]
        [InlineData(13, 2)]
        [InlineData(0, 0)]
        public void PackedDataParsesBackFieldForField(ushort bits, int filterBytes)
        {
            var data = Sample(bits, new byte[] { 0xE2, 0x00, 0x34, 0x14, 0x01, 0x33, 0x01, 0x00, 0x10, 0x38, 0xD2, 0xB5 });

            byte[] packed = Sheet80ProtocolHelper.PackDataPart(data);
            var parsed = Sheet80ProtocolHelper.ParseDataPart(packed);

            // The fixed fields take 12 bytes and the filter takes ceil(bits / 8): 96 → 12, 13 → 2,
            // 0 → 0. Only that many filter bytes are packed, although the sample offers 12.
            Assert.Equal(12 + filterBytes, packed.Length);
            Assert.Equal(data.AccessPassword, parsed.AccessPassword);
            Assert.Equal(data.MemoryBank, parsed.MemoryBank);
            Assert.Equal(data.StartAddress, parsed.StartAddress);
            Assert.Equal(bits, parsed.DataLength);
            Assert.Equal(data.FilterData[..filterBytes], parsed.FilterData);
            Assert.Equal(data.ActionBits, parsed.ActionBits);
            Assert.Equal(data.MaskBits, parsed.MaskBits);
        }

        [Fact]
        public void ShortFilterDataIsSentAsZeros()
        {
            byte[] packed = Sheet80ProtocolHelper.PackDataPart(Sample(24, new byte[] { 0xFF }));

            // 24 bits need three filter bytes but only one is given, so all three go out as zeros
            // rather than as a partial copy.
            Assert.Equal(new byte[3], packed[9..12]);
        }

        [Fact]
        public void FrameWrapsTheDataWithLengthAndCheck()
        {
            var data = Sample(8, new byte[] { 0x5A });
            byte[] part = Sheet80ProtocolHelper.PackDataPart(data);

            byte[] frame = Sheet80ProtocolHelper.PackCompleteFrame(data, 7);

            Assert.Equal(new byte[] { 0xAA, 7, 0x00, (byte)(part.Length + 1), 0x88 }, frame[..5]);
            Assert.Equal(part, frame[5..^3]);
            byte check = 0x88;
            foreach (byte b in part) check ^= b;
            Assert.Equal(new byte[] { check, 0x0D, 0x0A }, frame[^3..]);
            Assert.Equal("AA-07", Sheet80ProtocolHelper.BytesToHexString(frame[..2], "-"));
        }

        [Fact]
        public void TooShortInputIsRefused()
        {
            // Eleven bytes fall short of the fixed 12. The second case keeps the fixed part, but
            // its MDL of 96 promises one more filter byte than remains.
            Assert.Throws<ArgumentException>(() => Sheet80ProtocolHelper.ParseDataPart(new byte[11]));
            byte[] packed = Sheet80ProtocolHelper.PackDataPart(Sample(96, new byte[12]));
            Assert.Throws<ArgumentException>(() => Sheet80ProtocolHelper.ParseDataPart(packed[..^1]));
            Assert.Throws<ArgumentNullException>(() => Sheet80ProtocolHelper.PackDataPart(null));
        }
    }
}
