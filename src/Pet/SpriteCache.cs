/*
 * Keeps up to 20 decoded, frozen frame bitmaps keyed by skin id and file name, and evicts the
 * least recently used one. Get looks the key up under Gate and, on a miss, decodes outside the
 * lock. It then checks again before inserting, so two threads racing on one key share the first
 * stored bitmap. Decode reads external frames from the skin's BaseDir after a containment check,
 * and built-in frames from application pack resources. Both paths go through DecodeStream, which
 * scales the decode width to the display size.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using GuluPet.Core;

namespace GuluPet.Pet
{
    /// <summary>
    /// 解码后的位图帧缓存（LRU，上限 20 项）。
    ///
    /// 为什么要有缓存？形象切走再切回来时，如果每次都从磁盘读文件再解码，切换就会卡一下；
    /// 把解码好的 BitmapSource 按「形象ID/文件名」缓存起来，切回来就是一次字典查表的事。
    ///
    /// 线程模型：Gate 是这个类唯一的同步原语，字典和链表的存取都在锁里；解码放在锁外。
    /// 返回的 BitmapSource 是冻结的，调用方可以跨线程直接用。
    /// </summary>
    public static class SpriteCache
    {
        /// <summary>上限：20 项。</summary>
        private const int Capacity = 20;

        /// <summary>
        /// Map and Lru must always hold the same keys, with each Map value pointing at its own node
        /// in Lru, so both are only changed together inside one lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, LinkedListNode<KeyValuePair<string, BitmapSource>>> Map =
            new Dictionary<string, LinkedListNode<KeyValuePair<string, BitmapSource>>>();
        /// <summary>
        /// The head is the most recently used entry and the tail is the next to be evicted.
        /// </summary>
        private static readonly LinkedList<KeyValuePair<string, BitmapSource>> Lru =
            new LinkedList<KeyValuePair<string, BitmapSource>>();

        public static int Count
        {
            // Read under the lock because another thread may be adding or evicting nodes at the
            // same moment.
            get { lock (Gate) return Lru.Count; }
        }

        /// <summary>取一帧位图：形象 + 文件名（如 "idle_001.png"）。缓存键是 形象ID/文件名。</summary>
        public static BitmapSource Get(Skin skin, string fileName)
        {
            if (skin == null || string.IsNullOrEmpty(fileName)) return null;
            // For example, skin "cat" and "idle_001.png" give the key "cat/idle_001.png", so equal
            // file names in different skins never share an entry.
            string key = skin.Id + "/" + fileName;

            lock (Gate)
            {
                if (Map.TryGetValue(key, out var node))
                {
                    // 命中：挪到链表头部（最近使用）。
                    Lru.Remove(node);
                    // Moving the existing node rather than creating a new one keeps the node
                    // reference stored in Map valid.
                    Lru.AddFirst(node);
                    return node.Value.Value;
                }
            }

            // 解码放到锁外：解码可能几毫秒到几十毫秒，不能把锁一直攥着。
            var bmp = Decode(skin, fileName);
            // Failed decodes are not cached, so a missing or broken frame is retried, and logged
            // again, on every call.
            if (bmp == null) return null;

            lock (Gate)
            {
                if (Map.TryGetValue(key, out var node))
                    return node.Value.Value;     // 解码期间别的线程已经缓存了，用对方的
                // The new entry goes to the head because it is the most recently used.
                node = Lru.AddFirst(new KeyValuePair<string, BitmapSource>(key, bmp));
                Map[key] = node;
                // At capacity 20, adding a 21st key removes exactly one tail entry, which brings
                // the count back to 20.
                while (Lru.Count > Capacity)     // 超容量就从尾部（最久没用到的）赶走
                {
                    var victim = Lru.Last;
                    Lru.RemoveLast();
                    Map.Remove(victim.Value.Key);
                }
            }
            return bmp;
        }

        private static BitmapSource Decode(Skin skin, string fileName)
        {
            try
            {
                // Only skins flagged external with a BaseDir read from disk; anything else falls
                // through to the built-in resource path below.
                if (skin.IsExternal && !string.IsNullOrEmpty(skin.BaseDir))
                {
                    string full = System.IO.Path.Combine(skin.BaseDir,
                        fileName.Replace('/', '\\'));
                    if (!IsUnder(skin.BaseDir, full)) return null;   // 帧文件必须在形象包目录里
                    if (!System.IO.File.Exists(full)) return null;   // 外部形象包可能被手动删了一帧
                    // 用 using 把文件流关掉：BitmapCacheOption.OnLoad 在 EndInit 时就把整条流读完了。
                    using (var fs = System.IO.File.OpenRead(full))
                        return DecodeStream(fs, skin);
                }
                // 内置形象走应用的资源包。
                string rel = "assets/skins/" + skin.Id + "/" + fileName;
                var sri = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/" + rel, UriKind.Absolute));
                // A missing resource is treated the same as a missing frame.
                if (sri == null)
                    return null;
                using (sri.Stream)
                    return DecodeStream(sri.Stream, skin);
            }
            catch (Exception e)
            {
                // Every decode or IO failure ends here and yields null, so a bad frame shows
                // nothing instead of throwing into the caller.
                Log.Warn("解码帧失败 " + skin.Id + "/" + fileName + " : " + e.GetType().Name + " " + e.Message);
                return null;
            }
        }

        private static bool IsUnder(string baseDir, string path)
        {
            string root = System.IO.Path.GetFullPath(baseDir);
            // The trailing separator makes "C:\skins\cat\" the prefix, so a sibling folder such as
            // "C:\skins\cat2" is not counted as inside.
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                root += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            // Both paths are fully resolved first, so "..\" segments cannot get past the prefix
            // test.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static BitmapSource DecodeStream(System.IO.Stream stream, Skin skin)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = stream;
            img.CacheOption = BitmapCacheOption.OnLoad;    // 一次性读进内存：之后会把这条流关掉
            // 按需解码：2 倍显示宽度；算出来的宽度不合理时按原尺寸解码。
            int decodeW = (int)Math.Round(skin.DisplayWidth * 2);
            // For example, display width 104 decodes at 208 pixels wide, while 20 gives 40, which
            // is not above 64, so the image decodes at full size. Only the width is set, so WPF
            // keeps the aspect ratio.
            if (decodeW > 64 && decodeW < 4096) img.DecodePixelWidth = decodeW;
            img.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread, which cached entries
            // shared across callers need.
            img.Freeze();
            return img;
        }
    }
}
