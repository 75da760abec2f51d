/*
 * Builds and parses frames laid out as 0xAA, address, a two-byte big-endian total length, command,
 * data, an XOR checksum and then 0x0D 0x0A, over either a SerialPort or a Socket. PacketToArray
 * builds outgoing frames. ReadPacket polls the port into a fixed 4096-byte buffer and calls
 * TryParseFromBuffer on each pass. TryParseFromBuffer finds a header and checks the length, tail
 * and checksum, then hands a good frame to ExtractPacketData. ShiftBuffer discards rejected
 * headers and consumed frames so that the unread bytes always start at index 0.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;

namespace CommTcpLib;

/// <summary>
/// 主动式协议解析器
/// </summary>
public class ActiveProtocolParser : IProtocolParser, IDisposable
{
    SerialPort _serialPort; // 添加串口对象类型
    private Socket clientSocket;
    /// <summary>
    /// Holds the received bytes in indexes 0 to _bufferPos-1, and its size also caps the frame
    /// length that parsing accepts.
    /// </summary>
    byte[] _buffer = new byte[4096]; // 数据缓冲区
    int _bufferPos = 0; // 当前缓冲区位置
    object _syncLock = new object(); // 同步锁
    bool _disposed = false;
    const byte HEADER = 0xAA;
    const byte END1 = 0x0D;
    const byte END2 = 0x0A;
    /// <summary>
    /// Every branch in this class treats any value other than 0 as TCP.
    /// </summary>
    int _protocolType; // 0 = SerialPort, 1 = TCP/IP
    /// <summary>
    /// The port object is cast to the type that protocolType selects, so a mismatch throws
    /// InvalidCastException here.
    /// </summary>
    public ActiveProtocolParser(object port, int protocolType)
    {
        _protocolType = protocolType;
        if (_protocolType == 0)
        {
            _serialPort = (SerialPort)port;
            // These 100 ms timeouts bound each Read in ReadDataToBuffer, where a TimeoutException
            // is swallowed.
            _serialPort.ReadTimeout = 100;
            _serialPort.WriteTimeout = 100;
        }
        else
        {
            clientSocket = (Socket)port;
        }
    }
    /// <summary>
    /// 将数据包对象转换为字节数组
    /// </summary>
    /// <param name="packet">要转换的数据包对象</param>
    /// <returns>表示完整数据包的字节数组</returns>
    public byte[] PacketToArray(Packet packet)
    {
        // 构建字节数组
        var result = new System.Collections.Generic.List<byte>();
        result.Add(HEADER);                     // 1. 包头

        result.Add(packet.Addr);               // 2. 地址域
        // With no data the total is 8: address 0x01 and command 0x10 give AA 01 00 08 10 crc 0D
        // 0A.
        int frameTotalLength =                  // 3. 帧总字节数 (包头到包尾)
            1 + 1 + 2 + 1 + packet.DataLength + 1 + 2;

        result.Add((byte)(frameTotalLength >> 8 & 0xFF));  // 高8位
        result.Add((byte)(frameTotalLength & 0xFF));       // 低8位

        result.Add(packet.Cmd);                 // 4. 命令字 (1字节)
                                                // 5. 数据域 (可变)
        if (packet.Data != null && packet.DataLength > 0)
        {
            result.AddRange(packet.Data);
        }

        // The checksum is copied from the packet, not computed here, while TryParseFromBuffer
        // expects the XOR of the address, both length bytes, the command and the data.
        result.Add(packet.CRC);                 // 6. 检验和

        result.Add(END1);                       // 7. 包尾 (0x0D)
        result.Add(END2);                       // 8. 包尾 (0x0A)

        return result.ToArray();
    }
    /// <summary>
    /// 读取一个完整的数据包
    /// </summary>
    /// <param name="timeoutMs">超时时间（毫秒）</param>
    /// <param name="packet">解析后的数据包对象（输出参数）</param>
    /// <returns>是否成功读取完整包</returns>
    public bool ReadPacket(int timeoutMs, out Packet packet)
    {
        packet = null;
        // The lock is held for the whole wait, so Clear, Close or Dispose on another thread blocks
        // until this call returns.
        lock (_syncLock)
        {
            if (_protocolType == 0)
            {
                // The serial path returns false at once if the parser is disposed or the port is
                // closed, while the socket path checks only for null.
                if (_disposed || !_serialPort.IsOpen) return false;
            }
            else
            {
                // 对于网络协议，确保 clientSocket 已定义
                if (clientSocket == null) return false;
            }
            // If timeoutMs is zero or negative the loop never runs, and even a complete frame
            // already buffered is not returned. Each idle poll sleeps 50 ms, so the call can
            // overrun timeoutMs by about that much.
            var startTime = DateTime.Now;
            while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMs)
            {
                // 1. 尝试从现有缓冲区解析
                if (TryParseFromBuffer(out packet)) { return true; }
                // 2. 缓冲区无数据，尝试从串口读取新数据
                ReadDataToBuffer(50); // 每次最多尝试读50ms
                // 3. 继续循环前短暂休眠
                System.Threading.Thread.Sleep(1);
            }
        }
        return false; // 超时
    }
    private bool TryParseFromBuffer(out Packet packet)
    {
        byte[] dataRange = null;      // 提取出的纯数据部分
        int dataLength = 0;           // 数据域长度
        // 检查缓冲区是否有足够数据解析一个最小包
        // 最小包: AA + 地址1 + 帧长度2 + 命令1 + 数据0 + 检验1 + 0D0A = 8字节

        while (_bufferPos >= 7) // 7个字节可以解析出1个最短指令包
        {
            // Bytes before the header stay in the buffer until a later shift removes them along
            // with the frame or the rejected header.
            int startIndex = FindHeader(); // 查找包头 AA
            if (startIndex == -1) // 没有包头
            {
                // With no 0xAA anywhere, every buffered byte is unusable and all are dropped.
                _bufferPos = 0;
                break;
            }
            // Both length bytes, at startIndex+2 and +3, must be present before the length can be
            // read.
            if (startIndex + 4 > _bufferPos)
            {
                break;
            }
            // High byte first, matching PacketToArray.
            int frameTotalLength = (_buffer[startIndex + 3] | (_buffer[startIndex + 2] << 8));

            // 帧长度超出范围（小于最小包长或大于缓冲区），丢弃一个字节找下一个可能的帧头
            if (frameTotalLength < 8 || frameTotalLength > _buffer.Length)
            {
                // Drops every byte up to and including this header, so FindHeader next finds a
                // later 0xAA.
                ShiftBuffer(startIndex + 1);
                continue;
            }

            // 验证完整包是否已收到
            if (startIndex + frameTotalLength > _bufferPos)
            {
                // The header is kept in place so the check repeats once more bytes arrive.
                break; // 数据包不完整，等待更多数据
            }

            // 接收到完整数据包时检查帧尾
            int endPosition = startIndex + frameTotalLength - 1;
            // The last two positions that the length field covers must hold 0x0D and then 0x0A.
            if (_buffer[endPosition] != END2 || !(_buffer[endPosition - 1] == END1))
            {
                // 帧尾错误，丢弃一个字节找下一个可能的帧头
                ShiftBuffer(startIndex + 1);
                continue; // 继续循环查找下一个帧头
            }

            // 计算并验证校验和
            int checkStart = startIndex + 1;
            int checkEnd = endPosition - 2;
            // The XOR runs from the address up to, but not including, the checksum byte: for AA 01
            // 00 08 10 19 0D 0A it gives 01^00^08^10 = 0x19, and the frame passes.
            byte calculatedCRC = CalculateCheck(_buffer, checkStart, checkEnd - checkStart);
            byte receivedCRC = _buffer[endPosition - 2];

            if (calculatedCRC != receivedCRC)
            {
                // 检验错误，丢弃一个字节找下一个可能的帧头
                ShiftBuffer(startIndex + 1);
                continue;
            }
            // Read before extraction, which shifts the next frame into this place.
            byte addr = _buffer[startIndex + 1], cmd = _buffer[startIndex + 4];
            // 提取数据部分
            bool extractionResult = ExtractPacketData(startIndex, frameTotalLength, out dataRange, out dataLength);
            if (extractionResult)
            {
                // 成功解析出一个完整的包
                packet = new Packet
                {
                    Addr = addr,
                    Cmd = cmd,
                    Data = dataRange,
                    DataLength = dataLength,
                    CRC = calculatedCRC,
                    IsValid = true,
                    ReceiveTime = DateTime.Now
                };
            }
            else
            {
                packet = null;
            }
            // Only one packet is returned per call, and any further frames stay buffered for the
            // next ReadPacket.
            return extractionResult;
        }
        packet = null;
        return false;
    }// 成功解析数据包后，用这个方法提取数据和清理缓冲区
    private bool ExtractPacketData(int startIndex, int frameLength, out byte[] data, out int dataLength)
    {
        data = null;
        dataLength = 0;
        try
        {
            // 计算数据域长度
            // 总长 - 包头1 - 地址1 - 帧长度2 - 命令1 - 校验和1 - 包尾2 = 数据域长度
            int dataFieldLength = frameLength - 8; // 1+1+2+1+1+2=8
            if (dataFieldLength < 0)
            {
                ShiftBuffer(startIndex + 1);
                return false;
            }

            // 数据域起始位置：包头(1) + 地址(1) + 帧长度(2) + 命令(1) = 固定偏移5
            int dataStart = startIndex + 5;

            // A frame of length 8 yields an empty, non-null Data array.
            data = new byte[dataFieldLength];
            Buffer.BlockCopy(_buffer, dataStart, data, 0, dataFieldLength);
            dataLength = dataFieldLength;

            // 清理缓冲区：移除已解析的包
            int bytesToRemove = frameLength; // 帧总长已包含包尾0D0A
            // Removes the frame and any stray bytes before its header in one shift.
            ShiftBuffer(startIndex + bytesToRemove);
            return true;
        }
        catch
        {
            ShiftBuffer(startIndex + 1);
            return false;
        }
    }
    // 从串口或网络读取数据到缓冲区
    private void ReadDataToBuffer(int timeoutMs)
    {
        try
        {
            if (_protocolType == 0)
            {
                if (_serialPort.BytesToRead > 0)
                {
                    // Reads are capped by the free buffer space, so a full buffer reads nothing
                    // and the loop only retries parsing.
                    int bytesToRead = Math.Min(_serialPort.BytesToRead, _buffer.Length - _bufferPos);
                    if (bytesToRead > 0)
                    {
                        // SerialPort 的 Read 默认没有超时，我们设置了请求
                        byte[] tempBuffer = new byte[bytesToRead];
                        int actualBytesRead = _serialPort.Read(tempBuffer, 0, bytesToRead);

                        System.Buffer.BlockCopy(tempBuffer, 0, _buffer, _bufferPos, actualBytesRead);
                        _bufferPos += actualBytesRead;
                    }
                }
                else
                {
                    // 无数据可用时，短暂休眠避免CPU空转
                    if (timeoutMs > 0) { System.Threading.Thread.Sleep(timeoutMs); }
                }
            }
            else
            {
                if (clientSocket != null && clientSocket.Available > 0)
                {
                    int bytesToRead = Math.Min(clientSocket.Available, _buffer.Length - _bufferPos);
                    if (bytesToRead > 0)
                    {
                        byte[] tempBuffer = new byte[bytesToRead];
                        int actualBytesRead = clientSocket.Receive(tempBuffer, 0, bytesToRead, SocketFlags.None);

                        System.Buffer.BlockCopy(tempBuffer, 0, _buffer, _bufferPos, actualBytesRead);
                        _bufferPos += actualBytesRead;
                    }
                }
                else
                {
                    // 无数据可用时，短暂休眠避免CPU空转
                    if (timeoutMs > 0) { System.Threading.Thread.Sleep(timeoutMs); }
                }
            }
        }
        catch (TimeoutException)
        {
            // 读取超时，这是正常的，继续循环尝试
        }
        catch (Exception ex)
        {
            // 其他异常，记录日志并继续
            Console.WriteLine($"读取串口数据时发生错误: {ex.Message}");
        }
    }
    // 辅助方法：查找包头(0xAA)的位置
    private int FindHeader()
    {
        // Scanning starts at index 0 each time, since rejected headers are shifted out before the
        // next search.
        for (int i = 0; i <= _bufferPos - 1; i++)
        {
            if (_buffer[i] == HEADER) return i;
        }
        return -1;
    }

    // 辅助方法：计算校验和 CRC
    private byte CalculateCheck(byte[] buffer, int start, int length)
    {
        // A zero or negative length gives 0x00, and otherwise the result is the XOR of every byte
        // in the range.
        if (length <= 0) return 0x00;
        byte crc = buffer[start];
        for (int i = 1; i < length; i++)
        {
            crc ^= buffer[start + i];
        }

        return crc;
    }
    // 辅助方法：移除缓冲区前面指定数量的字节
    private void ShiftBuffer(int startIndex)
    {
        // Removing as many bytes as are held, or more, simply empties the buffer.
        if (startIndex >= _bufferPos)
        {
            _bufferPos = 0;
            return;
        }

        // With _bufferPos 10 and startIndex 3, bytes 3 to 9 move to 0 to 6 and _bufferPos becomes
        // 7.
        int newLength = _bufferPos - startIndex;
        // 将剩余数据向前移动
        System.Buffer.BlockCopy(_buffer, startIndex, _buffer, 0, newLength);
        _bufferPos = newLength;
    }
    /// <summary>清空缓冲区</summary>
    public void Clear()
    {
        lock (_syncLock)
        {

            _bufferPos = 0;
            // Only the serial driver's input is discarded, so bytes waiting in a socket are read
            // by the next ReadPacket.
            if (_protocolType == 0 && _serialPort.IsOpen)
            {
                _serialPort.DiscardInBuffer(); // 清空串口读缓冲区
            }
        }
    }

    /// <summary>关闭连接的方法</summary>
    public void Close()
    {
        // Close only clears the buffers and does not close the serial port or the socket.
        Clear();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                Close();
                // The socket is not disposed here, only the serial port.
                if (_protocolType == 0) // 只有串口需要释放
                {
                    _serialPort.Dispose();
                }
            }
            _disposed = true;
        }
    }

    ~ActiveProtocolParser()
    {
        // The finalizer path only marks the object disposed and touches no managed objects.
        Dispose(false);
    }
}
