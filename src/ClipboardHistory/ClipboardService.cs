/*
 * Keeps a history of recent clipboard text in memory only. A hidden message window registered as a
 * clipboard listener receives each update. Capture then reads the text, skips it if the feature is
 * switched off, and either moves an identical entry to the top or inserts a new one, dropping the
 * oldest beyond 50. Every change to the list fires Changed, and errors from its handlers are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using GuluPet.Core;

namespace GuluPet.ClipboardHistory
{
    /// <summary>
    /// 剪贴板历史。只在内存里保留最近 50 条，不落盘——剪贴板里可能有密码/私钥，不能落 settings/日志。
    /// 只记录文字内容。
    /// </summary>
    public class ClipItem
    {
        public string Text { get; set; } = "";
        public DateTime AtLocal { get; set; } = DateTime.Now;
        public string TimeText => AtLocal.ToString("HH:mm");

        /// <summary>界面只摆预览：换行拍平、截短，绝不把整段原文摊开。</summary>
        public string Preview
        {
            get
            {
                var t = (Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                // For example, a 100-character text shows its first 90 characters followed by an
                // ellipsis.
                return t.Length > 90 ? t.Substring(0, 90) + "…" : t;
            }
        }
    }

    public class ClipboardService
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;
        private const int MaxItems = 50;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        private readonly List<ClipItem> _items = new List<ClipItem>();
        private HwndSource _source;
        /// <summary>
        /// The last text seen, so an unchanged clipboard or text this app writes back is not
        /// recorded twice in a row.
        /// </summary>
        private string _lastText = "";

        public event Action Changed;

        /// <summary>界面按这个决定「开启/关闭」按钮怎么显示——监听状态只此一份。</summary>
        public bool IsListening => _source != null;

        /// <summary>
        /// The live list is exposed read-only, with the newest entry at index 0.
        /// </summary>
        public IReadOnlyList<ClipItem> Items => _items;

        public void Start()
        {
            // Calling Start again while already listening does nothing.
            if (_source != null) return;
            try
            {
                var p = new HwndSourceParameters("GuluPet.ClipboardSink")
                {
                    // 一个推到屏幕外、完全透明、点不到的隐藏窗口，只为收剪贴板通知
                    Width = 0, Height = 0, PositionX = -32000, PositionY = -32000,
                    WindowStyle = unchecked((int)0x80000000), ExtendedWindowStyle = 0x80
                };
                _source = new HwndSource(p);
                _source.AddHook(WndProc);
                // Once registered, the window receives clipboard-update messages, which the hook
                // added above handles.
                AddClipboardFormatListener(_source.Handle);
                Log.Info("剪贴板监听已开启");
            }
            catch (Exception ex)
            {
                // 读不了剪贴板只是缺一个功能，绝不能把当前功能一起带崩
                Log.Warn("开启剪贴板监听失败: " + ex.Message);
                // Tears down a partly built window, so IsListening stays false after a failure.
                Stop();
            }
        }

        public void Stop()
        {
            if (_source == null) return;
            try
            {
                RemoveClipboardFormatListener(_source.Handle);
                _source.RemoveHook(WndProc);
                _source.Dispose();
            }
            catch { }
            // Cleared even if teardown threw, so a later Start can build a fresh window.
            _source = null;
            Log.Info("剪贴板监听已关闭");
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_CLIPBOARDUPDATE)
            {
                // Errors while capturing are swallowed so message handling continues; handled is
                // left false and zero is returned.
                try { Capture(); } catch { }
            }
            return IntPtr.Zero;
        }

        private void Capture()
        {
            // With the history setting off, updates still arrive but are ignored.
            if (App.Settings == null || !App.Settings.Current.ClipboardHistoryEnabled) return;

            string text = null;
            try
            {
                if (!Clipboard.ContainsText()) return;
                text = Clipboard.GetText();
            }
            catch { return; } // 剪贴板正被别的程序占用，读不到就放过，下次再来
            text = (text ?? "").Trim();
            // Text that is empty after trimming, or longer than 20000 characters, is not kept.
            if (text.Length == 0 || text.Length > 20000) return;

            // 自己程序刚写回去的内容不该再记一条（显示历史条目、复制按钮都会触发）
            if (text == _lastText) return;
            _lastText = text;

            // The method returns right after removing, so the list is never iterated after it
            // changes. A repeated text moves its existing entry to the front with a fresh time
            // instead of adding a copy.
            foreach (var old in _items)
            {
                if (old.Text == text)
                {
                    _items.Remove(old);
                    _items.Insert(0, old);
                    old.AtLocal = DateTime.Now;
                    RaiseChanged();
                    return;
                }
            }
            _items.Insert(0, new ClipItem { Text = text });
            while (_items.Count > MaxItems) _items.RemoveAt(_items.Count - 1);
            RaiseChanged();
        }

        public void Clear()
        {
            _items.Clear();
            // 清空后再复制同一段文字也要记下
            _lastText = "";
            RaiseChanged();
        }

        /// <summary>只移除这一条。</summary>
        public void Remove(ClipItem item)
        {
            if (item == null) return;
            _items.Remove(item);
            if (item.Text == _lastText) _lastText = "";
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            var h = Changed;
            if (h == null) return;
            // A copy of the delegate is invoked, and any exception from a handler is swallowed so
            // the capture path keeps working.
            try { h(); } catch { }
        }
    }
}
