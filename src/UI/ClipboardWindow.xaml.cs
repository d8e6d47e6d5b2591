/*
 * Shows the clipboard service's items as cards, rebuilding the whole list on every Changed event.
 * The window subscribes in its constructor and unsubscribes when closed, so a closed window is no
 * longer rebuilt. The per-row copy button writes to the system clipboard. Delete and the header's
 * Clear call into the service, and the list only changes again when the service raises Changed.
 * The header can be dragged to move the panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GuluPet.ClipboardHistory;
using GuluPet.Core;

namespace GuluPet.UI;

public partial class ClipboardWindow : Window
{
    /// <summary>
    /// The service is passed in and shared. The window only reads its items, calls Remove and
    /// Clear, and listens to Changed.
    /// </summary>
    private readonly ClipboardService _clip;

    public ClipboardWindow(ClipboardService clip)
    {
        InitializeComponent();
        _clip = clip;
        Chrome.SetupFloating(this);

        // Placement and the first render wait for Loaded, when the layout and the window handle
        // exist.
        Loaded += (_, _) => { Chrome.PlaceNearPet(this); Render(); };
        _clip.Changed += Refresh;
        Closed += (_, _) => _clip.Changed -= Refresh;
    }

    private void Refresh()
    {
        // Errors while rebuilding are swallowed so they do not propagate back into the service
        // raising Changed.
        try { Render(); } catch { /* ignore */ }
    }

    private void Render()
    {
        // The list is cleared first because every render rebuilds all rows from scratch.
        ListPanel.Children.Clear();
        var items = _clip.Items;
        // The subtitle is set before the enabled check, so it still shows the count while history
        // is turned off.
        SubText.Text = items.Count == 0 ? "还没有记录。" : $"最近 {items.Count} 条，点一条即可复制。";

        // When history is disabled, only the note is shown, even if items are stored.
        if (!App.Settings.Current.ClipboardHistoryEnabled)
        {
            ListPanel.Children.Add(Note("剪贴板历史是关闭的，先去「设置 · 扩展」里打开。"));
            I18n.Refresh(this);
            return;
        }
        if (items.Count == 0)
        {
            ListPanel.Children.Add(Note("复制一段文字试试，它会出现在这里。"));
            I18n.Refresh(this);
            return;
        }

        // Each handler below captures the loop variable it. C# gives every foreach iteration its
        // own copy, so each button acts on its own item.
        foreach (var it in items)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = it.Preview, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("Text"),
            });
            info.Children.Add(new TextBlock
            {
                Text = it.TimeText, FontSize = 10.5, Margin = new Thickness(0, 3, 0, 0),
                Foreground = (System.Windows.Media.Brush)FindResource("TextFaint"),
            });
            row.Children.Add(info);

            var copyBtn = new Button { Style = (Style)FindResource("GhostBtn"), Content = "复制", MinWidth = 54, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            copyBtn.Click += (_, _) =>
            {
                // Clipboard.SetText can throw when another process holds the clipboard; the
                // failure is shown in the hint line instead.
                try { System.Windows.Clipboard.SetText(it.Text); HintText.Text = "已复制这一条。"; }
                catch (Exception ex) { HintText.Text = "复制失败：" + ex.Message; }
            };
            Grid.SetColumn(copyBtn, 1);
            row.Children.Add(copyBtn);

            var delBtn = new Button { Style = (Style)FindResource("IconBtn"), Content = new System.Windows.Shapes.Path { Data = (System.Windows.Media.Geometry)FindResource("IcoTrash"), Fill = (System.Windows.Media.Brush)FindResource("TextFaint"), Stretch = System.Windows.Media.Stretch.Uniform, Width = 11, Height = 11 }, ToolTip = "删除这条" };
            delBtn.Click += (_, _) => { _clip.Remove(it); };
            Grid.SetColumn(delBtn, 2);
            row.Children.Add(delBtn);

            var card = new Border { Background = (System.Windows.Media.Brush)FindResource("BgSoft"), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 6, 8), Child = row };
            ListPanel.Children.Add(card);
        }
        I18n.Refresh(this);
    }

    private FrameworkElement Note(string text)
        => new TextBlock
        {
            Text = text, FontSize = 12.5, Foreground = (System.Windows.Media.Brush)FindResource("TextFaint"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 20, 4, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // With nothing stored, Clear does nothing and leaves the hint text unchanged.
        if (_clip.Items.Count == 0) return;
        _clip.Clear();
        HintText.Text = "已清空。";
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) { try { DragMove(); } catch { /* ignore */ } } }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
