/*
 * Reads iCalendar text and turns each VEVENT into an IcsEvent, then turns those events into
 * alarms. ParseFile reads the file, and Parse unfolds the continued lines. Parse then splits each
 * property into a name, its parameters and a value. DTSTART goes through TryParseDate and RRULE
 * goes through ParseRRule. ToAlarms runs separately on the parsed list and skips events it cannot
 * or should not import. Every weekly day list is normalised to 1 = Monday … 7 = Sunday.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GuluPet.Core;

namespace GuluPet.Calendar
{
    /// <summary>
    /// 简易 ICS 导入：读取 VEVENT，转成提醒。
    /// 支持 DTSTART（UTC Z / TZID / DATE）与 RRULE（DAILY / WEEKLY / COUNT / UNTIL / BYDAY）。
    /// </summary>
    public static class IcsImporter
    {
        public static List<IcsEvent> ParseFile(string path)
        {
            // The file is decoded as UTF-8, and Parse does all the work on the whole text.
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        public static List<IcsEvent> Parse(string text)
        {
            var list = new List<IcsEvent>();
            // Null or empty text yields an empty list rather than an exception.
            if (string.IsNullOrEmpty(text)) return list;
            // Lines must be unfolded before splitting, or a long SUMMARY broken across lines would
            // lose its continuation.
            var lines = Unfold(text);

            IcsEvent? cur = null;
            bool inEvent = false;
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd();
                if (line.Length == 0) continue;
                // Only the first colon separates the name from the value, so values containing
                // colons survive intact.
                int colon = line.IndexOf(':');
                // A line with no colon, or one starting with a colon, has no property name and is
                // ignored.
                if (colon <= 0) continue;
                var key = line.Substring(0, colon);
                var val = line.Substring(colon + 1);
                // Parameter names are case-insensitive, so TZID and tzid both match in
                // TryParseDate.
                var head = key; var parms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int semi = key.IndexOf(';');
                if (semi > 0)
                {
                    head = key.Substring(0, semi);
                    foreach (var p in key.Substring(semi + 1).Split(';'))
                    {
                        int eq = p.IndexOf('=');
                        // Parameters without '=' are dropped; for "DTSTART;TZID=UTC", parms
                        // becomes { TZID: UTC }.
                        if (eq > 0) parms[p.Substring(0, eq)] = p.Substring(eq + 1);
                    }
                }
                head = head.ToUpperInvariant();

                if (head == "BEGIN" && val.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
                {
                    cur = new IcsEvent(); inEvent = true; continue;
                }
                if (head == "END" && val.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
                {
                    // An event is kept only if DTSTART parsed; otherwise StartLocal is still
                    // MinValue and the event is dropped.
                    if (cur != null && cur.StartLocal != System.DateTime.MinValue) list.Add(cur);
                    cur = null; inEvent = false; continue;
                }
                // Properties outside a VEVENT, such as calendar or time-zone properties, are
                // ignored.
                if (!inEvent || cur == null) continue;

                switch (head)
                {
                    case "SUMMARY":
                        cur.Summary = Unescape(val); break;
                    case "DTSTART":
                        if (TryParseDate(val.Trim(), parms, out var dt, out var hasTime))
                        {
                            cur.StartLocal = dt; cur.HasTime = hasTime;
                        }
                        break;
                    case "RRULE":
                        ParseRRule(val, cur);
                        break;
                }
            }
            return list;
        }

        /// <summary>RFC 拼接行：以空格/制表符开头的行续接上一行。</summary>
        static List<string> Unfold(string text)
        {
            var dst = new List<string>();
            var sb = new StringBuilder();
            using var r = new StringReader(text);
            string? line;
            while ((line = r.ReadLine()) != null)
            {
                // A line beginning with a space or tab continues the previous one: exactly one
                // leading whitespace character is dropped and the rest is appended. For example,
                // "SUMMARY:Tea" followed by " m" gives "SUMMARY:Team".
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    sb.Append(line.Substring(1));
                }
                else
                {
                    // A non-continuation line flushes the buffered logical line and starts a new
                    // one. Empty buffers are never emitted.
                    if (sb.Length > 0) dst.Add(sb.ToString());
                    sb.Clear();
                    sb.Append(line);
                }
            }
            // The last logical line is still buffered after the loop and must be flushed here.
            if (sb.Length > 0) dst.Add(sb.ToString());
            return dst;
        }

        /// <summary>
        /// Escaped line breaks become spaces, so the summary stays on one line for the alarm label.
        /// </summary>
        static string Unescape(string s)
        {
            // ICS: \n \, \; \\ 简单还原；\\ 先换成占位符，免得 \\n 里的 n 被当成换行
            return (s ?? "").Replace("\\\\", "\0")
                .Replace("\\n", " ").Replace("\\N", " ")
                .Replace("\\,", ",").Replace("\\;", ";").Replace("\0", "\\");
        }

        /// <summary>
        /// 解析 ICS 日期：
        ///   20250105T090000Z   → UTC
        ///   20250105T090000    → 浮动（本地解读）
        ///   TZID=UTC:20250105T090000 → UTC；其他 TZID 按浮动处理
        ///   DATE:20250105      → 全天事件
        /// </summary>
        static bool TryParseDate(string value, Dictionary<string, string> parms, out System.DateTime dt, out bool hasTime)
        {
            dt = System.DateTime.MinValue; hasTime = false;
            var v = value.Trim();
            // The value counts as UTC if it ends with Z or if TZID=UTC. Any other TZID is read as
            // local wall-clock time.
            bool isUtc = v.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(parms.ContainsKey("TZID") ? parms["TZID"] : "", "UTC",
                                          StringComparison.OrdinalIgnoreCase);

            // The trailing Z must be removed before exact parsing, because none of the formats
            // accepts it.
            if (v.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
                v = v.Substring(0, v.Length - 1);

            string[] formats =
            {
                "yyyyMMdd'T'HHmmss",
                "yyyyMMdd'T'HHmm",
                "yyyyMMdd",
            };
            foreach (var f in formats)
            {
                if (System.DateTime.TryParseExact(v, f, CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsed))
                {
                    // Only the date-only format lacks "HH", so "20250105" gives hasTime = false;
                    // ToAlarms later skips such all-day events.
                    hasTime = f.Contains("HH");
                    // The parsed value has unspecified Kind, which ToLocalTime treats as UTC. So
                    // "20250105T090000Z" becomes 09:00 UTC converted to local time.
                    dt = isUtc ? parsed.ToLocalTime() : parsed;
                    return true;
                }
            }
            // On failure dt stays MinValue, and Parse leaves StartLocal unchanged.
            return false;
        }

        static void ParseRRule(string value, IcsEvent ev)
        {
            // Unset parts keep their defaults: no frequency, count 0 and no end date.
            string freq = "";
            int count = 0;
            System.DateTime? until = null;
            List<System.DayOfWeek> byDay = new List<System.DayOfWeek>();

            foreach (var raw in (value ?? "").Split(';'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                var k = raw.Substring(0, eq).Trim().ToUpperInvariant();
                var v = raw.Substring(eq + 1).Trim();
                switch (k)
                {
                    case "FREQ":
                        freq = v.ToUpperInvariant();
                        break;
                    case "COUNT":
                        // A non-numeric COUNT leaves count at 0.
                        int.TryParse(v, out count);
                        break;
                    case "UNTIL":
                        var u = v.TrimEnd('Z');
                        // UNTIL accepts a date-time or a date; a value that does not parse leaves
                        // until as null.
                        if (System.DateTime.TryParseExact(u, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd" },
                            CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var ud))
                        {
                            // v 中本带 Z：按 UTC 解读
                            until = v.EndsWith("Z") ? ud.ToLocalTime() : ud;
                        }
                        break;
                    case "BYDAY":
                        foreach (var item in v.Split(','))
                        {
                            var d = item.Trim();
                            if (d.Length < 2) continue;
                            // Only the last two letters are used, so "1MO" and "-1FR" map to
                            // Monday and Friday.
                            var tail = d.Substring(d.Length - 2).ToUpperInvariant();
                            switch (tail)
                            {
                                case "MO": byDay.Add(System.DayOfWeek.Monday); break;
                                case "TU": byDay.Add(System.DayOfWeek.Tuesday); break;
                                case "WE": byDay.Add(System.DayOfWeek.Wednesday); break;
                                case "TH": byDay.Add(System.DayOfWeek.Thursday); break;
                                case "FR": byDay.Add(System.DayOfWeek.Friday); break;
                                case "SA": byDay.Add(System.DayOfWeek.Saturday); break;
                                case "SU": byDay.Add(System.DayOfWeek.Sunday); break;
                                // 周内位置前缀（如 1MO）忽略，视作普通星期
                            }
                        }
                        break;
                }
            }

            // Only DAILY and WEEKLY are recorded. Any other frequency leaves Recurrence empty, so
            // ToAlarms imports the event as a one-time alarm.
            if (freq == "DAILY" || freq == "WEEKLY")
            {
                // WEEKLY 未给 BYDAY 时留空，由 ToAlarms 用起始日那天（RRULE 可能先于 DTSTART）
                ev.Recurrence = freq; ev.Count = count; ev.UntilLocal = until; ev.Days = byDay;
            }
        }

        /// <summary>
        /// 把 ICS 事件转成提醒：每条事件一条提醒，不展开重复规则；
        /// 已过期（重复事件看 UNTIL / COUNT 是否已结束）或全天事件不导入，计入 skipped。
        /// </summary>
        public static List<Alarm> ToAlarms(List<IcsEvent> events, out int skipped)
        {
            // skipped counts the events dropped for being past or all-day. A recurring event whose
            // start has passed still counts as current until its UNTIL, or the last day its COUNT
            // can reach, has gone by.
            skipped = 0;
            var list = new List<Alarm>();
            if (events == null) return list;

            foreach (var ev in events)
            {
                // 这里简化为每条 ICS 事件一条提醒：起始时刻固定，Days 由 RRULE 决定
                bool ended = string.IsNullOrEmpty(ev.Recurrence) || ev.UntilLocal < System.DateTime.Now
                    || (ev.Count > 0 && ev.StartLocal.AddDays(ev.Recurrence == "DAILY" ? ev.Count - 1 : 7 * ((ev.Count - 1) / Math.Max(1, ev.Days.Count) + 1)) < System.DateTime.Now);
                if (ev.StartLocal < System.DateTime.Now.AddMinutes(-5) && ended) { skipped++; continue; }
                if (!ev.HasTime) { skipped++; continue; }  // 全天事件不导入

                // A blank summary gets the default label. Labels are trimmed and capped at 40
                // characters.
                var label = string.IsNullOrWhiteSpace(ev.Summary) ? "日程提醒" : ev.Summary.Trim();
                if (label.Length > 40) label = label.Substring(0, 40);

                // An empty Recurrence means a single occurrence, so a one-time alarm is made at
                // the exact start time.
                if (string.IsNullOrEmpty(ev.Recurrence))
                {
                    list.Add(new Alarm
                    {
                        Label = label,
                        Kind = AlarmKind.Once,
                        OnceAtLocal = ev.StartLocal,
                        Enabled = true,
                        CreatedUtc = System.DateTime.UtcNow,
                    });
                }
                else if (ev.Recurrence == "DAILY")
                {
                    // 导入为一条每周所有天都提醒的 Weekly 闹钟
                    list.Add(new Alarm
                    {
                        Label = label,
                        Kind = AlarmKind.Weekly,
                        Days = new List<int> { 1, 2, 3, 4, 5, 6, 7 },
                        Hour = ev.StartLocal.Hour,
                        Minute = ev.StartLocal.Minute,
                        Enabled = true,
                        CreatedUtc = System.DateTime.UtcNow,
                    });
                }
                else  // WEEKLY
                {
                    // 转成 .NET DayOfWeek → 本项目的 1..7
                    var days = new List<int>();
                    // Each DayOfWeek is mapped to 1..7 via DayIndex.
                    foreach (var d in ev.Days) days.Add(DayIndex(d));
                    // This fallback uses the start day if the day list is still empty.
                    if (days.Count == 0) days.Add(DayIndex(ev.StartLocal.DayOfWeek));
                    list.Add(new Alarm
                    {
                        Label = label,
                        Kind = AlarmKind.Weekly,
                        Days = days,
                        Hour = ev.StartLocal.Hour,
                        Minute = ev.StartLocal.Minute,
                        Enabled = true,
                        CreatedUtc = System.DateTime.UtcNow,
                    });
                }
            }
            return list;
        }

        static int DayIndex(System.DayOfWeek d)
        {
            int i = (int)d;
            // .NET numbers Sunday as 0 and Monday as 1, so only Sunday needs remapping: Monday →
            // 1, Saturday → 6, Sunday → 7.
            return i == 0 ? 7 : i; // Sun=0 → 7
        }
    }
}
