/*
 * Models one character look: canvas and display sizes, anchor, normalized hit areas, named frame
 * states, accessories and behavior rules. LoadFromJson maps a manifest into this model through the
 * nested SkinJson classes, putting defaults in place of missing or non-positive values. Animator
 * gets states through GetState, which falls back to idle. Touch handling maps a normalized point
 * to a part name through PartAt. A null base directory marks a skin whose frames come from
 * application resources rather than disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using GuluPet.Core;

namespace GuluPet.Pet
{
    /// <summary>
    /// 形象包（Skin）：每个状态一组帧资源。
    /// 既可来自内置资源，也可来自磁盘上的外部形象包，统一走 Animator 播放。
    /// </summary>
    public class Skin
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Version { get; set; }

        public int CanvasWidth { get; set; } = 256;
        public int CanvasHeight { get; set; } = 256;
        public double DisplayWidth { get; set; } = 208;
        public double DisplayHeight { get; set; } = 208;
        public double AnchorX { get; set; } = 128;
        public double AnchorY { get; set; } = 230;

        /// <summary>
        /// Rects are in normalized coordinates, the same space PartAt receives.
        /// </summary>
        public Dictionary<string, Rect> HitAreas { get; set; } = new Dictionary<string, Rect>();

        /// <summary>状态名 → 帧资源。</summary>
        public Dictionary<string, AnimState> States { get; set; } = new Dictionary<string, AnimState>();

        /// <summary>可叠加的小配件（帽子、眼镜…，由清单声明，图片位于包根目录）。</summary>
        public List<Accessory> Accessories { get; set; } = new List<Accessory>();

        /// <summary>形象包自定义行为（条件触发的动画+台词，由清单声明）。</summary>
        public List<BehaviorRule> Behaviors { get; set; } = new List<BehaviorRule>();

        /// <summary>是否是外部形象包（帧文件来自磁盘目录而非程序集资源）。</summary>
        public bool IsExternal { get; set; }

        /// <summary>外部形象包的根目录。</summary>
        public string BaseDir { get; set; }

        public Accessory GetAccessory(string id)
        {
            if (string.IsNullOrEmpty(id) || Accessories == null) return null;
            foreach (var a in Accessories)
                if (string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        public AnimState GetState(string name)
        {
            // A state counts only if it has at least one frame, so a state with an empty list is
            // treated as missing.
            if (!string.IsNullOrEmpty(name) && States.TryGetValue(name, out var s) && s.Frames != null && s.Frames.Length > 0)
                return s;
            // 找不到则退回 idle
            if (States.TryGetValue("idle", out s) && s.Frames != null && s.Frames.Length > 0) return s;
            // Null only when idle is also missing or empty; Animator.Play then keeps its current
            // state.
            return null;
        }

        public Rect HitArea(string part)
        {
            if (HitAreas != null && HitAreas.TryGetValue(part, out var r)) return r;
            // An undeclared part covers the whole unit square.
            return new Rect(0, 0, 1, 1);
        }

        /// <summary>根据归一化坐标判断命中部位。</summary>
        public string PartAt(double nx, double ny)
        {
            // This order sets priority where areas overlap: tail, then head, then body. Only
            // declared parts are tested, and a point outside all of them counts as body.
            foreach (var p in new[] { "tail", "head", "body" })
            {
                if (HitAreas.ContainsKey(p)) { if (HitArea(p).Contains(nx, ny)) return p; }
            }
            return "body";
        }

        // ===== JSON =====

        public static Skin LoadFromJson(string json, string baseDir = null)
        {
            // JSON text that is just "null" gives null here, and that null is passed back to the
            // caller.
            var js = JsonSerializer.Deserialize<SkinJson>(json, Json.Options);
            if (js == null) return null;

            // Each missing block falls back to the same values as the property initializers above;
            // for example, no Canvas gives 256×256. A display side of 0 or less also becomes 208.
            var skin = new Skin
            {
                Id = js.Id,
                Name = js.Name,
                Description = js.Description,
                Version = js.Version,
                CanvasWidth = js.Canvas != null ? js.Canvas.Width : 256,
                CanvasHeight = js.Canvas != null ? js.Canvas.Height : 256,
                DisplayWidth = js.Display != null && js.Display.Width > 0 ? js.Display.Width : 208,
                DisplayHeight = js.Display != null && js.Display.Height > 0 ? js.Display.Height : 208,
                AnchorX = js.Anchor != null ? js.Anchor.X : 128,
                AnchorY = js.Anchor != null ? js.Anchor.Y : 230,
                BaseDir = baseDir,
                IsExternal = baseDir != null,
            };

            if (js.HitAreas != null)
                foreach (var kv in js.HitAreas)
                    skin.HitAreas[kv.Key] = new Rect(kv.Value.X, kv.Value.Y, kv.Value.W, kv.Value.H);

            if (js.States != null)
                foreach (var kv in js.States)
                {
                    // Missing frames become an empty array. The state is still stored, but
                    // GetState skips it.
                    var frames = kv.Value.Frames ?? new string[0];
                    // Loop is taken straight from JSON, where an omitted value is false, unlike
                    // AnimState's default of true. Fps of 0 or less becomes 10.
                    var state = new AnimState
                    {
                        Name = kv.Key,
                        Fps = kv.Value.Fps <= 0 ? 10 : kv.Value.Fps,
                        Loop = kv.Value.Loop,
                        Frames = frames,
                    };
                    skin.States[kv.Key] = state;
                }

            if (js.Accessories != null)
                foreach (var a in js.Accessories)
                {
                    // Entries with no image are dropped.
                    if (a == null || string.IsNullOrWhiteSpace(a.Image)) continue;
                    // Example: Image "assets/accessories/top_hat.png" with no Id gets Id
                    // "top_hat", which also becomes the Name when none is given. The parsed
                    // manifest entry itself is changed here.
                    if (string.IsNullOrWhiteSpace(a.Id)) a.Id = System.IO.Path.GetFileNameWithoutExtension(a.Image);
                    // A Scale of 0 or less becomes 1.0, the full display width.
                    skin.Accessories.Add(new Accessory
                    {
                        Id = a.Id,
                        Name = string.IsNullOrWhiteSpace(a.Name) ? a.Id : a.Name,
                        Image = a.Image,
                        X = a.X,
                        Y = a.Y,
                        Scale = a.Scale <= 0 ? 1.0 : a.Scale,
                        Rotation = a.Rotation,
                        States = a.States,
                    });
                }

            if (js.Behaviors != null)
                foreach (var b in js.Behaviors)
                {
                    if (b == null) continue;
                    // A missing When becomes idle_15m, but a blank one is kept and never matches.
                    // EveryMinutes of 0 or less becomes 30.
                    skin.Behaviors.Add(new BehaviorRule
                    {
                        When = b.When ?? "idle_15m",
                        State = string.IsNullOrWhiteSpace(b.State) ? "happy" : b.State,
                        Line = b.Line ?? "",
                        EveryMinutes = b.EveryMinutes <= 0 ? 30 : b.EveryMinutes,
                    });
                }

            return skin;
        }

        // ===== 清单模型 =====

        public class SkinJson
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public int Version { get; set; }
            public SizeJson Canvas { get; set; }
            public SizeJson Display { get; set; }
            public PointJson Anchor { get; set; }
            public Dictionary<string, RectJson> HitAreas { get; set; }
            public Dictionary<string, StateJson> States { get; set; }
            public List<AccessoryJson> Accessories { get; set; }
            public List<BehaviorJson> Behaviors { get; set; }
        }
        public class SizeJson { public int Width { get; set; } public int Height { get; set; } }
        public class PointJson { public double X { get; set; } public double Y { get; set; } }
        public class RectJson { public double X { get; set; } public double Y { get; set; } public double W { get; set; } public double H { get; set; } }
        public class StateJson
        {
            public int Fps { get; set; }
            public bool Loop { get; set; }
            public string[] Frames { get; set; }
        }
        public class AccessoryJson
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Image { get; set; }
            /// <summary>
            /// These defaults match Accessory's, so an omitted anchor puts the item in the same
            /// place on either path.
            /// </summary>
            public double X { get; set; } = 0.5;
            public double Y { get; set; } = 0.10;
            public double Scale { get; set; } = 1.0;
            public double Rotation { get; set; }
            public string[] States { get; set; }
        }
        public class BehaviorJson
        {
            public string When { get; set; }
            public string State { get; set; }
            public string Line { get; set; }
            public int EveryMinutes { get; set; }
        }
    }

    /// <summary>
    /// 小配件：叠在形象上的装饰（帽子 / 眼镜…），由形象包的清单声明。
    /// 位置/大小为相对形象可视区域的归一化值，便于自适应任意形象尺寸。
    /// </summary>
    public class Accessory
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>包内相对路径，如 assets/accessories/top_hat.png</summary>
        public string Image { get; set; }
        /// <summary>锚点 X（归一化 0..1，0.5 居中）。</summary>
        public double X { get; set; } = 0.5;
        /// <summary>锚点 Y（归一化 0..1，0=顶部）。锚点一般放在配件的「底部中心」。</summary>
        public double Y { get; set; } = 0.10;
        /// <summary>配件宽度占形象可视区域宽度的比例。</summary>
        public double Scale { get; set; } = 1.0;
        public double Rotation { get; set; }
        /// <summary>可选：仅在这些状态显示（null/空=一直显示，如眼镜）。</summary>
        public string[] States { get; set; }
    }

    /// <summary>投喂食物定义。</summary>
    public class FoodItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        /// <summary>
        /// These three amounts are passed unchanged to App.PetState.Feed.
        /// </summary>
        public double Satiety { get; set; }
        public double Mood { get; set; }
        public double Affection { get; set; }
    }
}
