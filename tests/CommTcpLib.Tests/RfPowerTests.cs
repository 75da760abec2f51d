/*
 * Checks the RF power record code from end to end: the console demo's output, parsing from bytes
 * and from hex text, agreement between the array and span parsers, byte-exact round trips through
 * the serializers, rejection of bad lengths and out-of-range powers, batch parsing, and the
 * byte-array helpers. The shared Records array holds two five-byte records. The tests slice it
 * with ranges to get single records, short inputs and trailing bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CommTcpLib.Tests
{
    public class RfPowerTests
    {
        static readonly byte[] Records = { 0x01, 0xFD, 0x44, 0x08, 0x34, 0x05, 0x01, 0x2C, 0x05, 0x78 };

        [Fact]
        public void DemoPrintsItsRecordsAndPassesItsChecks()
        {
            string output = ConsoleOutput.Of(global::Program.Main);

            Assert.Contains("输入数据: 01-FD-44-08-34-05-01-2C-05-78", output);
            // Splitting on a phrase gives one more piece than it has occurrences, so subtracting
            // one counts how often that summary line was printed.
            Assert.Equal(4, output.Split("解析到 2 个数据包").Length - 1);
            // Carriage returns are stripped so that the expected block, joined with \n, also
            // matches output written with \r\n line endings.
            Assert.Contains("解析到 4 个数据包:\n  天线1: 读=-7.00dBm, 写=21.00dBm\n  天线5: 读=3.00dBm, 写=14.00dBm\n  天线2: 读=-1.00dBm, 写=10.00dBm\n  天线3: 读=0.00dBm, 写=1.00dBm", output.Replace("\r", ""));
            Assert.Equal(2, output.Split("验证: 通过").Length - 1);
            Assert.DoesNotContain("失败", output);
        }

        [Fact]
        public void RecordsParseFromHexTextWithNegativePowers()
        {
            // Spaces, hyphens and colons between hex pairs are skipped and lower-case digits are
            // accepted, so this text gives the same ten bytes as Records.
            var records = RfPowerParser.ParseRfPowerData("01 FD-44:08 34 05:01-2c 05 78");

            Assert.Equal(new[] { 1, 5 }, records.Select(r => r.AntennaNumber));
            Assert.Equal(new[] { -7.0, 3.0 }, records.Select(r => r.ReadPower));
            Assert.Equal(new[] { 21.0, 14.0 }, records.Select(r => r.WritePower));
        }

        [Fact]
        public void BothParsersAgreeAndSerializersGiveTheSameBytesBack()
        {
            var records = RfPowerParser.ParseRfPowerData(Records);
            var spanRecords = RfPowerParser.ParseRfPowerDataSpan(Records);

            Assert.Equal(records.Select(r => (r.AntennaNumber, r.ReadPower, r.WritePower)), spanRecords.Select(r => (r.AntennaNumber, r.ReadPower, r.WritePower)));
            Assert.Equal(Records[..5], records[0].RawData);
            Assert.Equal(Records, RfPowerSerializer.SerializeRfPowerData(records));
            Assert.Equal(Records, RfPowerSerializer.SerializeRfPowerDataSpan(spanRecords));
            Assert.Equal(Records[5..], RfPowerSerializer.SerializeSinglePacketSpan(records[1]));
            Assert.Equal("01 FD 44 08 34", records[0].ToHexString());
            Assert.Equal("01FD440834", RfPowerSerializer.SerializeToHexString(records.Take(1), ""));
        }

        [Fact]
        public void BadLengthsAndRangesAreRefused()
        {
            Assert.Throws<ArgumentException>(() => RfPowerParser.ParseRfPowerData(Records[..7]));
            Assert.Throws<ArgumentException>(() => RfPowerParser.ParseRfPowerDataSpan(Records[..4]));
            // Five hex digits cannot form whole bytes, so the text is refused.
            Assert.Throws<ArgumentException>(() => RfPowerParser.ParseRfPowerData("01FD4"));
            // Text that holds only separators yields an empty list rather than an exception.
            Assert.Empty(RfPowerParser.ParseRfPowerData(" -: "));
            // A read power of 400 cannot be encoded, and both the record's own ToByteArray and the
            // span serializer throw for it.
            var tooStrong = new RfPowerData { AntennaNumber = 1, ReadPower = 400 };
            Assert.Throws<ArgumentOutOfRangeException>(() => tooStrong.ToByteArray());
            Assert.Throws<ArgumentOutOfRangeException>(() => RfPowerSerializer.SerializeRfPowerDataSpan(new List<RfPowerData> { tooStrong }));
        }

        [Fact]
        public void BatchParseSkipsABadArray()
        {
            string output = ConsoleOutput.Of(() =>
                Assert.Equal(new[] { 1, 5 }, RfPowerParser.ParseMultipleRfPowerData(Records[..5], Records[..3], Records[5..]).Select(r => r.AntennaNumber)));

            Assert.Contains("解析失败", output);
        }

        [Fact]
        public void ByteArraysSplitIntoRecords()
        {
            // The extra byte makes eleven: FindRfPackets returns only the two complete five-byte
            // packets, while LINQ's Chunk keeps the one-byte remainder.
            byte[] data = Records.Append((byte)0xEE).ToArray();

            Assert.Equal(new[] { Records[..5], Records[5..] }, data.FindRfPackets());
            Assert.Equal(new[] { 5, 5, 1 }, data.Chunk(5).Select(c => c.Length));
            Assert.Equal(Records[2..4], Records.Extract(2, 2));
            // Offset 8 plus count 3 runs past the ten bytes, so Extract throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => Records.Extract(8, 3));
        }
    }
}
