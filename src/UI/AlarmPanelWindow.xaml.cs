/*
 * Backs the alarm panel, which lists the reminders held by the shared App.Alarms service and edits
 * one alarm at a time in the form below the list. RefreshList rebuilds every row and the header
 * texts from that service. It runs on load, after each toggle, delete or save, and whenever an
 * alarm triggers. Picking a row loads that alarm into the editor through _editing, and Save either
 * changes it in place or adds a new alarm. Missed alarms are shown until the window closes, and
 * closing acknowledges them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GuluPet.Core;

namespace GuluPet.UI
{
    public partial class AlarmPanelWindow : Window
    {
        /// <summary>
        /// Row view model for the list template: Alarm feeds the buttons' Tag, and the other
        /// properties are precomputed display values.
        /// </summary>
        public class AlarmRow
        {
            public Alarm Alarm { get; set; } = null!;
            public string Title { get; set; } = "";
            public string Schedule { get; set; } = "";
            public Visibility EnabledVisibility { get; set; }
            public Brush ToggleBrush { get; set; } = null!;
        }

        /// <summary>
        /// Alarm being edited, or null while the form creates a new alarm; Save_Click relies on
        /// this to choose between adding and marking a change.
        /// </summary>
        private Alarm? _editing;
        private readonly List<CheckBox> _dayBoxes = new();

        public AlarmPanelWindow()
        {
            InitializeComponent();
            Chrome.SetupFloating(this);
            // One chip per weekday, Monday to Sunday, tagged 1..7; these tags are the day numbers
            // stored in Alarm.Days.
            for (int i = 0; i < 7; i++)
            {
                var cb = new CheckBox
                {
                    Style = (Style)FindResource("ChipCheck"),
                    Content = "一二三四五六日".Substring(i, 1),
                    Tag = i + 1,
                    Margin = new Thickness(0, 0, 5, 5)
                };
                DayPanel.Children.Add(cb);
                _dayBoxes.Add(cb);
            }
            // These two handlers switch between the date section and the weekday section as the
            // kind radio changes.
            WeeklyRadio.Checked += (s, e) => { WeeklySection.Visibility = Visibility.Visible; OnceSection.Visibility = Visibility.Collapsed; };
            OnceRadio.Checked += (s, e) => { WeeklySection.Visibility = Visibility.Collapsed; OnceSection.Visibility = Visibility.Visible; };
            Loaded += (s, e) =>
            {
                Chrome.PlaceNearPet(this);
                RefreshList();
                ResetEditor();
            };
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
            // App.Alarms outlives the window, so the handler is removed on Closed; otherwise a
            // closed window would keep refreshing.
            App.Alarms.Triggered += OnAlarmTriggered;
            Closed += (s, e) =>
            {
                App.Alarms.Triggered -= OnAlarmTriggered;
                // Closing acknowledges every missed alarm shown, with reschedule, and clears the
                // pending list only when there was at least one.
                AckPendingMissed();
            };
        }

        private void OnAlarmTriggered(Alarm a)
        {
            RefreshList();
        }

        private void RefreshList()
        {
            var rows = new List<AlarmRow>();
            // Missed alarms go first with a "missed" suffix, no enabled dot and a faint toggle;
            // the second loop skips them by Id so no alarm appears twice.
            var pending = App.Alarms.PendingMissed;
            foreach (var a in pending)
            {
                rows.Add(new AlarmRow
                {
                    Alarm = a,
                    Title = (string.IsNullOrWhiteSpace(a.Label) ? "闹钟" : a.Label) + "（已错过）",
                    Schedule = a.DescribeSchedule(),
                    EnabledVisibility = Visibility.Collapsed,
                    ToggleBrush = (Brush)FindResource("TextFaint")
                });
            }
            foreach (var a in App.Alarms.Alarms)
            {
                if (pending.Any(x => x.Id == a.Id)) continue;
                rows.Add(new AlarmRow
                {
                    Alarm = a,
                    Title = string.IsNullOrWhiteSpace(a.Label) ? "闹钟" : a.Label,
                    Schedule = a.DescribeSchedule(),
                    EnabledVisibility = a.Enabled ? Visibility.Visible : Visibility.Collapsed,
                    ToggleBrush = a.Enabled ? (Brush)FindResource("Mint") : (Brush)FindResource("TextFaint")
                });
            }
            // A fresh List is assigned every time because a plain List raises no change
            // notifications.
            AlarmList.ItemsSource = rows;
            EmptyHint.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var next = App.Alarms.NextUpcoming();
            NextText.Text = next.HasValue ? I18n.FormatDate(next.Value, "M月d日 HH:mm") : "暂无开启的闹钟";
            // For example, two enabled, sound off and one missed gives "2 个闹钟已开启 · 声音默认关闭 · 1
            // 个已错过".
            SubText.Text = App.Alarms.EnabledCount + " 个闹钟已开启 · 声音" + (App.Settings.Current.AlarmSound ? "已开启" : "默认关闭")
                + (pending.Count > 0 ? " · " + pending.Count + " 个已错过" : "");
            SoundHint.Text = App.Settings.Current.SleepWake
                ? "睡眠唤醒已开启：电脑睡眠时也会尝试按时提醒（需系统允许唤醒定时器）。"
                : "提醒声音默认关闭，可在「设置 · 提醒」中开启；睡眠唤醒同样在设置中开启。";
            I18n.Refresh(this);
        }

        private void AckPendingMissed()
        {
            bool any = false;
            // Each pending alarm is acknowledged; the flag prevents clearing an already empty
            // list.
            foreach (var a in App.Alarms.PendingMissed.ToList()) { App.Alarms.AckMissed(a, reschedule: true); any = true; }
            if (any) App.Alarms.ClearPendingMissed();
        }

        private void AlarmList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // ResetEditor sets SelectedItem to null, which raises this event with no row; that
            // case returns here.
            if (AlarmList.SelectedItem is not AlarmRow row) return;
            LoadEditor(row.Alarm);
        }

        private void ToggleAlarm_Click(object? sender, RoutedEventArgs e)
        {
            // The button's Tag is bound to the row's Alarm, so the click acts on that alarm
            // without needing a list selection.
            if (sender is Button b && b.Tag is Alarm a)
            {
                App.Alarms.Toggle(a);
                RefreshList();
                App.RefreshSleepWake();
            }
        }

        private void DeleteAlarm_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is Alarm a)
            {
                App.Alarms.Delete(a);
                // If the deleted alarm is open in the editor, the form is reset so a later Save
                // cannot mark a deleted alarm as changed.
                if (_editing != null && _editing.Id == a.Id) ResetEditor();
                RefreshList();
                App.RefreshSleepWake();
            }
        }

        private void ResetEditor()
        {
            _editing = null;
            EditorTitle.Text = "新建闹钟";
            LabelBox.Text = I18n.Translate("提醒");
            OnceRadio.IsChecked = true;
            // The default is 30 minutes from now, and the date follows it: at 23:50 the form shows
            // tomorrow at 00:20.
            var t = DateTime.Now.AddMinutes(30);
            DateBox.Text = t.ToString("yyyy-MM-dd");
            HourBox.Text = t.Hour.ToString("00");
            MinuteBox.Text = t.Minute.ToString("00");
            foreach (var cb in _dayBoxes) cb.IsChecked = false;
            // DayOfWeek counts Sunday as 0. Shifting it gives Monday=1 … Sunday=7 to match the
            // chip tags, e.g. Sunday: (0+6)%7+1 = 7.
            int today = ((int)DateTime.Now.DayOfWeek + 6) % 7 + 1;
            foreach (var cb in _dayBoxes)
            {
                if ((int)cb.Tag == today) cb.IsChecked = true;
            }
            SaveButton.Content = "保存闹钟";
            CancelEditButton.Visibility = Visibility.Collapsed;
            ErrorText.Visibility = Visibility.Collapsed;
            AlarmList.SelectedItem = null;
        }

        private void LoadEditor(Alarm a)
        {
            _editing = a;
            EditorTitle.Text = "编辑闹钟";
            LabelBox.Text = a.Label;
            // Only the fields of the alarm's kind are filled; the other section keeps its earlier
            // values, which stay hidden.
            if (a.Kind == AlarmKind.Once)
            {
                OnceRadio.IsChecked = true;
                DateBox.Text = a.OnceAtLocal.ToString("yyyy-MM-dd");
                HourBox.Text = a.OnceAtLocal.Hour.ToString("00");
                MinuteBox.Text = a.OnceAtLocal.Minute.ToString("00");
            }
            else
            {
                WeeklyRadio.IsChecked = true;
                HourBox.Text = a.Hour.ToString("00");
                MinuteBox.Text = a.Minute.ToString("00");
                foreach (var cb in _dayBoxes)
                    cb.IsChecked = a.Days.Contains((int)cb.Tag);
            }
            SaveButton.Content = "保存修改";
            CancelEditButton.Visibility = Visibility.Visible;
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private void CancelEdit_Click(object? sender, RoutedEventArgs e) => ResetEditor();

        private void Save_Click(object? sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            // An empty name falls back to the default label, and hour and minute must parse within
            // 0-23 and 0-59 before anything else is checked.
            string label = (LabelBox.Text ?? "").Trim();
            if (label.Length == 0) label = "提醒";
            if (!int.TryParse(HourBox.Text, out int hour) || hour < 0 || hour > 23)
            { ShowError("时间格式不正确，小时应为 0-23。"); return; }
            if (!int.TryParse(MinuteBox.Text, out int minute) || minute < 0 || minute > 59)
            { ShowError("时间格式不正确，分钟应为 0-59。"); return; }

            // When editing, target is the same object as _editing, so the assignments below change
            // the stored alarm directly.
            Alarm target = _editing ?? new Alarm();

            if (OnceRadio.IsChecked == true)
            {
                DateTime d;
                // The fixed formats are tried with the invariant culture first, then a
                // culture-dependent TryParse. "M月d日" carries no year, so the parsed date falls in
                // the current year.
                if (!DateTime.TryParseExact((DateBox.Text ?? "").Trim(), new[] { "yyyy-MM-dd", "yyyy/MM/dd", "M月d日" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                {
                    if (!DateTime.TryParse((DateBox.Text ?? "").Trim(), out d))
                    { ShowError("日期格式不正确，示例：2026-12-05。"); return; }
                }
                // E.g. 2026-12-05 with 07:30 gives 2026-12-05 07:30; a time that is not later than
                // now is rejected.
                var at = d.Date.AddHours(hour).AddMinutes(minute);
                if (at <= DateTime.Now)
                { ShowError("这个时间已经过去了，请选择一个未来的时间。"); return; }
                target.Kind = AlarmKind.Once;
                target.OnceAtLocal = at;
            }
            else
            {
                var days = new List<int>();
                foreach (var cb in _dayBoxes)
                    if (cb.IsChecked == true) days.Add((int)cb.Tag);
                if (days.Count == 0) { ShowError("至少选择一天。"); return; }
                // Days are stored in ascending order, e.g. checking Sunday then Monday stores [1,
                // 7].
                days.Sort();
                target.Kind = AlarmKind.Weekly;
                target.Days = days;
                target.Hour = hour;
                target.Minute = minute;
            }
            target.Label = label;
            // Saving always re-enables the alarm, drops any snooze state and restarts its schedule
            // from now, so an earlier slot is neither fired nor reported as missed.
            target.Enabled = true;
            target.CreatedUtc = DateTime.UtcNow;
            target.SnoozeUntilLocal = null;
            target.SnoozeCount = 0;
            // A new alarm is added to the service; an edited one is already changed in place, so
            // the service is only told that something changed.
            if (_editing == null) App.Alarms.Add(target);
            else App.Alarms.MarkChanged();

            // The editor is reset before RefreshList so the rebuilt list starts with no selection
            // and the form is ready for a new alarm.
            ResetEditor();
            RefreshList();
            App.RefreshSleepWake();
            if (App.Pet != null && App.Settings.Current.ShowBubbles)
                App.Pet.Say("闹钟已设好：" + target.DescribeSchedule(), 3000);
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void Kind_Changed(object? sender, RoutedEventArgs e) { }
        private void Header_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not actually down, so the exception is
            // swallowed.
            if (e.LeftButton == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
        }
        private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
