/*
 * Appends timestamped lines, each tagged with a level, to a file per day. Writes from all threads
 * go through the shared Instance and are serialized by one lock.
 */
using System;
using System.IO;

namespace RALNOVIA.UpdateAssistant.Helpers
{
    /// <summary>
    /// 日志：每天一个文件，写在程序目录的 Logs 下
    /// </summary>
    internal class LogHelper
    {
        public static LogHelper Instance { get; } = new LogHelper();

        private readonly object _lock = new object();

        public void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public void LogError(string message, Exception ex = null)
        {
            // When an exception is given, its ToString output, including the stack trace, follows
            // the message in the same entry.
            Write("ERROR", ex == null ? message : $"{message} {ex}");
        }

        private void Write(string level, string message)
        {
            // A failure to create the folder or write the file is swallowed, so it does not reach
            // the caller.
            try
            {
                lock (_lock)
                {
                    string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, $"{DateTime.Now:yyyy-MM-dd}.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
