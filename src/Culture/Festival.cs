/*
 * Maps today's month and day to a fixed table of holiday entries and picks a greeting line from
 * the match. The pick is random but seeded from the date, so the same day always gives the same
 * line. TodayLine and TodayName both go through Find, so on any date not in the table both return
 * null. RollRareAction is separate from the table: it seeds from the clock, so every call within
 * the same minute gives the same yes or no.
 */
using System;

namespace GuluPet.Culture
{
    /// <summary>简易节日问候表。命中当天的节日时，Greeter 可以优先说节日问候。</summary>
    public static class Festival
    {
        /// <summary>
        /// One table row; Lines must hold at least one entry, because TodayLine indexes into it
        /// without a length check.
        /// </summary>
        private sealed class Entry
        {
            public int Month;
            public int Day;
            public string Name;
            public string[] Lines;
        }

        private static readonly Entry[] Table = new[]
        {
            new Entry { Month = 1,  Day = 1,  Name = "元旦",       Lines = new[] { "新年第一天，今年也请多指教。", "元旦快乐，新日历可以翻开了。" } },
            new Entry { Month = 2,  Day = 14, Name = "情人节",     Lines = new[] { "今天路边都是花店的箱子。", "情人节快乐……有我的份吗？" } },
            new Entry { Month = 3,  Day = 8,  Name = "妇女节",     Lines = new[] { "今天要对自己好一点。", "节日快乐，别加班太晚。" } },
            new Entry { Month = 5,  Day = 1,  Name = "劳动节",     Lines = new[] { "劳动节，先把活放一放。", "今天适合睡到自然醒。" } },
            new Entry { Month = 6,  Day = 1,  Name = "儿童节",     Lines = new[] { "儿童节快乐，大小孩也算。", "今天可以光明正大地玩。" } },
            new Entry { Month = 9,  Day = 10, Name = "教师节",     Lines = new[] { "今天记得给老师发条消息。" } },
            new Entry { Month = 10, Day = 1,  Name = "国庆节",     Lines = new[] { "国庆快乐，路上人多，慢点走。", "假期第一天，先歇一会儿。" } },
            new Entry { Month = 12, Day = 24, Name = "平安夜",     Lines = new[] { "平安夜，愿你平平安安。", "今晚的苹果甜吗？" } },
            new Entry { Month = 12, Day = 25, Name = "圣诞节",     Lines = new[] { "圣诞快乐！我把袜子挂好了。", "今天会有礼物吗？" } },
            new Entry { Month = 12, Day = 31, Name = "跨年夜",     Lines = new[] { "今年最后一天啦，辛苦你了。", "明年也让我陪着你吧。" } },
        };

        public static string TodayLine(DateTime now, string petName)
        {
            var e = Find(now);
            if (e == null) return null;
            // The seed is day of year × 31 + year, so repeated calls on one date return the same
            // line all day; e.g. day 1 of 2025 gives seed 31 + 2025 = 2056.
            var rng = new Random(now.DayOfYear * 31 + now.Year);
            return e.Lines[rng.Next(e.Lines.Length)];
        }

        public static string TodayName(DateTime now)
        {
            return Find(now)?.Name;
        }

        /// <summary>
        /// Linear scan that returns the first row matching month and day; the year is ignored, so
        /// entries repeat every year.
        /// </summary>
        private static Entry Find(DateTime now)
        {
            foreach (var e in Table)
                if (e.Month == now.Month && e.Day == now.Day) return e;
            return null;
        }

        /// <summary>给节日稀有动作用：判断当前分钟要不要触发。概率由调用方控制。</summary>
        public static bool RollRareAction(DateTime now, double chancePerMinute = 0.02)
        {
            // Example seed: 10:05 on day 1 gives 5×7919 + 10×104729 + 1 = 1086886. The year is not
            // part of the seed. A chance of 0 never fires and a chance of 1 or more always fires.
            var rng = new Random(now.Minute * 7919 + now.Hour * 104729 + now.DayOfYear);
            return rng.NextDouble() < chancePerMinute;
        }
    }
}
