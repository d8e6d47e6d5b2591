/*
 * The user settings saved as settings.json: plain properties with their defaults, plus a few
 * helpers computed from them (the effective tidy folder, the Do-Not-Disturb times as display
 * text, and whether a moment falls inside the Do-Not-Disturb window). Computed members are kept
 * out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GuluPet.Core
{
    /// <summary>用户设置（settings.json）。</summary>
    public class AppSettings
    {
        // ---------- 通用 ----------
        public string PetName { get; set; } = "咕噜";

        /// <summary>宠物缩放 0.6~1.6。</summary>
        public double PetScale { get; set; } = 1.0;
        public string SkinId { get; set; } = "cat";

        /// <summary>当前配饰 id；空串 = 不戴。</summary>
        public string EquippedAccessory { get; set; } = "";
        public bool AlwaysOnTop { get; set; } = true;
        public bool ClickThrough { get; set; }
        public bool ShowBubbles { get; set; } = true;
        public bool AutoHideFullscreen { get; set; } = true;
        public bool HardwareRendering { get; set; }
        public bool DropToGround { get; set; } = true;
        public bool EdgeSnap { get; set; } = true;
        public bool DoubleClickProfile { get; set; } = true;
        public bool WorkMode { get; set; }
        public bool LaunchOnStartup { get; set; }
        public bool LocalStats { get; set; } = true;
        public bool FirstRunDone { get; set; }

        /// <summary>界面语言："zh" / "en"。</summary>
        public string Lang { get; set; } = "zh";

        /// <summary>动画帧率上限 10~30。</summary>
        public int AnimFpsCap { get; set; } = 30;

        /// <summary>上次的锚点位置（物理像素）；HasSavedPos 为 false 时不用。</summary>
        public int PosX { get; set; } = -10000;
        public int PosY { get; set; } = -10000;
        public bool HasSavedPos { get; set; }

        // ---------- 快捷键 ----------
        public bool HotKeysEnabled { get; set; } = true;
        /// <summary>
        /// Hotkeys are stored as text, either a key name alone or modifiers joined with plus signs;
        /// nothing in this class checks them.
        /// </summary>
        public string HotKeyCapture { get; set; } = "F1";
        public string HotKeyPin { get; set; } = "F3";
        public string HotKeySummon { get; set; } = "Ctrl+Alt+G";
        public string HotKeyPomodoro { get; set; } = "Ctrl+Alt+T";
        public string HotKeyTodo { get; set; } = "Ctrl+Alt+J";

        // ---------- 闹钟与提醒 ----------
        /// <summary>稍后提醒 1~30 分钟。</summary>
        public int SnoozeMinutes { get; set; } = 5;
        public bool AlarmSound { get; set; }
        public bool SleepWake { get; set; }
        public bool MissedAlarmTips { get; set; } = true;
        public bool ToastEnabled { get; set; }
        public bool SedentaryEnabled { get; set; } = true;

        /// <summary>久坐间隔 15~240 分钟。</summary>
        public int SedentaryMinutes { get; set; } = 45;

        // ---------- 健康 ----------
        public bool WaterEnabled { get; set; } = true;

        /// <summary>喝水间隔 15~240 分钟。</summary>
        public int WaterMinutes { get; set; } = 30;
        public bool EyeEnabled { get; set; } = true;

        /// <summary>护眼间隔 5~120 分钟。</summary>
        public int EyeMinutes { get; set; } = 20;
        /// <summary>
        /// When this is off, IsDndNow returns false whatever DndStart and DndEnd hold.
        /// </summary>
        public bool DndEnabled { get; set; }

        /// <summary>免打扰开始时刻，"HH:mm"。</summary>
        public string DndStart { get; set; } = "22:30";

        /// <summary>免打扰结束时刻，"HH:mm"；早于开始时表示跨零点。</summary>
        public string DndEnd { get; set; } = "08:00";

        // ---------- 专注 ----------
        public int FocusMinutes { get; set; } = 25;
        public int ShortBreakMinutes { get; set; } = 5;
        public int LongBreakMinutes { get; set; } = 15;

        /// <summary>每完成几轮专注来一次长休息。</summary>
        public int LongBreakEvery { get; set; } = 4;
        public bool AutoStartNextPhase { get; set; } = true;
        public bool FocusSound { get; set; }

        // ---------- 文件整理 ----------
        /// <summary>整理目标目录；空串 = 默认目录（见 EffectiveTidyRoot）。</summary>
        public string TidyRoot { get; set; } = "";
        public bool PreviewBeforeOrganize { get; set; } = true;
        public bool AutoOrganizeIdle { get; set; }

        /// <summary>空闲多久后自动整理，5~240 分钟。</summary>
        public int AutoOrganizeIdleMinutes { get; set; } = 30;

        /// <summary>不整理的扩展名（小写，带点）。</summary>
        public List<string> ExcludeExtensions { get; set; } = new List<string> { ".lnk", ".url", ".ini" };

        /// <summary>不整理的完整文件名（不区分大小写）。</summary>
        public List<string> ExcludeNames { get; set; } = new List<string>();

        /// <summary>用户自选的文件箱目录；空串 = 默认。</summary>
        public string StashDir { get; set; } = "";

        // ---------- 聊天 ----------
        /// <summary>回复来源："auto" / "skill" / "api"。</summary>
        public string ChatBackend { get; set; } = "auto";
        /// <summary>
        /// This may be just a host, which OpenAiChatClient.NormalizeEndpoint completes into a full
        /// chat-completions address. In auto mode, ChatService uses the API only when this,
        /// ApiModel and ApiKey are all non-blank.
        /// </summary>
        public string ApiBaseUrl { get; set; } = "";
        public string ApiModel { get; set; } = "";

        /// <summary>经 SecretStore.Protect 加密后的 Key，不存明文。</summary>
        public string ApiKey { get; set; } = "";

        /// <summary>最大回复长度 32~512。</summary>
        public int ApiMaxTokens { get; set; } = 160;
        /// <summary>
        /// When this is left blank, ChatService builds a short default prompt around PetName
        /// instead.
        /// </summary>
        public string ChatSystemPrompt { get; set; } = "";

        // ---------- 更多 ----------
        public bool VoiceEnabled { get; set; }

        /// <summary>朗读语速 -5~5。</summary>
        public int VoiceRate { get; set; }
        public bool WhiteNoiseInFocus { get; set; }

        /// <summary>白噪音音量 0~100。</summary>
        public int WhiteNoiseVolume { get; set; } = 35;
        public bool ClipboardHistoryEnabled { get; set; }
        public bool FestivalEnabled { get; set; } = true;

        // ---------- 计算项（不写入文件） ----------
        [JsonIgnore]
        public string EffectiveTidyRoot =>
            string.IsNullOrWhiteSpace(TidyRoot) ? AppPaths.DefaultTidyRoot : TidyRoot;

        /// <summary>
        /// System.Text.Json also writes public read-only properties, so each computed property
        /// needs JsonIgnore to stay out of settings.json.
        /// </summary>
        [JsonIgnore]
        public string DndStartText => TimeText(DndStart);

        [JsonIgnore]
        public string DndEndText => TimeText(DndEnd);

        /// <summary>解析 "H:m"（也接受全角冒号），时 0~23、分 0~59。</summary>
        public static bool TryParseTime(string text, out TimeSpan time)
        {
            // The output is cleared first, so every false return leaves TimeSpan.Zero.
            time = TimeSpan.Zero;
            // Full-width colons become ASCII colons before splitting, and exactly two parts are
            // required: "8：05" parses as 08:05, while "08:05:00" gives three parts and fails.
            var parts = (text ?? "").Trim().Replace('：', ':').Split(':');
            if (parts.Length != 2) return false;
            int h, m;
            if (!int.TryParse(parts[0].Trim(), out h) || !int.TryParse(parts[1].Trim(), out m)) return false;
            // int.TryParse alone would accept values such as 24 or 75, so hours and minutes are
            // range-checked before the TimeSpan is built.
            if (h < 0 || h > 23 || m < 0 || m > 59) return false;
            time = new TimeSpan(h, m, 0);
            return true;
        }

        /// <summary>此刻是否在免打扰时段内；结束早于开始时按跨零点处理。</summary>
        public bool IsDndNow(DateTime now)
        {
            TimeSpan start, end;
            // A disabled setting, or either bound failing to parse, counts as outside the window
            // rather than as an error.
            if (!DndEnabled || !TryParseTime(DndStart, out start) || !TryParseTime(DndEnd, out end)) return false;
            var t = now.TimeOfDay;
            // This handles a window within one day and is half-open: from 09:00 to 17:00, 09:00 is
            // inside and 17:00 is not. Equal start and end make this test impossible to satisfy,
            // so such a window matches no moment.
            if (start <= end) return t >= start && t < end;
            // This handles a window that crosses midnight: with the default 22:30 to 08:00, 23:10
            // and 07:59 are inside, while 08:00 and 12:00 are not.
            return t >= start || t < end;
        }

        /// <summary>
        /// Normalizes display text, so "8:5" shows as "08:05"; text that fails to parse is shown as
        /// stored, and null as an empty string.
        /// </summary>
        private static string TimeText(string value)
        {
            TimeSpan t;
            // The colon must be escaped in a TimeSpan custom format, and hh is the two-digit hour
            // part, so 22:30 prints as 22:30.
            return TryParseTime(value, out t) ? t.ToString("hh\\:mm") : (value ?? "");
        }
    }
}
