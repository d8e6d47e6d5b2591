/*
 * Builds a troubleshooting zip in the backups folder. The file name carries the local time down to
 * the second, with a counter added when that name is taken. The zip holds system details, the
 * settings with ApiKey removed (or a note in their place when they don't parse), the pet state file,
 * the self-test file, module counts and up to three of the most recently written logs. Each part
 * is gathered on its own terms. A missing file becomes an empty entry and a read error becomes a
 * one-line message. The screen, skin and count sections each catch their own exceptions, so one
 * failing source still leaves the other parts in the zip. Only a failure while creating or writing
 * the zip itself makes Export delete the partial file and return null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GuluPet.Interop;
using GuluPet.Pet;
using Application = System.Windows.Application;

namespace GuluPet.Core
{
    /// <summary>把用来排查问题的信息打包成一个 zip。</summary>
    public static class Diagnostics
    {
        // 物理内存。写成 P/Invoke 而不是引个包——GC.GetGCMemoryInfo 给的是 GC 堆，不是系统内存。
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MemoryStatusEx
        {
            /// <summary>
            /// The field order and types must follow the Windows MEMORYSTATUSEX layout, because the
            /// struct is passed by reference to GlobalMemoryStatusEx.
            /// </summary>
            public uint dwLength; public uint dwMemoryLoad;
            public ulong ullTotalPhys; public ulong ullAvailPhys;
            public ulong ullTotalPageFile; public ulong ullAvailPageFile;
            public ulong ullTotalVirtual; public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

        /// <summary>导出到 backups 目录下的 zip，返回路径；失败返回 null。</summary>
        public static string Export()
        {
            // The timestamp has one-second resolution, so a second export within the same second
            // gets -2, -3 … after it instead of failing on the first one's file.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var path = Path.Combine(AppPaths.BackupDir, "diagnose-" + stamp + ".zip");
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(AppPaths.BackupDir, "diagnose-" + stamp + "-" + n + ".zip");
            try
            {
                Directory.CreateDirectory(AppPaths.BackupDir);
                // The zip is disposed before the log line and return, so the archive is complete
                // on disk when its path is handed back.
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    Write(zip, "system.txt", BuildSystemInfo());
                    Write(zip, "settings.json", SanitizedSettings());
                    Write(zip, "state.json", SafeRead(AppPaths.PetStateFile));
                    Write(zip, "selftest.txt", SafeRead(Path.Combine(AppPaths.Root, "selftest.txt")));
                    Write(zip, "counts.txt", BuildCounts());

                    // 只带最近 3 份日志
                    if (Directory.Exists(AppPaths.LogDir))
                    {
                        var files = new System.Collections.Generic.List<FileInfo>();
                        foreach (var f in new DirectoryInfo(AppPaths.LogDir).GetFiles("*.log")) files.Add(f);
                        // The comparison is reversed to sort newest first, so the loop below takes
                        // up to the three most recently written logs and stores them under logs/
                        // in the zip.
                        files.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
                        for (int i = 0; i < files.Count && i < 3; i++)
                            Write(zip, "logs/" + files[i].Name, SafeRead(files[i].FullName));
                    }
                }
                Log.Info("诊断包已导出: " + path);
                return path;
            }
            catch (Exception e)
            {
                Log.Error("导出诊断包失败", e);
                // Removes a partially written zip so a failed export leaves no broken file behind.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return null;
            }
        }

        private static void Write(ZipArchive zip, string name, string content)
        {
            // Every entry is UTF-8 without a BOM, and null content is written as an empty entry.
            using (var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open())
            using (var w = new StreamWriter(s, new UTF8Encoding(false)))
                w.Write(content ?? "");
        }

        // 读失败不抛出去，留一行说明
        private static string SafeRead(string path)
        {
            // A missing file yields an empty string, and a read exception yields its message as
            // the content.
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
            catch (Exception e) { return "读取失败: " + e.Message; }
        }

        private static string BuildSystemInfo()
        {
            var sb = new StringBuilder();
            using var proc = Process.GetCurrentProcess();
            sb.AppendLine("GuluPet 诊断信息");
            sb.AppendLine("生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Falls back to 1.0 when the assembly reports no version.
            sb.AppendLine("版本: " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0)).ToString());
            // 进程架构和运行时。排查"我的目录为什么是 x86"这类问题靠的就是这两行。
            sb.AppendLine("进程架构: " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture);
            sb.AppendLine("运行时: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
            sb.AppendLine("OS: " + Environment.OSVersion.VersionString);
            sb.AppendLine("64 位系统: " + Environment.Is64BitOperatingSystem);
            sb.AppendLine("CPU 核心: " + Environment.ProcessorCount);
            sb.AppendLine("物理内存: " + Math.Round(GetTotalMemoryGb(), 1) + " GB");
            // Divides by 1048576 (1024²) to turn bytes into MB; e.g. 52428800 bytes shows as 50.
            sb.AppendLine("工作集: " + Math.Round(proc.WorkingSet64 / 1048576.0, 1) + " MB");
            sb.AppendLine("私有内存: " + Math.Round(proc.PrivateMemorySize64 / 1048576.0, 1) + " MB");
            sb.AppendLine("线程数: " + proc.Threads.Count);
            sb.AppendLine("句柄数: " + proc.HandleCount);
            // The format shows only hours, minutes and seconds of the elapsed span; whole days are
            // not included.
            sb.AppendLine("启动至今: " + (DateTime.Now - proc.StartTime).ToString(@"hh\:mm\:ss"));
            sb.AppendLine("渲染模式: " + RenderPolicy.ActiveMode);
            sb.AppendLine("数据目录: " + AppPaths.Root + (AppPaths.IsPortable ? "（便携模式）" : ""));
            sb.AppendLine();
            sb.AppendLine("显示器:");
            try
            {
                // Only the primary screen is listed here; the pet's own screen is added separately
                // below.
                foreach (var s in new[] { WindowFx.GetPrimaryScreen() })
                {
                    sb.AppendLine("  主屏 " + s.Monitor.Left + "," + s.Monitor.Top + "  " + s.Monitor.Width + "x" + s.Monitor.Height
                        + "  工作区=" + s.Work.Width + "x" + s.Work.Height);
                }
                // 宠物当前所在的屏，以及换算出来的缩放。
                if (App.Pet != null)
                {
                    var s = WindowFx.GetScreenForPoint(App.Pet.AnchorX, App.Pet.AnchorY);
                    sb.AppendLine("  宠物所在屏 " + s.Monitor.Left + "," + s.Monitor.Top + "  " + s.Monitor.Width + "x" + s.Monitor.Height
                        + "  DPI≈" + App.Pet.DpiPercent + "%");
                }
            }
            catch (Exception e) { sb.AppendLine("  枚举失败: " + e.Message); }

            sb.AppendLine();
            sb.AppendLine("已安装形象:");
            try
            {
                var skins = SkinLibrary.All();
                foreach (var s in skins) sb.AppendLine("  " + s.Id + "  " + s.Name + (s.IsExternal ? "  [外部]" : ""));
            }
            catch (Exception e) { sb.AppendLine("  枚举失败: " + e.Message); }
            return sb.ToString();
        }

        private static string BuildCounts()
        {
            var sb = new StringBuilder();
            // A module that is not created yet is reported as -1, and each line has its own try,
            // so a throwing module drops only its own line.
            try { sb.AppendLine("闹钟: " + (App.Alarms == null ? -1 : App.Alarms.EnabledCount)); } catch { }
            try { sb.AppendLine("文件箱条目: " + (App.Stash == null ? -1 : App.Stash.Count)); } catch { }
            try { sb.AppendLine("番茄记录: " + (App.Focus == null ? -1 : App.Focus.RecentRecords.Count)); } catch { }
            try { sb.AppendLine("对话条数: " + (App.Chat == null ? -1 : App.Chat.History.Count)); } catch { }
            try { sb.AppendLine("快捷键: " + HotKeyManager.Describe()); } catch { }
            return sb.ToString();
        }

        private const string UnreadableSettings = "设置文件无法解析，原文可能含 API Key，未附上";

        private static string SanitizedSettings()
        {
            var raw = SafeRead(AppPaths.SettingsFile);
            // A missing or empty settings file is returned as is, so the zip gets an empty
            // settings entry.
            if (string.IsNullOrEmpty(raw)) return raw;
            try
            {
                // Reloads the settings into AppSettings, clears ApiKey and re-serializes with the
                // shared options. Text that does not parse is left out, since it may hold the key.
                var s = Json.Load<AppSettings>(AppPaths.SettingsFile, null);
                if (s == null) return UnreadableSettings;
                s.ApiKey = null;  // 诊断包可能被用户主动发给别人，key 一律剔掉
                return System.Text.Json.JsonSerializer.Serialize(s, Json.Options);
            }
            catch { return UnreadableSettings; }
        }

        private static double GetTotalMemoryGb()
        {
            try
            {
                var m = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                // Divides by 1073741824 (1024³) for GB; e.g. 17179869184 bytes gives 16. On
                // failure this returns 0, which the report shows as 0 GB.
                if (GlobalMemoryStatusEx(ref m)) return m.ullTotalPhys / 1073741824.0;
            }
            catch { }
            return 0;
        }
    }
}
