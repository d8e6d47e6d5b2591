/*
 * Shows what the stash service holds as cards: name, size, age and a mark once an entry has sat
 * for seven days. Each card can open the stored item, put it back where it came from or send it
 * to the recycle bin; the header opens the stash folder or clears everything. The list is rebuilt
 * on load and on every stash-changed event, which can arrive from a worker thread, so the window
 * hands it to its own dispatcher. Results of each action go to the hint line at the bottom.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GuluPet.Core;

namespace GuluPet.UI;

public partial class StashPanelWindow : Window
{
    /// <summary>
    /// Subscribes to the stash-changed event here and detaches it on Closed, so a closed window is
    /// not redrawn or kept referenced by the event.
    /// </summary>
    public StashPanelWindow()
    {
        InitializeComponent();
        Chrome.SetupFloating(this);

        // Placement and the first rebuild wait for Loaded; later rebuilds come only from stash
        // changes or from Open finding a stale entry.
        Loaded += (_, _) => { Chrome.PlaceNearPet(this); Render(); };
        Bus.StashChanged += OnStashChanged;
        Closed += (_, _) => Bus.StashChanged -= OnStashChanged;
    }

    /// <summary>拖文件到宠物身上时，收纳在后台线程完成，事件也从那里发出，所以切回界面线程再重画。</summary>
    private void OnStashChanged() => Dispatcher.BeginInvoke(new Action(Refresh));

    /// <summary>
    /// Swallows any error from a rebuild, so a failure inside a dispatcher callback or a button
    /// handler does not escape.
    /// </summary>
    private void Refresh()
    {
        try { Render(); } catch { /* ignore */ }
    }

    /// <summary>
    /// Clears the panel and rebuilds every card from the service's current entries, so nothing is
    /// patched in place.
    /// </summary>
    private void Render()
    {
        // 先把盘上已经不在的条目清掉，列表里只留找得到的。
        App.Stash.PurgeMissing();
        ListPanel.Children.Clear();
        var items = App.Stash.Entries;
        // The count is read after the purge, so with three entries left the subtitle reads 收着 3 项
        // and leaves out anything already gone from disk.
        SubText.Text = items.Count == 0 ? "箱子是空的。" : $"收着 {items.Count} 项，放满 7 天的会标出来。";

        if (items.Count == 0)
            ListPanel.Children.Add(Note("把文件拖到我身上，我就先帮你收着。"));

        // Each card is a four-column grid: the info stack takes the remaining width, and the open,
        // put-back and delete buttons sit in columns 1 to 3.
        foreach (var it in items)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = it.DisplayName, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (System.Windows.Media.Brush)FindResource("Text"),
            });
            // An age of 0 reads 今天收的; an entry stashed three days ago reads 3 天前收的.
            info.Children.Add(new TextBlock
            {
                Text = it.SizeText + " · " + (it.AgeDays == 0 ? "今天收的" : it.AgeDays + " 天前收的"),
                FontSize = 10.5, Margin = new Thickness(0, 3, 0, 0),
                Foreground = (System.Windows.Media.Brush)FindResource("TextFaint"),
            });
            // Expired entries get a third line in the danger colour under the size line.
            if (it.IsExpired)
            {
                info.Children.Add(new TextBlock
                {
                    Text = "已放满 7 天，记得处理一下", FontSize = 10.5, Margin = new Thickness(0, 2, 0, 0),
                    Foreground = (System.Windows.Media.Brush)FindResource("Danger"),
                });
            }
            row.Children.Add(info);

            var openBtn = new Button { Style = (Style)FindResource("GhostBtn"), Content = "打开", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Each handler captures its own entry from the loop, so the button acts on the card it
            // sits in.
            openBtn.Click += (_, _) => Open(it);
            Grid.SetColumn(openBtn, 1);
            row.Children.Add(openBtn);

            var restoreBtn = new Button { Style = (Style)FindResource("GhostBtn"), Content = "放回", Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            restoreBtn.Click += (_, _) =>
            {
                // 成功或文件已不在时，服务会发出变更事件，列表随之重画。
                App.Stash.Restore(it, out var msg);
                // The hint shows whatever message Restore returned, whether it succeeded or not.
                HintText.Text = msg;
            };
            Grid.SetColumn(restoreBtn, 2);
            row.Children.Add(restoreBtn);

            var delBtn = new Button { Style = (Style)FindResource("IconBtn"), Content = new System.Windows.Shapes.Path { Data = (System.Windows.Media.Geometry)FindResource("IcoTrash"), Fill = (System.Windows.Media.Brush)FindResource("TextFaint"), Stretch = System.Windows.Media.Stretch.Uniform, Width = 11, Height = 11 }, ToolTip = "删除这项", Margin = new Thickness(2, 0, 0, 0) };
            delBtn.Click += (_, _) =>
            {
                // Cancelling the dialog leaves the entry and the hint unchanged.
                if (!ConfirmWindow.Ask("删除这项", "「" + it.DisplayName + "」会移入回收站。", "删除", true)) return;
                // On success a fixed text is shown; otherwise the service's own message explains
                // the failure.
                HintText.Text = App.Stash.Delete(it, true, out var msg) ? "已移入回收站。" : msg;
            };
            Grid.SetColumn(delBtn, 3);
            row.Children.Add(delBtn);

            var card = new Border { Background = (System.Windows.Media.Brush)FindResource("BgSoft"), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 6, 8), Margin = new Thickness(0, 0, 0, 6), Child = row };
            ListPanel.Children.Add(card);
        }
        // Runs after all cards are built, so the controls created above are included.
        I18n.Refresh(this);
    }

    private void Open(StashEntry it)
    {
        // A null path or one that is neither a file nor a folder counts as gone.
        var path = App.Stash.PathOf(it);
        if (path == null || (!File.Exists(path) && !Directory.Exists(path)))
        {
            HintText.Text = "文件已不在文件箱里了。";
            // Rebuilding runs PurgeMissing, which removes the stale card right away.
            Refresh();
            return;
        }
        // 交给系统默认程序打开；文件夹会在资源管理器里打开。
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { HintText.Text = "打不开：" + ex.Message; }
    }

    /// <summary>
    /// Builds the centred placeholder shown when the stash is empty.
    /// </summary>
    private FrameworkElement Note(string text)
        => new TextBlock
        {
            Text = text, FontSize = 12.5, Foreground = (System.Windows.Media.Brush)FindResource("TextFaint"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 20, 4, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => App.OpenFolder(AppPaths.StashDir);

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The count is taken before clearing so the result can be compared with it afterwards.
        int total = App.Stash.Count;
        // An empty stash returns at once without showing the confirm dialog.
        if (total == 0) return;
        if (!ConfirmWindow.Ask("清空文件箱", "箱里的 " + total + " 项会全部移入回收站。", "清空", true)) return;
        // With five entries of which three could be moved, n is 3 and the hint reports 3 cleared
        // and 2 left.
        int n = App.Stash.ClearAll();
        // 没能移入回收站的项仍留在箱里，照实说。
        HintText.Text = n == total ? "已清空，东西都在回收站里。" : "清掉了 " + n + " 项，还有 " + (total - n) + " 项没能移走。";
    }

    /// <summary>
    /// DragMove only works while the left button is held, and any error it throws is ignored.
    /// </summary>
    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) { try { DragMove(); } catch { /* ignore */ } } }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
