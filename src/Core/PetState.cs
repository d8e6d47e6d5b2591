/*
 * Holds the pet's long-lived numbers: satiety and mood on a 0–100 scale, open-ended affection,
 * first-met and last-seen times, and lifetime counters. Level, level progress, shared days and the
 * current emotion are computed from these on each read, so only the raw values need persisting.
 */
using System;

namespace GuluPet.Core
{
    public enum Emotion { Calm, Happy, Sad }

    /// <summary>长期状态：好感、饱食、事件计数。独立于用户 settings。</summary>
    public class PetState
    {
        public int SchemaVersion { get; set; } = 1;

        /// <summary>饱食 0~100。随时间衰减，喂食回升。</summary>
        public double Satiety { get; set; } = 70;

        /// <summary>心情 0~100。受交互与饱食影响。</summary>
        public double Mood { get; set; } = 70;

        /// <summary>好感度。累积经验，决定等级。</summary>
        public double Affection { get; set; }

        public DateTime FirstMetUtc { get; set; } = DateTime.UtcNow;
        public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
        public DateTime LastDecayUtc { get; set; } = DateTime.UtcNow;
        public DateTime? LastFeedUtc { get; set; }

        public int TotalTouches { get; set; }
        public int TotalFeeds { get; set; }
        public int TotalAlarmsAcked { get; set; }
        public int TotalSnoozes { get; set; }
        public int TotalOrganizeRuns { get; set; }
        public int TotalFilesOrganized { get; set; }
        public int TotalStashed { get; set; }
        public DateTime? LastOrganizeUtc { get; set; }

        /// <summary>我们相识了几天（按日历日算：认识当天即为第 1 天）。</summary>
        public int SharedDays
        {
            get
            {
                // Counts calendar days in local time, so meeting today gives 1 and meeting late
                // yesterday gives 2, even if fewer than 24 hours have passed.
                var days = (DateTime.Now.Date - FirstMetUtc.ToLocalTime().Date).Days;
                return Math.Max(1, days + 1);
            }
        }

        /// <summary>
        /// Every 50 affection is one level, capped at 20. For example, affection 120 gives 1 + 2 =
        /// level 3, with 20 into the level and progress 0.4. From 950 on, the level stays 20 and
        /// progress reads 1.
        /// </summary>
        public int Level => Math.Max(1, Math.Min(20, 1 + (int)(Affection / 50.0)));
        public double AffectionIntoLevel => Affection - (Level - 1) * 50.0;
        public double AffectionToNextLevel => Level >= 20 ? 50 : 50;
        public double LevelProgress => Level >= 20 ? 1 : Math.Max(0, Math.Min(1, AffectionIntoLevel / AffectionToNextLevel));

        public Emotion Emotion
        {
            get
            {
                // Mood of 72 and above is Happy, 42 up to 72 is Calm, and below 42 is Sad.
                if (Mood >= 72) return Emotion.Happy;
                if (Mood >= 42) return Emotion.Calm;
                return Emotion.Sad;
            }
        }
    }
}
