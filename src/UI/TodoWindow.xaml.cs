/*
 * Shows the to-do service's items as cards with a done checkbox and a delete button, and adds new
 * ones from the text box with an optional "HH:mm" reminder time. The whole list is rebuilt on
 * every Changed event; the window subscribes in its constructor and unsubscribes when closed. The
 * header shows the open count and can be dragged to move the panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GuluPet.Core;
using GuluPet.Todos;

namespace GuluPet.UI;

public partial class TodoWindow : Window
{
    /// <summary>共享的待办服务：窗口只读列表、调用增删勾选，并跟随 Changed 刷新。</summary>
    private readonly TodoService _todos;

    public TodoWindow(TodoService todos)
    {
        InitializeComponent();
        _todos = todos;
        Chrome.SetupFloating(this);

        Loaded += (_, _) => { Chrome.PlaceNearPet(this); Render(); ItemBox.Focus(); };
        _todos.Changed += Refresh;
        Closed += (_, _) => _todos.Changed -= Refresh;
    }

    private void Refresh()
    {
        // Errors while rebuilding are swallowed so they do not propagate back into the service
        // raising Changed.
        try { Render(); } catch { /* ignore */ }
    }

    private void Render()
    {
        ListPanel.Children.Clear();
        var items = _todos.Items;
        SubText.Text = items.Count == 0 ? "还没有待办。" : $"共 {_todos.OpenCount} 条未完成。";
        if (items.Count == 0)
            ListPanel.Children.Add(Note("在下面写一条要做的事吧。"));

        var faint = (Brush)FindResource("TextFaint");
        foreach (var it in items)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var check = new CheckBox { IsChecked = it.Done, VerticalAlignment = VerticalAlignment.Center, ToolTip = "标记完成" };
            check.Click += (_, _) => _todos.Toggle(it.Id);
            row.Children.Add(check);

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var text = new TextBlock
            {
                Text = it.Text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = it.Done ? faint : (Brush)FindResource("Text"),
            };
            // Done items stay in the list, struck through.
            if (it.Done) text.TextDecorations = TextDecorations.Strikethrough;
            info.Children.Add(text);
            if (it.DueAtLocal is { } due)
            {
                // An open item whose time has passed is shown in the danger colour.
                bool late = !it.Done && due <= DateTime.Now;
                info.Children.Add(new TextBlock
                {
                    Text = "提醒 " + I18n.FormatDate(due, "M月d日 HH:mm"), FontSize = 10.5, Margin = new Thickness(0, 3, 0, 0),
                    Foreground = late ? (Brush)FindResource("Danger") : faint,
                });
            }
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            var delBtn = new Button { Style = (Style)FindResource("IconBtn"), Content = new System.Windows.Shapes.Path { Data = (Geometry)FindResource("IcoTrash"), Fill = faint, Stretch = Stretch.Uniform, Width = 11, Height = 11 }, ToolTip = "删除这条" };
            delBtn.Click += (_, _) => _todos.Remove(it.Id);
            Grid.SetColumn(delBtn, 2);
            row.Children.Add(delBtn);

            var card = new Border { Background = (Brush)FindResource("BgSoft"), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 6, 8), Margin = new Thickness(0, 0, 0, 6), Child = row };
            ListPanel.Children.Add(card);
        }
        I18n.Refresh(this);
    }

    private FrameworkElement Note(string text)
        => new TextBlock
        {
            Text = text, FontSize = 12.5, Foreground = (Brush)FindResource("TextFaint"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 20, 4, 20), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        DateTime? due = null;
        var timeText = (TimeBox.Text ?? "").Trim();
        if (timeText.Length > 0)
        {
            if (!AppSettings.TryParseTime(timeText, out TimeSpan t))
            {
                HintText.Text = "时间没看懂，写成 18:30 这样。";
                return;
            }
            // A time already past today means the same time tomorrow.
            var at = DateTime.Today + t;
            due = at > DateTime.Now ? at : at.AddDays(1);
        }
        // The service refuses blank text and returns null.
        if (_todos.Add(ItemBox.Text, due) == null)
        {
            HintText.Text = "先写点要做的事。";
            return;
        }
        ItemBox.Text = "";
        TimeBox.Text = "";
        HintText.Text = due.HasValue ? "已添加，到点会提醒你。" : "已添加。";
        ItemBox.Focus();
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) { try { DragMove(); } catch { /* ignore */ } } }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
