/*
 * Describes one alarm and works out when it next rings. A pending snooze overrides the schedule.
 * One-off alarms use an absolute local time, while repeating kinds ring at Hour:Minute on the
 * listed ISO weekdays. DescribeSchedule turns the same fields into a short Chinese label.
 */
using System;
using System.Collections.Generic;

namespace GuluPet.Core
{
    public enum AlarmKind
    {
        Once,
        Daily,
        Weekdays,
        Weekly
    }

    public class Alarm
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Label { get; set; } = "闹钟";
        public AlarmKind Kind { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }

        /// <summary>Kind=Once 时使用的绝对本地时间。</summary>
        public DateTime OnceAtLocal { get; set; } = DateTime.Now.AddMinutes(10);

        /// <summary>周几：1=周一 … 7=周日，与 DateTime.DayOfWeek 无关（那个是 0=周日）。</summary>
        public List<int> Days { get; set; } = new List<int>();

        public bool Enabled { get; set; } = true;
        public bool Vibrate { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? LastFiredUtc { get; set; }
        public DateTime? SnoozeUntilLocal { get; set; }
        public DateTime? SnoozeSetUtc { get; set; }

        /// <summary>上次"已错过提醒"通知对应的本地时点，用于同一次错过不反复打扰。</summary>
        public DateTime? LastMissedNotifiedLocal { get; set; }
        public int SnoozeCount { get; set; }

        /// <summary>下一次触发的本地时间。不会再触发的返回 null。</summary>
        public DateTime? NextOccurrence(DateTime nowLocal)
        {
            if (!Enabled) return null;
            // A pending snooze wins over the regular schedule while it lies in the future; once it
            // has passed, the normal schedule applies again.
            if (SnoozeUntilLocal.HasValue && SnoozeUntilLocal.Value > nowLocal)
                return SnoozeUntilLocal.Value;

            if (Kind == AlarmKind.Once)
            {
                return OnceAtLocal > nowLocal ? OnceAtLocal : (DateTime?)null;
            }

            // A repeating alarm with no weekdays selected never rings, whatever its Kind.
            if (Days == null || Days.Count == 0) return null;

            var today = nowLocal.Date;
            // Eight days cover today through the same weekday next week, so an alarm set only for
            // today whose time has already passed still finds next week's slot.
            for (int i = 0; i < 8; i++)
            {
                var day = today.AddDays(i);
                // Converts .NET's Sunday-first numbering: Sunday 0 becomes (0+6)%7+1 = 7, and
                // Monday 1 becomes 7%7+1 = 1.
                var iso = ((int)day.DayOfWeek + 6) % 7 + 1; // 1..7，周一=1
                if (!Days.Contains(iso)) continue;

                var at = day.AddHours(Hour).AddMinutes(Minute);
                if (at > nowLocal) return at;
            }
            return null;
        }

        public string DescribeSchedule()
        {
            if (Kind == AlarmKind.Once)
                return I18n.FormatDate(OnceAtLocal, "M月d日 HH:mm") + " 单次";
            var names = new[] { "一", "二", "三", "四", "五", "六", "日" };
            if (Days == null || Days.Count == 0) return "未选择重复日";
            // Seven entries in Days are shown as every day; otherwise the days are printed in
            // their stored order.
            if (Days.Count == 7) return "每天 " + Hour.ToString("00") + ":" + Minute.ToString("00");
            var sb = new System.Text.StringBuilder("每周");
            for (int i = 0; i < Days.Count; i++)
            {
                var d = Days[i];
                // Values outside 1–7 are left out of the label rather than indexing past the name
                // table.
                if (d >= 1 && d <= 7) sb.Append(" " + names[d - 1]);
            }
            sb.Append(" " + Hour.ToString("00") + ":" + Minute.ToString("00"));
            return sb.ToString();
        }
    }
}
