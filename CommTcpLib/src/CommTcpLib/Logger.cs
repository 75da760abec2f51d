using System;
using System.IO;

namespace CommTcpLib
{
    /// <summary>
    /// 日志类：每条日志追加一行到程序目录下 Log 文件夹中的当日日志文件
    /// </summary>
    public class Logger
    {
        private static readonly Logger instance = new Logger();
        // Called from the scan and upgrade threads too, so one write at a time.
        private readonly object _syncLock = new object();

        private Logger() { }

        /// <summary>
        /// 唯一实例
        /// </summary>
        public static Logger Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// 写入一行日志
        /// </summary>
        /// <param name="message">日志内容</param>
        /// <param name="type">日志类型</param>
        /// <param name="ex">异常，可为空</param>
        public void WriteLog(string message, LogType type = LogType.Information, Exception ex = null)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {message}";
            if (ex != null)
            {
                line += " " + ex.Message;
            }
            lock (_syncLock)
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, $"{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
    }
}
