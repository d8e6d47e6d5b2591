/*
 * Chooses one data root when Init runs and derives the data, log, skin, stash and backup paths
 * from it. Init must run before any file property is read, because Root stays null until then.
 * Root is chosen in this order. First comes the data folder beside the executable, when
 * portable.flag exists there and the folder is writable. Next comes the folder recorded in
 * location.json, if it still exists. Last is the AppData default. location.json always sits in the
 * AppData default, so it can be read before the root is known. SaveCustomRoot writes that file,
 * and the change applies at the next Init. Folder creation failures are ignored, so later file
 * writes can fail on their own.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using GuluPet.Interop;
using GuluPet.Pet;

namespace GuluPet.Core
{
    public static class AppPaths
    {
        public const string AppName = "GuluPet";

        // 数据根目录。解析顺序：便携标记 → 用户自定义 → 默认 %AppData%\GuluPet。
        public static string Root { get; private set; }
        public static string DefaultStashDir { get { return _defaultStashDir; } }
        /// <summary>
        /// Uses the override only when it has non-whitespace text; it is not checked for existence,
        /// unlike DesktopOverride.
        /// </summary>
        public static string StashDir
        {
            get
            {
                return !string.IsNullOrWhiteSpace(StashDirOverride)
                    ? StashDirOverride : _defaultStashDir;
            }
        }
        public static string LogDir { get; private set; }
        public static string SkinsDir { get; private set; }
        public static string StashDirOverride { get; set; }
        private static string _defaultStashDir;
        private static string _bootstrapDir;

        public static string SettingsFile { get { return Path.Combine(Root, "settings.json"); } }
        public static string PetStateFile { get { return Path.Combine(Root, "petstate.json"); } }
        public static string AlarmsFile { get { return Path.Combine(Root, "alarms.json"); } }
        public static string StashFile { get { return Path.Combine(Root, "stash.json"); } }
        public static string OrganizeFile { get { return Path.Combine(Root, "organize.json"); } }
        public static string QuickFoldersFile { get { return Path.Combine(Root, "quickfolders.json"); } }
        public static string FocusFile { get { return Path.Combine(Root, "focus.json"); } }
        public static string ChatHistoryFile { get { return Path.Combine(Root, "chathistory.json"); } }
        public static string TodoFile { get { return Path.Combine(Root, "todos.json"); } }
        /// <summary>
        /// Built from the user profile rather than Root, so portable or custom mode does not move
        /// it.
        /// </summary>
        public static string DefaultTidyRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "桌面整理"); } }
        public static string DesktopOverride { get; set; }

        public static string DesktopPath
        {
            get
            {
                // The existence check runs on every read, so deleting the override folder falls
                // back to the system desktop without clearing the setting.
                if (!string.IsNullOrEmpty(DesktopOverride) && Directory.Exists(DesktopOverride))
                    return DesktopOverride;
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }

        // 程序自身所在的 exe 路径（用于写开机自启注册表、建快捷方式）
        public static string ExePath
        {
            // ProcessPath can be null, and then the fallback is the executable name in the base
            // directory.
            get { return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GuluPet.exe"); }
        }

        // 开始菜单「咕噜桌宠.lnk」的完整路径
        public static string StartMenuShortcut
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "咕噜桌宠");
                return Path.Combine(dir, "咕噜桌宠.lnk");
            }
        }

        public static void Init()
        {
            // 解析数据目录：便携标记（且可写）→ 用户自定义 → 默认。
            var bootstrapDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
            var custom = ReadCustomRoot(bootstrapDir);
            var portableDir = Path.Combine(AppContext.BaseDirectory, "data");
            // The && short-circuits, so CanWrite, which creates the data folder and writes a probe
            // file, runs only when the flag file exists.
            bool usePortable = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.flag")) && CanWrite(portableDir);

            // Portable mode wins over a custom folder, and a custom folder wins over the default;
            // custom is already empty here if its folder was missing.
            Root      = usePortable ? portableDir : (!string.IsNullOrWhiteSpace(custom) ? custom : bootstrapDir);
            IsPortable = usePortable;
            _bootstrapDir = bootstrapDir;
            // These paths are fixed at Init and are not recomputed, because Root has no public
            // setter.
            _defaultStashDir = Path.Combine(Root, "stash");
            LogDir    = Path.Combine(Root, "logs");
            SkinsDir  = Path.Combine(Root, "skins");  // 用户放自制形象的地方：data\skins\<id>\

            // Each folder is attempted separately, so one failure does not stop the others.
            TryCreate(Root);
            TryCreate(_defaultStashDir);
            TryCreate(LogDir);
            TryCreate(SkinsDir);
            TryCreate(Path.Combine(Root, "backups"));
        }

        /// <summary>当前使用便携模式（数据放在程序目录）。</summary>
        public static bool IsPortable { get; private set; }

        /// <summary>用户自定义的数据文件夹（空串 = 未设置，走默认）。保存在默认位置以供读取。</summary>
        public static string CustomRoot
        {
            get
            {
                try
                {
                    // Unlike ReadCustomRoot, this does not check that the recorded folder exists,
                    // so it can report a folder Init ignored.
                    var p = Path.Combine(DefaultRoot, "location.json");
                    if (!File.Exists(p)) return "";
                    // 故意不复用 Json.Load：它会把缺失/损坏一律回退成默认值，
                    // 但这个文件存的是「数据搬到哪去了」，默认正是我们要避免读到的那个路径。
                    var txt = File.ReadAllText(p);
                    // Takes the text between the first quote after the first colon and the last
                    // quote in the file; e.g. {"root": "D:\\Pet"} becomes D:\Pet after the doubled
                    // backslashes are collapsed.
                    var a = txt.IndexOf('"', txt.IndexOf(':') + 1); var b = txt.LastIndexOf('"');
                    if (a < 0 || b <= a) return "";
                    return txt.Substring(a + 1, b - a - 1).Replace("\\\\", "\\").Trim();
                }
                catch { return ""; }
            }
        }

        /// <summary>自定义数据文件夹的默认父目录（即固定的 %AppData%\GuluPet）。</summary>
        public static string DefaultRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName); }
        }

        /// <summary>
        /// 改数据文件夹。下次启动生效。传 null/空 = 恢复默认。
        /// 存放位置固定为默认目录下的 location.json，这样无论当前用哪个目录，启动时都能先读到。
        /// </summary>
        public static void SaveCustomRoot(string dir)
        {
            try
            {
                // The default folder is created first, so the file can be written even when the
                // app currently runs from a portable or custom root.
                TryCreate(DefaultRoot);
                var path = Path.Combine(DefaultRoot, "location.json");
                if (string.IsNullOrWhiteSpace(dir))
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                // Backslashes are doubled here and collapsed again by both readers; the file is
                // written as UTF-8 without a BOM.
                var json = "{\n  \"root\": \"" + dir.Replace("\\", "\\\\") + "\"\n}\n";
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Log.Warn("写入数据目录配置失败: " + e.Message);
            }
        }

        private static string ReadCustomRoot(string appDataRoot)
        {
            try
            {
                var p = Path.Combine(appDataRoot, "location.json");
                if (!File.Exists(p)) return "";
                // Captures the "root" value up to the next quote. The method returns empty when
                // the file is missing, the pattern does not match, the folder no longer exists or
                // anything throws, so Init silently falls back to the default.
                var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(p), "\"root\"\\s*:\\s*\"([^\"]*)\"");
                if (!m.Success) return "";
                var dir = m.Groups[1].Value.Replace("\\\\", "\\");
                return Directory.Exists(dir) ? dir : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Creates the folder if needed and writes then deletes a probe file; any exception means
        /// false, and a folder created before the failure is left in place.
        /// </summary>
        public static bool CanWrite(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var probe = Path.Combine(dir, ".writetest");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        public static string BackupDir
        {
            get { return Path.Combine(Root, "backups"); }
        }

        /// <summary>
        /// Failures are swallowed; callers that need the folder must handle write errors
        /// themselves.
        /// </summary>
        private static void TryCreate(string dir)
        {
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
        }
    }
}
