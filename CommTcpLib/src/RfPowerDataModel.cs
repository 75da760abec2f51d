/*
 * Decodes fixed 5-byte RF power records into RfPowerData objects and runs a console demo of that
 * decoding. Each record is one antenna byte followed by read power and then write power, each a
 * big-endian two's-complement 16-bit count of hundredths of a dBm. The byte-array and span entry
 * points first check that the input splits into whole 5-byte records, then pass each record to a
 * single-record decoder. The hex-string path turns text into bytes and reuses the byte-array path,
 * and the batch path calls that same path once per array and swallows failures. Program runs the
 * same sample records through every path and prints them via ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// RF功率数据模型
/// </summary>
public class RfPowerData
{
    /// <summary>
    /// 天线号
    /// </summary>
    public int AntennaNumber { get; set; }

    /// <summary>
    /// 读功率（dBm）
    /// </summary>
    public double ReadPower { get; set; }

    /// <summary>
    /// 写功率（dBm）
    /// </summary>
    public double WritePower { get; set; }

    /// <summary>
    /// 原始数据
    /// </summary>
    public byte[] RawData { get; set; }

    /// <summary>
    /// 获取格式化的字符串
    /// </summary>
    public override string ToString()
    {
        // The form the demo's expected lines use: a record 01 FD 44 08 34 prints as
        // 天线1: 读=-7.00dBm, 写=21.00dBm.
        return $"天线{AntennaNumber}: 读={ReadPower:F2}dBm, 写={WritePower:F2}dBm";
    }
}

/// <summary>
/// RF功率数据解析器
/// </summary>
public static class RfPowerParser
{
    /// <summary>
    /// 数据包长度（固定为5字节）
    /// </summary>
    private const int PacketSize = 5;

    /// <summary>
    /// 解析RF功率数据数组
    /// </summary>
    /// <param name="data">原始字节数组</param>
    /// <returns>解析后的功率数据列表</returns>
    public static List<RfPowerData> ParseRfPowerData(byte[] data)
    {
        // Null and empty input both give an empty list rather than an error; the batch parser
        // relies on this when one of its arrays is null.
        if (data == null || data.Length == 0)
            return new List<RfPowerData>();

        // 检查数据长度是否为5的倍数
        if (data.Length % PacketSize != 0)
            throw new ArgumentException($"数据长度必须是{PacketSize}的倍数，实际长度: {data.Length}");

        var results = new List<RfPowerData>();

        // 解析每个5字节包
        int packetCount = data.Length / PacketSize;
        // Records are decoded in input order, so result index i comes from bytes 5i to 5i+4; e.g.
        // 10 bytes give two records read from offsets 0 and 5.
        for (int i = 0; i < packetCount; i++)
        {
            int startIndex = i * PacketSize;
            // Each record gets its own 5-byte copy, so a result's RawData does not share storage
            // with the caller's array, and later edits to the input leave parsed records
            // unchanged.
            byte[] packet = new byte[PacketSize];
            Array.Copy(data, startIndex, packet, 0, PacketSize);

            var powerData = ParseSinglePacket(packet);
            results.Add(powerData);
        }

        return results;
    }

    /// <summary>
    /// 解析单个5字节数据包
    /// </summary>
    /// <param name="packet">5字节数据包</param>
    /// <returns>解析后的功率数据</returns>
    private static RfPowerData ParseSinglePacket(byte[] packet)
    {
        // From ParseRfPowerData the packet is always a fresh 5-byte copy, so this guard only
        // matters for other callers.
        if (packet == null || packet.Length != PacketSize)
            throw new ArgumentException($"数据包必须为{PacketSize}字节");

        // 天线号（1字节）
        int antennaNum = packet[0];

        // 读功率（2字节，补码，2位小数）
        short readPowerRaw = BytesToInt16(packet, 1);
        // Dividing by 100.0 rather than 100 keeps the two decimal places: raw -700 becomes -7.00
        // dBm and raw 2100 becomes 21.00 dBm.
        double readPower = readPowerRaw / 100.0;

        // 写功率（2字节，补码，2位小数）
        short writePowerRaw = BytesToInt16(packet, 3);
        double writePower = writePowerRaw / 100.0;

        // RawData keeps the very array passed in, which from the public parser is already a
        // private copy.
        return new RfPowerData
        {
            AntennaNumber = antennaNum,
            ReadPower = readPower,
            WritePower = writePower,
            RawData = packet
        };
    }

    /// <summary>
    /// 将字节数组转换为有符号16位整数（补码）
    /// </summary>
    /// <param name="data">字节数组</param>
    /// <param name="startIndex">起始索引</param>
    /// <returns>有符号16位整数</returns>
    private static short BytesToInt16(byte[] data, int startIndex)
    {
        // 手动构建有符号整数
        ushort value = (ushort)((data[startIndex] << 8) | data[startIndex + 1]);
        // The byte at startIndex is the high byte. Casting the ushort to short reinterprets its
        // bit pattern, so 0xFD44 (64836) becomes -700 and 0xFF9C becomes -100, while values up to
        // 0x7FFF stay positive.
        return (short)value;
    }

    /// <summary>
    /// 使用Span的高性能版本（适合大数据量）
    /// </summary>
    public static List<RfPowerData> ParseRfPowerDataSpan(byte[] data)
    {
        // Same contract as ParseRfPowerData(byte[]): null or empty gives an empty list, and a
        // length not divisible by 5 throws ArgumentException before any record is decoded.
        if (data == null || data.Length == 0)
            return new List<RfPowerData>();

        if (data.Length % PacketSize != 0)
            throw new ArgumentException($"数据长度必须是{PacketSize}的倍数，实际长度: {data.Length}");

        var results = new List<RfPowerData>();

        // 使用Span避免内存拷贝
        ReadOnlySpan<byte> span = data.AsSpan();

        // i advances by whole records, and the length check above guarantees that Slice(i, 5)
        // never runs past the end.
        for (int i = 0; i < span.Length; i += PacketSize)
        {
            // Slicing only makes a view of the input; the one copy per record happens later, in
            // ParseSinglePacketSpan via ToArray.
            ReadOnlySpan<byte> packet = span.Slice(i, PacketSize);
            var powerData = ParseSinglePacketSpan(packet);
            results.Add(powerData);
        }

        return results;
    }

    /// <summary>
    /// 使用Span解析单个5字节数据包
    /// </summary>
    private static RfPowerData ParseSinglePacketSpan(ReadOnlySpan<byte> packet)
    {
        if (packet.Length != PacketSize)
            throw new ArgumentException($"数据包必须为{PacketSize}字节");

        // 天线号
        int antennaNum = packet[0];

        // 读功率（补码，2位小数）
        short readPowerRaw = (short)((packet[1] << 8) | packet[2]);
        // The int expression (hi << 8) | lo is at most 0xFFFF, and the cast to short keeps its low
        // 16 bits. That gives the same two's-complement result as BytesToInt16, e.g. 0x0578 → 1400
        // → 14.00.
        double readPower = readPowerRaw / 100.0;

        // 写功率（补码，2位小数）
        short writePowerRaw = (short)((packet[3] << 8) | packet[4]);
        double writePower = writePowerRaw / 100.0;

        // ToArray copies the slice, so each record owns its bytes even though the loop worked on a
        // view of the caller's array.
        return new RfPowerData
        {
            AntennaNumber = antennaNum,
            ReadPower = readPower,
            WritePower = writePower,
            RawData = packet.ToArray()
        };
    }

    /// <summary>
    /// 解析单个字符串（十六进制）
    /// </summary>
    /// <param name="hexString">十六进制字符串，如"01FD44083405012C0578"</param>
    /// <returns>解析后的功率数据列表</returns>
    public static List<RfPowerData> ParseRfPowerData(string hexString)
    {
        // Null, empty or whitespace-only text gives an empty list without reaching the hex
        // conversion.
        if (string.IsNullOrWhiteSpace(hexString))
            return new List<RfPowerData>();

        // 去除空格、连字符和冒号
        hexString = hexString.Replace(" ", "").Replace("-", "").Replace(":", "");

        // 转换为字节数组
        byte[] data = HexStringToByteArray(hexString);

        // After stripping, "01 FD 44", "01-FD-44" (the BitConverter.ToString form Main prints) and
        // "01:FD:44" all become "01FD44". The byte-array parser then enforces the 5-byte record
        // rule, so 10 hex digits pass while 8 throw.
        return ParseRfPowerData(data);
    }

    /// <summary>
    /// 将十六进制字符串转换为字节数组
    /// </summary>
    private static byte[] HexStringToByteArray(string hex)
    {
        // An odd digit count cannot form whole bytes and throws. Characters that are not hex
        // digits are rejected by Convert.ToByte with a FormatException.
        if (hex.Length % 2 != 0)
            throw new ArgumentException("十六进制字符串长度必须是偶数");

        byte[] data = new byte[hex.Length / 2];
        for (int i = 0; i < data.Length; i++)
        {
            // Byte i comes from characters 2i and 2i+1, e.g. "FD" → 253.
            string byteValue = hex.Substring(i * 2, 2);
            data[i] = Convert.ToByte(byteValue, 16);
        }
        return data;
    }

    /// <summary>
    /// 批量解析多个字节数组
    /// </summary>
    public static List<RfPowerData> ParseMultipleRfPowerData(params byte[][] dataArrays)
    {
        var results = new List<RfPowerData>();

        // Each array is parsed on its own. One that throws, such as a 7-byte array, is reported on
        // the console and skipped, while records already gathered and those from later arrays are
        // kept.
        foreach (var data in dataArrays)
        {
            try
            {
                var parsed = ParseRfPowerData(data);
                results.AddRange(parsed);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解析失败: {ex.Message}");
            }
        }

        return results;
    }
}

/// <summary>
/// 测试用例
/// </summary>
public class Program
{
    /// <summary>
    /// PrintResults goes through RfPowerData.ToString, so the console shows each record's antenna
    /// and decoded powers.
    /// </summary>
    public static void Main()
    {
        Console.WriteLine("RF功率数据解析示例");
        Console.WriteLine("==========================================");

        // 示例数据包1: 天线号1: 读=-7.00dBm, 写=21.00dBm
        var packet1 = new byte[] { 0x01, 0xFD, 0x44, 0x08, 0x34 };

        // 示例数据包2: 天线号5: 读=3.00dBm, 写=14.00dBm  
        var packet2 = new byte[] { 0x05, 0x01, 0x2C, 0x05, 0x78 };

        // 合并两个数据包
        var combinedData = packet1.Concat(packet2).ToArray();

        // BitConverter.ToString prints hyphen-separated bytes, a form the hex-string parser
        // accepts once the hyphens are removed.
        Console.WriteLine($"\n输入数据: {BitConverter.ToString(combinedData)}");

        // 测试方法1：使用标准方法解析
        Console.WriteLine("\n--- 方法1: 标准解析 ---");
        // Methods 1 to 4 decode the same ten bytes, so each should list two records: antenna 1
        // (-7.00/21.00) and antenna 5 (3.00/14.00).
        var results = RfPowerParser.ParseRfPowerData(combinedData);
        PrintResults(results);

        // 测试方法2：使用Span高性能方法
        Console.WriteLine("\n--- 方法2: Span高性能解析 ---");
        var results2 = RfPowerParser.ParseRfPowerDataSpan(combinedData);
        PrintResults(results2);

        // 测试方法3：使用十六进制字符串解析
        Console.WriteLine("\n--- 方法3: 十六进制字符串解析 ---");
        string hexString = "01FD44083405012C0578";
        var results3 = RfPowerParser.ParseRfPowerData(hexString);
        PrintResults(results3);

        // 测试方法4：带空格的十六进制字符串
        Console.WriteLine("\n--- 方法4: 带空格的十六进制字符串 ---");
        string hexStringWithSpace = "01 FD 44 08 34 05 01 2C 05 78";
        var results4 = RfPowerParser.ParseRfPowerData(hexStringWithSpace);
        PrintResults(results4);

        // 测试批量解析
        Console.WriteLine("\n--- 批量解析示例 ---");
        // 0xFF9C is -100 in two's complement and 0x03E8 is 1000, which after dividing by 100 give
        // the values noted here.
        var packet3 = new byte[] { 0x02, 0xFF, 0x9C, 0x03, 0xE8 };  // 天线号2: 读=-1.00dBm, 写=10.00dBm
        var packet4 = new byte[] { 0x03, 0x00, 0x00, 0x00, 0x64 };  // 天线号3: 读=0.00dBm, 写=1.00dBm

        // Four valid 5-byte arrays give four records in argument order, with packet1 and packet2
        // appearing again here.
        var allResults = RfPowerParser.ParseMultipleRfPowerData(packet1, packet2, packet3, packet4);
        PrintResults(allResults);

        // 验证具体示例
        Console.WriteLine("\n--- 验证示例 ---");
        ValidateExamples();
    }

    static void PrintResults(List<RfPowerData> results)
    {
        // A null list and an empty list both print the no-data message.
        if (results == null || results.Count == 0)
        {
            Console.WriteLine("没有解析到数据");
            return;
        }

        Console.WriteLine($"解析到 {results.Count} 个数据包:");
        foreach (var data in results)
        {
            Console.WriteLine($"  {data}");
        }
    }

    static void ValidateExamples()
    {
        // 验证示例1
        Console.WriteLine("验证已知示例:");

        var packet1 = new byte[] { 0x01, 0xFD, 0x44, 0x08, 0x34 };
        var result1 = RfPowerParser.ParseRfPowerData(packet1).First();

        Console.WriteLine($"示例1: {result1}");
        Console.WriteLine($"  预期: 天线1: 读=-7.00dBm, 写=21.00dBm");
        // Exact double equality holds because -700/100.0 and 2100/100.0 produce exactly -7.0 and
        // 21.0.
        Console.WriteLine($"  验证: {(result1.ReadPower == -7.0 && result1.WritePower == 21.0 ? "通过" : "失败")}");

        // 验证示例2
        var packet2 = new byte[] { 0x05, 0x01, 0x2C, 0x05, 0x78 };
        var result2 = RfPowerParser.ParseRfPowerData(packet2).First();

        Console.WriteLine($"\n示例2: {result2}");
        Console.WriteLine($"  预期: 天线5: 读=3.00dBm, 写=14.00dBm");
        Console.WriteLine($"  验证: {(result2.ReadPower == 3.0 && result2.WritePower == 14.0 ? "通过" : "失败")}");

        // 额外验证：补码计算（0xFF9C = -100）
        Console.WriteLine("\n验证补码负数:");
        // Expected output is antenna 1 with read -1.00 dBm and write 0.00 dBm; this case is
        // printed only, with no pass/fail check.
        var packet3 = new byte[] { 0x01, 0xFF, 0x9C, 0x00, 0x00 };
        var result3 = RfPowerParser.ParseRfPowerData(packet3).First();
        Console.WriteLine($"负值示例: {result3}");
    }
}
