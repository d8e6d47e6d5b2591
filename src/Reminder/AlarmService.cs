/*
 * Holds the alarm list, persists it through Json, and polls it every five seconds on the UI
 * dispatcher to raise Triggered or MissedDetected. CheckDue compares each alarm's most recent
 * occurrence with LastFiredUtc and LastMissedNotifiedLocal so that an occurrence is reported only
 * once. Occurrences reached within GraceMinutes fire, while later ones are reported as missed;
 * occurrences from before CreatedUtc, the time an alarm was added, last saved or last switched on,
 * do neither.
 * CollectMissed is a separate startup scan over occurrences before the session began, and it uses
 * the time Load last ran as its reference. Every mutating method saves immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GuluPet.Core;

namespace GuluPet.Reminder
{
    public class AlarmService
    {
        /// <summary>
        /// An occurrence or snooze reached no more than 10 minutes late still fires; anything later
        /// is treated as missed.
        /// </summary>
        const int GraceMinutes = 10;
        /// <summary>
        /// This wrapper gives the saved JSON an Items array rather than a bare list.
        /// </summary>
        private class AlarmList { public List<Alarm> Items { get; set; } = new(); }

        DispatcherTimer? _timer;
        List<Alarm> _alarms = new();
        /// <summary>
        /// 会话起始时间（本地）：CollectMissed 以此为基准统计程序未运行期间错过的闹钟。
        /// </summary>
        DateTime _sessionStartLocal = DateTime.Now;

        public event Action<Alarm>? Triggered;
        /// <summary>检测到错过提醒时的回调</summary>
        public event Action<Alarm>? MissedDetected;
        public IReadOnlyList<Alarm> Alarms => _alarms;

        public void Load()
        {
            var file = Json.Load<AlarmList>(AppPaths.AlarmsFile, new AlarmList());
            // A missing or empty file leaves an empty list.
            _alarms = file?.Items ?? new();
            foreach (var a in _alarms)
            {
                // Loaded entries are normalised so later code can rely on a non-null Days list and
                // a non-empty label.
                if (a.Days == null) a.Days = new();
                if (string.IsNullOrEmpty(a.Label)) a.Label = "闹钟";
                if (a.CreatedUtc.Year < 2000) a.CreatedUtc = DateTime.MinValue;
            }
            // 启动时间基线
            _sessionStartLocal = DateTime.Now;
            Log.Info($"闹钟加载完成，共 {_alarms.Count} 条");
        }

        public void Save()
        {
            Json.Save(AppPaths.AlarmsFile, new AlarmList { Items = _alarms });
        }

        public void Start()
        {
            if (_timer == null)
            {
                // DispatcherTimer ticks on the UI thread, so CheckDue and the events it raises run
                // there as well.
                _timer = new DispatcherTimer(DispatcherPriority.Background);
                _timer.Interval = TimeSpan.FromSeconds(5);
                _timer.Tick += (_, _) => CheckDue();
            }
            // Calling Start repeatedly reuses the same timer and never adds a second Tick handler.
            if (!_timer.IsEnabled) _timer.Start();
        }

        public void Stop()
        {
            if (_timer != null && _timer.IsEnabled) _timer.Stop();
        }

        public Alarm Add(Alarm a)
        {
            if (a == null) return null!;
            if (string.IsNullOrEmpty(a.Id)) a.Id = Guid.NewGuid().ToString("N");
            // CreatedUtc is always reset to the time of adding, as Toggle does when it switches an
            // alarm on, so CheckDue and CollectMissed ignore occurrences from before that moment.
            a.CreatedUtc = DateTime.UtcNow;
            _alarms.Add(a);
            Save();
            return a;
        }

        public void Delete(Alarm a)
        {
            if (a == null) return;
            // Matching is by Id, so a different instance with the same Id is also removed.
            _alarms.RemoveAll(x => x.Id == a.Id);
            _pendingMissed.RemoveAll(x => x.Id == a.Id);
            Save();
        }

        public void Toggle(Alarm a)
        {
            if (a == null) return;
            a.Enabled = !a.Enabled;
            // Disabling an alarm also cancels any snooze, so re-enabling it does not resume an old
            // countdown.
            if (!a.Enabled) { a.SnoozeUntilLocal = null; a.SnoozeSetUtc = null; }
            // Re-enabling restarts the schedule from now, so a slot that passed while it was off
            // is not reported as missed.
            else a.CreatedUtc = DateTime.UtcNow;
            Save();
        }

        public void MarkChanged() { Save(); }

        void CheckDue()
        {
            var now = DateTime.Now;
            var fired = new List<Alarm>();
            var missed = new List<Alarm>();
            foreach (var a in _alarms.ToArray())
            {
                if (!a.Enabled) continue;
                // 贪睡中：倒计时结束则重触发，未结束则跳过常规检查
                if (a.SnoozeUntilLocal is { } due)
                {
                    // For example, with a snooze due at 09:00, a tick at 09:00:05 re-fires the
                    // alarm. If the app was not ticking until 09:30, the snooze is reported as
                    // missed instead.
                    if (now >= due)
                    {
                        a.SnoozeUntilLocal = null;
                        a.SnoozeSetUtc = null;
                        var overdueMin = (now - due).TotalMinutes;
                        if (overdueMin <= GraceMinutes)
                        {
                            a.SnoozeCount++;
                            a.LastFiredUtc = now.ToUniversalTime();
                            fired.Add(a);
                        }
                        else
                        {
                            a.LastMissedNotifiedLocal = due;
                            missed.Add(a);
                        }
                        Save();
                    }
                    // While a snooze is set, the regular schedule check is skipped, even if the
                    // snooze has not yet expired.
                    continue;
                }
                var lastOcc = MostRecentOccurrence(a, now);
                if (lastOcc is null) continue;
                if (lastOcc.Value < a.CreatedUtc.ToLocalTime()) continue;
                var lastFired = a.LastFiredUtc?.ToLocalTime() ?? DateTime.MinValue;
                // If this occurrence has already fired, nothing happens; firing records the
                // current time, so later ticks skip the same occurrence.
                if (lastOcc.Value <= lastFired) continue;
                // 过期 > GraceMinutes → 走 missed 路线
                var overdue = now - lastOcc.Value;
                if (overdue.TotalMinutes > GraceMinutes)
                {
                    // A given occurrence is reported as missed only once. For example, at 08:15 an
                    // 08:00 alarm is 15 minutes overdue and reported, and later ticks see the
                    // notified time at or after 08:00.
                    if (a.LastMissedNotifiedLocal is { } notified && notified >= lastOcc.Value) continue;
                    a.LastMissedNotifiedLocal = lastOcc;
                    missed.Add(a);
                    Save();
                    continue;
                }
                a.LastFiredUtc = now.ToUniversalTime();
                fired.Add(a);
                Save();
            }
            if (missed.Count > 0)
            {
                foreach (var a in missed)
                    if (!_pendingMissed.Any(x => x.Id == a.Id)) _pendingMissed.Add(a);
                if (MissedDetected != null) foreach (var a in missed) MissedDetected(a);
            }
            // Events are raised only after the loop, so handlers may add or delete alarms without
            // disturbing the iteration.
            foreach (var a in fired)
                Triggered?.Invoke(a);
        }

        /// <summary>当前或之前最近的一次触发时刻；近 8 天内没有则返回 null。</summary>
        public static DateTime? MostRecentOccurrence(Alarm a, DateTime now)
        {
            // A one-time alarm only counts as having occurred once its time is reached; until then
            // the result is null.
            if (a.Kind == AlarmKind.Once) return (a.OnceAtLocal <= now) ? a.OnceAtLocal : (DateTime?)null;
            if (a.Days == null || a.Days.Count == 0) return null;
            // Mon=1..Sun=7（由 .NET DayOfWeek 换算）
            for (int back = 0; back < 8; back++)
            {
                // Eight days are scanned so that today's weekday a week ago is still found when
                // today's time has not yet come.
                var d = now.Date.AddDays(-back);
                // This maps .NET's Sunday = 0 numbering to Monday = 1 … Sunday = 7; Sunday gives
                // (0 + 6) % 7 + 1 = 7 and Monday gives 1.
                var iso = ((int)d.DayOfWeek + 6) % 7 + 1;
                if (!a.Days.Contains(iso)) continue;
                var time = d.AddHours(a.Hour).AddMinutes(a.Minute);
                if (time <= now) return time;
            }
            return null;
        }

        /// <summary>重启时收集程序未运行期间（最近 7 天内）错过的闹钟</summary>
        public List<Alarm> CollectMissed()
        {
            var missed = new List<Alarm>();
            // Nothing is collected when the missed-alarm setting is off.
            if (!App.Settings.Current.MissedAlarmTips) return missed;
            var sevenDays = _sessionStartLocal.AddDays(-7);
            foreach (var a in _alarms)
            {
                if (!a.Enabled) continue;
                var last = MostRecentOccurrence(a, _sessionStartLocal);
                if (last is null) continue;
                if (last.Value < sevenDays) continue;
                // Occurrences within the grace period before the session started are left for
                // CheckDue, which fires them or reports them missed itself.
                if (last.Value > _sessionStartLocal.AddMinutes(-GraceMinutes)) continue;
                if (last.Value < a.CreatedUtc.ToLocalTime()) continue;
                if (a.LastMissedNotifiedLocal is { } notified && notified >= last.Value) continue;
                var firedLocal = a.LastFiredUtc?.ToLocalTime() ?? DateTime.MinValue;
                // The result is only returned; it is not added to PendingMissed.
                if (last.Value <= firedLocal) continue;
                missed.Add(a);
            }
            return missed;
        }

        public void AckMissed(Alarm a, bool reschedule)
        {
            if (a == null) return;
            var last = MostRecentOccurrence(a, DateTime.Now);
            // The occurrence current at acknowledgement is marked as notified, which suppresses
            // further missed reports for it.
            if (last.HasValue) a.LastMissedNotifiedLocal = last.Value;
            // Handling a one-time alarm, rather than just ignoring it, disables it because it has
            // no future occurrence.
            if (!reschedule && a.Kind == AlarmKind.Once) a.Enabled = false;
            _pendingMissed.RemoveAll(x => x.Id == a.Id);
            Save();
        }

        public void Acknowledge(Alarm a)
        {
            if (a == null) return;
            a.SnoozeUntilLocal = null;
            a.SnoozeSetUtc = null;
            // One-time alarms are disabled once acknowledged; weekly alarms stay on for their next
            // day.
            if (a.Kind == AlarmKind.Once) a.Enabled = false;
            _pendingMissed.RemoveAll(x => x.Id == a.Id);
            Save();
        }

        public bool Snooze(Alarm a, int minutes)
        {
            if (a == null) return false;
            // The snooze is clamped to 1..30 minutes; 45 becomes 30 and 0 becomes 1.
            a.SnoozeUntilLocal = DateTime.Now.AddMinutes(Math.Max(1, Math.Min(30, minutes)));
            a.SnoozeSetUtc = DateTime.UtcNow;
            // Snoozing re-enables the alarm, because CheckDue skips disabled alarms and the snooze
            // would never re-fire otherwise.
            a.Enabled = true;
            _pendingMissed.RemoveAll(x => x.Id == a.Id);
            Save();
            return true;
        }

        /// <summary>计算已启用闹钟中最近的下一次触发时间（用于列表展示）</summary>
        public DateTime? NextUpcoming()
        {
            var now = DateTime.Now;
            DateTime? best = null;
            foreach (var a in _alarms)
            {
                if (!a.Enabled) continue;
                var o = a.NextOccurrence(now);
                if (o == null) continue;
                // Keeps the earliest next occurrence across all enabled alarms; the result is null
                // when none has one.
                if (best == null || o.Value < best.Value) best = o;
            }
            return best;
        }

        /// <summary>缓存运行中检测到、尚未处理的错过闹钟</summary>
        readonly List<Alarm> _pendingMissed = new();
        /// <summary>
        /// Filled by CheckDue, and emptied per alarm by Delete, AckMissed, Acknowledge and Snooze.
        /// </summary>
        public IReadOnlyList<Alarm> PendingMissed => _pendingMissed;
        public void ClearPendingMissed() => _pendingMissed.Clear();
        public int EnabledCount => _alarms.Count(a => a.Enabled);
    }
}
