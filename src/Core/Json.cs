/*
 * Reads and writes the app's JSON files with one shared set of serializer options: camelCase
 * names, read case-insensitively, Chinese written as is rather than escaped. Load falls back to
 * the caller's default when the file is missing or unreadable, LoadFromText returns null on bad
 * text, and Save writes to a temporary file first and reports success instead of throwing.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GuluPet.Core
{
    public static class Json
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>文件不存在或损坏时返回 fallback。</summary>
        public static T Load<T>(string path, T fallback) where T : class
        {
            try
            {
                if (!File.Exists(path)) return fallback;
                return LoadFromText<T>(File.ReadAllText(path)) ?? fallback;
            }
            catch (Exception ex)
            {
                Log.Warn("读取 " + path + " 失败: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>解析失败返回 null，不抛异常。</summary>
        public static T LoadFromText<T>(string text) where T : class
        {
            try { return JsonSerializer.Deserialize<T>(text, Options); }
            catch { return null; }
        }

        /// <summary>先写临时文件再替换，写一半断电也不会毁掉旧文件。</summary>
        public static bool Save(string path, object value)
        {
            try
            {
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options));
                File.Move(tmp, path, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("保存 " + path + " 失败: " + ex.Message);
                return false;
            }
        }
    }
}
