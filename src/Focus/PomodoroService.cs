/*
 * Runs a one-second countdown through focus, short-break and long-break phases. It also keeps a
 * list of focus and break records that feeds the daily, weekly and total statistics. Public
 * actions and the tick handler all change the shared phase, running, paused and remaining fields,
 * then raise Changed so listeners can redraw. Finishing, skipping or stopping part-way appends a
 * record, prunes old ones, re-sorts newest first and saves at once. Phase lengths and auto-start
 * are read from the current settings each time a phase is entered. The pet is told which animation
 * to play at each transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using GuluPet.Core;
using GuluPet.Interop;

namespace GuluPet.Focus
{
    public enum PomodoroPhase { Idle, Focus, ShortBreak, LongBreak }

    /// <summary>番茄钟：专注 → 休息 → 循环。</summary>
    public class PomodoroService
    {
        /// <summary>
        /// Raised after every state change, on every tick that still has time left, and at the end
        /// of Load; handlers get no arguments and read the properties back.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Records whose local date is older than today minus 59 days are dropped, so today plus
        /// the 59 days before it stay.
        /// </summary>
        private const int RetentionDays = 60;
        private const int MaxRecentRecords = 10;

        // Kind 是登记时的记录类型，记在每一条上。
        private const string KindFocus = "focus";
        /// <summary>
        /// Load discards any record whose trimmed, lowercased Kind matches neither constant, so
        /// changing these values would drop saved records.
        /// </summary>
        private const string KindBreak = "break";

        /// <summary>
        /// The countdown timer runs exactly while _running is true; every method that sets the flag
        /// also starts or stops this timer with it.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Created on first use by SleepPetSoon and reused after that.
        /// </summary>
        private DispatcherTimer _sleepTimer;

        /// <summary>
        /// Kept sorted newest first by Load and AddRecord; every statistic scans the whole list on
        /// each read.
        /// </summary>
        private readonly List<FocusRecord> _records = new List<FocusRecord>();

        private PomodoroPhase _phase = PomodoroPhase.Idle;
        /// <summary>
        /// Both flags are false in Idle and also while a new phase waits for the user because
        /// auto-start is off; Pause sets _paused and clears _running.
        /// </summary>
        private bool _running;
        private bool _paused;
        /// <summary>当前阶段剩余时间。</summary>
        private TimeSpan _remaining;
        /// <summary>本阶段计时的总长度。</summary>
        private TimeSpan _phaseDuration;

        public PomodoroService()
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += (s, e) => OnTick();
            // Seeds the idle display from the settings available at construction; Load runs last
            // so its Changed event sees the loaded records.
            _phaseDuration = DurationOf(PomodoroPhase.Focus);
            _remaining = _phaseDuration;

            Load();
        }

        #region 状态

        public PomodoroPhase Phase => _phase;
        public bool IsRunning => _running;
        public bool IsPaused => _paused;

        public TimeSpan Remaining
        {
            get
            {
                // In Idle this reports the full focus length from current settings, so a settings
                // change shows up before Start; negative values are clamped to zero.
                if (_phase == PomodoroPhase.Idle)
                    return DurationOf(PomodoroPhase.Focus);
                return _remaining < TimeSpan.Zero ? TimeSpan.Zero : _remaining;
            }
        }

        /// <summary>当前阶段的总长度，进度条和圆环都按它算。</summary>
        public TimeSpan PhaseDuration
        {
            get => _phase == PomodoroPhase.Idle ? DurationOf(PomodoroPhase.Focus) : _phaseDuration;
        }

        /// <summary>0 表示刚开始 / 空闲，1 表示这一段刚好走完。</summary>
        public double Progress
        {
            get
            {
                if (_phase == PomodoroPhase.Idle)
                    return 0;

                // A zero or negative length reports no progress instead of dividing by zero.
                double total = _phaseDuration.TotalSeconds;
                if (total <= 0)
                    return 0;

                // Example: a 25-minute phase with 5 minutes left gives 1 − 300/1500 = 0.8.
                double value = 1.0 - (Remaining.TotalSeconds / total);
                if (value < 0) return 0;
                if (value > 1) return 1;
                return value;
            }
        }

        public int CompletedToday
        {
            get
            {
                var today = DateTime.Now.Date;
                // Records are stamped when a phase ends, so a focus finished just after midnight
                // counts toward the new day.
                return _records.Count(r => r.Completed && IsFocus(r) && r.AtLocal.Date == today);
            }
        }

        /// <summary>今日专注分钟。只记被打勾的那一段，半途摁“结束”的不算进统计。</summary>
        public int FocusMinutesToday
        {
            get
            {
                var today = DateTime.Now.Date;
                int sum = 0;
                foreach (var r in _records)
                {
                    if (!r.Completed || !IsFocus(r)) continue;
                    // Minutes of a completed focus is the configured focus length at the moment it
                    // finished.
                    if (r.AtLocal.Date == today) sum += r.Minutes;
                }
                return sum;
            }
        }

        /// <summary>最近 7 天专注分钟（含今天）。</summary>
        public int FocusMinutesWeek
        {
            get
            {
                var end = DateTime.Now.Date.AddDays(1);
                // The window is half-open, from six days before today's midnight up to tomorrow's
                // midnight, which covers today and the six days before it.
                var start = end.AddDays(-7);
                int sum = 0;
                foreach (var r in _records)
                {
                    if (!r.Completed || !IsFocus(r)) continue;
                    if (r.AtLocal < start || r.AtLocal >= end) continue;
                    sum += r.Minutes;
                }
                return sum;
            }
        }

        /// <summary>
        /// Counts across every retained record, so at most the retention window.
        /// </summary>
        public int CompletedTotal => _records.Count(r => r.Completed && IsFocus(r));

        public IReadOnlyList<FocusRecord> RecentRecords
        {
            get
            {
                // Sorts a copy, so callers get a snapshot that later records do not change.
                return _records.OrderByDescending(r => r.AtLocal).Take(MaxRecentRecords).ToList();
            }
        }

        #endregion

        #region 操作

        /// <summary>从空闲开始一轮专注。已经在走的时候再点“开始”不会清进度。</summary>
        public void Start()
        {
            // Only acts from Idle; a paused phase, or one waiting because auto-start is off, is
            // started with Resume instead.
            if (_phase != PomodoroPhase.Idle)
                return;

            EnterPhase(PomodoroPhase.Focus, forceRun: true);
            PlayPet("idle");
            RaiseChanged();
        }

        public void Pause()
        {
            // A waiting phase (not running, not paused) cannot be paused, so Pause only applies to
            // a live countdown.
            if (_phase == PomodoroPhase.Idle || !_running || _paused)
                return;

            _paused = true;
            _running = false;
            _timer.Stop();
            RaiseChanged();
        }

        public void Resume()
        {
            // Besides un-pausing, this also starts a phase that EnterPhase left waiting; then
            // wasPaused is false, so the phase's pet animation is played.
            if (_phase == PomodoroPhase.Idle || (_running && !_paused))
                return;

            bool wasPaused = _paused;
            _paused = false;
            _running = true;
            _timer.Start();
            // 从暂停回来保持上次的动作，重新开始本阶段时才换状态。
            if (!wasPaused)
                PlayPet(_phase == PomodoroPhase.Focus ? "idle" : "sleep");
            RaiseChanged();
        }

        /// <summary>跳过当前阶段。跳过的阶段按未完成记一条，不进统计。</summary>
        public void Skip()
        {
            if (_phase == PomodoroPhase.Idle)
                return;

            // The record's minutes are read while the old phase's duration and remaining time are
            // still set, before EnterPhase resets them.
            if (_phase == PomodoroPhase.Focus)
            {
                // 半途跳过按“未打勾”记，数字不进统计，但能看出这一轮被放弃过。
                AddRecord(new FocusRecord
                {
                    AtLocal = DateTime.Now,
                    Minutes = ElapsedMinutes(),
                    Completed = false,
                    Kind = KindFocus
                });
                Save();
                // Skipping focus always leads to a short break, without the long-break count, and
                // it only counts down if auto-start is on.
                EnterPhase(PomodoroPhase.ShortBreak, forceRun: false);
                PlayPet("sleep");
            }
            else
            {
                AddRecord(new FocusRecord
                {
                    AtLocal = DateTime.Now,
                    Minutes = ElapsedMinutes(),
                    Completed = false,
                    Kind = KindBreak
                });
                Save();
                EnterPhase(PomodoroPhase.Focus, forceRun: false);
                PlayPet("idle");
            }

            RaiseChanged();
        }

        /// <summary>彻底结束并回到空闲。半截专注会被记到 Completed=false。</summary>
        public void Stop()
        {
            // Read before any field is reset, since ElapsedMinutes depends on _phaseDuration and
            // Remaining.
            int elapsed = ElapsedMinutes();
            // A focus phase that was only waiting, with no time gone, leaves no record; one that
            // ran even 30 seconds is still recorded, with 0 minutes.
            bool hadSomething = _running || _paused || elapsed > 0;

            // Stopping during a break writes no record.
            if (_phase == PomodoroPhase.Focus && hadSomething)
            {
                AddRecord(new FocusRecord
                {
                    AtLocal = DateTime.Now,
                    Minutes = elapsed,
                    Completed = false,
                    Kind = KindFocus
                });
                Save();
            }

            _timer.Stop();
            // Stops a pending switch to the sleep animation so it cannot fire after returning to
            // Idle.
            if (_sleepTimer != null)
                _sleepTimer.Stop();

            _running = false;
            _paused = false;
            _phase = PomodoroPhase.Idle;
            _phaseDuration = DurationOf(PomodoroPhase.Focus);
            _remaining = _phaseDuration;

            PlayPet("idle");
            RaiseChanged();
        }

        #endregion

        #region 计时

        private void OnTick()
        {
            // Ignores ticks that arrive after the timer was told to stop.
            if (!_running || _paused)
                return;

            _remaining -= TimeSpan.FromSeconds(1);
            // A 25-minute focus reaches zero on the 1500th tick; FinishPhase raises Changed
            // itself, so the return avoids a second event.
            if (_remaining <= TimeSpan.Zero)
            {
                _remaining = TimeSpan.Zero;
                FinishPhase();
                return;
            }

            RaiseChanged();
        }

        private void FinishPhase()
        {
            // The timer is stopped before the next phase is set up; EnterPhase restarts it only if
            // the next phase should run.
            _timer.Stop();
            _running = false;
            _paused = false;

            if (_phase == PomodoroPhase.Focus)
            {
                FinishFocus();
            }
            else if (_phase == PomodoroPhase.ShortBreak || _phase == PomodoroPhase.LongBreak)
            {
                FinishBreak();
            }

            RaiseChanged();
        }

        /// <summary>这一轮专注走完：记一条、换休息、宠物切 jump 后慢慢进入睡觉。</summary>
        private void FinishFocus()
        {
            // Minutes is the FocusMinutes setting read at this moment.
            AddRecord(new FocusRecord
            {
                AtLocal = DateTime.Now,
                Minutes = FocusMinutes,
                Completed = true,
                Kind = KindFocus
            });
            Save();

            PlayChime();
            PlayPet("jump");
            SayPet("这一轮完成啦，休息一下吧。", 4000);

            int every = LongBreakEvery;
            // CompletedToday already includes the record just added. With every = 4, the fourth
            // focus finished today gives 4 % 4 == 0 and a long break, and the fifth gives a short
            // one. The count starts over at midnight.
            bool longBreak = CompletedToday > 0 && CompletedToday % every == 0;
            EnterPhase(longBreak ? PomodoroPhase.LongBreak : PomodoroPhase.ShortBreak, forceRun: false);
            // The pet shows the jump animation first and switches to sleep about 900 ms later, if
            // a break is still on.
            SleepPetSoon();
        }

        private void FinishBreak()
        {
            AddRecord(new FocusRecord
            {
                AtLocal = DateTime.Now,
                Minutes = (int)Math.Round(_phaseDuration.TotalMinutes),
                Completed = true,
                Kind = KindBreak
            });
            Save();

            PlayChime();
            EnterPhase(PomodoroPhase.Focus, forceRun: false);
            PlayPet("idle");
        }

        /// <summary>进入某个阶段。forceRun 为 true 时不看 AutoStartNextPhase。</summary>
        private void EnterPhase(PomodoroPhase phase, bool forceRun)
        {
            _phase = phase;
            _phaseDuration = DurationOf(phase);
            _remaining = _phaseDuration;
            _paused = false;
            // With forceRun false, the new phase only counts down if AutoStartNextPhase is on or
            // missing.
            _running = forceRun || AutoStartNext;

            if (_running)
                _timer.Start();
            else
                _timer.Stop();
        }

        private void SleepPetSoon()
        {
            if (_sleepTimer == null)
            {
                _sleepTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                // Acts as a one-shot: it stops itself. It checks the phase because the user may
                // have skipped back to focus within the delay.
                _sleepTimer.Tick += (s, e) =>
                {
                    _sleepTimer.Stop();
                    if (_phase == PomodoroPhase.ShortBreak || _phase == PomodoroPhase.LongBreak)
                        PlayPet("sleep");
                };
            }
            // Stopping before starting makes a repeated call restart the full 900 ms delay instead
            // of keeping the older one.
            _sleepTimer.Stop();
            _sleepTimer.Start();
        }

        #endregion

        #region 存取

        /// <summary>
        /// Wrapper so the saved file holds a Records list instead of a bare array.
        /// </summary>
        private class FocusFile
        {
            public List<FocusRecord> Records { get; set; } = new List<FocusRecord>();
        }

        public void Load()
        {
            try
            {
                // Cleared first, so calling Load again replaces the list instead of adding to it.
                _records.Clear();
                bool dirty = false;
                var file = Json.Load(AppPaths.FocusFile, new FocusFile());
                if (file?.Records != null)
                {
                    foreach (var r in file.Records)
                    {
                        // Drops null entries and those dated before 2000, which includes a default
                        // DateTime.
                        if (r == null || r.AtLocal.Year < 2000)
                        {
                            dirty = true;
                            continue;
                        }
                        // Kind 不认的记录直接丢弃并回写。
                        string kind = (r.Kind ?? "").Trim().ToLowerInvariant();
                        if (kind != KindFocus && kind != KindBreak)
                        {
                            dirty = true;
                            continue;
                        }
                        // The normalized kind is stored back, so the file gets rewritten in
                        // canonical form.
                        r.Kind = kind;
                        // Minutes are clamped to 0–1440, one day's worth.
                        if (r.Minutes < 0) { r.Minutes = 0; dirty = true; }
                        if (r.Minutes > 24 * 60) { r.Minutes = 24 * 60; dirty = true; }
                        _records.Add(r);
                    }
                }
                // Records already past the retention window also mark the file for rewriting.
                if (Prune() > 0)
                    dirty = true;

                _records.Sort((a, b) => b.AtLocal.CompareTo(a.AtLocal));
                Log.Info("专注记录加载完成，共 " + _records.Count + " 条");

                // 迁移/兜底后落盘，防止坏数据一直卡着统计。
                if (dirty)
                    Save();
            }
            catch (Exception ex)
            {
                // On failure the records read so far stay in the list, and Changed is still raised
                // below.
                Log.Warn("专注记录加载失败: " + ex.Message);
            }

            RaiseChanged();
        }

        public void Save()
        {
            try
            {
                // Pruned again so records that aged out since the last change are not written.
                Prune();
                Json.Save(AppPaths.FocusFile, new FocusFile
                {
                    Records = _records.ToList()
                });
            }
            catch (Exception ex)
            {
                Log.Warn("专注记录写入失败: " + ex.Message);
            }
        }

        /// <summary>只保留最近 60 天，免得文件越写越大。</summary>
        private void AddRecord(FocusRecord record)
        {
            if (record == null)
                return;
            // Every add prunes and re-sorts newest first, keeping the list order that
            // RecentRecords and Load rely on.
            _records.Add(record);
            Prune();
            _records.Sort((a, b) => b.AtLocal.CompareTo(a.AtLocal));
        }

        /// <summary>顺手整理一下：丢掉 60 天之前的，数量不会涨到离谱。</summary>
        private int Prune()
        {
            // Only the record's date is compared, so anything on the cutoff day itself, at any
            // time, is kept.
            var cutoff = DateTime.Now.Date.AddDays(-(RetentionDays - 1));
            return _records.RemoveAll(r => r == null || r.AtLocal.Date < cutoff);
        }

        #endregion

        #region 设置读取

        /// <summary>
        /// Null when App.Settings is not set; each property below then falls back to its default.
        /// </summary>
        private static AppSettings CurrentSettings => App.Settings?.Current;

        private static int FocusMinutes
        {
            // Default 25, clamped to 1–180; for example, a saved 0 becomes 1 and 300 becomes 180.
            get => Clamp(CurrentSettings?.FocusMinutes ?? 25, 1, 180);
        }

        private static int ShortBreakMinutes
        {
            get => Clamp(CurrentSettings?.ShortBreakMinutes ?? 5, 1, 60);
        }

        private static int LongBreakMinutes
        {
            get => Clamp(CurrentSettings?.LongBreakMinutes ?? 15, 1, 120);
        }

        private static int LongBreakEvery
        {
            // Default every 4th completed focus, clamped to 1–12; with 1, every completed focus
            // gets a long break.
            get => Clamp(CurrentSettings?.LongBreakEvery ?? 4, 1, 12);
        }

        /// <summary>
        /// Defaults to true when no settings are loaded.
        /// </summary>
        private static bool AutoStartNext => CurrentSettings?.AutoStartNextPhase ?? true;

        private static bool FocusSoundEnabled => CurrentSettings?.FocusSound ?? false;

        private static TimeSpan DurationOf(PomodoroPhase phase)
        {
            switch (phase)
            {
                case PomodoroPhase.ShortBreak: return TimeSpan.FromMinutes(ShortBreakMinutes);
                case PomodoroPhase.LongBreak: return TimeSpan.FromMinutes(LongBreakMinutes);
                // Idle and Focus both fall into the default case.
                default: return TimeSpan.FromMinutes(FocusMinutes);
            }
        }

        /// <summary>当前阶段已经走了多少分钟，向下取整，不超过本阶段总长度。</summary>
        private int ElapsedMinutes()
        {
            // Remaining is clamped to zero and reports the full focus length in Idle, so elapsed
            // is 0 there.
            var elapsed = _phaseDuration - Remaining;
            if (elapsed.TotalMinutes <= 0)
                return 0;
            // Example: a 25-minute phase with 13:20 left has 11:40 elapsed, which floors to 11.
            int min = (int)Math.Floor(elapsed.TotalMinutes);
            int cap = (int)Math.Round(_phaseDuration.TotalMinutes);
            if (min > cap) min = cap;
            return min < 0 ? 0 : min;
        }

        private static bool IsFocus(FocusRecord record)
        {
            // Comparison ignores case, though Load already stores Kind lowercased.
            return record != null && string.Equals(record.Kind, KindFocus, StringComparison.OrdinalIgnoreCase);
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        #endregion

        #region 联动

        private static void PlayChime()
        {
            // Sound is off unless FocusSound is set.
            if (!FocusSoundEnabled)
                return;
            WindowFx.PlaySystemSound("SystemAsterisk");
        }

        private static void PlayPet(string state)
        {
            var pet = App.Pet;
            if (pet == null)
                return;
            try
            {
                // Pet errors are logged and swallowed so a pet failure never interrupts a phase
                // change.
                pet.PlayState(state, force: true);
            }
            catch (Exception ex)
            {
                Log.Warn("番茄钟联动宠物失败: " + ex.Message);
            }
        }

        private static void SayPet(string text, int durationMs)
        {
            var pet = App.Pet;
            if (pet == null)
                return;
            try
            {
                pet.Say(text, durationMs);
            }
            catch (Exception ex)
            {
                Log.Warn("番茄钟气泡失败: " + ex.Message);
            }
        }

        #endregion

        private void RaiseChanged()
        {
            // Copied to a local before the null check and call.
            var handler = Changed;
            if (handler != null)
                handler();
        }
    }
}
