/*
 * Encodes RfPowerData into the 5-byte record format that RfPowerParser reads. The antenna number
 * becomes one byte, and read and write power are each multiplied by 100, rounded and written as
 * big-endian two's-complement 16-bit values. Single-record and batch serializers come in
 * array-building and span-writing forms, and each one throws ArgumentOutOfRangeException for
 * out-of-range fields instead of returning bytes. Hex-string helpers format the output for
 * debugging. Extension methods wrap the single-record path and slice byte arrays into fixed-size
 * pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// RF功率数据序列化器
/// </summary>
public static class RfPowerSerializer
{
    /// <summary>
    /// 数据包长度（固定为5字节）
    /// </summary>
    private const int PacketSize = 5;

    /// <summary>
    /// 序列化单个RfPowerData对象为5字节数组
    /// </summary>
    /// <param name="data">要序列化的RF功率数据对象</param>
    /// <returns>5字节的二进制数组</returns>
    /// <exception cref="ArgumentNullException">当data为null时抛出</exception>
    /// <exception cref="ArgumentOutOfRangeException">当天线号或功率值超出范围时抛出</exception>
    public static byte[] SerializeSinglePacket(RfPowerData data)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        // 验证数据范围
        if (data.AntennaNumber < 0 || data.AntennaNumber > 255)
            throw new ArgumentOutOfRangeException(nameof(data.AntennaNumber), "天线号必须在0-255范围内");

        // -327.68 and 327.67 are -32768/100 and 32767/100, the limits of a short after scaling by
        // 100; anything outside them would not fit in the two power bytes.
        if (data.ReadPower < -327.68 || data.ReadPower > 327.67)
            throw new ArgumentOutOfRangeException(nameof(data.ReadPower), "读功率必须在-327.68到327.67dBm范围内");

        if (data.WritePower < -327.68 || data.WritePower > 327.67)
            throw new ArgumentOutOfRangeException(nameof(data.WritePower), "写功率必须在-327.68到327.67dBm范围内");

        // 创建5字节数组
        byte[] packet = new byte[PacketSize];

        // 1. 天线号（1字节）
        packet[0] = (byte)data.AntennaNumber;

        // 2. 读功率（2字节，补码，2位小数）
        // 转换为整数（乘以100保留2位小数）
        short readPowerRaw = (short)Math.Round(data.ReadPower * 100);
        // 使用补码表示（有符号整数）
        Int16ToBytes(readPowerRaw, packet, 1);

        // 3. 写功率（2字节，补码，2位小数）
        short writePowerRaw = (short)Math.Round(data.WritePower * 100);
        // Math.Round uses banker's rounding by default, so a midpoint such as 0.125 dBm (12.5)
        // stores 12 and parses back as 0.12. Values with more than two decimals lose precision,
        // e.g. 3.456 → 346 → 3.46.
        Int16ToBytes(writePowerRaw, packet, 3);

        // Round trip: antenna 1 with -7.0 and 21.0 yields 01 FD 44 08 34, the demo's first sample
        // record.
        return packet;
    }

    /// <summary>
    /// 批量序列化多个RfPowerData对象为二进制数据
    /// </summary>
    /// <param name="dataList">RF功率数据对象列表</param>
    /// <returns>合并后的二进制数组（长度 = 数量 × 5），dataList为null时返回空数组</returns>
    public static byte[] SerializeRfPowerData(IEnumerable<RfPowerData> dataList)
    {
        // A null sequence gives an empty array, and an empty sequence also ends up as an empty
        // array through the loop below.
        if (dataList == null)
            return new byte[0];

        // 使用列表来合并多个数据包
        List<byte> allBytes = new List<byte>();

        // Records are appended in enumeration order, so the output is 5 × count bytes and the
        // parser returns them in the same order.
        foreach (var data in dataList)
        {
            try
            {
                // 序列化单个数据包
                byte[] packet = SerializeSinglePacket(data);
                // 添加到总数据中
                allBytes.AddRange(packet);
            }
            catch (Exception ex)
            {
                // 记录一个包的序列化失败
                Console.WriteLine($"序列化失败（天线{data?.AntennaNumber}）：{ex.Message}");
                // The bare throw keeps the original exception and stack trace, and since it
                // propagates, no partial byte array is returned. A null element arrives here as
                // ArgumentNullException, and the log line shows an empty antenna number.
                throw; // 重新抛出异常使调用者知道
            }
        }

        // 转换为字节数组
        return allBytes.ToArray();
    }

    /// <summary>
    /// 将有符号16位整数转换为2字节数组（补码，大端序）
    /// </summary>
    /// <param name="value">有符号整数值</param>
    /// <param name="buffer">目标缓冲区</param>
    /// <param name="startIndex">起始索引</param>
    private static void Int16ToBytes(short value, byte[] buffer, int startIndex)
    {
        if (buffer == null)
            throw new ArgumentNullException(nameof(buffer));

        // Two bytes are written, so both startIndex and startIndex + 1 must lie inside the buffer;
        // in a 5-byte packet that allows start indices 0 to 3.
        if (startIndex < 0 || startIndex + 1 >= buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(startIndex));

        // 将short转换为无符号ushort以进行位操作
        ushort unsignedValue = unchecked((ushort)value);

        // 大端序：高位字节在前，低位字节在后
        buffer[startIndex] = (byte)((unsignedValue >> 8) & 0xFF);       // 高8位
        // For -700 the unchecked cast gives 64836 (0xFD44); shifting right by 8 gives the high
        // byte 0xFD and masking gives the low byte 0x44.
        buffer[startIndex + 1] = (byte)(unsignedValue & 0xFF);         // 低8位
    }


    /// <summary>
    /// 使用Span序列化单个对象为5字节数组
    /// </summary>
    public static byte[] SerializeSinglePacketSpan(RfPowerData data)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        // 使用Span避免内存拷贝
        byte[] packet = new byte[PacketSize];
        // The span is a view onto packet, so writes through span land in the returned array; if
        // validation fails, the allocated array is simply discarded.
        Span<byte> span = packet.AsSpan();

        // 验证数据范围
        ValidateData(data);

        // 1. 天线号
        span[0] = (byte)data.AntennaNumber;

        // 2. 读功率（补码形式）
        short readPowerRaw = (short)Math.Round(data.ReadPower * 100);
        // Shifting a short promotes it to int with sign extension, so -700 >> 8 is -3, and the &
        // 0xFF mask turns that into 0xFD. That matches Int16ToBytes without its ushort step.
        span[1] = (byte)((readPowerRaw >> 8) & 0xFF);
        span[2] = (byte)(readPowerRaw & 0xFF);

        // 3. 写功率（补码形式）
        short writePowerRaw = (short)Math.Round(data.WritePower * 100);
        span[3] = (byte)((writePowerRaw >> 8) & 0xFF);
        span[4] = (byte)(writePowerRaw & 0xFF);

        return packet;
    }

    /// <summary>
    /// 使用Span的高性能批量序列化
    /// </summary>
    public static byte[] SerializeRfPowerDataSpan(IList<RfPowerData> dataList)
    {
        // IList supplies Count and indexing, so the output can be sized once as Count × 5. A null
        // or empty list gives an empty array.
        if (dataList == null || dataList.Count == 0)
            return new byte[0];

        // 预先计算总大小
        byte[] result = new byte[dataList.Count * PacketSize];
        Span<byte> resultSpan = result.AsSpan();

        // 逐个序列化数据包
        for (int i = 0; i < dataList.Count; i++)
        {
            var data = dataList[i];
            // Validation runs per item inside the loop, so an invalid item throws after earlier
            // records are already written. The exception propagates without logging, and the
            // partly filled array is not returned.
            ValidateData(data);

            // 计算当前数据包在结果中的起始位置
            int offset = i * PacketSize;
            // offset is 5i, so e.g. the third record fills bytes 10 to 14.
            Span<byte> packetSpan = resultSpan.Slice(offset, PacketSize);

            // 写入各个字段
            packetSpan[0] = (byte)data.AntennaNumber;

            short readPowerRaw = (short)Math.Round(data.ReadPower * 100);
            packetSpan[1] = (byte)((readPowerRaw >> 8) & 0xFF);
            packetSpan[2] = (byte)(readPowerRaw & 0xFF);

            short writePowerRaw = (short)Math.Round(data.WritePower * 100);
            packetSpan[3] = (byte)((writePowerRaw >> 8) & 0xFF);
            packetSpan[4] = (byte)(writePowerRaw & 0xFF);
        }

        return result;
    }

    /// <summary>
    /// 验证数据有效性
    /// </summary>
    private static void ValidateData(RfPowerData data)
    {
        // Same limits as the inline checks in SerializeSinglePacket, but each message also carries
        // the offending value.
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        if (data.AntennaNumber < 0 || data.AntennaNumber > 255)
            throw new ArgumentOutOfRangeException(nameof(data.AntennaNumber), $"天线号必须在0-255范围内，当前值: {data.AntennaNumber}");

        if (data.ReadPower < -327.68 || data.ReadPower > 327.67)
            throw new ArgumentOutOfRangeException(nameof(data.ReadPower), $"读功率必须在-327.68到327.67dBm范围内，当前值: {data.ReadPower}");

        if (data.WritePower < -327.68 || data.WritePower > 327.67)
            throw new ArgumentOutOfRangeException(nameof(data.WritePower), $"写功率必须在-327.68到327.67dBm范围内，当前值: {data.WritePower}");
    }

    /// <summary>
    /// 将字节数组转换为十六进制字符串（调试用）
    /// </summary>
    public static string ByteArrayToHexString(byte[] data, string separator = " ")
    {
        // Null and empty both give an empty string.
        if (data == null || data.Length == 0)
            return string.Empty;

        // Each byte prints as two uppercase hex digits, e.g. {0x01, 0xFD} → "01 FD". With a space,
        // hyphen, colon or empty separator the text can be fed back to
        // RfPowerParser.ParseRfPowerData(string); other separators are not stripped there.
        return string.Join(separator, data.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// 序列化并返回十六进制字符串（方便调试）
    /// </summary>
    public static string SerializeToHexString(IEnumerable<RfPowerData> dataList, string separator = " ")
    {
        // Inherits SerializeRfPowerData's behaviour: null gives an empty string, and an invalid
        // record is logged and rethrown.
        byte[] bytes = SerializeRfPowerData(dataList);
        return ByteArrayToHexString(bytes, separator);
    }
}

/// <summary>
/// 扩展方法类
/// </summary>
public static class RfPowerDataExtensions
{
    /// <summary>
    /// 将单个RfPowerData对象转换为二进制数据
    /// </summary>
    public static byte[] ToByteArray(this RfPowerData data)
    {
        // Same validation and exceptions as SerializeSinglePacket, including ArgumentNullException
        // when called on a null reference.
        return RfPowerSerializer.SerializeSinglePacket(data);
    }

    /// <summary>
    /// 将单个RfPowerData对象转换为十六进制字符串
    /// </summary>
    public static string ToHexString(this RfPowerData data, string separator = " ")
    {
        // e.g. antenna 5 with 3.0 and 14.0 gives "05 01 2C 05 78".
        byte[] bytes = data.ToByteArray();
        return RfPowerSerializer.ByteArrayToHexString(bytes, separator);
    }
}

/// <summary>
/// 字节数组扩展方法
/// </summary>
public static class ByteArrayExtensions
{
    /// <summary>
    /// 从字节数组中提取指定范围的数据
    /// </summary>
    /// <param name="data">原始字节数组</param>
    /// <param name="startIndex">起始索引</param>
    /// <param name="length">提取长度</param>
    /// <returns>提取的子数组</returns>
    public static byte[] Extract(this byte[] data, int startIndex, int length)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        // The start must be an existing index, so any call on an empty array throws here.
        if (startIndex < 0 || startIndex >= data.Length)
            throw new ArgumentOutOfRangeException(nameof(startIndex));

        // A zero length is rejected rather than giving an empty array; startIndex + length may
        // equal data.Length but may not exceed it.
        if (length <= 0 || startIndex + length > data.Length)
            throw new ArgumentOutOfRangeException(nameof(length));

        byte[] result = new byte[length];
        Array.Copy(data, startIndex, result, 0, length);
        return result;
    }

    /// <summary>
    /// 将字节数组按固定长度分割
    /// </summary>
    /// <param name="data">原始字节数组</param>
    /// <param name="chunkSize">每个分块的大小</param>
    /// <returns>分块后的字节数组列表</returns>
    public static List<byte[]> Chunk(this byte[] data, int chunkSize)
    {
        if (data == null)
            return new List<byte[]>();

        var result = new List<byte[]>();
        // The final chunk holds whatever remains, so it can be shorter: 12 bytes with chunkSize 5
        // give chunks of 5, 5 and 2.
        for (int i = 0; i < data.Length; i += chunkSize)
        {
            int remainingLength = data.Length - i;
            int actualChunkSize = Math.Min(chunkSize, remainingLength);

            byte[] chunk = new byte[actualChunkSize];
            Array.Copy(data, i, chunk, 0, actualChunkSize);

            result.Add(chunk);
        }
        return result;
    }

    /// <summary>
    /// 查找RF功率数据包（假设每5字节一个数据包）
    /// </summary>
    /// <param name="data">原始字节数组</param>
    /// <returns>找到的所有5字节数据包</returns>
    public static List<byte[]> FindRfPackets(this byte[] data)
    {
        var packets = new List<byte[]>();

        // Only whole 5-byte groups starting at offset 0 are taken, and their contents are not
        // inspected. 12 bytes give two packets with the last 2 bytes dropped, and fewer than 5
        // bytes give an empty list.
        for (int i = 0; i <= data.Length - 5; i += 5)
        {
            // Extract's range checks pass here because the loop bound keeps i + 5 within the
            // array.
            byte[] packet = data.Extract(i, 5);
            packets.Add(packet);
        }

        return packets;
    }
}
