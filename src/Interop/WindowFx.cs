/*
 * Wraps Win32 calls behind WPF windows: getting a window's handle, setting tool-window,
 * click-through and topmost styles, moving windows in physical pixels, and finding monitors and
 * their DPI. Every window method fetches the handle first and does nothing when it is zero, which
 * is the case before the window has a native handle. Monitor lookups go through FromMonitor, which
 * returns work area, full bounds and scale, and falls back to WPF system parameters if the monitor
 * query fails. It also holds shell helpers for idle time, foreground checks, folder picking,
 * recycling, system sounds and size formatting.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using GuluPet.Core;

namespace GuluPet.Interop;

/// <summary>WPF 窗口与 Win32 交互（透明/分层、穿透、置顶、坐标换算）。</summary>
public static class WindowFx
{
    /// <summary>
    /// Returns zero until the window's native handle exists; every caller below checks for that.
    /// </summary>
    public static nint Handle(Window w)
    {
        return new WindowInteropHelper(w).Handle;
    }

    /// <summary>仅添加工具窗口样式。</summary>
    public static void ApplyExtendedStyles(Window w)
    {
        var hwnd = Handle(w);
        if (hwnd == nint.Zero) { return; }
        // Reads the current extended style and writes only when the tool-window bit is missing, so
        // repeated calls change nothing.
        long ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        long add = NativeMethods.WS_EX_TOOLWINDOW;
        if ((ex & add) != add)
        {
            NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new nint(ex | add));
        }
    }

    /// <summary>点击穿透（WS_EX_TRANSPARENT）切换；保持工具窗口样式。</summary>
    public static void SetClickThrough(Window w, bool enabled)
    {
        var hwnd = Handle(w);
        if (hwnd == nint.Zero) { return; }
        long ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        // Enabling adds both transparent and layered; disabling removes only transparent and
        // leaves layered in place.
        long val = enabled
            ? (ex | NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_LAYERED)
            : (ex & ~NativeMethods.WS_EX_TRANSPARENT);
        // Tool-window is forced in both cases, so toggling never puts the window back on the
        // taskbar or in Alt+Tab.
        val |= NativeMethods.WS_EX_TOOLWINDOW;
        if (val != ex)
        {
            NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new nint(val));
        }
    }

    public static void SetTopmost(Window w, bool topmost)
    {
        var hwnd = Handle(w);
        if (hwnd == nint.Zero) { return; }
        // The zero position and size are ignored because of the no-move and no-size flags;
        // no-activate leaves focus where it is.
        NativeMethods.SetWindowPos(hwnd,
            topmost ? NativeMethods.HWND_TOPMOST : NativeMethods.HWND_NOTOPMOST,
            0, 0, 0, 0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
    }

    public static void BringToFront(Window w)
    {
        var hwnd = Handle(w);
        if (hwnd == nint.Zero) { return; }
        // Unlike SetTopmost, this also shows the window and does not pass no-activate; the window
        // always ends up topmost.
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_SHOWWINDOW);
    }

    /// <summary>强制把窗口带到前台（用于启动提示，盖过游戏等全屏/独占窗口）。
    /// AttachThreadInput 绕过前台锁。</summary>
    public static void ForceForeground(Window w)
    {
        var hwnd = Handle(w);
        if (hwnd == nint.Zero) { return; }
        try
        {
            var fg = NativeMethods.GetForegroundWindow();
            // Thread that owns the current foreground window, or zero when there is none.
            uint fgThread = fg == nint.Zero ? 0 : NativeMethods.GetWindowThreadProcessId(fg, nint.Zero);
            uint myThread = NativeMethods.GetCurrentThreadId();
            bool attached = false;
            // Attaches only to a different thread; a thread is never attached to itself.
            if (fgThread != 0 && fgThread != myThread)
            {
                attached = NativeMethods.AttachThreadInput(myThread, fgThread, true);
            }
            NativeMethods.SetForegroundWindow(hwnd);
            NativeMethods.BringWindowToTop(hwnd);
            // Detaches only if the attach succeeded, so the input queues are joined just for the
            // two calls above.
            if (attached) { NativeMethods.AttachThreadInput(myThread, fgThread, false); }
        }
        catch (Exception ex) { Log.Warn("抢占前台失败: " + ex.Message); }
    }

    /// <summary>以物理像素移动窗口到左上角。</summary>
    public static void MoveToPixels(Window w, int xPx, int yPx)
    {
        var hwnd = Handle(w);
        if (hwnd == nint.Zero) { return; }
        // Zero size with no-size keeps the current size; the coordinates are physical pixels, not
        // WPF device-independent units.
        NativeMethods.SetWindowPos(hwnd, nint.Zero, xPx, yPx, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    /// <summary>以物理像素移动并设置窗口大小。</summary>
    public static void SetRectPixels(Window w, int xPx, int yPx, int wPx, int hPx)
    {
        var hwnd = Handle(w);
        if (hwnd == nint.Zero) { return; }
        NativeMethods.SetWindowPos(hwnd, nint.Zero, xPx, yPx, wPx, hPx,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    /// <summary>计算虚拟桌面的<b>物理像素</b>包围盒（临时切到 Per-Monitor V2 上下文枚举显示器）。</summary>
    public static RECT VirtualDesktopPx()
    {
        // The edges start inverted so the first monitor sets all four; if no monitor is seen, left
        // stays at MaxValue and the primary monitor is used.
        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;

        // 切到 Per-Monitor Aware V2，使 EnumDisplayMonitors 返回物理像素坐标（包括副屏左侧的负坐标）
        nint prev = nint.Zero;
        // prev stays zero if the call fails, and then finally does not restore the context.
        try { prev = NativeMethods.SetThreadDpiAwarenessContext(NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
        catch { }
        try
        {
            // Each monitor widens the union: a 1920×1080 primary at 0,0 and a second screen at
            // -1920,0 give left -1920, top 0, right 1920 and bottom 1080.
            NativeMethods.MonitorEnumProc cb = (hMon, hdc, lprc, data) =>
            {
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (!NativeMethods.GetMonitorInfo(hMon, ref mi)) { return true; }
                var r = mi.rcMonitor;
                // The scale is only logged and does not affect the bounds.
                double scale = MonitorDpiScale(hMon);
                Log.Info("显示器(物理): " + r.Left + "," + r.Top + " " + r.Width + "x" + r.Height + " @" + scale);
                if (r.Left < left) { left = r.Left; }
                if (r.Top < top) { top = r.Top; }
                if (r.Right > right) { right = r.Right; }
                if (r.Bottom > bottom) { bottom = r.Bottom; }
                return true;
            };
            NativeMethods.EnumDisplayMonitors(nint.Zero, nint.Zero, cb, nint.Zero);
        }
        catch (Exception ex) { Log.Warn("枚举显示器失败: " + ex.Message); }
        finally
        {
            if (prev != nint.Zero)
            {
                try { NativeMethods.SetThreadDpiAwarenessContext(prev); } catch { }
            }
        }

        // An empty or inverted union, for example when enumeration threw, falls back to the
        // primary monitor's full bounds.
        if (left == int.MaxValue || right <= left || bottom <= top)
        {
            return GetPrimaryScreen().Monitor;
        }
        return new RECT { Left = left, Top = top, Right = right, Bottom = bottom };
    }

    /// <summary>系统级 DPI 比例（相对 96），用于窗口分配位置的换算。</summary>
    public static double SystemDpiScale()
    {
        try
        {
            // dpi / 96, so 144 gives 1.5; a zero result or a failed call gives 1.0.
            uint dpi = NativeMethods.GetDpiForSystem();
            if (dpi > 0) { return dpi / 96.0; }
        }
        catch { }
        return 1.0;
    }

    /// <summary>某显示器的 DPI 比例（相对 96），用于画面按目标屏缩放。失败回 0。</summary>
    public static double MonitorDpiScale(nint hMonitor)
    {
        try
        {
            // Horizontal DPI over 96, so 120 gives 1.25; callers must treat 0 as unknown, because
            // unlike SystemDpiScale there is no 1.0 fallback.
            if (NativeMethods.GetDpiForMonitor(hMonitor, 0, out var dx, out var _) == 0 && dx > 0)
            {
                return dx / 96.0;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>获取窗口边界矩形（物理像素）。</summary>
    public static void GetWindowRectPx(Window w, out RECT rect)
    {
        // rect stays an all-zero RECT when the window has no handle yet.
        rect = new RECT();
        var hwnd = Handle(w);
        if (hwnd == nint.Zero) { return; }
        NativeMethods.GetWindowRect(hwnd, out rect);
    }

    /// <summary>某窗口所在显示器的边界（物理像素 + DPI 比例）。</summary>
    public static ScreenInfo GetScreenForWindow(Window w)
    {
        var hwnd = Handle(w);
        // A window without a handle gets the primary screen.
        return hwnd != nint.Zero ? GetScreenForWindow(hwnd) : GetPrimaryScreen();
    }

    /// <summary>窗口句柄版本（供窗口分配器使用）。</summary>
    public static ScreenInfo GetScreenForWindow(nint hwnd)
    {
        // Nearest-monitor mode means even a window lying off every screen still maps to a monitor.
        var mon = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
        return FromMonitor(mon, hwnd);
    }

    /// <summary>某物理像素点所在显示器（未命中则取最近的显示器）。</summary>
    public static ScreenInfo GetScreenForPoint(int xPx, int yPx)
    {
        var mon = NativeMethods.MonitorFromPoint(new POINT(xPx, yPx), NativeMethods.MONITOR_DEFAULTTONEAREST);
        return FromMonitor(mon, nint.Zero);
    }

    /// <summary>主显示器信息（回到主屏兜底）。</summary>
    public static ScreenInfo GetPrimaryScreen()
    {
        // Point 0,0 lies on the primary monitor, and default-to-primary covers the case where it
        // does not.
        var mon = NativeMethods.MonitorFromPoint(new POINT(0, 0), NativeMethods.MONITOR_DEFAULTTOPRIMARY);
        return FromMonitor(mon, nint.Zero);
    }

    /// <summary>
    /// Scale comes from the window's DPI only when a handle is given, so point and primary lookups
    /// always report 1.0. When GetMonitorInfo fails, WPF's work area and primary screen size are
    /// cast to int; these are device-independent units, not physical pixels.
    /// </summary>
    private static ScreenInfo FromMonitor(nint mon, nint hwnd)
    {
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
        bool ok = NativeMethods.GetMonitorInfo(mon, ref mi);
        double scale = 1.0;
        if (hwnd != nint.Zero)
        {
            uint dpi = NativeMethods.GetDpiForWindow(hwnd);
            if (dpi > 0) { scale = dpi / 96.0; }
        }
        if (!ok)
        {
            var wa = SystemParameters.WorkArea;
            return new ScreenInfo
            {
                Work = new RECT { Left = (int)wa.Left, Top = (int)wa.Top, Right = (int)wa.Right, Bottom = (int)wa.Bottom },
                Monitor = new RECT { Left = 0, Top = 0, Right = (int)SystemParameters.PrimaryScreenWidth, Bottom = (int)SystemParameters.PrimaryScreenHeight },
                Scale = 1.0
            };
        }
        return new ScreenInfo
        {
            Work = mi.rcWork,
            Monitor = mi.rcMonitor,
            Scale = scale
        };
    }

    /// <summary>距离上次键鼠输入的秒数。</summary>
    public static double IdleSeconds()
    {
        var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
        if (!NativeMethods.GetLastInputInfo(ref lii)) { return 0; }
        // Both values are unsigned millisecond ticks, so the subtraction stays correct across the
        // 32-bit tick wrap; for example 125000 minus 5000 gives 120 seconds.
        uint tick = (uint)Environment.TickCount;
        return Math.Max(0, (tick - lii.dwTime) / 1000.0);
    }

    /// <summary>检测当前前台是否疑似全屏应用：只判定窗口是否覆盖其所在显示器（容差 2 像素）。</summary>
    public static bool IsForegroundFullscreen()
    {
        nint fg = NativeMethods.GetForegroundWindow();
        if (fg == nint.Zero) { return false; }
        if (!NativeMethods.GetWindowRect(fg, out var rc)) { return false; }
        // A window narrower or shorter than 100 pixels never counts as fullscreen.
        if (rc.Width < 100 || rc.Height < 100) { return false; }
        var mon = GetScreenForWindow(fg).Monitor;
        // Two-pixel tolerance: a window spanning -1 to 1919 on a monitor spanning 0 to 1920 still
        // passes horizontally.
        bool horizontal = rc.Left <= mon.Left + 2 && rc.Right >= mon.Right - 2;
        bool vertical = rc.Top <= mon.Top + 2 && rc.Bottom >= mon.Bottom - 2;
        return horizontal && vertical;
    }

    /// <summary>前台是否为桌面壳窗口（含桌宠隐藏接收窗）。</summary>
    public static bool IsForegroundDesktopOrShell()
    {
        nint fg = NativeMethods.GetForegroundWindow();
        // No foreground window at all counts as the desktop.
        if (fg == nint.Zero) { return true; }
        var cls = new StringBuilder(256);
        GetClassName(fg, cls, 256);
        string c = cls.ToString();
        // Shell class names must match exactly, while the sink window created by TrayIcon is
        // matched without regard to case.
        return c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd"
            || string.Equals(c, "GuluPet.TraySink", StringComparison.OrdinalIgnoreCase);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    /// <summary>选择文件夹对话框（轻量实现）。</summary>
    public static string? PickFolder(Window? owner, string? title)
    {
        // Without an owner, the dialog is not tied to any window.
        var bi = new BROWSEINFO
        {
            hwndOwner = owner == null ? nint.Zero : Handle(owner),
            lpszTitle = title ?? "选择文件夹",
            ulFlags = NativeMethods.BIF_RETURNONLYFSDIRS | NativeMethods.BIF_NEWDIALOGSTYLE
        };
        // A zero item list means the dialog was cancelled; otherwise the list is freed in finally,
        // whether or not a path could be read.
        nint pidl = NativeMethods.SHBrowseForFolder(ref bi);
        if (pidl == nint.Zero) { return null; }
        try
        {
            var sb = new StringBuilder(1024);
            // An item that is not a file-system folder yields no path, so the result is null.
            if (NativeMethods.SHGetPathFromIDList(pidl, sb)) { return sb.ToString(); }
            return null;
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    /// <summary>移入回收站（失败返回 false）。</summary>
    public static bool Recycle(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) { return false; }
            // pFrom is a list of paths ending in a double null, so the single path gets two extra
            // nulls. Allow-undo sends the item to the Recycle Bin, and the other flags suppress
            // confirmation, progress and error dialogs.
            var op = new SHFILEOPSTRUCT
            {
                wFunc = NativeMethods.FO_DELETE,
                pFrom = path + "\0\0",
                fFlags = NativeMethods.FOF_ALLOWUNDO | NativeMethods.FOF_NOCONFIRMATION |
                         NativeMethods.FOF_SILENT | NativeMethods.FOF_NOERRORUI
            };
            // Only a zero result counts as success.
            return NativeMethods.SHFileOperation(ref op) == 0;
        }
        catch (Exception ex)
        {
            Log.Warn("回收站删除失败: " + ex.Message);
            return false;
        }
    }

    public static void PlaySystemSound(string? alias)
    {
        try
        {
            const uint SND_ASYNC = 0x0001;
            const uint SND_ALIAS = 0x00010000;
            // Asynchronous alias playback returns at once without waiting for the sound to finish.
            NativeMethods.PlaySound(alias, nint.Zero, SND_ASYNC | SND_ALIAS);
        }
        catch { /* 忽略无细音效 */ }
    }

    /// <summary>格式化字节数为人类可读字符串。</summary>
    public static string HumanSize(long bytes)
    {
        // Binary units: 1536 gives 1.5 KB and 5,000,000 gives 4.8 MB; only GB keeps two decimals.
        if (bytes < 1024) { return bytes + " B"; }
        if (bytes < 1024 * 1024) { return (bytes / 1024.0).ToString("0.#") + " KB"; }
        if (bytes < 1024L * 1024 * 1024) { return (bytes / 1024.0 / 1024.0).ToString("0.#") + " MB"; }
        return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.##") + " GB";
    }

    /// <summary>路径是否为目录。</summary>
    public static bool IsDirectory(string path)
    {
        // Any error counts as not a directory.
        try { return Directory.Exists(path); }
        catch { return false; }
    }
}

/// <summary>屏幕信息（物理像素 + DPI 比例）。</summary>
public struct ScreenInfo
{
    public RECT Work;      // 工作区（已扣除任务栏）
    public RECT Monitor;   // 整个显示器
    public double Scale;   // DPI 比例（96=1.0）

    public int WorkWidth => Work.Width;
    public int WorkHeight => Work.Height;
}
