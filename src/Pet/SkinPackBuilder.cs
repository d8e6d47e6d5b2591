/*
 * Turns a folder of PNG frames named by state prefix into a PackDraft. From that draft it writes
 * skin.json text and a zip laid out the way ImportCore accepts: the manifest at the root, then
 * every frame stored flat under its own file name. Scan groups files through StateOf, sorts each
 * state's frames by name, and infers a square canvas from the largest image side. BuildJson wraps
 * the draft in fixed display, anchor and hit-area values. BuildZip writes the manifest first and
 * then the frame files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using GuluPet.Core;

namespace GuluPet.Pet
{
    /// <summary>一个正在组装中的形象包草稿。</summary>
    public class PackDraft
    {
        /// <summary>
        /// These defaults go into skin.json unchanged unless the caller edits the draft.
        /// </summary>
        public string Id = "my-skin";
        public string Name = "我的形象";
        public string Description = "用咕噜形象工坊打包的形象。";

        /// <summary>动画状态 ⇒ 帧文件全路径列表（扫描时按文件名排序）。</summary>
        public Dictionary<string, List<string>> States = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>被扫描跳过的文件（文件名认不出状态）。</summary>
        public List<string> Ignored = new List<string>();

        /// <summary>画布尺寸（按扫描到的图片推断，默认 512）。</summary>
        public int Canvas = 512;

        /// <summary>
        /// Frames are summed across all states.
        /// </summary>
        public int FrameCount { get { int n = 0; foreach (var kv in States) n += kv.Value.Count; return n; } }
    }

    /// <summary>
    /// "自己做一个形象"的创作工具后端：扫描文件夹里按状态前缀命名的帧图片，
    /// 生成 skin.json，并打包成可分享的形象包 zip。
    /// </summary>
    public static class SkinPackBuilder
    {
        /// <summary>标准动画状态。</summary>
        public static readonly string[] StandardStates = { "idle", "walk", "sleep", "wake", "happy", "eat", "alarm", "drag", "sad", "jump" };

        /// <summary>
        /// BuildJson uses 10 fps for any state not listed here.
        /// </summary>
        public static readonly Dictionary<string, int> DefaultFps = new Dictionary<string, int>
        {
            {"idle", 8}, {"walk", 10}, {"sleep", 3}, {"wake", 10}, {"happy", 10},
            {"eat", 10}, {"alarm", 10}, {"drag", 8}, {"sad", 6}, {"jump", 12}
        };

        /// <summary>扫描文件夹里的 png，按文件名前缀归到状态。</summary>
        public static PackDraft Scan(string folder)
        {
            var d = new PackDraft();
            // A missing folder yields an empty draft with the default canvas of 512.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return d;
            int canvas = 0;
            // Only PNG files directly in the folder are scanned; subfolders are not searched.
            foreach (var file in Directory.GetFiles(folder, "*.png"))
            {
                string state = StateOf(Path.GetFileNameWithoutExtension(file));
                if (state == null) { d.Ignored.Add(Path.GetFileName(file)); continue; }
                if (!d.States.ContainsKey(state)) d.States[state] = new List<string>();
                d.States[state].Add(file);
                try
                {
                    using (var fs = File.OpenRead(file))
                    {
                        var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(fs,
                            System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                            System.Windows.Media.Imaging.BitmapCacheOption.None);
                        if (dec.Frames.Count > 0)
                            canvas = Math.Max(canvas, Math.Max(dec.Frames[0].PixelWidth, dec.Frames[0].PixelHeight));
                    }
                }
                catch { /* 解不开就不参与画布尺寸推断 */ }
            }
            // This is a plain string sort, so "idle_10" sorts before "idle_2". Numbers need
            // zero-padding to keep frame order.
            foreach (var kv in d.States) kv.Value.Sort(StringComparer.OrdinalIgnoreCase);
            d.Canvas = canvas > 0 ? canvas : 512;
            return d;
        }

        /// <summary>按文件名前缀认状态：idle、idle_01、idle-1、idle.1、idle01 都算 idle；认不出返回 null。</summary>
        public static string StateOf(string fileNameWithoutExt)
        {
            if (string.IsNullOrEmpty(fileNameWithoutExt)) return null;
            string f = fileNameWithoutExt.ToLowerInvariant();
            // The first state that matches wins, in StandardStates order.
            foreach (var s in StandardStates)
            {
                if (f == s) return s;
                if (f.StartsWith(s + "_") || f.StartsWith(s + "-") || f.StartsWith(s + ".")) return s;
                // For example, "idle01" matches idle, while "idler" and "walking" match nothing,
                // because the character after the prefix is not a digit.
                if (f.StartsWith(s) && f.Length > s.Length && char.IsDigit(f[s.Length])) return s;
            }
            return null;
        }

        /// <summary>打包成 zip（skin.json + 各帧）。返回 null=成功，否则为错误文字。</summary>
        public static string BuildZip(PackDraft draft, string zipPath)
        {
            // Both checks run before any file is touched, so an existing zip survives a rejected
            // draft.
            if (draft == null || draft.States.Count == 0) return "没有可打包的帧（文件名要以 idle_ / walk_ 这类前缀开头）";
            if (!draft.States.ContainsKey("idle")) return "缺少 idle 状态的帧";
            try
            {
                // The old zip is deleted first because Create mode expects to write a new archive.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                using (var z = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // skin.json 放第一个文件——有些解压器按顺序处理
                    string json = BuildJson(draft);
                    // Written as UTF-8 without a byte order mark.
                    using (var w = new StreamWriter(z.CreateEntry("skin.json", System.IO.Compression.CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                        w.Write(json);
                    foreach (var kv in draft.States)
                        foreach (var f in kv.Value)
                            z.CreateEntryFromFile(f, Path.GetFileName(f), System.IO.Compression.CompressionLevel.Optimal);
                }
                return null;
            }
            catch (Exception e) { Log.Warn("打包形象失败: " + e.Message); return e.Message; }
        }

        /// <summary>只生成 skin.json 文本（预览用）。</summary>
        public static string BuildJson(PackDraft draft)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"id\": \"" + Escape(draft.Id) + "\",");
            sb.AppendLine("  \"name\": \"" + Escape(draft.Name) + "\",");
            sb.AppendLine("  \"description\": \"" + Escape(draft.Description) + "\",");
            sb.AppendLine("  \"version\": 1,");
            // The canvas is always square, using the single Canvas value for both sides.
            sb.AppendLine("  \"canvas\": { \"width\": " + draft.Canvas + ", \"height\": " + draft.Canvas + " },");
            sb.AppendLine("  \"display\": { \"width\": 208, \"height\": 208 },");
            // For Canvas 512, the anchor is x 256 and y (int)459.776, which is 459.
            sb.AppendLine("  \"anchor\": { \"x\": " + (draft.Canvas / 2) + ", \"y\": " + (int)(draft.Canvas * 0.898) + " },");
            sb.AppendLine("  \"hitAreas\": {");
            sb.AppendLine("    \"head\": { \"x\": 0.22, \"y\": 0.10, \"w\": 0.56, \"h\": 0.36 },");
            sb.AppendLine("    \"body\": { \"x\": 0.20, \"y\": 0.44, \"w\": 0.60, \"h\": 0.40 },");
            sb.AppendLine("    \"tail\": { \"x\": 0.62, \"y\": 0.52, \"w\": 0.36, \"h\": 0.34 }");
            sb.AppendLine("  },");
            sb.AppendLine("  \"states\": {");
            var order = new List<string>();
            foreach (var s in StandardStates) if (draft.States.ContainsKey(s)) order.Add(s);
            // Standard states come first in StandardStates order; any other keys follow in
            // dictionary order.
            foreach (var kv in draft.States) if (!order.Contains(kv.Key)) order.Add(kv.Key);  // 其余状态排在后面
            for (int i = 0; i < order.Count; i++)
            {
                string s = order[i];
                int fps = DefaultFps.TryGetValue(s, out var p) ? p : 10;
                // Jump and wake play once, and every other state loops.
                bool loop = s != "jump" && s != "wake";
                sb.Append("    \"").Append(s).Append("\": { \"fps\": ").Append(fps).Append(", \"loop\": ").Append(loop ? "true" : "false").Append(", \"frames\": [");
                var frames = draft.States[s];
                for (int j = 0; j < frames.Count; j++)
                {
                    if (j > 0) sb.Append(", ");
                    sb.Append('"').Append(Path.GetFileName(frames[j])).Append('"');
                }
                // A comma follows every state except the last, which keeps the JSON valid.
                sb.Append("] }").AppendLine(i == order.Count - 1 ? "" : ",");
            }
            sb.AppendLine("  }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Escaped by the app's JSON encoder, which also escapes line breaks, tabs and other
        /// control characters but keeps Chinese as written; null becomes an empty string.
        /// </summary>
        private static string Escape(string s) { return System.Text.Json.JsonEncodedText.Encode(s ?? "", Json.Options.Encoder).ToString(); }
    }
}
