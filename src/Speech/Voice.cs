/*
 * Speaks text through the SAPI SpVoice COM object, created late from its ProgID and driven only
 * through reflection. EnsureCreated builds the object on the first use of Available or Speak; a
 * failure is latched, so creation is never tried again. Stop cancels speech on the same object.
 * CleanForSpeech works on its own: it turns display text into a plainer sentence before the text
 * is spoken.
 */
using System;
using System.Reflection;
using System.Text;
using GuluPet.Core;

namespace GuluPet.Speech
{
    /// <summary>
    /// 系统语音朗读。通过 SAPI 动态创建，避免强依赖附属 DLL。
    /// 负责：朗读、停止、以及剥掉括号内的动作旁白。
    /// </summary>
    public static class Voice
    {
        /// <summary>
        /// Created lazily. It stays null when SAPI is absent or creation failed, and every public
        /// member checks it before calling COM.
        /// </summary>
        private static object _voice;
        private static Type _type;
        private static bool _failed;

        public static bool Available
        {
            get { EnsureCreated(); return _voice != null; }
        }

        private static void EnsureCreated()
        {
            if (_voice != null || _failed) return;
            try
            {
                // SpVoice 是 SAPI 组件
                _type = Type.GetTypeFromProgID("SAPI.SpVoice");
                // A missing ProgID latches the failure just as an exception does.
                if (_type == null) { _failed = true; return; }
                _voice = Activator.CreateInstance(_type);
                if (_voice == null) _failed = true;
            }
            catch (Exception ex)
            {
                Log.Warn("初始化语音失败: " + ex.Message);
                _failed = true;
            }
        }

        public static void Speak(string text, int rate = 0)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            EnsureCreated();
            if (_voice == null) return;
            try
            {
                // 语速在朗读前设好；默认 0 也要设，免得沿用上一次的语速
                try { _type.InvokeMember("Rate", BindingFlags.SetProperty, null, _voice, new object[] { rate }); }
                catch { /* 部分引擎不支持 */ }
                // SVSFlagsAsync = 1 异步朗读
                _type.InvokeMember("Speak", BindingFlags.InvokeMethod, null, _voice, new object[] { text, 1 });
            }
            catch (Exception ex)
            {
                Log.Warn("朗读失败: " + ex.Message);
                _failed = true;
            }
        }

        public static void Stop()
        {
            if (_voice == null) return;
            try
            {
                // Flag 3 is SAPI's async (1) plus purge-before-speak (2), so speaking an empty
                // string cancels whatever is queued or playing.
                _type.InvokeMember("Speak", BindingFlags.InvokeMethod, null, _voice, new object[] { string.Empty, 3 });
            }
            catch { }
        }

        /// <summary>去掉括号中的动作旁白（如"（伸懒腰）"），便于朗读自然。</summary>
        public static string CleanForSpeech(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            bool paren = false;
            // Trace: "好困…（伸懒腰）~嗯" keeps "好困", "…" adds "，", the bracketed text is dropped, "~"
            // adds nothing because the last char is already "，", and "嗯" gives "好困，嗯". A skip runs
            // from any full- or half-width opening bracket to the next closing one.
            foreach (char c in text)
            {
                if (c == '（' || c == '(') { paren = true; continue; }
                if (c == '）' || c == ')') { paren = false; continue; }
                if (paren) continue;
                if (c == '…' || c == '.' || c == '·' || c == '~' || c == '～' || c == '，' || c == ',' || c == '、')
                {
                    // Each pause mark becomes at most one "，" and never a leading one, so "……"
                    // yields a single comma.
                    if (sb.Length > 0 && sb[^1] != '，' && sb[^1] != '。') sb.Append('，');
                }
                else sb.Append(c);
            }
            // Removes a trailing comma left by closing punctuation, along with surrounding spaces
            // and tabs.
            return sb.ToString().Trim('，', ' ', '\t');
        }
    }
}
