/*
 * Plain settable container for one frame: address, command, payload and its length, checksum byte,
 * validity flag and receive time.
 */
using System;

namespace CommTcpLib
{
    public class Packet
    {
        public byte Addr { get; set; }
        public byte Cmd { get; set; }
        public byte[] Data { get; set; }
        public int DataLength { get; set; }
        public byte CRC { get; set; }
        public bool IsValid { get; set; }
        public DateTime ReceiveTime { get; set; }
    }
}
