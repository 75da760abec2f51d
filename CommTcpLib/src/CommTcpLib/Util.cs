namespace CommTcpLib
{
    /// <summary>
    /// 通用工具类
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// 取数值的低 len 字节，高字节在前（大端）
        /// </summary>
        /// <param name="value">数值</param>
        /// <param name="len">字节数</param>
        /// <returns>字节数组</returns>
        public static byte[] longToHexBytes(long value, int len)
        {
            byte[] bytes = new byte[len];
            for (int i = len - 1; i >= 0; i--)
            {
                bytes[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
            return bytes;
        }
    }
}
