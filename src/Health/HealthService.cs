/*
 * Counts active time toward water and eye reminders. A 15-second background timer calls Tick,
 * which adds the real time elapsed since the previous tick to two counters. Both counters reset
 * when the user has been idle for more than 150 seconds or quiet hours are on. When a counter
 * reaches its clamped target, it resets and Reminded fires with "water" or "eyes". Start must be
 * called before any counting begins.
 */
using System.Windows.Threading;
using GuluPet.Core;
using GuluPet.Interop;

namespace GuluPet.Health;

/// <summary>健康提醒：喝水 / 20-20-20 护眼。基于系统空闲 + 上次喝水计时。
/// 时基：DispatcherTimer 在进程挂起/睡眠/调度抖动下无法逐 tick 补发，
/// 改为「记录实际时间戳差」——一次 tick 可推进累计，且自动裁剪过大的跨程差。</summary>
public class HealthService
{
    private DispatcherTimer? _timer;

    // 已累积秒数（基于真实时间戳差）
    private double _waterSeconds;
    private double _eyeSeconds;
    // 上一次 tick 的 UTC 时间戳（用真实差算，跨睡眠/调度稳）
    private DateTime _lastTick = DateTime.UtcNow;

    private readonly Random _rnd = new();

    /// <summary>
    /// Raised on the thread that called Start, with "water" or "eyes".
    /// </summary>
    public event Action<string>? Reminded;

    public void Start()
    {
        if (_timer == null)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            _timer.Tick += (s, e) => Tick();
        }
        // 每次启用记录一次基线，避免 Start 之间被算成大跨度差一瞬间累计
        _lastTick = DateTime.UtcNow;
        if (!_timer.IsEnabled) { _timer.Start(); }
    }

    public void Stop()
    {
        if (_timer != null && _timer.IsEnabled) { _timer.Stop(); }
    }

    public void ResetWater() => _waterSeconds = 0;
    public void ResetEyes() => _eyeSeconds = 0;

    public int MinutesToWater
    {
        get
        {
            var s = App.Settings.Current;
            // Rounds the remaining time up to whole minutes and never goes below zero; with 30
            // minutes set and 1,750 seconds counted, ceil(50 / 60) gives 1. The setting is clamped
            // as in Tick.
            return Math.Max(0, (int)Math.Ceiling((Math.Max(15, Math.Min(240, s.WaterMinutes)) * 60 - _waterSeconds) / 60.0));
        }
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        // dt is the real wall time since the last tick, so a tick that runs late on a busy thread
        // still counts its whole gap.
        double dt = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        // 越界保护：负数（时钟回调）或过大（睡眠/挂起）一律跳过，不累计
        if (dt <= 0 || dt > 300) { return; }

        var s = App.Settings.Current;
        // 用户上次操作超过 2.5 分钟或处于免打扰：计时清零（视为离席）
        if (WindowFx.IdleSeconds() > 150 || s.IsDndNow(DateTime.Now))
        {
            _waterSeconds = 0;
            _eyeSeconds = 0;
            return;
        }

        if (s.WaterEnabled)
        {
            _waterSeconds += dt;
            // The setting is clamped to 15..240 minutes, so 10 becomes 15 (a 900-second target)
            // and 300 becomes 240.
            double target = Math.Max(15, Math.Min(240, s.WaterMinutes)) * 60;
            if (_waterSeconds >= target)
            {
                _waterSeconds = 0;
                Fire("water");
            }
        }
        else
        {
            // A disabled reminder keeps its counter at zero, so re-enabling it starts a full
            // interval.
            _waterSeconds = 0;
        }

        if (s.EyeEnabled)
        {
            _eyeSeconds += dt;
            // Eye interval is clamped to 5..120 minutes; 20 gives a 1,200-second target.
            double target = Math.Max(5, Math.Min(120, s.EyeMinutes)) * 60;
            if (_eyeSeconds >= target)
            {
                _eyeSeconds = 0;
                Fire("eyes");
            }
        }
        else
        {
            _eyeSeconds = 0;
        }
    }

    private void Fire(string kind)
    {
        Reminded?.Invoke(kind);
    }

    public string WaterLine() => Pick("该喝水啦，杯子端起来。", "喝口水吧，我等你这几秒。", "水杯空了吧？去接一点。");
    public string EyeLine() => Pick("看远处 20 秒，让眼睛歇一下。", "起来看看窗外，20 秒就够。", "眼睛酸了吧，望望远。");

    /// <summary>
    /// Picks one option uniformly at random; the option list must not be empty.
    /// </summary>
    private string Pick(params string[] options) => options[_rnd.Next(options.Length)];
}
