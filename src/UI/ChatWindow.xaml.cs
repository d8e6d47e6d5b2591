/*
 * Runs the chat window: it shows the ChatService history as bubbles and sends the typed text
 * through ChatService.SendAsync. While a reply is awaited, a placeholder bubble is shown and _busy
 * blocks further sends. _pending holds the request's cancellation source so closing the window can
 * cancel it. The reply's full text goes into the list, and its short form is shown by the pet when
 * there is one.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GuluPet.Chat;
using GuluPet.Core;

namespace GuluPet.UI
{
    public partial class ChatWindow : Window
    {
        private readonly ChatService _chat;
        /// <summary>
        /// Bound as MsgList's ItemsSource, so adding or removing rows updates the view directly.
        /// </summary>
        private readonly ObservableCollection<Row> _rows = new();
        /// <summary>
        /// Set only while a request is in flight; Closed cancels it through this field.
        /// </summary>
        private CancellationTokenSource? _pending;
        private bool _busy;

        public ChatWindow(ChatService chat)
        {
            InitializeComponent();
            _chat = chat;
            Chrome.SetupFloating(this);
            Loaded += (s, e) => { Chrome.PlaceNearPet(this); FaceInit(); RenderAll(); InputBox.Focus(); };
            Closed += (s, e) => { if (_pending != null) { try { _pending.Cancel(); } catch { } } };
            TitleText.Text = "和" + (App.Settings.Current.PetName ?? "咕噜") + "聊聊";
            BackendText.Text = _chat.BackendLabel;
            MsgList.ItemsSource = _rows;
        }

        private void FaceInit()
        {
            var face = Chrome.FaceImage(38);
            if (face != null) FaceImage.Source = face;
        }

        public void RefreshBackend()
        {
            BackendText.Text = _chat.BackendLabel;
        }

        /// <summary>
        /// Rebuilds every bubble from the service history; bubbles added during a send are built
        /// locally and not read back from History.
        /// </summary>
        private void RenderAll()
        {
            _rows.Clear();
            foreach (var m in _chat.History) _rows.Add(MakeRow(m));
            ScrollToEnd();
            I18n.Refresh(this);
        }

        private Row MakeRow(ChatMessage m)
        {
            // User messages sit on the right on the accent colour with white text; their time uses
            // white at alpha 204 of 255.
            bool u = m.IsUser;
            return new Row
            {
                Text = m.Text,
                Time = m.TimeText,
                Align = u ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Bg = u ? (Brush)FindResource("Accent") : (Brush)FindResource("BgSoft"),
                Fg = u ? Brushes.White : (Brush)FindResource("Text"),
                Border = u ? (Brush)FindResource("Accent") : (Brush)FindResource("Line"),
                TimeFg = u ? new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)) : (Brush)FindResource("TextFaint")
            };
        }

        private void ScrollToEnd()
        {
            // Background priority runs the scroll after layout has measured the newly added rows,
            // so the end includes them; failures are ignored.
            Dispatcher.BeginInvoke(new Action(() => { try { Scroller.ScrollToEnd(); } catch { } }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private async void Send_Click(object? sender, RoutedEventArgs e) => await SendCurrentAsync();

        private void InputBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // While an IME is composing, e.Key reports ImeProcessed and the real key is in
            // ImeProcessedKey.
            var key = (e.Key == Key.ImeProcessed) ? e.ImeProcessedKey : e.Key;
            // Enter alone sends and is marked handled so no newline is added; Shift+Enter falls
            // through, and AcceptsReturn inserts the line break.
            if (key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                _ = SendCurrentAsync();
            }
        }

        private async Task SendCurrentAsync()
        {
            // The flag blocks Enter-key sends while a reply is pending; the disabled button covers
            // clicks.
            if (_busy) return;
            string text = (InputBox.Text ?? "").Trim();
            if (text.Length == 0) return;
            InputBox.Clear();
            _busy = true;
            SendButton.IsEnabled = false;

            var userMsg = new ChatMessage { Role = "user", Text = text, AtLocal = DateTime.Now };
            _rows.Add(MakeRow(userMsg));
            var thinking = new Row { Text = "想一想…", Time = "", Align = HorizontalAlignment.Left,
                                     Bg = (Brush)FindResource("BgSoft"), Fg = (Brush)FindResource("TextFaint"),
                                     Border = (Brush)FindResource("Line"), TimeFg = (Brush)FindResource("TextFaint") };
            _rows.Add(thinking);
            ScrollToEnd();
            // A new source for each request; the finally block clears it, so a Close after the
            // reply has nothing to cancel.
            _pending = new CancellationTokenSource();
            ChatReply reply;
            try
            {
                reply = await _chat.SendAsync(text, _pending.Token);
            }
            catch (OperationCanceledException)
            {
                _rows.Remove(thinking);
                _busy = false;
                SendButton.IsEnabled = true;
                return;
            }
            catch (Exception ex)
            {
                Log.Error("发送对话失败", ex);
                reply = new ChatReply { Full = "出了点小问题，再说一次？", Short = "出了点小问题。", Backend = "skill", IsError = true };
            }
            finally { _pending = null; }

            _rows.Remove(thinking);
            var replyMsg = new ChatMessage { Role = "assistant", Text = reply.Full, AtLocal = DateTime.Now };
            _rows.Add(MakeRow(replyMsg));
            BackendText.Text = _chat.BackendLabel;
            ScrollToEnd();
            // The short form is shown by the pet for 4200 ms, only when the pet exists and the
            // text is non-empty.
            if (App.Pet != null && !string.IsNullOrEmpty(reply.Short)) App.Pet.Say(reply.Short, 4200);

            _busy = false;
            SendButton.IsEnabled = true;
            InputBox.Focus();
        }

        private void Clear_Click(object? sender, RoutedEventArgs e)
        {
            // Nothing is deleted unless the user confirms.
            if (!ConfirmWindow.Ask("清空对话", "本机保存的聊天记录会被全部删除，这个操作不能撤销。", "清空", danger: true))
                return;
            _chat.Clear();
            _rows.Clear();
            // RenderAll reloads from the service, so after Clear the view shows whatever History
            // now holds.
            RenderAll();
        }

        private void Header_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
        }
        private void Close_Click(object? sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// View model for one bubble, with brushes chosen per role by MakeRow or set directly for
        /// the placeholder.
        /// </summary>
        private class Row
        {
            public string Text { get; set; } = "";
            public string Time { get; set; } = "";
            public HorizontalAlignment Align { get; set; }
            public Brush Bg { get; set; } = null!;
            public Brush Fg { get; set; } = null!;
            public Brush Border { get; set; } = null!;
            public Brush TimeFg { get; set; } = null!;
        }
    }
}
