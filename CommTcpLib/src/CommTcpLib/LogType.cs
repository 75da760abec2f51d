namespace CommTcpLib
{
    /// <summary>
    /// 日志类型
    /// </summary>
    public enum LogType
    {
        Information
    }
}
