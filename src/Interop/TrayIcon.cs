/*
 * Keeps one notification-area icon alive for the app. Install creates a hidden 1×1 popup sink
 * window, hooks its messages, loads the icon and adds it with the shell. If that add fails, a
 * 5-second retry timer tries again. Every shell call rebuilds the same NOTIFYICONDATA from the
 * sink handle, icon id, icon handle and current tooltip, so tooltip and balloon updates only work
 * after the icon has been added. Mouse callbacks arriving at the sink become LeftClick,
 * DoubleClick and RightClick events, and the TaskbarCreated broadcast re-adds the icon after the
 * shell restarts. Dispose deletes the icon, then releases the sink and the icon handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using GuluPet.Core;

namespace GuluPet.Interop;

/// <summary>仅托盘：左/双/右键。</summary>
public class TrayIcon : IDisposable
{
    private HwndSource? _source;
    /// <summary>
    /// Icon handle owned by this object from Install until Dispose destroys it.
    /// </summary>
    private nint _hIcon = nint.Zero;
    private string _tooltip = "咕噜桌宠";
    /// <summary>
    /// The shell posts this message id to the sink on mouse activity, and WndProc matches on the
    /// same constant, so both sides must use this one value.
    /// </summary>
    private const uint CallbackMessage = 0x0501;
    /// <summary>
    /// The shell identifies the icon by sink handle plus this id, so add, modify and delete must
    /// all send the same pair.
    /// </summary>
    private const uint IconId = 1;
    /// <summary>
    /// True only while the shell has accepted the icon; tooltip updates, balloons and the delete in
    /// Dispose are all gated on it.
    /// </summary>
    private bool _added;
    /// <summary>
    /// Id registered for the shell's TaskbarCreated broadcast; zero means registration failed, and
    /// WndProc then skips the re-add check.
    /// </summary>
    private uint _taskbarCreatedMsg;
    private nint _retryTimer;
    private int _retryCount;

    public event Action? LeftClick;
    public event Action? DoubleClick;
    public event Action? RightClick;

    /// <summary>
    /// Zero until Install has created the sink, and zero again after Dispose.
    /// </summary>
    public nint SinkHandle => _source?.Handle ?? nint.Zero;

    public void Install()
    {
        try
        {
            // The 1×1 size and the position at -32000,-32000 make the sink a real top-level window
            // that stays off screen; the tool-window style keeps it off the taskbar.
            var p = new HwndSourceParameters("GuluPet.TraySink")
            {
                WindowStyle = NativeMethods.WS_POPUP, // 隐藏接收窗（非 children，避免 message-only 收不全回调）
                ExtendedWindowStyle = NativeMethods.WS_EX_TOOLWINDOW,
                Width = 1,
                Height = 1,
                PositionX = -32000,
                PositionY = -32000
            };
            _source = new HwndSource(p);
            _source.AddHook(WndProc);

            // Registered before the icon is added, so a shell restart at any later point is
            // recognised.
            _taskbarCreatedMsg = NativeMethods.RegisterWindowMessage("TaskbarCreated");

            _hIcon = LoadAppIcon();
            var nid = BuildData();
            _added = NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_ADD, ref nid);
            Log.Info("托盘：hIcon=" + _hIcon.ToInt64() + " hwnd=" + _source.Handle.ToInt64() + " 添加结果=" + _added);
            if (!_added)
            {
                // 资源管理器未就绪时首次添加会失败，后台重试直至成功（避免托盘始终无图标）。
                StartRetry();
            }
            if (!_added) { Log.Warn("托盘图标添加失败"); }
        }
        catch (Exception ex)
        {
            Log.Error("初始化托盘失败", ex);
        }
    }

    /// <summary>
    /// Returns one icon handle: the small icon from the exe's first icon resource if there is one,
    /// otherwise the large one, and the unused handle is destroyed at once. If extraction yields
    /// nothing or throws, the stock application icon is returned.
    /// </summary>
    private nint LoadAppIcon()
    {
        // 优先从 exe 自身提取图标（最可靠，兼容 WPF 工作流 ApplicationIcon）
        try
        {
            var exe = AppPaths.ExePath;
            var large = new nint[1];
            var small = new nint[1];
            uint count = NativeMethods.ExtractIconEx(exe, 0, large, small, 1);
            Log.Info("托盘：从 " + exe + " 提取图标 count=" + count + " large=" + large[0].ToInt64() + " small=" + small[0].ToInt64());
            if (count > 0)
            {
                nint keep = nint.Zero;
                if (small[0] != nint.Zero) { keep = small[0]; }
                else if (large[0] != nint.Zero) { keep = large[0]; }
                if (keep != nint.Zero)
                {
                    // Only the handle that is not kept is destroyed, so the returned handle stays
                    // valid until Dispose.
                    if (large[0] != nint.Zero && large[0] != keep) { NativeMethods.DestroyIcon(large[0]); }
                    if (small[0] != nint.Zero && small[0] != keep) { NativeMethods.DestroyIcon(small[0]); }
                    return keep;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("提取托盘图标失败: " + ex.Message);
        }
        // 兜底：系统默认应用程序图标
        return NativeMethods.LoadIcon(nint.Zero, new nint(NativeMethods.IDI_APPLICATION));
    }

    /// <summary>
    /// Reads _source, so it may only be called after Install has created the sink; the tip is cut
    /// to 120 characters to fit the tip field.
    /// </summary>
    private NOTIFYICONDATA BuildData()
    {
        return new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA)),
            hWnd = _source!.Handle,
            uID = IconId,
            uFlags = NativeMethods.NIF_MESSAGE | NativeMethods.NIF_ICON | NativeMethods.NIF_TIP,
            uCallbackMessage = CallbackMessage,
            hIcon = _hIcon,
            szTip = Truncate(_tooltip, 120)
        };
    }

    /// <summary>首次添加失败时（常见原因：资源管理器尚未启动）按 5 秒间隔重试。</summary>
    private void StartRetry()
    {
        try
        {
            // Touching CurrentDispatcher creates a dispatcher for this thread if none exists; the
            // timer then ticks on this thread.
            _ = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
            t.Interval = TimeSpan.FromSeconds(5);
            t.Tick += (s, e) =>
            {
                // Stops once the icon exists, once the sink is gone after Dispose, or after 60
                // attempts, which at a 5-second interval is about five minutes of retries.
                if (_added || _source == null || ++_retryCount > 60) { t.Stop(); return; }
                var nid = BuildData();
                _added = NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_ADD, ref nid);
                if (_added)
                {
                    Log.Info("托盘图标重试成功");
                    t.Stop();
                }
            };
            t.Start();
        }
        catch { /* 无法启动定时器则放弃重试 */ }
    }

    public void SetTooltip(string? tip)
    {
        // The tooltip is stored even before the icon is added, so the first successful add or
        // retry already carries it.
        _tooltip = tip ?? "";
        if (!_added || _source == null) { return; }
        var nid = BuildData();
        NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_MODIFY, ref nid);
    }

    /// <summary>弹出气泡通知（用于后台任务完成等提示）。</summary>
    public void ShowBalloon(string? title, string? body, uint flags = NativeMethods.NIIF_INFO)
    {
        try
        {
            if (!_added || _source == null) { return; }
            var nid = BuildData();
            // Only NIF_INFO is set, so this modify call changes just the balloon and does not
            // resend the icon, tip or callback.
            nid.uFlags = NativeMethods.NIF_INFO;
            // Title and body are cut to 60 and 250 characters to fit the balloon fields; a null
            // title falls back to the app name.
            nid.szInfoTitle = Truncate(title ?? "咕噜桌宠", 60);
            nid.szInfo = Truncate(body ?? "", 250);
            nid.dwInfoFlags = flags;
            NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_MODIFY, ref nid);
        }
        catch (Exception ex) { Log.Warn("弹出通知失败: " + ex.Message); }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == CallbackMessage)
        {
            // The shell passes the mouse message in lParam; right-button-up and context-menu both
            // map to RightClick.
            int evt = lParam.ToInt32();
            if (evt == NativeMethods.WM_LBUTTONUP) { LeftClick?.Invoke(); handled = true; }
            else if (evt == NativeMethods.WM_LBUTTONDBLCLK) { DoubleClick?.Invoke(); handled = true; }
            else if (evt == NativeMethods.WM_RBUTTONUP || evt == NativeMethods.WM_CONTEXTMENU) { RightClick?.Invoke(); handled = true; }
            // Callback messages always return zero, whether or not they matched, and never reach
            // the TaskbarCreated check.
            return nint.Zero;
        }
        // 资源管理器重建后重发托盘图标
        if (_taskbarCreatedMsg != 0 && msg == _taskbarCreatedMsg)
        {
            var nid = BuildData();
            // Uses NIM_ADD rather than modify because the restarted shell has no record of the
            // icon; _added is updated so later tooltip and delete calls follow the real state.
            _added = NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_ADD, ref nid);
            Log.Info("资源管理器重启，托盘图标已恢复");
            handled = true;
        }
        return nint.Zero;
    }

    /// <summary>
    /// Null or empty input gives an empty string; longer text is cut to exactly max characters, so
    /// a 130-character tip with max 120 keeps its first 120.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) { return ""; }
        return s.Length <= max ? s : s.Substring(0, max);
    }

    /// <summary>
    /// The icon is deleted while the sink handle still exists, because BuildData reads it; the icon
    /// handle is destroyed last. All errors are swallowed, so disposal never throws.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_added)
            {
                var nid = BuildData();
                NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_DELETE, ref nid);
                _added = false;
            }
            if (_source != null)
            {
                _source.RemoveHook(WndProc);
                _source.Dispose();
                _source = null;
            }
            if (_hIcon != nint.Zero)
            {
                NativeMethods.DestroyIcon(_hIcon);
                _hIcon = nint.Zero;
            }
        }
        catch { /* ignore */ }
    }
}
