/*
 * Turns user-typed shortcut strings into system-wide hotkeys and raises Pressed with an action
 * name when one fires. Apply is the entry point: it drops the previous registrations, then for
 * each of five actions parses the gesture with TryParse, assigns a fresh id and calls
 * RegisterHotKey against a hidden window created by Init. WndProc receives WM_HOTKEY for that
 * window and maps its id back to a Binding. The shared _bindings list records every attempt,
 * successful or not. Describe turns that list into a status line, and UnregisterAll uses it to
 * release ids.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using System.Windows.Interop;
using GuluPet.Core;

namespace GuluPet.Interop
{
    /// <summary>
    /// Global hotkeys via RegisterHotKey, delivered through a hidden host window whose
    /// WndProc is hooked via HwndSource.
    /// </summary>
    public static class HotKeyManager
    {
        const int WM_HOTKEY = 0x0312;
        const int IdBase = 0x5A00;

        /// <summary>
        /// Bit values of the RegisterHotKey modifier mask; NoRepeat stops a held combination from
        /// firing repeatedly.
        /// </summary>
        [Flags]
        enum Mod : uint
        {
            Alt = 0x0001,
            Control = 0x0002,
            Shift = 0x0004,
            Win = 0x0008,
            NoRepeat = 0x4000
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// One entry per configured action. Id stays 0 unless the gesture parsed, and Registered is
        /// true only after RegisterHotKey succeeded. Otherwise Error holds the reason shown by
        /// Describe.
        /// </summary>
        public class Binding
        {
            public string Action;
            public string Label;
            public string Gesture;
            public int Id;
            public bool Registered;
            public string Error;
        }

        /// <summary>action name ("capture" / "pin" / "summon" / "pomodoro" / "todo")</summary>
        public static event Action<string> Pressed;

        static readonly List<Binding> _bindings = new List<Binding>();
        static HwndSource _source;
        /// <summary>
        /// Never reset, so every Apply hands out ids not used by any earlier registration in this
        /// process.
        /// </summary>
        static int _nextId = 0x5A01;

        public static IReadOnlyList<Binding> Bindings { get { return _bindings; } }

        /// <summary>
        /// Create the hidden host window, placed far off-screen. Safe to call more than once.
        /// </summary>
        public static void Init()
        {
            if (_source != null) return;
            try
            {
                // A zero-size popup parked at -32000,-32000, styled as a tool window that never
                // takes activation, so it exists only to receive hotkey messages.
                var p = new HwndSourceParameters("GuluPet.HotKeySink")
                {
                    Width = 0, Height = 0,
                    PositionX = -32000, PositionY = -32000,
                    WindowStyle = NativeMethods.WS_POPUP,
                    ExtendedWindowStyle = NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE
                };
                _source = new HwndSource(p);
                _source.AddHook(WndProc);
            }
            catch (Exception ex)
            {
                // _source stays null here, so Apply retries Init and then registers nothing.
                Log.Warn("创建快捷键消息窗口失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns zero in every case; handled is set only for an id found in _bindings, so other
        /// messages reach default processing.
        /// </summary>
        static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                foreach (var b in _bindings)
                {
                    if (b.Id == id)
                    {
                        handled = true;
                        // Runs on the thread that owns the hidden window; a throwing subscriber is
                        // logged and swallowed so it cannot escape into the message loop.
                        try { if (Pressed != null) Pressed(b.Action); }
                        catch (Exception ex) { Log.Warn("快捷键处理失败: " + ex.Message); }
                        break;
                    }
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// (Re)register everything for the current settings. Ids are assigned fresh on every call so
        /// rebinding never collides with our own stale registrations; the previous set is removed first.
        /// </summary>
        public static void Apply(AppSettings settings)
        {
            // Old registrations must be released before the list is cleared, since UnregisterAll
            // finds the ids to free through _bindings.
            UnregisterAll();
            _bindings.Clear();
            // With hotkeys off or no settings, the list stays empty, which Describe reports as
            // disabled.
            if (settings == null || !settings.HotKeysEnabled) return;
            if (_source == null) Init();
            if (_source == null) return;

            Register("capture", I18n.Translate("截图"), settings.HotKeyCapture);
            Register("pin", I18n.Translate("贴图"), settings.HotKeyPin);
            Register("summon", I18n.Translate("召唤 / 收起宠物"), settings.HotKeySummon);
            Register("pomodoro", I18n.Translate("打开番茄钟"), settings.HotKeyPomodoro);
            Register("todo", I18n.Translate("打开待办"), settings.HotKeyTodo);
        }

        static void Register(string action, string label, string gesture)
        {
            var b = new Binding { Action = action, Label = label, Gesture = gesture };
            _bindings.Add(b);
            // An empty gesture is still recorded, with a not-set error and no id, so the action
            // appears in the status text.
            if (string.IsNullOrWhiteSpace(gesture)) { b.Error = I18n.Translate("未设置"); return; }

            uint mods, vk; string err;
            if (!TryParse(gesture, out mods, out vk, out err))
            {
                b.Error = err;
                Log.Warn("快捷键 " + action + " 无法解析：" + gesture + " (" + err + ")");
                return;
            }

            b.Id = _nextId++;
            try
            {
                // NoRepeat is always added to the parsed modifiers. SetLastError on the import is
                // what lets GetLastWin32Error read the failure code below.
                if (RegisterHotKey(_source.Handle, b.Id, mods | (uint)Mod.NoRepeat, vk))
                    b.Registered = true;
                else
                {
                    int code = Marshal.GetLastWin32Error();
                    // 1409 = ERROR_HOTKEY_ALREADY_REGISTERED: another app owns this exact combination.
                    b.Error = code == 1409
                        ? (I18n.IsEnglish ? "taken by another app" : "已被其他程序占用")
                        : (I18n.IsEnglish ? "register failed, code " + code : "注册失败，错误码 " + code);
                    Log.Warn("注册快捷键失败 " + gesture + " : " + b.Error);
                }
            }
            catch (Exception ex) { b.Error = ex.Message; }
        }

        public static void UnregisterAll()
        {
            if (_source == null) return;
            foreach (var b in _bindings)
            {
                // Only ids that were actually registered are released; errors from the call are
                // ignored so the rest are still freed.
                if (!b.Registered) continue;
                try { UnregisterHotKey(_source.Handle, b.Id); } catch { }
            }
            _bindings.Clear();
        }

        /// <summary>
        /// "Ctrl+Shift+A" / "ctrl + alt + F5" / "PrintScreen" -> modifier mask + virtual key.
        /// </summary>
        public static bool TryParse(string gesture, out uint modifiers, out uint vk, out string error)
        {
            // Example: "ctrl + alt + F5" splits into "ctrl ", " alt " and " F5". The first two set
            // Control|Alt (0x0003), and the last resolves through Key.F5 to its virtual key.
            // "Ctrl+ " leaves only a blank last piece, so vk stays 0 and the gesture fails as
            // missing its main key.
            modifiers = 0; vk = 0; error = null;
            if (string.IsNullOrWhiteSpace(gesture)) { error = I18n.IsEnglish ? "empty" : "为空"; return false; }

            // The full-width plus sign is mapped to '+' first so text typed with a CJK input
            // method parses; empty pieces such as those from "++" are dropped.
            var parts = gesture.Replace("＋", "+").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) { error = I18n.IsEnglish ? "empty" : "为空"; return false; }

            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i].Trim();
                if (p.Length == 0) continue;

                // Every token but the last is a modifier.
                if (i < parts.Length - 1)
                {
                    switch (p.ToLowerInvariant())
                    {
                        case "ctrl": case "control": modifiers |= (uint)Mod.Control; break;
                        case "alt": modifiers |= (uint)Mod.Alt; break;
                        case "shift": modifiers |= (uint)Mod.Shift; break;
                        case "win": case "windows": modifiers |= (uint)Mod.Win; break;
                        default: error = (I18n.IsEnglish ? "unknown modifier " : "无法识别的修饰键 ") + p; return false;
                    }
                    continue;
                }

                Key key;
                // Aliases are normalized first, then matched against WPF Key names ignoring case.
                if (!Enum.TryParse(NormalizeKeyName(p), true, out key))
                { error = (I18n.IsEnglish ? "unknown key " : "无法识别的按键 ") + p; return false; }
                int v = KeyInterop.VirtualKeyFromKey(key);
                // A Key with no virtual-key equivalent converts to 0 and is rejected.
                if (v <= 0) { error = (I18n.IsEnglish ? "unknown key " : "无法识别的按键 ") + p; return false; }
                vk = (uint)v;
            }

            if (vk == 0) { error = I18n.IsEnglish ? "missing main key" : "缺少主键"; return false; }
            return true;
        }

        /// <summary>
        /// Maps what people type ("PrintScreen", "Esc", "PgUp", ...) to WPF Key member names.
        /// </summary>
        public static string NormalizeKeyName(string name)
        {
            // Aliases match case-insensitively; for example, "pgup" becomes "PageUp" and "prtsc"
            // becomes "Snapshot". A single letter is upper-cased, a single digit d becomes "Dd", and
            // any other text is returned trimmed for Enum.TryParse to try as is.
            switch ((name ?? "").Trim().ToUpperInvariant())
            {
                case "PRINTSCREEN":
                case "PRTSC":
                case "SNAPSHOT": return "Snapshot";
                case "ESC": return "Escape";
                case "DEL": return "Delete";
                case "INS": return "Insert";
                case "RETURN": return "Enter";
                case "SPACE": return "Space";
                case "PGUP": return "PageUp";
                case "PGDN": return "PageDown";
                default:
                    // Single letters/digits: Key uses A-Z, D0-D9.
                    var t = name.Trim();
                    if (t.Length == 1 && char.IsLetter(t[0])) return t.ToUpperInvariant();
                    if (t.Length == 1 && char.IsDigit(t[0])) return "D" + t;
                    return t;
            }
        }

        /// <summary>
        /// Rewrites a valid gesture in a canonical form with modifiers always in Ctrl, Alt, Shift,
        /// Win order. For example, "shift + ctrl + a" becomes "Ctrl+Shift+A", while an unparsable
        /// gesture comes back only trimmed.
        /// </summary>
        public static string Normalize(string gesture)
        {
            uint mods, vk; string err;
            if (!TryParse(gesture, out mods, out vk, out err)) return (gesture ?? "").Trim();
            var sb = new StringBuilder();
            if ((mods & (uint)Mod.Control) != 0) sb.Append("Ctrl+");
            if ((mods & (uint)Mod.Alt) != 0) sb.Append("Alt+");
            if ((mods & (uint)Mod.Shift) != 0) sb.Append("Shift+");
            if ((mods & (uint)Mod.Win) != 0) sb.Append("Win+");
            Key k = KeyInterop.KeyFromVirtualKey((int)vk);
            sb.Append(k.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Summarizes the last Apply. Example: five bindings where four registered and one had an
        /// empty gesture give "4 active, 1 failed: " plus that label, followed by its not-set error
        /// in parentheses.
        /// </summary>
        public static string Describe()
        {
            bool en = I18n.IsEnglish;
            if (_bindings.Count == 0) return en ? "Disabled" : "未启用";
            int active = 0; var failed = new List<string>();
            foreach (var b in _bindings)
            {
                if (b.Registered) active++;
                else failed.Add(en ? b.Label + " (" + (b.Error ?? "not active") + ")" : b.Label + "（" + (b.Error ?? "未生效") + "）");
            }
            if (failed.Count == 0) return en ? (active + " hotkeys active") : ("已启用 " + active + " 个");
            return en
                ? (active + " active, " + failed.Count + " failed: " + string.Join("; ", failed.ToArray()))
                : ("已启用 " + active + " 个，" + failed.Count + " 个失败：" + string.Join("；", failed.ToArray()));
        }
    }
}
