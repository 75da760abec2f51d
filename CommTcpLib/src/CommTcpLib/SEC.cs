using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace CommTcpLib
{
    /// <summary>
    /// Holds the UDP discovery/config protocol: the CFGBody wire layout, a background collector for
    /// search replies and a single-shot config send. State is static, so only one search can run at
    /// a time.
    /// </summary>
    public class SEC
    {
        // action bits
        public const String Search = "SERH";
        /// <summary>
        /// Both action codes are four ASCII characters, which is exactly the four bytes of
        /// CFGBody.option; a longer code would not fit the fixed-size field.
        /// </summary>
        public const String Config = "CNFG";

        // UDP config structure
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CFGBody
        {
            /// <summary>
            /// Pack = 1 with ByValArray sizes fixes the byte layout, so field order and every
            /// SizeConst must match the device byte for byte. Adding, removing or reordering a
            /// field shifts every later offset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] option;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] deviceType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] deviceID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] MAC;
            /// <summary>
            /// Single bytes sit between arrays with no padding because of Pack = 1.
            /// </summary>
            public byte module_state; //1 byte
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] LocalIP;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] SubnetMask;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] GatewayIP;
            /// <summary>
            /// crc1 and crc2 are carried through as opaque bytes; nothing here computes or checks
            /// them.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] crc1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] Ver;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] DeviceName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] UserName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] UserPassword;
            /************ web hardware configuration information ***************/
            public byte IpMode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] DnsIP;
            public byte Debug;
            public byte echoFlag;
            public byte startMode;//1-basic mode,0-advance mode
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] http_port;// HTTP port
            /************ serial server hardware configuration information ***************/
            public byte Baudrate;
            public byte DataBit;//5,6,7,8
            public byte Parity;//0-n,1-0,2-2
            public byte StopBit;//1-5-1.5,2-2
            public byte FlowControl;// 0-none,1-xon/xoff,2-hardware
            public byte ModbusMode;//0-Modbus TCP on,1-Modbus TCP to RTU
            /********* Modbus To RTU TCP IO configuration ********/
            public byte Mode;//0-tcp client,1-tcp server
            /********* Modbus To RTU TCP client configuration ********/ 
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] lPort;// local port
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] rIp;// for Modbus TCP to RTU TCP Client:remote IP
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] rPort;// for Modbus TCP to RTU TCP Client:remort port
            /********* Modbus To RTU TCP server configuration ********/
            public byte dnsFlag; //0-nouse dns,1-use dns
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] rDomain;// for Modbus TCP to RTU TCP Client:remort domain name
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] inactivity;// the LINKED inactive time
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] reconn;// the reconnect timer interval if linked is break
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] nagle;// nagle algorithm
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] packLen;// for Modbus TCP to RTU TCP Server:socket package length
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] KaInterval;// for Modbus TCP to RTU TCP Server:keep alive interval
            public byte clrBufFlag;// clear buffer when socket linked
            public byte reqPwdFlag;
            public byte helloMsg;
            public byte tcpConnCodition;

            /// <summary>
            /// Last field; Marshal.SizeOf(CFGBody) is the full frame length that BytesToStuct
            /// requires from every reply.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] crc2;
        };
        public enum SearchStatusStruct
        {
            Started = 0,
            Finished = 1
        };
        public delegate void CallbackDelegate(String message);
        /// <summary>
        /// Static, so the callback set by InitLogTrace applies to every search and config call in
        /// the process.
        /// </summary>
        static CallbackDelegate LogTrace = null;
        private static UDP local_udp = null;
        public static SearchStatusStruct SearchStatus;
        /// <summary>
        /// Filled from a background task while callers may read it; List&lt;T&gt; is not
        /// synchronized, so reads should wait for SearchStatus to reach Finished.
        /// </summary>
        public static List<CFGBody> CfgbodyList = new List<CFGBody>();

        // define struct size
        public int GetSizeofStruct()
        {
            // This size is the minimum byte count a reply needs before BytesToStuct will accept
            // it.
            return Marshal.SizeOf(typeof(CFGBody));
        }


        // define struct to byte for send
        public static Byte[] StructToBytes(Object structObj)
        {
            // getting struct size
            int size = Marshal.SizeOf(structObj);
            // define bytes array
            Byte[] bytes = new byte[size];
            // alloc memory
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            try
            {
                // copy the struct object to memory
                Marshal.StructureToPtr(structObj, structPtr, false);
                // copy memory data to bytes
                Marshal.Copy(structPtr, bytes, 0, size);
            }
            finally
            {
                // free memory
                Marshal.FreeHGlobal(structPtr);
            }
            // return bytes
            return bytes;
        }

        // define bytes to struct for receive
        public static Object BytesToStuct(Byte[] bytes, Type type)
        {
            // getting struct size
            int size = Marshal.SizeOf(type);
            // determine whether the size of bytes array is too small
            if (size > bytes.Length)
            {
                // if the size of struct greater than the size of byte array,
                // cast will be failed and return null object
                return null;
            }
            // alloc memory
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            // copy the bytes array to memory
            Marshal.Copy(bytes, 0, structPtr, size);
            // cast the memory to target structure object
            Object obj = Marshal.PtrToStructure(structPtr, type);
            // free memory
            Marshal.FreeHGlobal(structPtr);

            // Returns null when the buffer is shorter than the struct; bytes past the struct size
            // are ignored.
            return obj;
        }


        /// <summary>
        /// Runs on a pool thread. It loops until Receive returns null, which happens on the 3 s
        /// receive timeout, so the search ends about 3 s after the last reply.
        /// </summary>
        private static void collect_client()
        {
            Byte[] rx_bytes = null;
            Boolean res = false;

            if (local_udp == null)
            {
                // Finished is still set on early exit so that a caller polling SearchStatus does
                // not wait forever.
                SearchStatus = SearchStatusStruct.Finished;
                Log("Colllect tcp client failed. local_udp is null.");
                return;
            }
            while ((rx_bytes = local_udp.Receive()) != null)
            {
                // Replies shorter than the struct give null, fail the pattern match and are
                // silently dropped.
                if (BytesToStuct(rx_bytes, typeof(CFGBody)) is CFGBody rx_CFGbody)
                {
                    CfgbodyList.Add(rx_CFGbody);
                    res = true;
                }
            };
            // Set only after the loop ends, so Finished means the list is complete.
            SearchStatus = SearchStatusStruct.Finished;
            if (!res)
            {
                Log("Search failed, no client found.");
            }
        }
        public static void Search_client(UDP udp)
        {
            if (udp == null)
            {
                Log("udp is null.");
                return;
            }
            // Order matters: the request is sent before the list is cleared and the collector
            // starts, so replies are read only after the clear and none reach the old list.
            Log("Start search tcp client.");
            local_udp = udp;
            udp.Send(Encoding.ASCII.GetBytes(Search), Search.Length);
            CfgbodyList.Clear();
            SearchStatus = SearchStatusStruct.Started;
            // 启动一个线程，收集UDP接收到的报文，并转化报文为CFGBody类型，添加到CfgbodyList中
            Task.Factory.StartNew(collect_client);
        }
        private static byte[] SetActionConfigBit(String action)
        {
            return Encoding.ASCII.GetBytes(action);
        }
        /// <summary>
        /// Overwrites option with the config action, so whatever option held before is ignored.
        /// Returns true on any non-empty reply; the reply content is not checked.
        /// </summary>
        public static Boolean ConfigSet(UDP udp, CFGBody udpCfg)
        {
            // set action bit
            udpCfg.option = SetActionConfigBit(SEC.Config);
            // convert struct CFGbody into Byte Array
            byte[] bytes = StructToBytes(udpCfg);
            Log("ConfigSet tcp client.");
            //send the config information to target UDP server
            udp.Send(bytes, bytes.Length);
            // Blocks for up to the 3 s receive timeout; a timeout or socket error gives null and
            // so a false result.
            byte[] receive_bytes = udp.Receive();
            if ((receive_bytes!=null)&&(receive_bytes.Length>0))
            {
                return true;
            }
            return false;
        }

        public static void InitLogTrace(CallbackDelegate call)
        {
            LogTrace = call;
        }
        // Logs
        private static void Log(String message)
        {
            if (LogTrace != null)
            {
                LogTrace(message);
            }
        }
    }
    /// <summary>
    /// One lock request: field widths on the wire are AP 4, MMB 1, MSA 2, MDL 2, MData ceil(MDL/8)
    /// and LD 3 bytes.
    /// </summary>
    public class Sheet80LockData
    {
        // Access Password (AP) - 访问密码
        public uint AccessPassword { get; set; }

        // Memory Bank (MMB) - 存储区 (00b, 01b, 10b, 11b)
        public byte MemoryBank { get; set; }

        // Starting Address (MSA) - 起始地址 (WORD)
        public ushort StartAddress { get; set; }

        // Data Length (MDL) - 长度 (WORD)
        public ushort DataLength { get; set; }

        // Filtering Data (MData)
        public byte[] FilterData { get; set; }

        // Action Bits (LD的低10位)
        public ushort ActionBits { get; set; }

        // Mask Bits (LD的高10位)
        public ushort MaskBits { get; set; }
    }

    /// <summary>
    /// 80式电子标签Lock Data协议封装解析类
    /// </summary>
    public static class Sheet80ProtocolHelper
    {
        /// <summary>
        /// 封装数据部分 (AP+MMB+MSA+MDL+MData+LD)
        /// </summary>
        /// <param name="data">Lock数据</param>
        /// <returns>封装后的数据部分字节数组</returns>
        public static byte[] PackDataPart(Sheet80LockData data)
        {
            // DataLength is in bits, so MData takes (bits + 7) / 8 bytes; for example 96 bits is
            // 12 bytes and 0 bits is 0 bytes.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // 计算MData字节长度 (bit长度向上取整到字节)
            int mDataByteLength = (data.DataLength + 7) / 8;

            // 计算总长度: 4(AP) + 1(MMB) + 2(MSA) + 2(MDL) + MDataByteLength + 3(LD)
            int totalLength = 4 + 1 + 2 + 2 + mDataByteLength + 3;

            byte[] packedData = new byte[totalLength];
            int offset = 0;

            // 1. AP (4字节, 大端排序, 直接传输，不加密)
            byte[] apBytes = BitConverter.GetBytes(data.AccessPassword);
            // BitConverter follows host byte order, so a reverse on little-endian hosts gives
            // big-endian on the wire on any host.
            if (BitConverter.IsLittleEndian) Array.Reverse(apBytes);
            Array.Copy(apBytes, 0, packedData, offset, 4);
            offset += 4;

            // 2. MMB (1字节, 00b-reserved, 01b-EPC, 10b-TID, 11b-User)
            packedData[offset++] = data.MemoryBank;

            // 3. MSA (2字节, 大端排序)
            byte[] msaBytes = BitConverter.GetBytes(data.StartAddress);
            if (BitConverter.IsLittleEndian) Array.Reverse(msaBytes);
            Array.Copy(msaBytes, 0, packedData, offset, 2);
            offset += 2;

            // 4. MDL (2字节, 大端排序)
            byte[] mdlBytes = BitConverter.GetBytes(data.DataLength);
            if (BitConverter.IsLittleEndian) Array.Reverse(mdlBytes);
            Array.Copy(mdlBytes, 0, packedData, offset, 2);
            offset += 2;

            // 5. MData (可变长度)
            if (data.FilterData != null && data.FilterData.Length >= mDataByteLength)
            {
                // Extra FilterData bytes beyond the length given by DataLength are dropped.
                Array.Copy(data.FilterData, 0, packedData, offset, mDataByteLength);
            }
            else
            {
                // 如果没有提供MData或长度不足，用0填充
                if (mDataByteLength > 0)
                {
                    // The new array is already zeroed; when FilterData is too short it is not
                    // partially copied, and the whole field stays zero.
                    Array.Clear(packedData, offset, mDataByteLength);
                }
            }
            offset += mDataByteLength;

            // 6. LD (3字节, 低10位为Action，其上10位为Mask)
            uint ldValue = (uint)((data.ActionBits & 0x3FF) | ((data.MaskBits & 0x3FF) << 10));
            // LD is written big-endian, from the high byte to the low byte.
            packedData[offset++] = (byte)((ldValue >> 16) & 0xFF);
            packedData[offset++] = (byte)((ldValue >> 8) & 0xFF);
            packedData[offset++] = (byte)(ldValue & 0xFF);

            return packedData;
        }

        /// <summary>
        /// 封装完整数据帧 (FCM+ADR+LEN+CMD+DATA+CS+EOF)
        /// </summary>
        /// <param name="data">Lock数据</param>
        /// <param name="addr">电子标签地址</param>
        /// <returns>完整数据帧字节数组</returns>
        public static byte[] PackCompleteFrame(Sheet80LockData data, byte addr)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // 首先获取数据部分
            byte[] dataPart = PackDataPart(data);

            // 计算LEN字段 (CMD与数据部分的总字节数)
            ushort length = (ushort)(1 + dataPart.Length); // CMD + DATA

            // 计算总帧长度: 1(FCM) + 1(ADR) + 2(LEN) + 1(CMD) + dataPart.Length + 1(CS) + 2(EOF)
            int totalLength = 1 + 1 + 2 + 1 + dataPart.Length + 1 + 2;

            byte[] frame = new byte[totalLength];
            int offset = 0;

            // 1. FCM (1字节 固定值 170)
            frame[offset++] = 0xAA;

            // 2. ADR (1字节 电子标签地址)
            frame[offset++] = addr;

            // 3. LEN (2字节, 大端排序)
            byte[] lenBytes = BitConverter.GetBytes(length);
            if (BitConverter.IsLittleEndian) Array.Reverse(lenBytes);
            Array.Copy(lenBytes, 0, frame, offset, 2);
            offset += 2;

            // 4. CMD (1字节 固定值 136)
            frame[offset++] = 0x88;

            // 5. DATA (封装的数据部分)
            Array.Copy(dataPart, 0, frame, offset, dataPart.Length);
            offset += dataPart.Length;

            // 6. CS (1字节, 异或校验)
            byte cs = 0;
            // The XOR covers CMD and DATA only; FCM, ADR and LEN are left out. Changing the header
            // size would move the start index of 4.
            for (int i = 4; i < offset; i++) // 从CMD开始(index 4)到数据部分结束
            {
                cs ^= frame[i];
            }
            frame[offset++] = cs;

            // 7. EOF (2字节 固定值 13,10)
            frame[offset++] = 0x0D;
            frame[offset++] = 0x0A;

            return frame;
        }

        /// <summary>
        /// 解析数据部分 (AP+MMB+MSA+MDL+MData+LD)
        /// </summary>
        /// <param name="dataBytes">数据部分字节数组</param>
        /// <returns>解析后的Lock数据</returns>
        public static Sheet80LockData ParseDataPart(byte[] dataBytes)
        {
            if (dataBytes == null)
                throw new ArgumentNullException(nameof(dataBytes));

            // 12 bytes is the frame size with MDL = 0; the real need depends on MDL and is checked
            // again below.
            if (dataBytes.Length < 12) // 最小长度: 4(AP) + 1(MMB) + 2(MSA) + 2(MDL) + 3(LD)
                throw new ArgumentException("数据长度不足");

            Sheet80LockData data = new Sheet80LockData();

            int offset = 0;

            // 1. AP (4字节, 直接读取)
            // 直接读取访问Password
            byte[] apBytes = new byte[4];
            Array.Copy(dataBytes, offset, apBytes, 0, 4);
            if (BitConverter.IsLittleEndian) Array.Reverse(apBytes);
            data.AccessPassword = BitConverter.ToUInt32(apBytes, 0);
            offset += 4;

            // 2. MMB (1字节)
            data.MemoryBank = dataBytes[offset++];

            // 3. MSA (2字节)
            byte[] msaBytes = new byte[2];
            Array.Copy(dataBytes, offset, msaBytes, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(msaBytes);
            data.StartAddress = BitConverter.ToUInt16(msaBytes, 0);
            offset += 2;

            // 4. MDL (2字节)
            byte[] mdlBytes = new byte[2];
            Array.Copy(dataBytes, offset, mdlBytes, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(mdlBytes);
            data.DataLength = BitConverter.ToUInt16(mdlBytes, 0);
            offset += 2;

            // 5. MData (根据MDL计算)
            int mDataByteLength = (data.DataLength + 7) / 8; // bit长度向上取整到字节
            // Rejects input where the MDL field claims more MData than the buffer holds, before
            // any bytes are read.
            if (offset + mDataByteLength + 3 > dataBytes.Length)
                throw new ArgumentException("数据长度不足以包含MData和LD");

            data.FilterData = new byte[mDataByteLength];
            if (mDataByteLength > 0)
            {
                Array.Copy(dataBytes, offset, data.FilterData, 0, mDataByteLength);
            }
            offset += mDataByteLength;

            // 6. LD (3字节)
            uint ldValue = ((uint)dataBytes[offset] << 16) |
                          ((uint)dataBytes[offset + 1] << 8) |
                          dataBytes[offset + 2];

            data.ActionBits = (ushort)(ldValue & 0x3FF); // 后10位
            // The top 4 bits of LD are discarded, so the parse is the exact inverse of
            // PackDataPart.
            data.MaskBits = (ushort)((ldValue >> 10) & 0x3FF); // 中10位

            return data;
        }

        /// <summary>
        /// 字节数组转十六进制字符串 (调试用)
        /// </summary>
        /// <param name="bytes">字节数组</param>
        /// <param name="separator">分隔符</param>
        /// <returns>十六进制字符串</returns>
        public static string BytesToHexString(byte[] bytes, string separator = " ")
        {
            if (bytes == null || bytes.Length == 0)
                return string.Empty;

            // BitConverter.ToString joins bytes with '-', which is swapped for the separator; an
            // empty separator gives one continuous hex string.
            return BitConverter.ToString(bytes).Replace("-", separator);
        }
    }
}
