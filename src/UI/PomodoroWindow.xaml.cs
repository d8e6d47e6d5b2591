/*
 * Shows and drives a focus timer that belongs to a PomodoroService: buttons call the service, and
 * the service's Changed event, like Bus.SettingsChanged, triggers a full Refresh. Refresh rebuilds
 * every piece of displayed state from the service: phase, remaining time, progress ring, button
 * labels, today's and total counts, and the five most recent records. Both subscriptions are
 * removed when the window closes, so the longer-lived events keep no reference to a closed window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using GuluPet.Core;
using GuluPet.Focus;

namespace GuluPet.UI
{
    public partial class PomodoroWindow : Window
    {
        private const double RingDiameter = 198;
        private const double RingThickness = 12;
        /// <summary>
        /// 198 − 12 = 186: the arc box sits inside the Path's 6-unit margin, so the arc runs along
        /// the centre line of the background ellipse's 12-unit stroke.
        /// </summary>
        private const double RingArcBox = RingDiameter - RingThickness;

        private readonly PomodoroService _service;

        public class RecentRow
        {
            public string Time { get; set; }
            public string Text { get; set; }
            public Brush DotBrush { get; set; }
        }

        public PomodoroWindow(PomodoroService service)
        {
            // A null service is replaced by a new one, so every later member can use _service
            // without a null check.
            _service = service ?? new PomodoroService();
            InitializeComponent();
            Chrome.SetupFloating(this);
            _service.Changed += OnServiceChanged;
            Bus.SettingsChanged += OnServiceChanged;
            // The first Refresh runs on Loaded; change events before that are ignored by
            // OnServiceChanged.
            Loaded += (s, e) => { Chrome.PlaceNearPet(this); Refresh(); };
            Closed += (s, e) =>
            {
                _service.Changed -= OnServiceChanged;
                Bus.SettingsChanged -= OnServiceChanged;
            };
        }

        private void OnServiceChanged()
        {
            if (!IsLoaded) return;
            // Events raised off the UI thread are queued to the dispatcher rather than touching
            // controls directly.
            if (Dispatcher.CheckAccess()) { Refresh(); return; }
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            if (_service == null) return;
            SubText.Text = BuildSubtitle();
            PhaseText.Text = PhaseName(_service.Phase);
            TimeText.Text = FormatRemaining(_service.Remaining);
            UpdateRing(_service.Progress);

            // The checks run in this order: idle, paused, running. A phase that is set but neither
            // running nor paused offers to start focus or a break, and Primary_Click then calls
            // Resume for it.
            if (_service.Phase == PomodoroPhase.Idle) PrimaryButton.Content = "开始专注";
            else if (_service.IsPaused) PrimaryButton.Content = "继续";
            else if (_service.IsRunning) PrimaryButton.Content = "暂停";
            else PrimaryButton.Content = _service.Phase == PomodoroPhase.Focus ? "开始专注" : "开始休息";

            var active = _service.Phase != PomodoroPhase.Idle;
            SkipButton.IsEnabled = active;
            EndButton.IsEnabled = active;

            TodayCountText.Text = _service.CompletedToday.ToString();
            TodayMinutesText.Text = _service.FocusMinutesToday.ToString();
            TotalCountText.Text = _service.CompletedTotal.ToString();
            WeekText.Text = "本周 " + _service.FocusMinutesWeek + " 分钟";

            RefreshRecords();
            // Called after every text and the recent list have been assigned.
            I18n.Refresh(this);
        }

        private void RefreshRecords()
        {
            var recent = new List<RecentRow>();
            foreach (var row in _service.RecentRecords)
            {
                // Takes the first five records in the order RecentRecords yields them.
                if (recent.Count >= 5) break;
                // Only a kind of "break", compared case-insensitively, counts as rest; any other
                // kind is shown as focus.
                var isBreak = string.Equals(row.Kind, "break", StringComparison.OrdinalIgnoreCase);
                var label = isBreak ? "休息" : "专注";
                var text = row.Minutes > 0 ? label + " " + row.Minutes + " 分钟" : label;
                if (!row.Completed) text += "（未完成）";
                recent.Add(new RecentRow
                {
                    Time = row.AtLocal.ToString("HH:mm"),
                    Text = text,
                    DotBrush = !row.Completed
                        ? (Brush)FindResource("TextFaint")
                        : (isBreak ? (Brush)FindResource("Mint") : (Brush)FindResource("Accent"))
                });
            }

            RecentList.ItemsSource = recent;
            RecentList.Visibility = recent.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            EmptyRecent.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string BuildSubtitle()
        {
            var s = App.Settings == null ? null : App.Settings.Current;
            // Missing settings and values below 1 fall back to 25, 5 and 15 minutes, with a long
            // break every 4 rounds.
            int focus = s == null ? 25 : s.FocusMinutes;
            int shortBreak = s == null ? 5 : s.ShortBreakMinutes;
            int longBreak = s == null ? 15 : s.LongBreakMinutes;
            int every = s == null ? 4 : s.LongBreakEvery;
            if (focus < 1) focus = 25;
            if (shortBreak < 1) shortBreak = 5;
            if (longBreak < 1) longBreak = 15;
            if (every < 1) every = 4;
            // Arguments are passed as focus, short break, rounds, long break to match the
            // placeholder order {0}–{3} in the template.
            return string.Format(I18n.Translate("专注 {0} 分钟，休息 {1} 分钟，每 {2} 轮长休 {3} 分钟"),
                focus, shortBreak, every, longBreak);
        }

        private static string PhaseName(PomodoroPhase phase)
        {
            switch (phase)
            {
                case PomodoroPhase.Focus: return "专注";
                case PomodoroPhase.ShortBreak: return "短休";
                case PomodoroPhase.LongBreak: return "长休";
                default: return "未开始";
            }
        }

        private static string FormatRemaining(TimeSpan value)
        {
            if (value < TimeSpan.Zero) value = TimeSpan.Zero;
            // Rounds up, so 59.2 s shows 01:00 and 0.4 s shows 00:01. Minutes are not capped at
            // 59: 90 minutes shows 90:00.
            var seconds = (int)Math.Ceiling(value.TotalSeconds);
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        private void UpdateRing(double progress)
        {
            // Near-zero progress draws no arc at all, leaving only the background ring.
            if (progress <= 0.0005) { RingArc.Data = Geometry.Empty; return; }
            double radius = RingArcBox / 2;
            double center = RingArcBox / 2;
            // Capped just below a full turn because an ArcSegment whose end equals its start draws
            // nothing. The arc starts at the top and runs clockwise: progress 0.25 gives 90°,
            // ending at (186, 93); 0.75 gives 270°, ending at (0, 93), with the large-arc flag set
            // since the angle exceeds 180.
            double angle = Math.Min(progress, 0.9999) * 360;
            double rad = angle * Math.PI / 180;
            var start = new Point(center, center - radius);
            var end = new Point(center + radius * Math.Sin(rad), center - radius * Math.Cos(rad));
            var figure = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, angle > 180, SweepDirection.Clockwise, true));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            // The geometry is frozen before being assigned, so it can no longer be changed.
            geometry.Freeze();
            RingArc.Data = geometry;
        }

        // ---------- 操作 ----------
        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            // Idle starts a session, running pauses, and every other state resumes.
            if (_service.Phase == PomodoroPhase.Idle) { _service.Start(); return; }
            if (_service.IsRunning) { _service.Pause(); return; }
            _service.Resume();
        }
        private void Skip_Click(object sender, RoutedEventArgs e) => _service.Skip();
        private void End_Click(object sender, RoutedEventArgs e) => _service.Stop();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private void Header_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } } }
    }
}
