/*
 * Shows a planned desktop tidy-up before anything is moved. The constructor turns each planned
 * move into a list row and fills the summary, per-category counts and target folder from the plan
 * it is given. Only Confirm_Click executes that same stored plan through App.Organizer and then
 * closes with a true dialog result; the close and cancel buttons return false without touching any
 * file.
 */
using System.Collections.Generic;
using System.Windows;
using GuluPet.Core;
using GuluPet.Files;
using GuluPet.Interop;

namespace GuluPet.UI
{
    /// <summary>整理预览：一键整理时可选地展示"将要做什么"，确认后才真正移动。</summary>
    public partial class OrganizePreviewWindow : Window
    {
        /// <summary>
        /// Stays null until the user confirms, and also stays null when executing the plan throws,
        /// because the exception is only logged and the dialog still closes with true.
        /// </summary>
        public OrganizeBatch Result { get; private set; }

        private readonly OrganizerService.Plan _plan;
        public class Row { public string Name { get; set; } public string From { get; set; } public string Category { get; set; } }

        public OrganizePreviewWindow(OrganizerService.Plan plan)
        {
            InitializeComponent();
            _plan = plan;
            Chrome.SetupFloating(this);
            Topmost = true;
            Loaded += (s, e) => Chrome.CenterOnPrimary(this);

            var rows = new List<Row>();
            foreach (var m in plan.Moves)
                rows.Add(new Row { Name = System.IO.Path.GetFileName(m.From), From = Shorten(m.From), Category = m.Category });
            MoveList.ItemsSource = rows;

            var cats = new List<string>();
            foreach (var kv in plan.ByCategory) cats.Add(kv.Key + " " + kv.Value);
            // An empty plan disables the confirm button, so Confirm_Click cannot be reached with
            // zero moves.
            if (plan.Moves.Count == 0)
            {
                SummaryText.Text = "桌面已经很整洁了，没有需要整理的文件。";
                CategoryText.Text = "—";
                ConfirmButton.IsEnabled = false;
                ConfirmButton.Content = "没有可整理的文件";
            }
            else
            {
                SummaryText.Text = "共 " + plan.Moves.Count + " 个文件 · " + WindowFx.HumanSize(plan.TotalBytes) +
                                   (plan.Skipped > 0 ? " · 跳过 " + plan.Skipped + " 个受保护项" : "");
                CategoryText.Text = string.Join("\u3000", cats);
            }
            TargetText.Text = "目标目录：" + plan.TargetRoot;
        }

        /// <summary>
        /// The row shows the containing folder rather than the full path; the full path is returned
        /// only when extracting the folder throws.
        /// </summary>
        private static string Shorten(string path)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                // Keeps only the tail of long folders: a 60-character directory becomes an
                // ellipsis plus its last 44 characters, 45 characters in all.
                if (dir != null && dir.Length > 46) dir = "…" + dir.Substring(dir.Length - 44);
                return dir;
            }
            catch { return path; }
        }

        private void Header_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } } }

        private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            try { Result = App.Organizer.Execute(_plan); }
            catch (System.Exception ex) { Log.Error("执行整理失败", ex); }
            DialogResult = true;
            Close();
        }
    }
}
