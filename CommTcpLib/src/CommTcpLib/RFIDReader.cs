/*
 * Drives an RFID reader over a serial port or a TCP socket, chosen by the static com_mode (0 for
 * serial, otherwise TCP). Command methods build a payload and call Function or FunctionNoResp,
 * which frame and send it. Function then waits for a reply whose command byte is the request's
 * plus one, checks it and copies its payload out. Most commands share the static outdata/outlen
 * buffers and read a status byte from the payload. StartMultiFunction starts continuous inventory
 * and a background thread that decodes incoming tag packets for a delegate. Framed commands
 * succeed only after OpenPort or TcpConnect, and only with a non-null callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace CommTcpLib
{
    /// <summary>
    /// RFID读写器通信类
    /// </summary>
    public class RFIDReader
    {
        /// <summary>
        /// 标签数据结构
        /// </summary>
        public class TagData
        {
            /// <summary>
            /// 协议控制字
            /// </summary>
            public ushort PC { get; set; }      // 协议控制字

            /// <summary>
            /// 电子产品代码
            /// </summary>
            public byte[] EPC { get; set; }     // 电子产品代码

            /// <summary>
            /// 接收信号强度指示
            /// </summary>
            public double RSSI { get; set; }     // 接收信号强度指示 ，单位：dBm

            /// <summary>
            /// 天线标识
            /// </summary>
            public byte Antenna { get; set; }    // 天线标识 (1/2/3/4)

            /// <summary>
            /// 频率值
            /// </summary>
            public double? Frequency { get; set; } // 频率值（可选），单位：MHz

            /// <summary>
            /// 相位
            /// </summary>
            public byte? Phase { get; set; }     // 相位（可选）
        }

        /// <summary>
        /// 单步盘点结果结构
        /// </summary>
        public class SingleInventoryResult
        {
            /// <summary>
            /// 错误码
            /// </summary>
            public int ErrorCode { get; set; }

            /// <summary>
            /// 是否找到标签
            /// </summary>
            public bool FoundTag { get; set; }

            /// <summary>
            /// 标签数据
            /// </summary>
            public RFIDReader.TagData Tag { get; set; }
        }

        /// <summary>
        /// 回调委托，用于传递日志信息或进度信息
        /// </summary>
        /// <param name="message"></param>
        public delegate void CallbackDelegate(string message);

        /// <summary>
        /// 用于实时上报读取的标签数据
        /// </summary>
        /// <param name="result"></param>
        public delegate void MultiScanCardDelegate(RFIDReader.SingleInventoryResult result);
        #region 变量
        //接受指令的超时时间
        private const int READ_TIMEOUT = 50;

        //暂用以下两个通用数组，避免在FUNCTION中分配对象而增加内存管理负担
        private static byte[] indata = new byte[256];
        /// <summary>
        /// indata, outdata and outlen are static, so every RFIDReader instance and every thread
        /// shares them. Each command that uses them overwrites the previous reply, so a caller
        /// reads outdata before issuing the next such command. Their 256-byte size bounds the
        /// payload that can be copied out: a longer reply fails with ERR_DATALEN.
        /// </summary>
        private static byte[] outdata = new byte[256];
        private static int outlen = 0;

        //保存常用接收错误代码
        public static int ERR_FAILURE = -1;
        /// <summary>
        /// Negative results of the exchange functions: ERR_COM when the transport is not open,
        /// ERR_TIMEOUT when fewer than 8 bytes arrived or a read timed out, ERR_FORMAT when header,
        /// tail, command byte or checksum don't match, and ERR_DATALEN when the payload doesn't fit
        /// the output buffer. They are static fields rather than constants, so their values can be
        /// changed at run time.
        /// </summary>
        public static int ERR_COM = -2;
        public static int ERR_TIMEOUT = -3;
        public static int ERR_DATACRC = -4;
        public static int ERR_DATALEN = -5;
        public static int ERR_INPARAM = -6;
        public static int ERR_FORMAT = -7;

        //定义main命令常用常量
        public const byte FRAME_CMD_SET_BOOT = 0x30;
        /// <summary>
        /// FRAME_CMD_SET_BOOT is the command EnterIAPStatus sends; the _RSP value follows the reply
        /// rule that a response carries the request's command byte plus one.
        /// </summary>
        public const byte FRAME_CMD_SET_BOOT_RSP = 0x31;

        //回调处理函数句柄
        public static CallbackDelegate call = null;

        //串口通信指针
        private SerialPort port;

        //TCP通信端口
        private System.Net.Sockets.Socket clientSocket;

        //通信模式选择参数
        public static int com_mode = 0;

        //返回数据长度时间
        private Hashtable ht_timeout_set = new Hashtable();
        /// <summary>
        /// Serial replies are polled for up to RevTimeout milliseconds, and TCP receives use
        /// RevTimeout + 200 as the socket's ReceiveTimeout, so a reader that never answers costs
        /// about 1.8 s or 2 s per command.
        /// </summary>
        private int RevTimeout = 1800;

        //读写器地址
        public int device_addr = 0;

        /// <summary>
        /// 搜索波特率标志
        /// </summary>
        public bool search_baud_flag = false;

        //后台扫卡取卡线程
        private Thread backend_scan_thread = null;
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="callbackDelegate">回调处理函数</param>
        public RFIDReader(CallbackDelegate callbackDelegate)
        {
            //设置日志回调
            call = callbackDelegate;

            //初始状态不具备与设备通信的能力，等待打开连接
            if (com_mode == 0)
                port = new SerialPort();
        }
        #endregion

        /// <summary>
        /// 打印日志信息
        /// </summary>
        /// <param name="line">日志字符串</param>
        public void LogPrint(string line)
        {
            // call is static, so the callback given to the most recent constructor receives the
            // log lines of every instance; with no callback the line is dropped.
            if (call != null)
            {
                call(line);
            }
        }

        #region 打开关闭串口
        //**********************************打开和关闭通信端口*********************************************
        /// <summary>
        /// 打开串口
        /// </summary>
        /// <param name="portName">串口名称 如COM1</param>
        /// <param name="baudrate">波特率 常用值 9600 19200 57600 115200</param>
        /// <param name="dataBits">数据位 一般为 8 </param>
        /// <param name="parity">校验位 多数为 Parity.None </param>
        /// <param name="stopBits">停止位 多数为 StopBits.One</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int OpenPort(String portName, int baudrate, byte dataBits, Parity parity, StopBits stopBits)
        {
            // Reuses the existing SerialPort or creates one, applies all settings, then opens it.
            // Any exception from a setter or from Open becomes -1, and the exception details are
            // not passed on.
            try
            {
                if (port == null)
                {
                    port = new SerialPort();
                }
                port.PortName = portName;
                port.BaudRate = baudrate;
                port.DataBits = dataBits;
                port.Parity = parity;
                port.StopBits = stopBits;
                // The 50 ms ReadTimeout applies to every blocking port.Read. SerialFunction reads
                // only when BytesToRead is non-zero, and treats a TimeoutException as a timeout of
                // the whole exchange.
                port.ReadTimeout = READ_TIMEOUT;

                // Opening does not change com_mode; it must already be 0 for the command methods
                // to use this port.
                port.Open();
                return 0;

            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void ClosePort()
        {
            // The SerialPort object is kept after closing, so OpenPort can reopen it with new
            // settings and the scan thread's null check on port does not fire.
            if (port != null && port.IsOpen)
            {
                port.Close();
            }
        }

        /// <summary>
        /// 设置TCP连接方式
        /// </summary>
        /// <param name="host">远端IP地址 如192.168.1.190</param>
        /// <param name="port">远端端口 一般为6000</param>
        /// <returns>成功返回0，失败返回1</returns>
        public int TcpConnect(String host, int port)
        {
            // 创建socket对象
            if (clientSocket == null)
            {
                // The socket is created only while clientSocket is null and is reused otherwise.
                // CloseTcp nulls the field, so the next TcpConnect builds a fresh socket, since a
                // closed Socket cannot connect again.
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            // Connect blocks until the connection is made or throws. Every failure returns 1,
            // unlike the -1 that OpenPort uses for its failures.
            try
            {
                // 连接操作
                clientSocket.Connect(host, port);
                if (clientSocket.Connected)
                    return 0;
                else
                    return 1;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// TCP连接关闭与释放
        /// </summary>
        public void CloseTcp()
        {
            // 关闭与释放操作
            if (clientSocket != null)
            {
                // Close and Dispose release the socket. Nulling the field makes TcpFunction and
                // TcpFunctionNoResp return -1, and makes the scan thread return on its next pass.
                clientSocket.Close();
                clientSocket.Dispose();   //释放资源
                clientSocket = null;
            }
        }
        #endregion

        //*************************************** 打开设置参数 ***************************************
        #region 设备地址BaudRate选择
        /// <summary>
        /// 设置串口波特率
        /// </summary>
        /// <param name="baudIndex">波特率索引</param>
        /// <returns>成功返回0，失败返回负数错误码</returns>
        public int setUARTBaudRate(byte baudIndex)
        {
            // Sends the baud index as a one-byte payload with command 0x66 to device_addr. Only
            // the reader's setting is sent here; the local port keeps its current BaudRate.
            byte[] inDataBuff = new byte[1];
            inDataBuff[0] = baudIndex;
            // For baud index 3 at address 0 the frame is AA 00 00 09 66 03 6C 0D 0A. The length 9
            // counts the whole frame, 8 fixed bytes plus one payload byte, and the checksum is
            // 00^09^66^03 = 0x6C.
            return Function((byte)device_addr, 0x66, inDataBuff, 1, outdata, ref outlen);
        }
        #endregion

        /// <summary>
        /// 计算CRC校验码
        /// </summary>
        /// <param name="data">数据缓冲区</param>
        /// <param name="startPos">起始位置</param>
        /// <param name="endPos">结束位置</param>
        /// <returns>校验码字节</returns>
        private static byte makeCrc(byte[] data, int startPos, int endPos)
        {
            // XORs data[startPos] through data[endPos - 1]; an empty range gives 0. Senders cover
            // the length bytes, the command and the payload, indices 2 to 4 + inLen. Receivers
            // also include the checksum byte itself, so a correct frame XORs to 0 because the
            // checksum cancels the bytes it was built from.
            byte result = 0;
            for (int i = startPos; i < endPos; i++)
            {
                result ^= data[i];
            }
            return result;
        }

        //**********************************读写器管理部分******************************************
        /// <summary>
        /// 进入或退出IAP状态
        /// </summary>
        /// <param name="flag">状态标志：0-正常模式，1-IAP模式，2-退出模式</param>
        /// <returns>返回1</returns>
        public int EnterIAPStatus(byte flag)
        {
            int result = -1;
            int len = 0;
            byte[] buffer = new byte[500];
            byte addr = 0x00;
            byte cmd = FRAME_CMD_SET_BOOT;

            // flag selects the payload: 0 sends 0x00, 1 sends 0x01, 2 sends a fixed four-byte
            // sequence, and any other value sends an empty payload. The frame always goes to
            // address 0, and no reply is awaited.
            if (flag == 0x00)
            {
                //正常模式，用户模式
                buffer[len++] = 0x00;
            }
            else if (flag == 0x01)
            {
                //进入IAP模式
                buffer[len++] = 0x01;
            }
            else if (flag == 0x02)
            {
                //退出IAP模式
                buffer[len++] = 0x91;
                buffer[len++] = 0xFA;
                buffer[len++] = 0x6D;
                buffer[len++] = 0x08;
            }

            FunctionNoResp(addr, cmd, buffer, len);

            // Returns 1 whatever FunctionNoResp returned, so a send failure reaches the caller
            // only through log lines, and only when a callback is set.
            result = 1;

            return result;
        }

        /// <summary>
        /// 获取一个字节的接收数据
        /// </summary>
        /// <param name="ch">接收字节数组</param>
        /// <returns>成功返回true，失败返回false</returns>
        private bool GetOneByteRxDataIAP(byte[] ch)
        {
            // Non-blocking: one byte is read only when the serial port or socket already reports
            // pending data, so an idle line returns false at once instead of waiting for
            // READ_TIMEOUT. Exceptions from the read are swallowed and also give false.
            byte[] recvBuf = new byte[10];
            int recLength = 0;
            try
            {
                if (com_mode == 0)
                {
                    if (port != null && port.IsOpen && port.BytesToRead > 0)
                    {
                        recLength = port.Read(recvBuf, 0, 1);
                    }
                }
                else
                {
                    if (clientSocket != null && clientSocket.Connected && clientSocket.Available > 0)
                    {
                        if ((recLength = clientSocket.Receive(recvBuf, 1, SocketFlags.None)) > 0)
                        {

                        }
                    }
                }
            }
            catch
            {

            }
            if (0 < recLength)
            {
                // Only ch[0] is written, so the caller's array needs at least one element.
                ch[0] = recvBuf[0];
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 等待接收特定字节
        /// </summary>
        /// <param name="DesByte">期望接收的字节</param>
        /// <param name="timeMs">超时时间（毫秒）</param>
        /// <returns>成功返回true，失败返回false</returns>
        public bool IsWaitOneByte(byte DesByte, int timeMs)
        {
            // Polls every 5 ms and consumes pending bytes one at a time. Bytes that don't match
            // DesByte are discarded, not kept for later reads. The deadline is checked after each
            // poll, so timeMs = 100 allows at most about 20 polls before false is returned, and
            // fewer if sleeps overshoot.
            byte[] res = new byte[2];
            DateTime startTime = DateTime.Now;
            bool getFlag;
            while (true)
            {
                Thread.Sleep(5);
                getFlag = GetOneByteRxDataIAP(res);  //从读缓冲中读出一字节
                if (getFlag == true)           //读到1字节
                {
                    if (DesByte == res[0])
                    {
                        return true;
                    }
                }

                if ((DateTime.Now - startTime).TotalMilliseconds >= timeMs)
                {
                    break;
                }
            }
            return false;
        }

        //清空接收缓冲区
        /// <summary>
        /// 清空接收缓冲区
        /// </summary>
        public void ClearReadBuff()
        {
            // Discards whatever is pending on the transport selected by com_mode, so a following
            // reply is not mixed with stale bytes. Bytes that arrive after the loop ends stay in
            // place.
            byte[] Buffer = new byte[500];
            if (com_mode == 0)
            {
                if (port != null && port.IsOpen == true)
                {
                    // Drains at most the 500-byte scratch buffer per read, until nothing is pending.
                    while (port.BytesToRead > 0)
                        port.Read(Buffer, 0, Math.Min(port.BytesToRead, Buffer.Length));
                }
            }
            else
            {
                if (clientSocket != null && clientSocket.Connected == true)
                {
                    while (clientSocket.Available > 0)
                    {
                        // Reads what is available, at most the 500-byte scratch buffer, and
                        // repeats until the socket reports nothing pending.
                        clientSocket.Receive(Buffer, Math.Min(clientSocket.Available, Buffer.Length), SocketFlags.None);
                    }
                }
            }
        }

        /// <summary>
        /// 写入数据到设备
        /// </summary>
        /// <param name="WriteBuf">写入缓冲区</param>
        /// <param name="bytelen">写入字节数</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int WriteDatas(byte[] WriteBuf, int bytelen)
        {
            // Sends raw bytes with no framing or checksum, so any frame must already be complete
            // in WriteBuf. Returns -1 only when the selected transport is not open; exceptions
            // from Write or Send are not caught.
            if (com_mode == 0)
            {
                if (port != null && port.IsOpen == true)
                {
                    port.Write(WriteBuf, 0, bytelen);
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (clientSocket != null && clientSocket.Connected == true)
                {
                    clientSocket.Send(WriteBuf, bytelen, SocketFlags.None);
                }
                else
                {
                    return -1;
                }
            }
            return 0;
        }

        // 通信接口打开后读写设备统一入口
        /// <summary>
        /// 所有指令读写设备函数调用统一入口
        /// </summary>
        /// <param name="addr">读写器地址</param>
        /// <param name="cmd">命令字</param>
        /// <param name="inData">发送数据缓冲区</param>
        /// <param name="inLen">发送数据长度</param>
        /// <param name="outData">接收数据缓冲区</param>
        /// <param name="outLen">接收数据长度</param>
        /// <returns>通信成功返回0，失败小于0</returns>
        private int Function(byte addr, byte cmd, byte[] inData, int inLen, byte[] outData, ref int outLen)
        {
            // Dispatches on the static com_mode at call time, so changing it switches the
            // transport of every instance for its next command. Both paths build identical frames
            // and apply the same reply checks, but they differ in how the reply is read.
            if (com_mode == 0)
                return SerialFunction(addr, cmd, inData, inLen, outData, ref outLen);
            else
                return TcpFunction(addr, cmd, inData, inLen, outData, ref outLen);
        }

        /// <summary>
        /// 处理无响应命令的统一入口
        /// </summary>
        /// <param name="addr">读写器地址</param>
        /// <param name="cmd">命令字</param>
        /// <param name="inData">发送数据缓冲区</param>
        /// <param name="inLen">发送数据长度</param>
        /// <returns>通信成功返回0，失败小于0</returns>
        private int FunctionNoResp(byte addr, byte cmd, byte[] inData, int inLen)
        {
            if (com_mode == 0)
            {
                // Serial and TCP no-reply sends build the same frame. Only the serial path drains
                // pending bytes and looks for the boot-mode signature first.
                return SerialFunctionNoResp(addr, cmd, inData, inLen);
            }
            else
            {
                return TcpFunctionNoResp(addr, cmd, inData, inLen);
            }
        }

        /// <summary>
        /// 串口通信无响应命令处理函数
        /// </summary>
        /// <param name="addr">读写器地址</param>
        /// <param name="cmd">命令字</param>
        /// <param name="inData">发送数据缓冲区</param>
        /// <param name="inLen">发送数据长度</param>
        /// <returns>通信成功返回0，失败小于0</returns>
        private int SerialFunctionNoResp(byte addr, byte cmd, byte[] inData, int inLen)
        {
            // Builds the same frame as SerialFunction and writes it, but never reads a reply: the
            // result is 0 once the bytes are written. If the bytes pending before sending begin
            // with two CONNECT_FLAG bytes, the device is taken to be in boot mode, InUpgradeMode
            // is set, and nothing is sent.
            byte[] COMBuff = new byte[512];
            byte[] recvBuf = new byte[2048];
            int len = 0;
            int i;
            int ifrmlen;
            string debugstr = "";

            //声明回调
            if (call == null || port == null)
            {
                return -1;
            }
            else
            {
                // _callback is a local copy taken after the null check on call, so this exchange
                // keeps logging to the same delegate even if another constructor replaces call in
                // the meantime.
                CallbackDelegate _callback;
                _callback = call;
                // A null inData forces inLen to 0, so the frame carries no payload whatever inLen
                // was passed.
                if (inData == null) inLen = 0;
                COMBuff[0] = 0xaa;
                COMBuff[1] = addr;
                // The length field counts the whole frame: 5 header bytes (AA, address, two length
                // bytes, command), the payload, the checksum and the CR LF tail. With inLen = 2 it
                // is 10, written big-endian as 00 0A. COMBuff holds 512 bytes, so payloads of up
                // to 504 bytes fit.
                ifrmlen = 5 + inLen + 1 + 2;
                COMBuff[2] = (byte)((ifrmlen >> 8) & 0xff);   //len
                COMBuff[3] = (byte)((ifrmlen >> 0) & 0xff);   //len
                COMBuff[4] = cmd;
                if (inData != null)
                {
                    if (inLen != 0)
                        Array.Copy(inData, 0, COMBuff, 5, inLen);
                }
                COMBuff[(5 + inLen)] = makeCrc(COMBuff, 2, 5 + inLen);
                COMBuff[(6 + inLen)] = 0x0d;
                COMBuff[(7 + inLen)] = 0x0a;
                if (port.IsOpen == true)
                {
                    // Pending bytes are read away before sending so they can't be mistaken for
                    // this command's reply. The loop runs only while fewer than 2048 bytes are
                    // waiting, and each read overwrites recvBuf from index 0, so only the first
                    // two bytes of each chunk are tested for the boot-mode signature.
                    while (port.BytesToRead > 0 && port.BytesToRead < 2048)
                    {

                        port.Read(recvBuf, 0, port.BytesToRead);
                        if (recvBuf[0] == Upgrade.CONNECT_FLAG && recvBuf[1] == Upgrade.CONNECT_FLAG)
                        {
                            if (_callback != null)
                            {
                                _callback("Device is in boot mode, Please update firmware firstly!\r\n");
                                Upgrade.InUpgradeMode = true;
                                return -1;
                            }
                        }
                    }
                    // Writes exactly 8 + inLen bytes, the frame length computed above, so any
                    // leftover content of COMBuff beyond the frame is never sent.
                    port.Write(COMBuff, 0, 8 + inLen);
                }
                else
                {
                    len = ERR_COM;
                    if (_callback != null)
                    {

                        _callback("Communication port is not open\r\n");
                    }
                    return -1;
                }

                //printf to debug buffer
                if (_callback != null)
                {
                    debugstr = ">>  ";
                    for (i = 0; i < 8 + inLen; i++)
                    {
                        debugstr = debugstr + string.Format("{0:X2} ", COMBuff[i]);
                    }
                    debugstr = debugstr + "\r\n";
                    _callback(debugstr);
                }

                // A completed write clears InUpgradeMode, which the boot-mode checks here and in
                // SerialFunction set.
                Upgrade.InUpgradeMode = false;
                return 0;
            }
        }

        /// <summary>
        /// 串口通信标准命令处理函数
        /// </summary>
        /// <param name="addr">读写器地址</param>
        /// <param name="cmd">命令字</param>
        /// <param name="inData">发送数据缓冲区</param>
        /// <param name="inLen">发送数据长度</param>
        /// <param name="outData">接收数据缓冲区</param>
        /// <param name="outLen">接收数据长度</param>
        /// <returns>通信成功返回0，失败小于0</returns>
        private int  SerialFunction(byte addr, byte cmd, byte[] inData, int inLen, byte[] outData, ref int outLen)
        {
            // Performs a request/response exchange over the serial port. It frames and sends as
            // SerialFunctionNoResp does, polls for the reply for up to RevTimeout ms, then
            // validates the reply and copies its payload into outData. It returns 0 with outLen
            // set to the payload size, or a negative code with outLen 0.
            byte[] COMBuff = new byte[512];
            byte[] recvBuf = new byte[2048];
            int tmp;
            int len = 0;
            int recvLen = 0, recvTotalLen = 0;
            int i;
            int ifrmlen;

            string debugstr = "";

            // outLen is cleared first, so every early return, including the refusal without a
            // callback, reports an empty payload.
            outLen = 0;

            //声明回调
            if (call == null || port == null)
            {
                // Without a log callback, or before a SerialPort exists, the command is refused
                // outright: no frame is sent and -1 is returned.
                return -1;
            }
            else
            {
                CallbackDelegate _callback;
                _callback = call;
                if (inData == null) inLen = 0;
                COMBuff[0] = 0xaa;
                COMBuff[1] = addr;
                ifrmlen = 5 + inLen + 1 + 2;
                COMBuff[2] = (byte)((ifrmlen >> 8) & 0xff);   //len
                COMBuff[3] = (byte)((ifrmlen >> 0) & 0xff);   //len
                COMBuff[4] = cmd;
                if (inData != null)
                {
                    if (inLen != 0)
                        Array.Copy(inData, 0, COMBuff, 5, inLen);
                }
                COMBuff[(5 + inLen)] = makeCrc(COMBuff, 2, 5 + inLen);
                COMBuff[(6 + inLen)] = 0x0d;
                COMBuff[(7 + inLen)] = 0x0a;
                if (port.IsOpen == true)
                {
                    while (port.BytesToRead > 0 && port.BytesToRead < 2048)
                    {

                        port.Read(recvBuf, 0, port.BytesToRead);
                        if (recvBuf[0] == Upgrade.CONNECT_FLAG && recvBuf[1] == Upgrade.CONNECT_FLAG)
                        {
                            if (_callback != null)
                            {
                                Upgrade.InUpgradeMode = true;
                                _callback("Device is in boot mode, Please update firmware firstly!\r\n");
                                return -1;
                            }
                        }
                    }
                    port.Write(COMBuff, 0, 8 + inLen);
                }
                else
                {
                    len = ERR_COM;
                    if (_callback != null)
                    {

                        _callback("Communication port is not open\r\n");
                    }
                    // On a closed port the exit label logs an empty dump followed by failure and
                    // returns ERR_COM, not the -1 that SerialFunctionNoResp returns in the same
                    // case.
                    goto SerialFun_exit;
                }

                //printf to debug buffer
                if (_callback != null)
                {
                    debugstr = ">>  ";
                    for (i = 0; i < 8 + inLen; i++)
                    {
                        debugstr = debugstr + string.Format("{0:X2} ", COMBuff[i]);
                    }
                    debugstr = debugstr + "\r\n";
                    _callback(debugstr);
                }

                // recvTotalLen accumulates bytes across polls into recvBuf. ifrmlen is reused here
                // and stays 0 until the first four reply bytes supply the frame length.
                recvLen = 0;
                recvTotalLen = 0;
                ifrmlen = 0;
                DateTime start = DateTime.Now;
                while ((DateTime.Now - start).TotalMilliseconds < RevTimeout)
                {
                    tmp = port.BytesToRead;
                    if (tmp > 0)
                    {
                        try
                        {
                            recvLen = 0;
                            if ((tmp) > 2048)
                            {
                                tmp = 2048;
                            }
                            // Appends at recvTotalLen and asks for the rest of the 2048-byte
                            // buffer. Read returns only what is available, so a reply that arrives
                            // in pieces is joined across polls.
                            recvLen = port.Read(recvBuf, recvTotalLen, (2048 - recvTotalLen));
                            recvTotalLen += recvLen;


                            // The length field is taken once, as soon as four bytes are in. For
                            // example, bytes 00 0B announce an 11-byte frame, and the loop stops
                            // as soon as 11 or more bytes have arrived.
                            if ((recvTotalLen >= 4) && (ifrmlen == 0))
                            {
                                ifrmlen = (recvBuf[2] * 256) + recvBuf[3];
                            }
                            // An announced length of 2048 or more cannot fit recvBuf, so it is
                            // clamped to 2047 and reading stops early, leaving the checks below to
                            // decide the result.
                            if (ifrmlen >= 2048)
                            {
                                ifrmlen = 2047;
                                break;
                            }
                            if ((recvTotalLen != 0) && (ifrmlen != 0))
                            {
                                if (recvTotalLen >= ifrmlen)
                                {
                                    break;
                                }
                            }
                        }
                        catch (TimeoutException)
                        {
                            // A read timeout discards everything gathered so far, and the checks
                            // below then report ERR_TIMEOUT.
                            recvTotalLen = 0;
                            break;
                        }
                    }

                    // The 50 ms pause lets more bytes arrive. The loop ends on a complete frame,
                    // an oversized length, a read timeout, or after RevTimeout (1800 ms) with
                    // whatever has arrived by then.
                    Thread.Sleep(50);
                }

                if (_callback != null)
                {
                    // A reply starting with two CONNECT_FLAG bytes is treated as the boot-mode
                    // signature. InUpgradeMode is set and -1 is returned before any frame check,
                    // and the closing log line is skipped.
                    if (recvBuf[0] == Upgrade.CONNECT_FLAG && recvBuf[1] == Upgrade.CONNECT_FLAG)
                    {
                        Upgrade.InUpgradeMode = true;
                        _callback("Device is in boot mode, Please update firmware firstly!\r\n");
                        return -1;
                    }


                    debugstr = "<<  ";
                    // The receive dump prints the first ifrmlen bytes of recvBuf, the announced
                    // frame length, even if fewer bytes were received; it prints nothing when no
                    // length arrived.
                    for (i = 0; i < ifrmlen; i++)
                    {
                        debugstr = debugstr + string.Format("{0:X2} ", recvBuf[i]);
                    }
                    debugstr = debugstr + "---";
                }
                outLen = 0;
                if (recvTotalLen >= 8)
                {
                    // A reply is accepted only if at least 8 bytes arrived, the announced length
                    // lies between 8 and the received count, it starts with AA, the announced
                    // frame ends with 0D 0A, and byte 4 equals cmd + 1 (a 0x80 request expects
                    // 0x81). Bytes past the announced length are ignored.
                    if (ifrmlen >= 8 && ifrmlen <= recvTotalLen && recvBuf[0] == 0xaa && recvBuf[ifrmlen - 1] == 0x0a && recvBuf[ifrmlen - 2] == 0x0d && recvBuf[4] == (cmd + 1))
                    {
                        int n = recvBuf[2] * 256 + recvBuf[3];
                        // n re-reads the same length field. makeCrc over bytes 2 to n-3 includes
                        // the checksum byte, so a correct frame gives 0, and any mismatch is
                        // ERR_FORMAT.
                        if (n <= recvTotalLen && makeCrc(recvBuf, 2, n - 2) == 0)
                        {
                            ifrmlen = n;
                            if (ifrmlen >= 8)
                            {
                                // The payload sits between the 5-byte header and the 3-byte
                                // trailer, so outLen = n - 8. An 11-byte frame carries 3 payload
                                // bytes, recvBuf[5] to recvBuf[7].
                                outLen = ifrmlen - 8;
                                // When outData is null, a local array receives the payload and the
                                // caller never sees it; such callers get only the return code and
                                // outLen.
                                if (outData == null)
                                {
                                    outData = new byte[outLen];
                                }

                                if (outLen <= outData.Length)
                                {
                                    // The whole outData buffer is zeroed before the copy, so bytes
                                    // beyond outLen read as 0 rather than as leftovers. For the
                                    // shared outdata, this wipes all 256 bytes on each call that
                                    // uses it.
                                    Array.Clear(outData, 0, outData.Length);
                                    Array.Copy(recvBuf, 5, outData, 0, outLen);
                                    len = 0;
                                }
                                else
                                {
                                    outLen = 0;
                                    len = ERR_DATALEN;
                                }
                            }
                            else
                            {
                                outLen = 0;
                                len = ERR_DATALEN;
                            }
                        }
                        else
                        {
                            len = ERR_FORMAT;
                        }
                    }
                    else
                    {
                        len = ERR_FORMAT;
                    }
                }
                else  //if(recvTotalLen<8)
                {
                    len = ERR_TIMEOUT;
                }
            // Every path that reaches the label logs one line: the receive dump, empty for
            // ERR_COM, followed by Received on success or failure otherwise.
            SerialFun_exit:
                if (len == 0)
                {
                    debugstr = debugstr + "Received\r\n";
                }
                else
                {
                    debugstr = debugstr + "failure\r\n";
                }

                if (_callback != null)
                {
                    _callback(debugstr);
                }
                return (len);
            }
        }

        /// <summary>
        /// TCP通信无响应命令处理函数
        /// </summary>
        /// <param name="addr">读写器地址</param>
        /// <param name="cmd">命令字</param>
        /// <param name="inData">发送数据缓冲区</param>
        /// <param name="inLen">发送数据长度</param>
        /// <returns>通信成功返回0，失败小于0</returns>
        private int TcpFunctionNoResp(byte addr, byte cmd, byte[] inData, int inLen)
        {
            // Works as the TCP counterpart of SerialFunctionNoResp: it builds the identical frame
            // and sends it without reading a reply. It does not drain pending bytes or look for
            // the boot-mode signature, and it leaves InUpgradeMode untouched.
            byte[] buffer = new byte[512];
            int len = 0;
            int i;
            int ifrmlen;
            string debugstr = "";

            //申明回调
            if (call == null || clientSocket == null)
            {
                return -1;
            }
            else
            {
                if (inData == null) inLen = 0;
                CallbackDelegate _callback;
                _callback = call;
                buffer[0] = 0xaa;
                buffer[1] = addr;
                ifrmlen = 5 + inLen + 1 + 2;
                buffer[2] = (byte)((ifrmlen >> 8) & 0xff);   //len
                buffer[3] = (byte)((ifrmlen >> 0) & 0xff);   //len
                buffer[4] = cmd;
                if (inData != null)
                {
                    if (inLen != 0)
                        Array.Copy(inData, 0, buffer, 5, inLen);
                }
                buffer[5 + inLen] = makeCrc(buffer, 2, 5 + inLen);
                buffer[6 + inLen] = 0x0d;
                buffer[7 + inLen] = 0x0a;
                if (clientSocket.Connected)
                {
                    // Exceptions from Send, for example on a dropped connection, are not caught
                    // and reach the caller of the command method.
                    clientSocket.Send(buffer, 8 + inLen, SocketFlags.None);
                }
                else
                {
                    len = ERR_COM;
                    if (_callback != null)
                    {
                        _callback("Communication port is not open\r\n");
                    }
                    return -1;
                }

                //推送到调试缓冲区
                if (_callback != null)
                {
                    debugstr = ">>  ";
                    for (i = 0; i < 8 + inLen; i++)
                    {
                        debugstr = debugstr + string.Format("{0:X2} ", buffer[i]);
                    }
                    debugstr = debugstr + "\r\n";
                    _callback(debugstr);
                }

                return 0;
            }
        }

        /// <summary>
        /// TCP通信标准命令处理函数
        /// </summary>
        /// <param name="addr">读写器地址</param>
        /// <param name="cmd">命令字</param>
        /// <param name="inData">发送数据缓冲区</param>
        /// <param name="inLen">发送数据长度</param>
        /// <param name="outData">接收数据缓冲区</param>
        /// <param name="outLen">接收数据长度</param>
        /// <returns>通信成功返回0，失败小于0</returns>
        private int TcpFunction(byte addr, byte cmd, byte[] inData, int inLen, byte[] outData, ref int outLen)
        {
            // Performs a TCP request/response exchange with the same frame building and reply
            // checks as SerialFunction, but the reply is taken from a single Receive call, so the
            // checks see only the bytes that call returned. Pending bytes are not cleared before
            // sending; ClearReadBuff does that separately.
            byte[] buffer = new byte[512];
            byte[] revBuffer = new byte[2048];
            int len = 0;
            int revNum = 0;
            int i;
            int ifrmlen;
            string debugstr = "";

            outLen = 0;
            //申明回调
            if (call == null || clientSocket == null)
            {
                return -1;
            }
            else
            {
                if (inData == null) inLen = 0;
                CallbackDelegate _callback;
                _callback = call;
                buffer[0] = 0xaa;
                buffer[1] = addr;
                ifrmlen = 5 + inLen + 1 + 2;
                buffer[2] = (byte)((ifrmlen >> 8) & 0xff);   //len
                buffer[3] = (byte)((ifrmlen >> 0) & 0xff);   //len
                buffer[4] = cmd;
                if (inData != null)
                {
                    if (inLen != 0)
                        Array.Copy(inData, 0, buffer, 5, inLen);
                }
                buffer[5 + inLen] = makeCrc(buffer, 2, 5 + inLen);
                buffer[6 + inLen] = 0x0d;
                buffer[7 + inLen] = 0x0a;
                if (clientSocket.Connected)
                {
                    clientSocket.Send(buffer, 8 + inLen, SocketFlags.None);
                }
                else
                {
                    len = ERR_COM;
                    if (_callback != null)
                    {
                        _callback("Communication port is not open\r\n");
                    }
                    goto TCPFun_exit;
                }

                //推送到调试缓冲区
                if (_callback != null)
                {
                    debugstr = ">>  ";
                    for (i = 0; (i < 8 + inLen) && (i < 512); i++)
                    {
                        debugstr = debugstr + string.Format("{0:X2} ", buffer[i]);
                    }
                    debugstr = debugstr + "\r\n";
                    _callback(debugstr);
                }

                // The receive timeout is set on every call to RevTimeout + 200 = 2000 ms. After
                // that, Receive throws and the exchange returns ERR_TIMEOUT.
                clientSocket.ReceiveTimeout = RevTimeout + 200;

                //读数据与处理数据
                revNum = 0;
                ifrmlen = 0;
                try
                {
                    // Receive returns as soon as some data is available, up to the 2048-byte
                    // buffer, and revNum is the count from that one call. A zero return leaves
                    // ifrmlen at 0 and later gives ERR_TIMEOUT.
                    if ((revNum = clientSocket.Receive(revBuffer)) > 0) //实际读到的数据总长度
                    {
                        if (revNum >= 4)     //read
                        {
                            ifrmlen = (revBuffer[2] * 256) + revBuffer[3];    //获取有效数据帧长度
                        }
                    }
                }
                catch  //读数据超时
                {
                    // Any exception from Receive, not only a timeout, is reported as ERR_TIMEOUT.
                    len = ERR_TIMEOUT;
                    goto TCPFun_exit;
                }

                //推送到调试缓冲区 打印接收到的数据
                if (_callback != null)
                {
                    debugstr = "<<  ";
                    for (i = 0; (i < ifrmlen) && (i < 2048); i++)
                    {
                        debugstr = debugstr + string.Format("{0:X2} ", revBuffer[i]);
                    }
                    debugstr = debugstr + "---";
                }
                outLen = 0;
                if (revNum >= 8)   //read
                {
                    // These are the same frame checks as on the serial path, measured against
                    // revNum: a reply whose announced length exceeds what this one Receive
                    // delivered is ERR_FORMAT.
                    if (ifrmlen >= 8 && ifrmlen <= revNum && revBuffer[0] == 0xaa && revBuffer[ifrmlen - 1] == 0x0a && revBuffer[ifrmlen - 2] == 0x0d && revBuffer[4] == (cmd + 1)) //检验帧头 CRC 长度 命令字 帧尾
                    {
                        int n = revBuffer[2] * 256 + revBuffer[3];
                        if (n <= revNum && makeCrc(revBuffer, 2, n - 2) == 0)
                        {
                            ifrmlen = n;
                            if (ifrmlen >= 8)
                            {
                                outLen = n - 8;
                                if (outData == null)
                                {
                                    outData = new byte[outLen];
                                }
                                if (outLen <= outData.Length)
                                {
                                    Array.Clear(outData, 0, outData.Length);
                                    Array.Copy(revBuffer, 5, outData, 0, outLen);
                                    len = 0;
                                }
                                else
                                {
                                    outLen = 0;
                                    len = ERR_DATALEN;
                                }
                            }
                            else
                            {
                                outLen = 0;
                                len = ERR_DATALEN;
                            }
                        }
                        else
                        {
                            len = ERR_FORMAT;
                        }
                    }
                    else
                    {
                        len = ERR_FORMAT;   //格式错误
                    }
                }
                else  //if(revNum<8)
                {
                    len = ERR_TIMEOUT;
                }
            TCPFun_exit:
                if (len == 0)
                {
                    debugstr = debugstr + "success\r\n";
                }
                else
                {
                    debugstr = debugstr + "failure\r\n";
                }

                if (_callback != null)
                {
                    _callback(debugstr);
                }
                return (len);
            }
        }

        // 以下是多标签处理模块
        #region
        /// <summary>
        /// 获取后台扫描线程
        /// </summary>
        /// <returns>后台扫描线程对象</returns>
        public Thread GetBackEndScanThread()
        {
            // Returns null before the first start and after StopMultiFunction; otherwise it
            // returns the thread currently registered as the scan thread.
            return backend_scan_thread;
        }

        /// <summary>
        /// 启动多标签盘点功能
        /// </summary>
        /// <param name="multiScanCardDelegate">多标签扫描回调委托</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int StartMultiFunction(MultiScanCardDelegate multiScanCardDelegate)
        {
            // A log callback is required because every step reports through call. Without it,
            // nothing is sent and no thread starts.
            if (call == null)
            {
                return -1;
            }

            // 启动多标签盘点
            int iret = MultipleInventory(100, 1);
            // The inventory command (timeout 100, antenna 1) is sent on every call, even when the
            // scan thread already exists. A repeated start therefore re-sends the command but
            // keeps the existing thread and its delegate.
            if (iret == 0)
            {
                call("Send multiInvertory command success.");
            }
            else
            {
                call("Send multiInvertory command failed.");
                return -1;
            }

            // Each instance keeps at most one registered scan thread. The delegate passed here
            // becomes the thread argument and is fixed for that thread's lifetime.
            if (backend_scan_thread == null)
            {
                // 启动线程
                backend_scan_thread = new Thread(new ParameterizedThreadStart(Multi_scan_card_handle));
                backend_scan_thread.IsBackground = true; // 后台线程，程序退出时自动终止
                backend_scan_thread.Start(multiScanCardDelegate);
                call("Muti scan started.");
            }
            else
            {
                call("Muti scan is already started.");
            }
            return 0;
        }

        /// <summary>
        /// 强制停止后台扫描线程，建议在FormClosed中调用本方法
        /// </summary>
        public void StopMultiFunction()
        {
            if (backend_scan_thread != null)
            {
                // Interrupt raises ThreadInterruptedException the next time the thread blocks in a
                // sleep, wait or join. If that happens inside the scan loop's try, the exception
                // is swallowed, so the loop ends through the field check instead.
                if (backend_scan_thread.IsAlive)
                {
                    backend_scan_thread.Interrupt(); // 终止等待中的线程
                }
                // The scan loop checks this field on every pass, so nulling it (or a later start
                // replacing it) stops the loop after the current ReadPacket returns, which can
                // take up to 1000 ms.
                backend_scan_thread = null;
            }
            // No stop command goes to the reader here; StopInventory or StopInventoryNoResp does
            // that.
            if (call != null)
            {
                call("Muti scan is stopped.");
            }
        }

        /// <summary>
        /// 解析单步盘点数据
        /// </summary>
        /// <param name="data">盘点数据</param>
        /// <param name="length">数据长度</param>
        /// <returns>解析后的盘点结果</returns>
        private SingleInventoryResult AnalysisInventoryData(byte[] data, int length)
        {
            // Decodes one tag record laid out as PC (2 bytes), EPC, RSSI (2 bytes), antenna (1
            // byte) and, when at least four bytes remain, a 3-byte frequency and a phase byte.
            // Returns null for null data or a record too short for its EPC, and a result with
            // ErrorCode -100 when decoding throws.
            SingleInventoryResult result = new SingleInventoryResult();
            // result is allocated before the null check, but null data returns null, not this
            // object.
            if (data == null) return null;

            try
            {
                int index = 0;

                // 解析PC (2字节)
                ushort pc = (ushort)((data[index] << 8) | data[index + 1]);
                index += 2;

                // 根据PC计算EPC长度 (PC的高5位表示EPC长度/2)
                int epcLength = ((pc >> 11) & 0x1F) * 2;
                // The top five bits of PC give the EPC length in 16-bit words. PC 0x3000 gives
                // (0x3000 >> 11) & 0x1F = 6 words, or 12 bytes, so at least 2 + 12 + 3 = 17 bytes
                // (PC, EPC, RSSI, antenna) are required.
                if (length < index + epcLength + 3) // 最小长度检查
                {
                    result.FoundTag = false;
                    return null;
                }
                // 解析EPC
                byte[] epc = new byte[epcLength];
                Array.Copy(data, index, epc, 0, epcLength);
                index += epcLength;

                // 解析RSSI (2字节)
                short rssi = (short)((data[index] << 8) | data[index + 1]);
                // RSSI is a signed big-endian value in tenths of a dBm. Bytes FD 71 read as -655,
                // which becomes -65.5 dBm below.
                index += 2;

                // 解析天线号 (1字节)
                byte antenna = data[index];
                index++;


                double? frequency = null;
                byte? phase = null;


                // 解析频率 (3字节，如果存在)
                if ((length - index) >= 4) // 3字节频率 + 1字节相位
                {
                    // The frequency is 24-bit big-endian in kHz: 0E 0A 3D is 920125 kHz, stored as
                    // 920.125 MHz. Because of the four-byte test, a record with a frequency but no
                    // phase byte leaves both values null.
                    int freq = (data[index] << 16) | (data[index + 1] << 8) | data[index + 2];
                    frequency = freq / 1000.0;
                    index += 3;

                    // 解析相位 (1字节，如果存在)
                    phase = data[index];
                }

                // ErrorCode keeps its default 0 on a successful decode.
                result.FoundTag = true;

                result.Tag = new TagData
                {
                    PC = pc,
                    EPC = epc,
                    RSSI = rssi / 10.0,
                    Antenna = antenna,
                    Frequency = frequency,
                    Phase = phase
                };

                return result;
            }
            catch (Exception ex)
            {
                // 解析错误时返回带错误码的结果
                Console.WriteLine("解析标签数据时出错: " + ex.Message);
                // Any exception, such as indexing past the end of data, lands here. The message
                // goes to the console, not to call.
                result.FoundTag = false;
                result.ErrorCode = -100;
                return result;
            }
        }

        /// <summary>
        /// 后台扫描卡片处理线程函数
        /// </summary>
        /// <param name="o">回调委托对象</param>
        private void Multi_scan_card_handle(object o)
        {
            // Runs as the body of the scan thread. It builds an ActiveProtocolParser over
            // whichever transport com_mode selects, then repeatedly reads packets, logs each one
            // as hex, decodes those with at least 6 data bytes and hands non-null results to the
            // delegate.
            byte[] outData = new byte[1024];
            string printstr = "";

            ActiveProtocolParser activeProtocolParser = null;

            // The transport is chosen once, when the thread starts. A later change of com_mode
            // only changes which null check the loop applies, while the parser keeps its original
            // transport.
            if (com_mode == 0)
            {
                if (port != null)
                {
                    activeProtocolParser = new ActiveProtocolParser(port, com_mode);
                }
            }

            else
            {
                if (clientSocket != null)
                {
                    activeProtocolParser = new ActiveProtocolParser(clientSocket, com_mode);
                }
            }


            // The thread argument is the MultiScanCardDelegate given to StartMultiFunction. A null
            // delegate throws on the first decoded tag, and the loop's catch swallows that
            // exception.
            RFIDReader.MultiScanCardDelegate multiScanCardDelegate = (MultiScanCardDelegate)o;
            // Runs while backend_scan_thread is this thread, until StopMultiFunction nulls it. Any
            // exception raised while a packet is read or handled is swallowed and the loop continues.
            while (backend_scan_thread == Thread.CurrentThread)
            {
                // When CloseTcp nulls clientSocket, the thread returns here, but
                // backend_scan_thread still refers to it. StartMultiFunction then reports the scan
                // as already started until StopMultiFunction clears the field.
                if (com_mode != 0)
                {
                    if (clientSocket == null || activeProtocolParser == null)
                    {
                        return;
                    }
                }
                else
                {
                    if (port == null || activeProtocolParser == null)
                    {
                        return;
                    }
                }

                try
                {
                    // 阻塞读取数据
                    if (activeProtocolParser.ReadPacket(1000, out Packet packet))
                    {
                        // A packet reported as read may still be null; it is skipped without being
                        // logged.
                        if (packet == null)
                        {
                            continue;
                        }
                        byte[] data = packet.Data;
                        int length = packet.DataLength;

                        if (call != null)
                        {
                            // The log shows the whole packet as PacketToArray rebuilds it, not
                            // just its Data bytes.
                            byte[] debugData = activeProtocolParser.PacketToArray(packet);
                            printstr = "<<  ";
                            for (int k = 0; k < debugData.Length; k++)
                            {
                                printstr = printstr + string.Format("{0:X2} ", debugData[k]);
                            }
                            printstr = printstr + "---";
                            call(printstr);
                        }

                        // Records shorter than 6 data bytes are logged but never decoded or passed
                        // to the delegate.
                        if (length < 6)
                        {
                            continue;
                        }

                        SingleInventoryResult sir = AnalysisInventoryData(data, length);
                        // Null decode results, from records too short for their EPC, are dropped.
                        // Results with ErrorCode -100 are still delivered, with FoundTag false.
                        if (sir != null)
                        {
                            multiScanCardDelegate(sir);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        #endregion

        //************************************** 读写器参数设置 *******************************************
        #region 读写器参数设置
        /// <summary>
        /// 获取读写器固件版本
        /// </summary>
        /// <param name="version">输出的固件版本字符串</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetFirmwareVersion(out String version)
        {
            // Command 0x02 goes to device_addr, and the first three payload bytes become dotted
            // decimal: 01 02 0A gives V1.2.10. A successful exchange with fewer than three bytes
            // falls through to the final -1.
            int res = Function(
                                (byte)(device_addr), 0x02, null, 0, outdata, ref outlen
                               );
            if (res == 0)
            {
                if (outlen >= 3)
                {
                    version = "V" + outdata[0].ToString() + "." + outdata[1].ToString() + "." + outdata[2].ToString();
                    return 0;
                }
            }

            else //未获得数据
            {
                version = "";
                return -1;
            }
            version = "";
            return -1;
        }

        /// <summary>
        /// 获取唯一标识字符串
        /// </summary>
        /// <param name="uniqueID">输出的唯一标识字符串</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetUniqueID(out string uniqueID)
        {
            // Command 0x04. The whole payload is decoded as ASCII, so any byte above 0x7F becomes
            // '?'.
            int res = Function(
                                (byte)(device_addr), 0x04, null, 0, outdata, ref outlen
                               );
            if (res == 0)
            {
                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                uniqueID = asciiEncoding.GetString(outdata, 0, outlen);
                return 0;
            }
            else //未获得数据
            {
                uniqueID = "";
                if (call != null)
                    call("Get hard version failed.");
                return -1;
            }
        }

        /// <summary>
        /// 获取唯一标识的十六进制表示
        /// </summary>
        /// <param name="uniqueIDHex">输出的十六进制唯一标识缓冲区</param>
        /// <param name="len">缓冲区长度引用</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetUniqueIdHex(out byte[] uniqueIDHex, ref int len)
        {
            // Uses the same command 0x04, but the raw payload goes into a fresh 50-byte array and
            // len receives its length. A payload longer than 50 bytes fails with ERR_DATALEN,
            // which shows here as -1, and bytes after len read as 0.
            uniqueIDHex = new byte[50];
            int res = Function(
                                (byte)(device_addr), 0x04, null, 0, uniqueIDHex, ref len
                               );
            if (res == 0)
            {
                return 0;
            }
            else //未获得数据
            {
                if (call != null)
                    call("Get hard version failed.");
                return -1;
            }
        }

        /// <summary>
        /// 设置读写器地址
        /// </summary>
        /// <param name="addrIndex">地址索引</param>
        /// <returns>成功返回0，失败返回负数错误码</returns>
        public int SetAddress(byte addrIndex)
        {
            // This local indata hides the shared static buffer. The command goes to the current
            // device_addr, and device_addr itself is not updated, so later commands keep using the
            // old address.
            byte[] indata = new byte[1];
            indata[0] = addrIndex;
            return Function(
                            (byte)(device_addr), 0x7A, indata, 1, outdata, ref outlen
                            );
        }

        /// <summary>
        /// 获取天线配置
        /// </summary>
        /// <param name="AntChosen">输出的天线配置缓冲区</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetAnt(ref Byte[] AntChosen)
        {
            // AntChosen is replaced by a new 64-entry array of 0/1 flags, with index 0 unused.
            // Bits are taken least significant first: payload byte 1 fills entries 1-8, byte 0
            // fills entries 9-16, and each later byte fills the next eight from 17. A payload of
            // 00 05 sets entries 1 and 3.
            AntChosen = new byte[64];
            int res = Function(
                                (byte)(device_addr), 0x2A, null, 0, outdata, ref outlen
                               );
            if (res == 0)
            {
                int index = 17;
                for (int i = 0; i < outlen; i++)
                {
                    if (i == 0)
                    {
                        int j = 9;
                        for (int k = 0; k < 8; k++)
                        {
                            AntChosen[j++] = (byte)((outdata[i] >> k) & 1);
                        }
                    }
                    else if (i == 1)
                    {
                        int k = 1;
                        for (int j = 0; j < 8; j++)
                        {
                            AntChosen[k++] = (byte)((outdata[i] >> j) & 1);
                        }
                    }
                    else
                    {
                        for (int j = 0; j < 8; j++)
                        {
                            AntChosen[index++] = (byte)((outdata[i] >> j) & 1);
                        }
                    }
                }
                return 0;
            }
            else
            {
                if (call != null)
                    call("The current device does not support this function!");
                return -1;
            }
        }

        /// <summary>
        /// 设置天线配置
        /// </summary>
        /// <param name="AntChosen">天线配置数据数组</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetAnt(byte[] AntChosen)
        {            
            // AntChosen is sent unchanged as the payload, its length becoming the payload length.
            // Any 0x28 reply that passes the frame checks counts as success, whatever it contains.
            int res = Function(
                                (byte)(device_addr), 0x28, AntChosen, AntChosen.Length, outdata, ref outlen
                               );
            if (res == 0)
            {
                return 0;
            }
            else //未获得数据
            {
                if (call != null)
                    call("Set Ant failed.");
                return -1;
            }
        }

        // 验证功率参数的统一方法
        private bool ValidatePowerParameters(byte antennaNo, double readPower_dBm, double writePower_dBm, out string errorMessage)
        {
            // Checks run in order and stop at the first failure, whose text is returned in
            // errorMessage. The limits are inclusive, so antenna 1 or 4 and powers of 0 or 30 dBm
            // pass.
            errorMessage = "";

            if (antennaNo < 1 || antennaNo > 4)
            {
                errorMessage = $"天线号无效: {antennaNo}，有效范围: 1-4";
                return false;
            }

            if (readPower_dBm < 0 || readPower_dBm > 30)
            {
                errorMessage = $"读功率无效: {readPower_dBm}dBm，有效范围: 0-30dBm";
                return false;
            }

            if (writePower_dBm < 0 || writePower_dBm > 30)
            {
                errorMessage = $"写功率无效: {writePower_dBm}dBm，有效范围: 0-30dBm";
                return false;
            }

            // 检查转换后的值是否超出ushort范围
            if (readPower_dBm * 100 > 65535 || writePower_dBm * 100 > 65535)
            {
                // With the 30 dBm limit above, the largest converted value is 3000, well within
                // the ushort range.
                errorMessage = "功率值过大";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 设置天线功率参数
        /// </summary>
        /// <param name="antennaNo">天线编号 (1-4)</param>
        /// <param name="readPower_dBm">读功率值 (dBm)</param>
        /// <param name="writePower_dBm">写功率值 (dBm)</param>
        /// <param name="isClosedLoop">是否开启闭环 (默认false)</param>
        /// <param name="isSave">是否立即保存到掉电存储 (默认false)</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetAntennaPower(byte antennaNo, double readPower_dBm, double writePower_dBm, bool isClosedLoop = false, bool isSave = false)
        {
            // Builds a 6-byte payload: option flags, antenna number, then read and write power in
            // hundredths of a dBm, each big-endian. It sends this with command 0x10 to address 0
            // regardless of device_addr, and reports results through Logger rather than call.
            try
            {
                // 参数验证
                string errorMessage;
                if (!ValidatePowerParameters(antennaNo, readPower_dBm, writePower_dBm, out errorMessage))
                {
                    Logger.Instance.WriteLog("参数验证失败: " + errorMessage);
                    return -1;
                }

                // 设置选项字节
                byte optFlag = 0;
                if (isClosedLoop)
                {
                    optFlag |= 0x01; // bit0 = 1 开启闭环
                }
                if (isSave)
                {
                    optFlag |= 0x02; // bit1 = 1 立即保存到掉电存储
                }

                // 将dBm转换为0.01dBm
                ushort writePower_of_centidBm = (ushort)(writePower_dBm * 100);
                // The casts truncate: 26.5 dBm becomes 2650, sent as 0A 5A, and anything finer
                // than 0.01 dBm is dropped.
                ushort readPower_of_centidBm = (ushort)(readPower_dBm * 100);

                byte[] inData = new byte[6]; // 指令长度
                inData[0] = optFlag;
                inData[1] = antennaNo;
                inData[2] = (byte)(readPower_of_centidBm >> 8);
                inData[3] = (byte)(readPower_of_centidBm & 0xFF);
                inData[4] = (byte)(writePower_of_centidBm >> 8);
                inData[5] = (byte)(writePower_of_centidBm & 0xFF);

                byte[] outData = new byte[256];
                // The initial value of outLen is not used, because the exchange resets it to the
                // payload length.
                int outLen = outData.Length;
                int result = Function(0, 0x10, inData, inData.Length, outData, ref outLen);

                if (result == 0)
                {
                    // 检查响应数据
                    if (outLen > 0)
                    {
                        // Here a first status byte of 0x00 means success, whereas the set commands
                        // further down treat 0x01 as success. An empty payload also counts as
                        // success.
                        byte status = outData[0];
                        if (status == 0x00)
                        {
                            Logger.Instance.WriteLog($"天线{antennaNo}功率设置成功: 读{readPower_dBm:F1}dBm 写{writePower_dBm:F1}dBm");
                            return 0;
                        }
                        else
                        {
                            Logger.Instance.WriteLog($"设备返回失败状态: 0x{status:X2}");
                            return -1;
                        }
                    }
                    else
                    {
                        Logger.Instance.WriteLog($"天线{antennaNo}功率设置成功（无响应数据）");
                        return 0;
                    }
                }
                else
                {
                    Logger.Instance.WriteLog($"设置天线功率失败，错误码: {result}");
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog("SetAntennaPower异常: " + ex.Message);
                return -1;
            }
        }
        #endregion

        //*****************************************盘存标签******************************************
        #region 标签的读、写、锁定、销毁

        /// <summary>
        /// 单步盘点功能
        /// </summary>
        /// <param name="timeout">超时时间（1个单位=10ms）</param>
        /// <param name="antenna">指定天线盘点，不指定时使用当前保存的天线配置</param>
        /// <param name="addr">读写器地址，255为所有地址</param>
        /// <returns>盘点结果</returns>
        public SingleInventoryResult SingleInventory(UInt16 timeout, byte? antenna = null, byte addr = 0)
        {            
            // Command 0x80 carries a 2-byte big-endian timeout and an optional antenna byte;
            // timeout 300 is sent as 01 2C. A failed exchange returns a result holding its error
            // code, but a reply too short for its EPC makes the method return null, so callers
            // check for null as well as FoundTag.
            SingleInventoryResult result = new SingleInventoryResult();
            int res;
            int recvLen;

            byte[] inDataBuff;
            if (antenna.HasValue)
            {
                inDataBuff = new byte[3];
                inDataBuff[2] = antenna.Value;
            }
            else
            {
                inDataBuff = new byte[2];
            }

            //超时
            inDataBuff[0] = (byte)((timeout >> 8) & 0xff);
            inDataBuff[1] = (byte)(timeout & 0xff);

            // The reply is copied into this local 1024-byte buffer, so inventory replies leave the
            // shared outdata alone.
            byte[] outData = new byte[1024];  // 增大缓冲区

            recvLen = 0;

            res = Function(addr, 0x80, inDataBuff, inDataBuff.Length, outData, ref recvLen);

            result.ErrorCode = res;

            if (res != 0)
            {
                result.FoundTag = false;
                return result;
            }


            // A successful exchange with fewer than 6 payload bytes returns ErrorCode 0 with
            // FoundTag false.
            if (recvLen < 6) // 检查最小长度
            {
                result.FoundTag = false;
                return result;
            }

            return AnalysisInventoryData(outData, recvLen);
        }

        /// <summary>
        /// 多步盘点功能 触发设备进入标签盘存状态
        /// </summary>
        /// <param name="timeout">超时时间，单位比特默认10ms 0-超时未返回</param>
        /// <param name="antenna">指定天线盘点，不指定时使用当前保存的天线配置</param>
        /// <param name="addr">读写器地址，255-所有地址</param>
        /// <returns>成功返回0，失败返回负数错误码</returns>
        public int MultipleInventory(UInt16 timeout, Byte? antenna = null, byte addr = 0)
        {
            // Uses the same request layout as SingleInventory, with command 0x82. The reply
            // payload is discarded, and only the exchange result is returned.
            byte[] inDataBuff;
            if (antenna.HasValue)
            {
                inDataBuff = new byte[3];
                inDataBuff[2] = antenna.Value;
            }
            else
            {
                inDataBuff = new byte[2];
            }

            //超时，0-超时未返回
            inDataBuff[0] = (byte)((timeout >> 8) & 0xff);
            inDataBuff[1] = (byte)(timeout & 0xff);


            byte[] outData = new byte[512];
            int recvLen = 0;
            int res = Function(addr, 0x82, inDataBuff, inDataBuff.Length, outData, ref recvLen);
            if (res != 0)
            {
                return res;
            }
            return 0;
        }

        /// <summary>
        /// 停止标签盘点
        /// </summary>
        /// <returns>成功返回0，失败返回负数错误码</returns>
        public int StopInventory()
        {
            // Command 0x8C goes to address 0 with no payload, and a local buffer takes the reply,
            // so outdata is untouched. StopInventoryNoResp sends the identical 8-byte frame but
            // returns as soon as it is written.
            byte[] outdata = new byte[512];
            int recvLen = 0;
            return Function(0, 0x8C, null, 0, outdata, ref recvLen);
        }

        /// <summary>
        /// 停止标签盘点（无响应版本）
        /// </summary>
        /// <returns>成功返回0，失败返回负数错误码</returns>
        public int StopInventoryNoResp()
        {
            return FunctionNoResp(0, 0x8C, null, 0);
        }

        /// <summary>
        /// 读取标签数据
        /// </summary>
        /// <param name="AP">访问密码</param>
        /// <param name="MMB">阈值或掩模</param>
        /// <param name="MSA">掩模起始地址</param>
        /// <param name="MDL">掩模长度</param>
        /// <param name="MDATA">掩模数据</param>
        /// <param name="MB">存储区</param>
        /// <param name="SA">起始地址</param>
        /// <param name="DL">数据长度</param>
        /// <param name="data">输出读取的数据</param>
        /// <returns>成功返回0，失败返回错误码</returns>
        public int ReadTagData(byte[] AP, byte MMB, byte[] MSA, byte[] MDL, byte[] MDATA, byte MB, byte[] SA, byte[] DL, out byte[] data)
        {
            // The payload order is access password, MMB, MSA, MDL, then MDATA only when MMB is
            // non-zero, then MB, SA and DL. The arrays are appended as given, so MDATA may be null
            // only when MMB is 0; any other null array makes AddRange throw ArgumentNullException.
            List<byte> send = new List<byte>();
            int recvLen = 0;
            byte[] rdata = new byte[512];
            data = null;

            if (MMB == 0x00)
            {
                send.AddRange(AP);
                send.Add(MMB);
                send.AddRange(MSA);
                send.AddRange(MDL);
                send.Add(MB);
                send.AddRange(SA);
                send.AddRange(DL);
            }
            else
            {
                send.AddRange(AP);
                send.Add(MMB);
                send.AddRange(MSA);
                send.AddRange(MDL);
                send.AddRange(MDATA);
                send.Add(MB);
                send.AddRange(SA);
                send.AddRange(DL);
            }

            int res = Function(0x00, 0x84, send.ToArray(), send.Count, rdata, ref recvLen);
            if (res == 0)
            {
                // The reply starts with a status byte, a type/error byte and a 2-byte word count,
                // followed by the words. For example, 01 00 00 02 followed by four bytes returns
                // those four bytes in data.
                if (recvLen >= 4)
                {
                    byte state = rdata[0];
                    byte dataType = rdata[1];
                    UInt16 wordLen = (ushort)((rdata[2] * 256) + rdata[3]);

                    // Success needs state 0x01 and a non-zero word count that fits in the received
                    // bytes. On failure, the second status byte is returned as the error code, or
                    // ERR_FAILURE when it is 0.
                    if (wordLen > 0 && state == 0x01 &&
                        wordLen * 2 <= recvLen)
                    {
                        data = new byte[wordLen * 2];
                        Array.Copy(rdata, 4, data, 0, wordLen * 2);
                        return 0;
                    }
                    else  //读标签失败
                    {
                        return dataType != 0 ? dataType : ERR_FAILURE;
                    }
                }
                else  //返回数据字节数长度不足
                {
                    // A reply shorter than 4 bytes, such as the failure reply [0x00, error], carries
                    // no data.
                    return ERR_DATALEN;
                }
            }
            else  //通信错误
            {
                return res;
            }
        }

        /// <summary>
        /// 写入标签数据
        /// </summary>
        /// <param name="AP">访问密码</param>
        /// <param name="MMB">阈值或掩模</param>
        /// <param name="MSA">掩模起始地址</param>
        /// <param name="MDL">掩模长度</param>
        /// <param name="MDATA">掩模数据</param>
        /// <param name="MB">存储区</param>
        /// <param name="SA">起始地址</param>
        /// <param name="DL">数据长度</param>
        /// <param name="data">要写入的数据</param>
        /// <returns>成功返回0，失败返回错误码</returns>
        public int WriteTagData(byte[] AP, byte MMB, byte[] MSA, byte[] MDL, byte[] MDATA, byte MB, byte[] SA, byte[] DL, byte[] data)
        {
            // Unlike ReadTagData, MDATA is always appended, so it must be non-null whatever MMB
            // is; the data to write goes last. The frame uses command 0x86 to address 0.
            List<byte> send = new List<byte>();
            int recvLen = 0;
            byte[] rdata = new byte[512];

            send.AddRange(AP);
            send.Add(MMB);
            send.AddRange(MSA);
            send.AddRange(MDL);
            send.AddRange(MDATA);
            send.Add(MB);
            send.AddRange(SA);
            send.AddRange(DL);
            send.AddRange(data);

            int res = Function(0x00, 0x86, send.ToArray(), send.Count, rdata, ref recvLen);
            // A successful exchange whose payload is 0 or 1 bytes long goes to the else branch and
            // returns res, which is 0. With 2 or more bytes, status 0x00 gives -1 and any other
            // value gives 0.
            if (res == 0 && recvLen > 1)
            {
                byte state = rdata[0];

                if (state == 0x00)   //写数据失败
                {
                    return -1;
                }
                else   //写数据成功
                {
                    return 0;
                }
            }
            else  //通信错误
            {
                return res;
            }
        }
        /// <summary>
        /// 锁定标签数据
        /// </summary>
        /// <param name="AP">访问密码</param>
        /// <param name="MMB">阈值或掩模</param>
        /// <param name="MSA">掩模起始地址</param>
        /// <param name="MDL">掩模长度</param>
        /// <param name="MDATA">掩模数据</param>
        /// <param name="LD">锁定数据</param>
        /// <param name="TimeOut">超时时间</param>
        /// <returns>成功返回0，失败返回错误码</returns>
        public int LockTagData(byte[] AP, byte MMB, byte[] MSA, byte[] MDL, byte[] MDATA, byte[] LD, byte[] TimeOut)
        {
            // The payload is password, MMB, MSA, MDL, MDATA, lock data and timeout, all appended
            // as given, with command 0x88. The reply is judged as in WriteTagData.
            List<byte> send = new List<byte>();
            int recvLen = 0;
            byte[] rdata = new byte[512];

            send.AddRange(AP);
            send.Add(MMB);
            send.AddRange(MSA);
            send.AddRange(MDL);
            send.AddRange(MDATA);
            send.AddRange(LD);
            send.AddRange(TimeOut);

            int res = Function(0x00, 0x88, send.ToArray(), send.Count, rdata, ref recvLen);
            if (res == 0 && recvLen > 1)
            {
                byte state = rdata[0];

                if (state == 0x00)   //锁定失败
                {
                    return -1;
                }
                else   //锁定成功
                {
                    return 0;
                }
            }
            else  //通信错误
            {
                return res;
            }
        }

        /// <summary>
        /// 销毁标签
        /// </summary>
        /// <param name="AP">访问密码</param>
        /// <param name="MMB">阈值或掩模</param>
        /// <param name="MSA">掩模起始地址</param>
        /// <param name="MDL">掩模长度</param>
        /// <param name="MDATA">掩模数据</param>
        /// <returns>成功返回0，失败返回错误码</returns>
        public int KillTag(byte[] AP, byte MMB, byte[] MSA, byte[] MDL, byte[] MDATA)
        {
            List<byte> send = new List<byte>();
            int recvLen = 0;
            byte[] rdata = new byte[512];
            // Both branches append the same five fields, so MDATA is sent whatever MMB is and must
            // be non-null. The frame uses command 0x8A, and the reply is judged as in
            // WriteTagData.
            if (MMB == 0x00)
            {
                send.AddRange(AP);
                send.Add(MMB);
                send.AddRange(MSA);
                send.AddRange(MDL);
                send.AddRange(MDATA);
            }
            else
            {
                send.AddRange(AP);
                send.Add(MMB);
                send.AddRange(MSA);
                send.AddRange(MDL);
                send.AddRange(MDATA);
            }

            int res = Function(0x00, 0x8A, send.ToArray(), send.Count, rdata, ref recvLen);
            if (res == 0 && recvLen > 1)
            {
                byte state = rdata[0];

                if (state == 0x00)   //失败
                {
                    return -1;
                }
                else   //成功
                {
                    return 0;
                }
            }
            else  //通信错误
            {
                return res;
            }
        }
        #endregion

        #region 读写器射频参数

        /// <summary>
        /// 获取区域配置
        /// </summary>
        /// <param name="regional">输出的区域设置值</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetRegionalSet(out byte regional)
        {
            // Command 0x2E. The payload is a status byte, where 0x00 means failure, followed by
            // the region code. A short payload or a failure status returns -1 with regional 0.
            regional = 0;
            int res = Function(0x00, 0x2e, null, 0, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen < 2)
                {
                    regional = 0;
                    return -1;
                }
                if (outdata[0] == 0x00)
                {
                    return -1;
                }
                regional = outdata[1];
                return 0;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// 设置区域配置
        /// </summary>
        /// <param name="saveFlag">保存标志</param>
        /// <param name="regionalIndex">区域索引</param>
        /// <returns>成功返回0，失败返回负数错误码</returns>
        public int SetRegional(byte saveFlag, byte regionalIndex)
        {
            byte[] indata = new byte[2]; //数据长度为2字节
            indata[0] = saveFlag;
            indata[1] = regionalIndex;
            // outData is null, so the reply payload is not kept and only the exchange result is
            // returned; outlen still receives the payload length.
            return Function(0x00, 0x2c, indata, indata.Length, null, ref outlen);
        }

        /// <summary>
        /// 获取调频参数
        /// </summary>
        /// <param name="Hopping_point_number">调频点数量</param>
        /// <param name="freq">输出的频率列表</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetHFSS(out int Hopping_point_number, out float[] freq)
        {
            // Command 0x16. The payload is a count byte followed by three big-endian bytes per
            // hopping frequency in kHz, and its length must be exactly count * 3 + 1, for example
            // 7 bytes for 2 frequencies. Bytes 0E 0A 3D decode to 920.125 MHz.
            int res = Function(0x00, 0x16, null, 0, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 4)         //返回数据长度正确
                {
                    if ((outdata[0] * 3 + 1) != outlen)   //长度校验错误
                    {
                        freq = null;
                        Hopping_point_number = 0;
                        return -1;
                    }
                    else
                    {
                        //转换出来的频率值
                        Hopping_point_number = outdata[0];
                        freq = new float[Hopping_point_number];
                        for (int i = 0; i < Hopping_point_number; i++)
                        {
                            int ifreq;
                            byte[] tmpBytesArray = new byte[3];
                            Array.Copy(outdata, 1 + (i * 3), tmpBytesArray, 0, 3);  //first byte is frequency number
                            ifreq = (tmpBytesArray[0] << 16) | (tmpBytesArray[1] << 8) | (tmpBytesArray[2] << 0);
                            freq[i] = ifreq / 1000.0f;
                        }
                        return 0;
                    }
                }
                else
                {
                    freq = null;
                    Hopping_point_number = 0;
                    return -1;
                }
            }
            else  //调取调频模式失败
            {
                freq = null;
                Hopping_point_number = 0;
                return -1;
            }
        }
        /// <summary>
        /// 设置调频参数
        /// </summary>
        /// <param name="freq">调频频率列表</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetHFSS(float[] freq)
        {

            // Writes into the shared static indata: byte 0 is the frequency count, truncated to a
            // byte, followed by three bytes per frequency at offset 1 + i * 3. The 256-byte buffer
            // holds at most 85 frequencies (1 + 85 * 3 = 256).
            indata[0] = (byte)(freq.Length);  //第一字节为数量

            int index = 0;
            for (int i = 0; i < freq.Length; i++)
            {
                // MHz is converted to kHz by truncation, so 915.25 becomes 915250;
                // Util.longToHexBytes supplies the three bytes copied in.
                int frequency_kHz = (int)(freq[i] * 1000);
                byte[] by = Util.longToHexBytes(frequency_kHz, 3);
                index += by.Length;
                Array.Copy(by, 0, indata, 1 + i * 3, 3);
            }
            // index sums the lengths Util.longToHexBytes returned plus one for the count byte, and
            // becomes the payload length; two frequencies of three bytes each give 7.
            index += 1;

            int res = Function(0x00, 0x14, indata, index, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 1)
                {
                    // Status 0x00 means failure; any other value, not only 0x01, counts as
                    // success.
                    byte state = outdata[0];

                    if (state == 0x00)
                    {
                        return -1;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }


        /// <summary>
        /// 获取发射功率
        /// </summary>
        /// <param name="status">输出的状态字</param>
        /// <returns>天线功率数据列表</returns>
        public List<RfPowerData> GetRfPower(out byte status)
        {
            // Command 0x12. The payload is a status byte followed by 5-byte records, so a valid
            // length is 1 + 5k, for example 11 for two records. The records are copied out of
            // outdata and parsed by RfPowerParser, and any other length or a failed exchange
            // returns null with status 0.
            status = 0;

            int res = Function(0x00, 0x12, null, 0, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen > 0 && ((outlen - 1) % 5 == 0))
                {
                    status = outdata[0];

                    return RfPowerParser.ParseRfPowerDataSpan(outdata.Skip(1).Take(outlen - 1).ToArray());
                }
                else
                    return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 设置发射功率
        /// </summary>
        /// <param name="status">状态字</param>
        /// <param name="rfData">天线功率数据列表</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetRfPower(byte status, List<RfPowerData> rfData)
        {
            // The payload is the status byte followed by the bytes RfPowerSerializer produces for
            // rfData. It is sent with command 0x10, the command SetAntennaPower also uses, and any
            // reply that passes the frame checks counts as success whatever its status byte.
            List<byte> data = new List<byte>();

            byte[] dataBytes = RfPowerSerializer.SerializeRfPowerDataSpan(rfData);

            data.Add(status);
            data.AddRange(dataBytes);
            int res = Function(0x00, 0x10, data.ToArray(), data.Count, outdata, ref outlen);

            if (res == 0)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// 获取盘点与延时时间
        /// </summary>
        /// <param name="inventoryTime">输出的盘点时间</param>
        /// <param name="delayTime">输出的延时时间</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetInventoryDelayTime(out int inventoryTime, out int delayTime)
        {
            inventoryTime = 0;
            delayTime = 0;

            // Command 0x3E. The payload is 01, inventory time high and low, then delay time high
            // and low, so 01 00 64 00 0A gives 100 and 10.
            int res = Function(0x00, 0x3E, null, 0, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 5 && outdata[0] == 0x01)
                {
                    // 操作成功
                    inventoryTime = outdata[1] * 256 + outdata[2];
                    delayTime = outdata[3] * 256 + outdata[4];
                    return 0;
                }
            }
            return -1;
        }

        /// <summary>
        /// 设置盘点与延时时间
        /// </summary>
        /// <param name="saveFlag">保存标志</param>
        /// <param name="inventoryTime">要设置的盘点时间</param>
        /// <param name="delayTime">要设置的延时时间</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetInventoryDelayTime(byte saveFlag, int inventoryTime, int delayTime)
        {
            // The payload is saveFlag followed by two 2-byte fields from Util.longToHexBytes, sent
            // with command 0x3C. Success needs a reply whose first byte is 0x01.
            List<byte> sendData = new List<byte>();

            sendData.Add(saveFlag);
            sendData.AddRange(Util.longToHexBytes(inventoryTime, 2));
            sendData.AddRange(Util.longToHexBytes(delayTime, 2));

            int res = Function(0x00, 0x3C, sendData.ToArray(), sendData.Count, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 1)
                {

                    if (outdata[0] == 0x01)
                        return 0;
                }
            }

            return -1;
        }

        /// <summary> 
        /// 获取单个触发天线工作时间 
        /// </summary>
        /// <param name="AntNumber">天线编号</param>
        /// <param name="workingTime">输出的工作时间</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetAntWorkingTime(byte AntNumber, out int workingTime)
        {
            workingTime = 0;
            // The 2-byte payload (antenna number, 0x00) is built in the shared static indata and
            // sent with command 0x4C. The reply is status, antenna, then time high and low.
            indata[0] = AntNumber;
            indata[1] = 0x00;
            int res = Function(0, 0x4C, indata, 2, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 4)
                {
                    int state = outdata[0];
                    if (state == 0x01)
                    {
                        // Assigning the echoed antenna to the by-value parameter has no effect
                        // outside this method, so callers receive only workingTime.
                        AntNumber = outdata[1];
                        workingTime = outdata[2] * 256 + outdata[3];
                        return 0;
                    }
                }
            }
            return -1;
        }

        /// <summary> 
        /// 设置单个触发天线工作时间 
        /// </summary>
        /// <param name="AntNumber">天线编号 (Ant1-Ant4)</param>
        /// <param name="saveFlag">保存标志</param>
        /// <param name="workingTime">工作时间</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetAntWorkingTime(byte AntNumber, byte saveFlag, int workingTime)
        {
            List<byte> sendData = new List<byte>();

            // The antenna number keeps its low three bits, and bit 3 carries the save flag:
            // antenna 3 with saveFlag 1 becomes 0x0B, and antenna 9 without it becomes 0x01. The
            // 2-byte working time follows, sent with command 0x4A.
            byte ant = (byte)(AntNumber & 0x07);
            if (saveFlag != 0)
            {
                ant = (byte)(ant | 0x08);
            }

            sendData.Add(ant);
            sendData.AddRange(Util.longToHexBytes(workingTime, 2));

            int res = Function(0x00, 0x4A, sendData.ToArray(), sendData.Count, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 1)
                {
                    byte state = outdata[0];

                    if (state == 0x01)
                        return 0;
                }
            }

            return -1;
        }


        /// <summary> 
        /// 设置天线空闲间隔时间 
        /// </summary>
        /// <param name="saveFlag">保存标志</param>
        /// <param name="IdleTime">空闲时间</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetAntIdleTime(byte saveFlag, int IdleTime)
        {
            // The payload is saveFlag followed by the 2-byte idle time, sent with command 0x4E.
            // Success needs reply status 0x01.
            List<byte> sendData = new List<byte>();
            sendData.Add(saveFlag);
            sendData.AddRange(Util.longToHexBytes(IdleTime, 2));
            int res = Function(0x00, 0x4E, sendData.ToArray(), sendData.Count, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 1)
                {
                    if (outdata[0] == 0x01)
                        return 0;
                }
            }
            return -1;
        }

        /// <summary> 
        /// 获取天线空闲间隔时间
        /// </summary>
        /// <param name="IdleTime">输出的空闲时间</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetAntIdleTime(out int IdleTime)
        {
            IdleTime = 0;
            // Command 0x50. The payload is 01 followed by idle time high and low, so 01 01 F4
            // gives 500.
            int res = Function(0x00, 0x50, null, 0, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 3)
                {
                    int state = outdata[0];
                    if (state == 0x01)
                    {
                        IdleTime = outdata[1] * 256 + outdata[2];
                        return 0;
                    }
                }
            }
            return -1;
        }

        /// <summary> 
        /// 设置盘存模式
        /// </summary>
        /// <param name="saveFlag">保存标志</param>
        /// <param name="Mode">盘存模式</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetInventoryMode(byte saveFlag, byte Mode)
        {
            // The payload is saveFlag and the mode byte, sent with command 0x76. The mode value is
            // passed through without a range check.
            List<byte> sendData = new List<byte>();
            sendData.Add(saveFlag);
            sendData.Add(Mode);
            int res = Function(0x00, 0x76, sendData.ToArray(), sendData.Count, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 1)
                {
                    if (outdata[0] == 0x01)
                        return 0;
                }
            }
            return -1;
        }

        /// <summary> 
        /// 获取盘存模式
        /// </summary>
        /// <param name="Mode">输出的盘存模式</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int GetInventoryMode(out byte Mode)
        {
            Mode = 0;
            // Command 0x78. The reply is status 0x01 followed by the current mode byte; any other
            // status or a short payload returns -1 with Mode 0.
            int res = Function(0x00, 0x78, null, 0, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 2)
                {
                    int state = outdata[0];
                    if (state == 0x01)
                    {
                        Mode = outdata[1];

                        return 0;
                    }
                }
            }
            return -1;
        }


        /// <summary> 
        /// 恢复出厂设置
        /// </summary>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetFactoryDefaultSetting()
        {
            // The empty list gives an empty payload, so the frame is the bare 8 bytes AA 00 00 08
            // 74 7C 0D 0A, with checksum 00^08^74 = 0x7C.
            List<byte> sendData = new List<byte>();
            int res = Function(0x00, 0x74, sendData.ToArray(), sendData.Count, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 1)
                {
                    if (outdata[0] == 0x01)
                        return 0;                  
                }
            }
            return -1;
        }


        /// <summary> 
        /// 软件复位并自动重启
        /// </summary>
        /// <returns>成功返回0，失败返回-1</returns>
        public int SetSoftwareReset()
        {
            // Command 0x68 with no payload. Success requires a reply with status 0x01 within the
            // usual 1800 ms serial wait or 2000 ms TCP receive timeout.
            List<byte> sendData = new List<byte>();
            int res = Function(0x00, 0x68, sendData.ToArray(), sendData.Count, outdata, ref outlen);
            if (res == 0)
            {
                if (outlen >= 1)
                {
                    if (outdata[0] == 0x01)
                        return 0;
                }
            }
            return -1;
        }

        #endregion
    }
}
