/*
 * Finds installed external skin folders and imports zip packages through a fixed pipeline. The
 * archive is checked entry by entry, then the folder holding skin.json is extracted into a fresh
 * temporary directory. The manifest and every frame image are validated there. For Import only,
 * the files are copied to a non-conflicting folder under SkinsDir, the id in the copied manifest
 * is rewritten, and SkinLibrary is reloaded. Validate runs the same checks and stops before
 * installing, and the temporary directory is deleted in finally on every path. Remove deletes an
 * external skin's folder and reloads the library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GuluPet.Core;

namespace GuluPet.Pet
{
    /// <summary>
    /// 外部形象包：扫描形象目录下的所有形象文件夹，每个文件夹里有一份 skin.json
    /// 和一批帧图片。这样别人做的形象放进来就能用，无需重新编译程序。
    /// </summary>
    public static class SkinPacks
    {
        /// <summary>
        /// 加载所有外部形象包。
        /// 任何一个里面的文件只要格式不对，日志里记一笔就跳过，绝不能让程序因为形象包有问题而闪退。
        /// </summary>
        public static List<Skin> LoadInstalled()
        {
            var list = new List<Skin>();
            try
            {
                // A missing skins directory is not an error; it yields an empty list.
                if (!Directory.Exists(AppPaths.SkinsDir)) return list;
                foreach (var dir in Directory.GetDirectories(AppPaths.SkinsDir))
                {
                    string json = Path.Combine(dir, "skin.json");
                    // Folders without a skin.json are skipped without a log entry.
                    if (!File.Exists(json)) continue;
                    // The per-folder try means a broken manifest drops only that one skin, while
                    // the outer try covers failures in listing the directory.
                    try
                    {
                        var skin = Skin.LoadFromJson(File.ReadAllText(json), dir);
                        if (skin == null) continue;
                        // id 缺失时用文件夹名兜底，保证每个外部形象都有唯一 id。
                        if (string.IsNullOrEmpty(skin.Id))
                            skin.Id = Path.GetFileName(dir);
                        // IsExternal and BaseDir are what SpriteCache.Decode uses to read this
                        // skin's frames from disk instead of from application resources.
                        skin.IsExternal = true;
                        skin.BaseDir = dir;
                        list.Add(skin);
                    }
                    catch (Exception e) { Log.Warn("加载外部形象失败 " + dir + " : " + e.Message); }
                }
            }
            catch (Exception e) { Log.Warn("扫描形象包目录失败: " + e.Message); }
            return list;
        }

        /// <summary>导入结果。</summary>
        public class ImportResult
        {
            /// <summary>
            /// Ok stays false, with Message set, on every rejection; Skin is filled only when Ok is
            /// true.
            /// </summary>
            public bool Ok { get; set; }
            public string Message { get; set; }
            public Skin Skin { get; set; }
        }

        // 形象包里绝不允许出现的文件类型。
        private static readonly string[] BlockedExtensions =
        {
            ".exe", ".dll", ".bat", ".cmd", ".ps1", ".psm1", ".js", ".jse", ".vbs", ".vbe",
            ".scr", ".msi", ".lnk", ".com", ".cpl", ".hta", ".wsf", ".jar"
        };
        /// <summary>
        /// The limit is checked against the sum of the entries' declared uncompressed lengths,
        /// before anything is extracted.
        /// </summary>
        private const long MaxUncompressedBytes = 80L * 1024 * 1024;   // 单包上限 80MB
        private const int MaxEntries = 600;
        /// <summary>
        /// Each side of every frame image must be between 16 and this value, as enforced by
        /// ValidateImage.
        /// </summary>
        private const int MaxImageSide = 1024;

        /// <summary>从 zip 导入形象包。</summary>
        public static ImportResult Import(string zipPath)
        {
            return ImportCore(zipPath, install: true);
        }

        /// <summary>只校验不安装。</summary>
        public static ImportResult Validate(string zipPath)
        {
            return ImportCore(zipPath, install: false);
        }

        private static ImportResult ImportCore(string zipPath, bool install)
        {
            var result = new ImportResult();
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                result.Message = "文件不存在";
                return result;
            }

            // A new GUID per call gives each import its own extraction folder, so concurrent
            // imports do not share files.
            string tmp = Path.Combine(AppPaths.Root, "skins-tmp-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var za = System.IO.Compression.ZipFile.OpenRead(zipPath))
                {
                    // 先做安全检查，再落盘：zip-slip 防护 + 解压体积上限 + 可执行文件拦截。
                    if (za.Entries.Count == 0) { result.Message = "压缩包是空的"; return result; }
                    if (za.Entries.Count > MaxEntries) { result.Message = "压缩包里文件太多了"; return result; }
                    long uncompressed = 0;
                    foreach (var e in za.Entries)
                    {
                        // A null FullName counts as empty and is skipped, and backslashes are
                        // normalised so the checks below only deal with '/'.
                        string n = (e.FullName ?? "").Replace('\\', '/');
                        if (n.Length == 0) continue;
                        // Any name containing two dots in a row is rejected, whether or not they
                        // form a path segment.
                        if (n.Contains("..")) { result.Message = "压缩包里有非法路径"; return result; }
                        // A leading slash or a colon, as in a drive letter, marks an absolute
                        // path.
                        if (n.StartsWith("/") || n.Contains(":")) { result.Message = "压缩包里有非法路径"; return result; }
                        var ext = Path.GetExtension(n).ToLowerInvariant();
                        if (BlockedExtensions.Contains(ext)) { result.Message = "形象包不允许包含可执行文件（" + Path.GetFileName(n) + "）"; return result; }
                        // The running total is compared after each entry, so the loop stops at the
                        // first entry that pushes it over 80 MB.
                        uncompressed += e.Length;
                        if (uncompressed > MaxUncompressedBytes) { result.Message = "形象包太大了（解压后超过 80MB）"; return result; }
                    }

                    // skin.json 要在包的根目录，或者在唯一的一层文件夹里。
                    var skinEntry = za.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), "skin.json", StringComparison.OrdinalIgnoreCase))
                                    ?? za.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').EndsWith("/skin.json", StringComparison.OrdinalIgnoreCase)
                                                                       && e.FullName.Replace('\\', '/').Count(ch => ch == '/') == 1);
                    // A skin.json at the archive root wins. Otherwise one exactly one folder deep,
                    // such as "cat/skin.json", is accepted; "a/b/skin.json" is not found.
                    if (skinEntry == null) { result.Message = "没有找到 skin.json（形象包根目录需要它）"; return result; }
                    string prefix = skinEntry.FullName.Replace('\\', '/');
                    // The prefix is "" for a root manifest or "cat/" for one in a folder.
                    // Stripping it below puts skin.json at the root of tmp either way.
                    prefix = prefix.Substring(0, prefix.Length - "skin.json".Length);

                    Directory.CreateDirectory(tmp);
                    foreach (var e in za.Entries)
                    {
                        // Directory entries have an empty Name and produce no file.
                        if (string.IsNullOrEmpty(e.Name)) continue;   // 目录条目
                        string rel = e.FullName.Replace('\\', '/');
                        // Entries outside the manifest's folder, such as other top-level folders,
                        // are not extracted. An empty prefix matches every entry.
                        if (!rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                        rel = rel.Substring(prefix.Length);
                        if (rel.Length == 0) continue;
                        string dest = Path.Combine(tmp, rel.Replace('/', '\\'));
                        // This creates intermediate folders for nested entries such as
                        // "cat/frames/a.png".
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Because of overwrite, when two entries map to the same file, the later
                        // one in the archive wins.
                        e.ExtractToFile(dest, overwrite: true);
                    }
                }

                // 详细校验：解析 skin.json、校验帧存在且是合法图片、状态合法。
                string jsonPath = Path.Combine(tmp, "skin.json");
                if (!File.Exists(jsonPath)) { result.Message = "形象包结构不完整"; return result; }
                Skin pack;
                // BaseDir is null here because frames are resolved against tmp by the checks
                // below.
                try { pack = Skin.LoadFromJson(File.ReadAllText(jsonPath), null); }
                catch (Exception e) { result.Message = "skin.json 解析失败：" + e.Message; return result; }
                if (pack == null || string.IsNullOrWhiteSpace(pack.Name))
                { result.Message = "skin.json 缺少必要字段（name / states）"; return result; }
                if (pack.States == null || pack.States.Count == 0)
                { result.Message = "形象包没有声明任何动画状态"; return result; }
                // An idle state is required, the same rule BuildZip applies when packing.
                if (!pack.States.ContainsKey("idle"))
                { result.Message = "形象包缺少 idle 状态"; return result; }
                int frameCount = 0;
                foreach (var kv in pack.States)
                {
                    var st = kv.Value;
                    if (st.Frames == null || st.Frames.Length == 0)
                    { result.Message = "状态 " + kv.Key + " 没有帧"; return result; }
                    foreach (var f in st.Frames)
                    {
                        string path = Path.Combine(tmp, f.Replace('/', '\\'));
                        // Frame names come from the manifest, not the zip entry list, so they are
                        // checked against tmp separately.
                        if (!IsUnder(tmp, path)) { result.Message = "形象包里有非法路径：" + f; return result; }
                        if (!File.Exists(path)) { result.Message = "缺少图片：" + f; return result; }
                        frameCount++;
                        // Frames are counted per reference across all states, so one file listed
                        // in two states counts twice toward 400.
                        if (frameCount > 400) { result.Message = "帧数过多"; return result; }
                        string why;
                        if (!ValidateImage(path, out why)) { result.Message = "图片有问题（" + f + "）：" + why; return result; }
                    }
                }

                // The Validate path reports state and frame counts and leaves SkinsDir untouched.
                if (!install)
                {
                    pack.IsExternal = true;
                    pack.BaseDir = tmp;
                    result.Ok = true;
                    result.Skin = pack;
                    result.Message = "校验通过：" + pack.Name + "（" + pack.States.Count + " 个状态，" + frameCount + " 帧）";
                    return result;
                }

                // 安装：挑一个不冲突的 id 作为文件夹名（冲突时加 -2、-3……）
                string baseId = Slug(pack.Id, pack.Name);
                string finalId = baseId;
                int dup = 2;
                // Both library ids and existing folders are checked, giving x-mycat, then
                // x-mycat-2, x-mycat-3 and so on.
                while (SkinLibrary.All().Any(s => string.Equals(s.Id, finalId, StringComparison.OrdinalIgnoreCase))
                       || Directory.Exists(Path.Combine(AppPaths.SkinsDir, finalId)))
                    finalId = baseId + "-" + (dup++);

                string installDir = Path.Combine(AppPaths.SkinsDir, finalId);
                Directory.CreateDirectory(installDir);
                // The files are copied, not moved, because finally deletes tmp afterwards.
                CopyDir(tmp, installDir);

                // 把净化版的 id 回写到导入目录（用户原包里可能带着别人的 id，避免和内置冲突）
                try
                {
                    var pkg = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(
                        File.ReadAllText(jsonPath)) ?? new Dictionary<string, System.Text.Json.JsonElement>();
                    // 不能直接重新写整个结构体（要保留未知字段），简单粗暴做一次源文本替换
                    string src = File.ReadAllText(Path.Combine(installDir, "skin.json"));
                    // Every quoted "id" key with a string value in the copied text is replaced
                    // with finalId, case-insensitively, so the manifest id matches the folder
                    // name. If this step fails, only a warning is logged and the lookup below
                    // decides the result.
                    src = System.Text.RegularExpressions.Regex.Replace(src, "\"id\"\\s*:\\s*\"[^\"]*\"",
                        "\"id\": \"" + finalId + "\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    File.WriteAllText(Path.Combine(installDir, "skin.json"), src, System.Text.Encoding.UTF8);
                }
                catch (Exception e) { Log.Warn("回写形象包 id 失败: " + e.Message); }

                SkinLibrary.ReloadExternal();
                // The skin is looked up by the new id; null means the copied manifest did not load
                // under finalId, and the copy is then removed so later scans do not load it.
                var loaded = SkinLibrary.Get(finalId);
                if (loaded == null)
                {
                    try { Directory.Delete(installDir, true); } catch { }
                    SkinLibrary.ReloadExternal();
                    result.Message = "导入后加载失败，请检查图片与清单"; return result;
                }
                result.Ok = true;
                result.Skin = loaded;
                result.Message = "导入成功：" + pack.Name + "（" + frameCount + " 帧）";
                Log.Info("形象包导入成功: " + zipPath + " -> " + finalId);
                return result;
            }
            catch (InvalidDataException) { result.Message = "不是有效的 zip 文件"; return result; }
            catch (Exception e) { Log.Error("形象包导入失败", e); result.Message = "导入失败：" + e.Message; return result; }
            finally { try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { } }
        }

        /// <summary>卸载已导入的形象。内置形象不允许卸载。</summary>
        public static bool Remove(Skin skin, out string message)
        {
            message = null;
            // A null skin, a built-in skin, or an external skin without a BaseDir is refused with
            // the same message.
            if (skin == null || !skin.IsExternal || string.IsNullOrEmpty(skin.BaseDir))
            { message = "内置形象不能删除"; return false; }
            try
            {
                // A folder that is already gone still counts as a successful removal and triggers
                // a reload.
                if (Directory.Exists(skin.BaseDir)) Directory.Delete(skin.BaseDir, true);
                SkinLibrary.ReloadExternal();
                message = "已删除形象：" + skin.Name;
                return true;
            }
            catch (Exception e) { message = "删除失败：" + e.Message; return false; }
        }

        // ---------------- 工具 ----------------

        /// <summary>能被 WPF 的 BitmapDecoder 解出一帧且分辨率合理的文件才算合法图片。</summary>
        private static bool ValidateImage(string path, out string why)
        {
            why = null;
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(fs,
                        System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    if (dec.Frames.Count == 0) { why = "空图片"; return false; }
                    var fr = dec.Frames[0];
                    // Only the first frame is checked. For example, 1024x512 passes, while
                    // 1025x512 or 15x100 is rejected.
                    if (fr.PixelWidth < 16 || fr.PixelHeight < 16) { why = "图片太小"; return false; }
                    if (fr.PixelWidth > MaxImageSide || fr.PixelHeight > MaxImageSide)
                    { why = "图片太大（最长边需 ≤ " + MaxImageSide + "）"; return false; }
                }
                return true;
            }
            catch (Exception e) { why = e.Message; return false; }
        }

        /// <summary>把 id 规整成文件夹安全的 slug：字母数字连字符下划线，其余过滤掉。</summary>
        private static string Slug(string id, string name)
        {
            // The id wins when present. Otherwise the name is used, which ImportCore has already
            // checked is not blank.
            string src = string.IsNullOrWhiteSpace(id) ? name : id;
            var sb = new System.Text.StringBuilder();
            foreach (char ch in src)
            {
                // The check ch < 128 keeps only ASCII letters and digits, lower-cased. A name made
                // entirely of other characters ends up empty and becomes "pack".
                if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(char.ToLowerInvariant(ch));
                else if (ch == '-' || ch == '_') sb.Append(ch);
            }
            string s = sb.ToString().Trim('-', '_');
            if (s.Length == 0) s = "pack";
            // The slug is cut to 32 characters after trimming, so the result, including the "x-"
            // prefix, is at most 34 characters.
            if (s.Length > 32) s = s.Substring(0, 32);
            return "x-" + s;   // 加前缀避免与内置形象 id 冲突
        }

        private static bool IsUnder(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is taken by cutting off the source prefix and any leading
                // backslash, so subfolders are recreated under the target.
                string rel = f.Substring(from.Length).TrimStart('\\');
                string dest = Path.Combine(to, rel);
                var dir = Path.GetDirectoryName(dest);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Existing files in the target are overwritten.
                File.Copy(f, dest, true);
            }
        }
    }
}
