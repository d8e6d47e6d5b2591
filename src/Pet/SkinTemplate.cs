/*
 * Generates a starter skin folder on disk: a hand-built skin.json manifest, a README with packing
 * steps, and two 512×512 PNG placeholder frames per state. Create drives everything. It loops over
 * the shared States array once to write the manifest entries and again to render frames, so the
 * file names in the manifest and on disk stay matched. RenderPlaceholder draws each frame with WPF
 * and saves it as PNG, using ColorFromState for the plate color and StateNames for the label.
 * Create catches errors from any step and returns them as a status string instead of throwing.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GuluPet.Core;

namespace GuluPet.Pet
{
    /// <summary>
    /// Writes a ready-to-edit skin folder: skin.json, the README, and one simple placeholder
    /// PNG per frame. Useful for people who want to make their own skin without deciphering the
    /// manifest format.
    ///
    /// The placeholders just print the state name and frame index on a colored plate; they exist
    /// so the folder is immediately importable. Replace them with real art.
    /// </summary>
    public static class SkinTemplate
    {
        /// <summary>
        /// Single source of state keys, in manifest order; each key gets two frames named
        /// key_00.png and key_01.png.
        /// </summary>
        static readonly string[] States = { "idle", "walk", "sleep", "wake", "happy", "eat", "alarm", "drag", "sad", "jump" };
        /// <summary>
        /// Label text printed on placeholders; a state without an entry falls back to its raw key.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> StateNames = new System.Collections.Generic.Dictionary<string, string>
        {
            { "idle", "待机" }, { "walk", "走路" }, { "sleep", "睡觉" }, { "wake", "醒来" },
            { "happy", "开心" }, { "eat", "吃东西" }, { "alarm", "叫醒" }, { "drag", "被拎起" },
            { "sad", "低落" }, { "jump", "跳一下" }
        };

        /// <summary>
        /// Returns a message rather than throwing: the success text contains the absolute folder
        /// path, and any failure returns "FAIL " followed by the exception message.
        /// </summary>
        public static string Create(string dir)
        {
            try
            {
                // The path is made absolute against the current directory so the log and result
                // show the real location; an existing folder is reused, and same-named files in it
                // are overwritten.
                dir = System.IO.Path.GetFullPath(dir);
                System.IO.Directory.CreateDirectory(dir);

                var json = new StringBuilder();
                json.AppendLine("{");
                json.AppendLine("  \"id\": \"my-skin\",");
                json.AppendLine("  \"name\": \"我的形象\",");
                json.AppendLine("  \"description\": \"把占位图换成自己的图，再压成 zip 导入咕噜。\",");
                json.AppendLine("  \"version\": 1,");
                json.AppendLine("  \"canvas\": { \"width\": 512, \"height\": 512 },");
                json.AppendLine("  \"display\": { \"width\": 208, \"height\": 208 },");
                json.AppendLine("  \"anchor\": { \"x\": 256, \"y\": 460 },");
                json.AppendLine("  \"hitAreas\": {");
                // Hit areas are written as fractions between 0 and 1, unlike the pixel-valued
                // canvas, display and anchor above.
                json.AppendLine("    \"head\": { \"x\": 0.22, \"y\": 0.10, \"w\": 0.56, \"h\": 0.36 },");
                json.AppendLine("    \"body\": { \"x\": 0.20, \"y\": 0.44, \"w\": 0.60, \"h\": 0.40 },");
                json.AppendLine("    \"tail\": { \"x\": 0.62, \"y\": 0.52, \"w\": 0.36, \"h\": 0.34 }");
                json.AppendLine("  },");
                json.AppendLine("  \"states\": {");
                for (int i = 0; i < States.Length; i++)
                {
                    string st = States[i];
                    // Sleep plays at 3 fps and every other state at 12; only jump and wake are
                    // one-shot (loop false), and the rest repeat.
                    int fps = st == "sleep" ? 3 : 12;
                    json.Append("    \"").Append(st).Append("\": { \"fps\": ").Append(fps)
                        .Append(", \"loop\": ").Append(st == "jump" || st == "wake" ? "false" : "true")
                        .Append(", \"frames\": [");
                    // These names must match the ones RenderPlaceholder writes below, which also
                    // format the index with "00".
                    json.Append("\"").Append(st).Append("_00.png\", \"").Append(st).Append("_01.png\"] }");
                    // No comma follows the last state, so the object stays valid JSON.
                    json.AppendLine(i == States.Length - 1 ? "" : ",");
                }
                json.AppendLine("  }");
                json.AppendLine("}");
                // Written as UTF-8 without a byte-order mark; the name and description are Chinese
                // text.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "skin.json"), json.ToString(), new UTF8Encoding(false));

                // Placeholder frames, 2 per state, so the folder isn't empty and importable as is.
                int frames = 0;
                foreach (var st in States)
                {
                    for (int f = 0; f < 2; f++)
                    {
                        RenderPlaceholder(System.IO.Path.Combine(dir, st + "_" + f.ToString("00") + ".png"), st, f);
                        frames++;
                    }
                }

                string readme =
@"咕噜桌宠 · 形象包模板
========================

1. 每个状态的图都放在这个目录里，文件名不要改（例如 idle_00.png）。
2. 图片要求：PNG（可透明）、正方形、最长边不超过 1024，建议 512×512。
3. 建议把角色的脚底画在画布高度的 90% 处（锚点 256,460），这样站着不会浮空。
4. 待机建议 8–12 帧、走路 8 帧、睡觉 2–4 帧；帧率在 skin.json 里改。
5. 改好 skin.json 里的 id / name / description。
6. 全选这些文件 → 右键压缩成 zip（不要套文件夹）→ 设置 · 形象管理 → 导入形象包。

校验：GuluPet.exe --check-skin <你的.zip>
当前占位帧只是色块，用来确认尺寸和帧序，请全部替换。
";
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "README.txt"), readme, new UTF8Encoding(false));

                Log.Info("形象包模板已生成: " + dir);
                // With the ten states above, this reports 20 placeholders and 10 states.
                return "模板已生成：" + dir + "（" + frames + " 张占位图，" + States.Length + " 个状态）";
            }
            catch (Exception ex)
            {
                Log.Warn("生成形象包模板失败: " + ex.Message);
                return "FAIL " + ex.Message;
            }
        }

        /// <summary>
        /// Renders at 512×512 and 96 DPI, so drawing units equal pixels: a 400×400 plate with
        /// corner radius 60 sits at (56,64), and both text lines are centered on x = 256 by
        /// subtracting half their measured width.
        /// </summary>
        static void RenderPlaceholder(string path, string state, int frame)
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                var plate = new SolidColorBrush(ColorFromState(state));
                dc.DrawRoundedRectangle(plate, null, new Rect(56, 64, 400, 400), 60, 60);
                var typeface = new Typeface("Microsoft YaHei UI");
                var label = new FormattedText((StateNames.ContainsKey(state) ? StateNames[state] : state) + " " + state,
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 46,
                    System.Windows.Media.Brushes.White, 1.0);
                dc.DrawText(label, new Point(256 - label.Width / 2, 220));
                var sub = new FormattedText("第 " + (frame + 1) + " 帧 · 请替换成你的图",
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 22,
                    new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)), 1.0);
                dc.DrawText(sub, new Point(256 - sub.Width / 2, 300));
            }
            // Pbgra32 keeps an alpha channel, so pixels outside the plate stay transparent in the
            // PNG.
            var bmp = new RenderTargetBitmap(512, 512, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(v);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = System.IO.File.Create(path)) enc.Save(fs);
        }

        /// <summary>
        /// Plate color per state; jump and any unknown key share the default color.
        /// </summary>
        static Color ColorFromState(string state)
        {
            switch (state)
            {
                case "idle": return Color.FromRgb(0xF2, 0xB2, 0x6B);
                case "walk": return Color.FromRgb(0x6B, 0xB2, 0xF2);
                case "sleep": return Color.FromRgb(0x8B, 0x8B, 0xC8);
                case "wake": return Color.FromRgb(0xF2, 0xD0, 0x6B);
                case "happy": return Color.FromRgb(0xF2, 0x8B, 0x8B);
                case "eat": return Color.FromRgb(0x8B, 0xC8, 0x8B);
                case "alarm": return Color.FromRgb(0xF2, 0x6B, 0x6B);
                case "drag": return Color.FromRgb(0xB2, 0x8B, 0xF2);
                case "sad": return Color.FromRgb(0x8B, 0xA8, 0xC8);
                default: return Color.FromRgb(0x6B, 0xC8, 0xB2);
            }
        }
    }
}
