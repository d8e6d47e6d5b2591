/*
 * Reminder window shown when an alarm fires. The constructor builds the label, time and snooze
 * text from the alarm, and each button raises its event and then closes the window. _decided
 * ensures exactly one of Acknowledged or Snoozed fires per window, because any other close counts
 * as acknowledgement.
 */
using System;
using System.ComponentModel;
using System.Windows;
using GuluPet.Core;
using GuluPet.Pet;

namespace GuluPet.UI
{
    /// <summary>闹钟触发时出现：「知道了」关闭闹钟；「贪睡」稍后再响。</summary>
    public partial class ReminderWindow : Window
    {
        private readonly Alarm _alarm;
        private bool _decided;

        public event Action Acknowledged;
        public event Action Snoozed;

        public ReminderWindow(Alarm alarm, int snoozeMinutes)
        {
            InitializeComponent();
            _alarm = alarm;
            Chrome.SetupFloating(this);
            Loaded += (s, e) => Chrome.PlaceNearPet(this);

            LabelText.Text = string.IsNullOrWhiteSpace(alarm.Label) ? "闹钟" : alarm.Label;
            // A one-off alarm shows its local date and time, while a repeating one shows only the
            // zero-padded hour and minute, so 7 and 5 give 07:05.
            string time = alarm.Kind == AlarmKind.Once
                ? I18n.FormatDate(alarm.OnceAtLocal, "M月d日 HH:mm") : alarm.Hour.ToString("00") + ":" + alarm.Minute.ToString("00");
            // SnoozeCount counts earlier snoozes, so after one snooze this line reads as the
            // second reminder.
            if (alarm.SnoozeCount > 0) time += " · 第 " + (alarm.SnoozeCount + 1) + " 次提醒";
            TimeText.Text = time;

            string petName = App.Settings.Current.PetName;
            BodyText.Text = "到点啦！" + petName + "在这里等你，处理完记得点一下「知道了」。";
            SnoozeButton.Content = "贪睡 " + snoozeMinutes + " 分钟";

            // The flag is set before Close so that OnClosing does not also raise Acknowledged.
            SnoozeButton.Click += (s, e) => { _decided = true; if (Snoozed != null) Snoozed(); Close(); };
            AckButton.Click += (s, e) => { _decided = true; if (Acknowledged != null) Acknowledged(); Close(); };

            // 显示宠物的小头像
            System.Windows.Media.Imaging.BitmapSource face = Chrome.FaceImage(46);
            if (face != null) FaceImage.Source = face;
        }

        public Alarm Alarm { get { return _alarm; } }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!_decided)
            {
                _decided = true;
                if (Acknowledged != null) Acknowledged();   // 任意关闭都等同于确认
            }
        }
    }
}
