/*
 * Holds the catalog of looks: built-in skins read once from application resources, followed by
 * packs installed through SkinPacks. Every public member triggers lazy loading, and ReloadExternal
 * rebuilds the combined list so built-ins always come first. Get matches an id without regard to
 * case and otherwise returns the first available skin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using GuluPet.Core;

namespace GuluPet.Pet
{
    /// <summary>
    /// 形象包库（多形象库）：内置形象 + 用户安装的形象包。
    /// 所有「选默认形象」的入口都从这里拿。
    /// </summary>
    public static class SkinLibrary
    {
        /// <summary>内置形象 Id（文件夹名）。外部形象包 ID 必须不同于这些。</summary>
        public static readonly string[] BuiltinIds = { "cat", "mint", "fox" };

        private static readonly List<Skin> _builtins = new List<Skin>();
        private static readonly List<Skin> _external = new List<Skin>();
        private static readonly List<Skin> _all = new List<Skin>();

        /// <summary>返回全部可用形象（内置 + 外部），可作为「角色」下拉使用。</summary>
        public static IReadOnlyList<Skin> All()
        {
            EnsureLoaded();
            return _all;
        }

        private static void EnsureLoaded()
        {
            // The combined list being non-empty is what marks loading as done, so while nothing
            // loads at all, each call retries the external scan.
            if (_all.Count > 0) return;
            if (_builtins.Count == 0)
            {
                foreach (var id in BuiltinIds)
                {
                    var s = LoadBuiltin(id);
                    if (s != null) _builtins.Add(s);
                }
            }
            ReloadExternal();
        }

        /// <summary>重新扫描外部形象包（安装/移除形象包后调用即可生效）。</summary>
        public static void ReloadExternal()
        {
            _external.Clear();
            try
            {
                // A scan failure is logged and leaves no external skins, but built-ins still
                // appear.
                _external.AddRange(SkinPacks.LoadInstalled());
            }
            catch (Exception ex) { Log.Warn("扫描外部形象失败: " + ex.Message); }

            _all.Clear();
            _all.AddRange(_builtins);
            _all.AddRange(_external);
        }

        /// <summary>仅内置形象。</summary>
        public static IEnumerable<Skin> Builtins { get { EnsureLoaded(); return _builtins; } }

        /// <summary>仅已安装的形象包。</summary>
        public static IEnumerable<Skin> External { get { EnsureLoaded(); return _external; } }

        public static Skin Get(string id)
        {
            foreach (var s in All()) if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            var all = All();
            // An unknown or null id gives the first skin, which is a built-in whenever one loaded.
            // Null comes back only when nothing loaded.
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>从内嵌资源加载指定内置形象。</summary>
        public static Skin LoadBuiltin(string id)
        {
            try
            {
                string json = ReadResourceText("assets/skins/" + id + "/skin.json");
                if (json == null) { Log.Warn("内置形象清单缺失: " + id); return null; }
                var skin = Skin.LoadFromJson(json, null);
                // A manifest that yields no skin or no id is replaced by a bare skin named after
                // the folder, with no states.
                if (skin == null || skin.Id == null) skin = new Skin { Id = id, Name = id };
                // The folder id always overrides the manifest id, so built-in ids stay fixed.
                skin.Id = id;
                return skin;
            }
            catch (Exception ex)
            {
                Log.Error("加载内置形象失败: " + id, ex);
                return null;
            }
        }

        /// <summary>读取内嵌资源文本。</summary>
        public static string ReadResourceText(string relativePath)
        {
            // Backslashes are turned into forward slashes because pack URIs use only forward
            // slashes.
            var uri = new Uri("pack://application:,,,/" + relativePath.Replace('\\', '/'), UriKind.Absolute);
            try
            {
                var info = System.Windows.Application.GetResourceStream(uri);
                if (info == null) return null;
                // The text is read as UTF-8. Any exception while finding or reading the resource
                // is logged and gives null.
                using (var reader = new System.IO.StreamReader(info.Stream, System.Text.Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.Warn("资源读取失败 " + relativePath + " : " + ex.Message);
                return null;
            }
        }
    }
}
