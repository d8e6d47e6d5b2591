/*
 * Samples the current process's resource use for self-checks. CsvLine emits one row matching
 * CsvHeader for a periodic log, and Snapshot emits a one-line readable summary. Both read a fresh
 * Process object that is disposed right after use. Both swallow failures, returning an empty row
 * or an error text, rather than disturb the caller.
 */
using System;
using System.Diagnostics;
using System.Text;
using GuluPet.Pet;

namespace GuluPet.Core
{
    /// <summary>
    /// 轻量自测：记录内存、线程数、句柄数和 CPU 时间，便于观察长时间运行时资源是否在悄悄变化。
    /// </summary>
    public static class Perf
    {
        /// <summary>
        /// The column order here must match the order of the values CsvLine joins.
        /// </summary>
        public const string CsvHeader = "时间,运行分钟,WS(MB),私有(MB),托管(MB),线程,句柄,CPU(s)";

        public static string CsvLine(int minute)
        {
            try
            {
                using (var p = Process.GetCurrentProcess())
                {
                    // Byte counts are integer-divided to whole megabytes, so 1.9 MB reads as 1.
                    // The minute value is whatever running-minute count the caller passes in.
                    return string.Join(",", new[]
                    {
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        minute.ToString(),
                        (p.WorkingSet64 / 1024 / 1024).ToString(),
                        (p.PrivateMemorySize64 / 1024 / 1024).ToString(),
                        (GC.GetTotalMemory(false) / 1024 / 1024).ToString(),
                        p.Threads.Count.ToString(),
                        p.HandleCount.ToString(),
                        p.TotalProcessorTime.TotalSeconds.ToString("0.0"),
                    });
                }
            }
            catch { return ""; }
        }

        /// <summary>给日志/对话框看的人读快照。</summary>
        public static string Snapshot(string tag = "")
        {
            var sb = new StringBuilder();
            try
            {
                using (var p = Process.GetCurrentProcess())
                {
                    sb.Append("内存[WS=").Append(p.WorkingSet64 / 1024 / 1024).Append("MB");
                    sb.Append(" 私有=").Append(p.PrivateMemorySize64 / 1024 / 1024).Append("MB");
                    sb.Append(" 托管=").Append(GC.GetTotalMemory(false) / 1024 / 1024).Append("MB");
                    sb.Append(" 线程=").Append(p.Threads.Count);
                    sb.Append(" 句柄=").Append(p.HandleCount).Append("]");
                }
                sb.Append(" 帧缓存=").Append(SpriteCache.Count);
                // The tag is placed in front only after the line is built, so an empty tag leaves
                // no leading space.
                if (!string.IsNullOrEmpty(tag)) sb.Insert(0, tag + " ");
                return sb.ToString();
            }
            catch (Exception ex) { return "内存采样失败: " + ex.Message; }
        }
    }
}
