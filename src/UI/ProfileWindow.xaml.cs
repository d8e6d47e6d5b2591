/*
 * Shows a read-only profile card for the pet. Refresh runs once on Loaded and copies the current
 * pet state and settings into the text fields and face image. The three bars are sized as a
 * fraction of their parent track's ActualWidth, which is zero before layout, so UpdateBars also
 * runs on every size change. Nothing refreshes afterwards, so the card reflects the state at the
 * moment it loaded.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GuluPet.Core;
using GuluPet.Pet;

namespace GuluPet.UI
{
    public partial class ProfileWindow : Window
    {
        public ProfileWindow()
        {
            InitializeComponent();
            Chrome.SetupFloating(this);
            Loaded += (s, e) => { Chrome.PlaceNearPet(this); Refresh(); };
            SizeChanged += (s, e) => UpdateBars();
        }

        private void Refresh()
        {
            PetState ps = App.PetState.Current;
            var settings = App.Settings.Current;

            NameText.Text = settings.PetName;
            LevelText.Text = "Lv." + ps.Level;
            DaysText.Text = "共同生活 " + ps.SharedDays + " 天";
            MoodText.Text = "心情：" + EmotionText(ps.Emotion) + "　·　" + SkinName(settings.SkinId);

            TouchText.Text = ps.TotalTouches.ToString();
            FeedText.Text = ps.TotalFeeds.ToString();
            OrganizeText.Text = ps.TotalFilesOrganized.ToString();

            // The casts truncate rather than round, so a satiety of 79.9 shows as 79.
            SatietyValue.Text = ((int)ps.Satiety).ToString();
            MoodValue.Text = ((int)ps.Mood).ToString();
            SinceText.Text = $"相遇于 {I18n.FormatDate(ps.FirstMetUtc.ToLocalTime(), "yyyy年M月d日")}　·　好感度累计 {(int)ps.Affection}";

            BitmapSource face = Chrome.FaceImage(94);
            if (face != null) FaceImage.Source = face;

            UpdateBars();
            I18n.Refresh(this);
        }

        private void UpdateBars()
        {
            PetState ps = App.PetState.Current;
            // The label shows affection within the current level out of 50 and adds the max-level
            // tag from level 20 up, while the bar width comes separately from LevelProgress.
            AffectionText.Text = ((int)ps.AffectionIntoLevel) + " / 50" + (ps.Level >= 20 ? "（满级）" : "");
            SetBar(AffectionBar, ps.LevelProgress);
            // Satiety and mood are read on a 0–100 scale; for example, satiety 65 gives a ratio of
            // 0.65, which is 195 px on a 300 px track.
            SetBar(SatietyBar, ps.Satiety / 100.0);
            SetBar(MoodBar, ps.Mood / 100.0);
        }

        private static void SetBar(System.Windows.FrameworkElement bar, double ratio)
        {
            if (bar == null) return;
            var track = bar.Parent as System.Windows.FrameworkElement;
            if (track == null) return;
            // Clamping stops out-of-range stats from overflowing the track, so a ratio of 1.3
            // becomes 1.
            if (ratio < 0) ratio = 0; if (ratio > 1) ratio = 1;
            bar.Width = Math.Max(0, track.ActualWidth * ratio);
        }

        private static string EmotionText(Emotion e)
        {
            return e == Emotion.Happy ? "开心" : (e == Emotion.Sad ? "有点低落" : "平静");
        }

        private static string SkinName(string id)
        {
            Skin s = SkinLibrary.Get(id);
            // Falls back to the raw skin id when the library has no entry for it.
            return s != null ? s.Name : id;
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws if the left button is no longer down, and the empty catch
                // swallows that.
                try { DragMove(); } catch { }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        private void OpenData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The root path is quoted so explorer receives it as one argument even when it
                // contains spaces; a failed launch is only logged.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + AppPaths.Root + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("打开数据目录失败: " + ex.Message); }
        }
    }
}
