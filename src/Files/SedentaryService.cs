/*
 * Counts active seconds on a 30-second background timer. It raises Fired when the count reaches
 * the configured sitting limit, then starts counting again. The count is cleared when reminders
 * are off, when the system has been idle too long, or on ResetTimer. Stop pauses counting but
 * keeps the count.
 */
using System;
using System.Windows.Threading;
using GuluPet.Interop;

namespace GuluPet.Files
{
    /// <summary>久坐提醒：累计使用时长，系统空闲太久或关闭提醒时归零。</summary>
    public class SedentaryService
    {
        private DispatcherTimer _timer;
        private double _accumulatedSeconds;
        private DateTime _lastTick = DateTime.UtcNow;

        /// <summary>系统空闲这么久就清零。</summary>
        private const double IdleResetSeconds = 150;

        public void Start()
        {
            if (_timer == null)
            {
                _timer = new DispatcherTimer(DispatcherPriority.Background);
                _timer.Interval = TimeSpan.FromSeconds(30);
                _timer.Tick += (s, e) => Tick();
            }
            // Resetting the reference time keeps the gap while stopped from counting toward the
            // first tick.
            _lastTick = DateTime.UtcNow;
            if (!_timer.IsEnabled)
                _timer.Start();
        }

        public void Stop()
        {
            if (_timer != null && _timer.IsEnabled)
                _timer.Stop();
        }

        public void ResetTimer()
        {
            _accumulatedSeconds = 0;
        }

        public event Action Fired;

        private void Tick()
        {
            var now = DateTime.UtcNow;
            double elapsed = (now - _lastTick).TotalSeconds;
            // The reference time moves forward even when the tick is ignored, so the next tick
            // measures from now.
            _lastTick = now;

            // 休眠唤醒等造成的巨大跳变直接忽略
            if (elapsed <= 0 || elapsed > 300)
                return;

            var cfg = App.Settings.Current;
            if (!cfg.SedentaryEnabled)
            {
                _accumulatedSeconds = 0;
                return;
            }

            // 空闲时间较长时清零，避免用户离开很久后回来就弹出
            if (WindowFx.IdleSeconds() > IdleResetSeconds)
            {
                _accumulatedSeconds = 0;
                return;
            }

            _accumulatedSeconds += elapsed;
            // The limit is at least 15 minutes; a setting of 10 still gives 900 seconds. Checks
            // happen every 30 seconds, so a reminder can come up to 30 seconds after the limit.
            double limit = Math.Max(15, cfg.SedentaryMinutes) * 60.0;

            if (_accumulatedSeconds >= limit)
            {
                _accumulatedSeconds = 0;
                Fired?.Invoke();
            }
        }
    }
}
