/*
 * Answers chat offline with a few built-in skills: the pet's alarms, the pomodoro timer, the file
 * stash, the current time and a greeting, tried in that order by keyword, with a fixed fallback.
 * Every reply is a short Chinese line of at most 30 characters. Only the alarm, pomodoro and stash
 * answers read the App services, each in its own method.
 */
using System;
using GuluPet.Focus;

namespace GuluPet.Chat
{
    /// <summary>本地小技能：不联网也能回几句话。</summary>
    public class SkillEngine
    {
        public string Reply(string text)
        {
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t.Contains("闹钟")) return AlarmAnswer();
            if (t.Contains("番茄")) return PomodoroAnswer();
            if (t.Contains("文件箱")) return StashAnswer();
            if (HasAny(t, "几点", "时间", "时候了", "what time"))
                return "现在是 " + DateTime.Now.ToString("HH:mm") + " 啦～";
            if (HasAny(t, "你好", "您好", "嗨", "哈喽", "在吗", "早上好", "晚上好", "hi", "hello"))
                return Greeting(DateTime.Now.Hour) + "，想聊点什么呀？";
            return "这个我还不会呢，接上大模型再问我吧～";
        }

        private static bool HasAny(string t, params string[] words)
        {
            foreach (var w in words) if (t.Contains(w)) return true;
            return false;
        }

        private static string Greeting(int hour)
        {
            if (hour < 5) return "这么晚还没睡呀";
            if (hour < 11) return "早上好";
            if (hour < 13) return "中午好";
            if (hour < 18) return "下午好";
            return "晚上好";
        }

        /// <summary>已启用的闹钟个数和最近一次响铃时间。</summary>
        private static string AlarmAnswer()
        {
            var alarms = App.Alarms;
            if (alarms == null || alarms.EnabledCount == 0) return "现在没有开着的闹钟哦。";
            var next = alarms.NextUpcoming();
            if (next == null) return "开着" + alarms.EnabledCount + "个闹钟，暂时都不会响。";
            return "开着" + alarms.EnabledCount + "个闹钟，下一个" + WhenText(next.Value) + "响。";
        }

        private static string WhenText(DateTime at)
        {
            var today = DateTime.Today;
            if (at.Date == today) return "今天" + at.ToString("HH:mm");
            if (at.Date == today.AddDays(1)) return "明天" + at.ToString("HH:mm");
            return at.ToString("M月d日HH:mm");
        }

        /// <summary>番茄钟当前阶段和剩余时间。</summary>
        private static string PomodoroAnswer()
        {
            var focus = App.Focus;
            if (focus == null || focus.Phase == PomodoroPhase.Idle) return "番茄钟没在跑，要不要来一个？";
            string left = ((int)focus.Remaining.TotalMinutes) + ":" + focus.Remaining.Seconds.ToString("00");
            string what = focus.Phase == PomodoroPhase.Focus ? "专注" : "休息";
            if (focus.IsPaused) return what + "暂停着，还剩 " + left + "。";
            if (!focus.IsRunning) return "这段" + what + "还没开始，点一下就走～";
            return focus.Phase == PomodoroPhase.Focus ? "正在专注，还剩 " + left + "，加油！" : "在休息，还剩 " + left + "～";
        }

        /// <summary>文件箱里收着几样东西。</summary>
        private static string StashAnswer()
        {
            var stash = App.Stash;
            int n = stash == null ? 0 : stash.Count;
            return n == 0 ? "文件箱是空的～" : "文件箱里收着 " + n + " 样东西。";
        }
    }
}
