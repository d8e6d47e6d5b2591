/*
 * Appends timestamped lines to one log file per day under the data root's logs folder. Lines
 * written before Init, or while the folder can't be written, are dropped silently. A lock keeps
 * lines from different threads whole.
 */
using System;
using System.IO;

namespace GuluPet.Core
{
    /// <summary>简单文件日志：logs\yyyy-MM-dd.log，任何线程可调用，写失败不抛异常。</summary>
    public static class Log
    {
        private static readonly object _lock = new object();
        private static string _dir;

        public static void Init()
        {
            _dir = AppPaths.LogDir;
        }

        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        public static void Error(string msg, Exception ex = null) => Write("ERROR", ex == null ? msg : msg + ": " + ex);

        private static void Write(string level, string msg)
        {
            if (string.IsNullOrEmpty(_dir)) return;
            try
            {
                var now = DateTime.Now;
                var line = now.ToString("HH:mm:ss.fff") + " [" + level + "] " + msg + Environment.NewLine;
                lock (_lock)
                {
                    File.AppendAllText(Path.Combine(_dir, now.ToString("yyyy-MM-dd") + ".log"), line);
                }
            }
            catch { /* 日志本身失败时不再打扰程序 */ }
        }
    }
}
