namespace CommTcpLib
{
    /// <summary>
    /// 协议解析器接口：从通信端口读取完整数据包
    /// </summary>
    public interface IProtocolParser
    {
        /// <summary>
        /// 读取一个完整的数据包
        /// </summary>
        /// <param name="timeoutMs">超时时间（毫秒）</param>
        /// <param name="packet">解析后的数据包对象（输出参数）</param>
        /// <returns>是否成功读取完整包</returns>
        bool ReadPacket(int timeoutMs, out Packet packet);

        /// <summary>
        /// 将数据包对象转换为字节数组
        /// </summary>
        /// <param name="packet">要转换的数据包对象</param>
        /// <returns>表示完整数据包的字节数组</returns>
        byte[] PacketToArray(Packet packet);
    }
}
