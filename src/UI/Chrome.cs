/*
 * Static helpers that make borderless panels behave as floating tool windows: they stay topmost,
 * stay out of the taskbar, get the tool-window extended style and close on Esc. Each placement
 * method queues its work on the window's dispatcher at Loaded priority. It then reads the native
 * window rectangle in physical pixels, picks an anchor point (the pet, the cursor or the primary
 * screen) and moves the window with WindowFx.MoveToPixels. Failures are swallowed or logged, so
 * the window keeps whatever position WPF gave it. FaceImage returns the first idle frame of the
 * current skin, or null.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using GuluPet.Core;
using GuluPet.Interop;
using GuluPet.Pet;

namespace GuluPet.UI;

/// <summary>无边框悬浮工具窗的通用处理（让它不再显示在任务栏）。</summary>
public static class Chrome
{
    /// <summary>工具窗的通用外观设定：置顶、不进任务栏、Esc 关闭。</summary>
    public static void SetupFloating(Window w)
    {
        w.Topmost = true;
        w.ShowInTaskbar = false;
        // A window built from XAML is already initialized here. In that case the style change is
        // queued rather than tied to SourceInitialized, and the queued call only takes effect if
        // an HWND exists by then.
        if (w.IsInitialized)
        {
            w.Dispatcher.BeginInvoke(new Action(() => ApplyToolWindow(w)), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            w.SourceInitialized += (_, _) => ApplyToolWindow(w);
        }
        // PreviewKeyDown tunnels from the window down, so Esc closes it even when a focused child
        // control would otherwise handle the key.
        w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
    }

    private static void ApplyToolWindow(Window w)
    {
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd == IntPtr.Zero) return;
            // Read-modify-write, so every other extended style bit already on the window is kept.
            long ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
            ex |= NativeMethods.WS_EX_TOOLWINDOW; // 从显示切换等窗口中移除
            NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(ex));
        }
        catch { /* ignore */ }
    }

    /// <summary>把窗口放到宠物旁边，并钳制在宠物所在屏内。</summary>
    public static void PlaceNearPet(Window w)
    {
        // Loaded priority lets SizeToContent settle first, so the rectangle read below has the
        // final size.
        w.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var hwnd = new WindowInteropHelper(w).Handle;
                if (hwnd == IntPtr.Zero) return;
                // GetWindowRect works in physical pixels, the same unit as the screen work areas
                // and MoveToPixels.
                NativeMethods.GetWindowRect(hwnd, out var r);
                int ww = r.Width, hh = r.Height;

                // 锚点是宠物「脚」的位置；没有宠物可参考时落到主屏右下角附近
                int petFootX = 0, petFootY = 0;
                var pet = App.Pet;
                if (pet != null && pet.IsVisible)
                {
                    petFootX = pet.AnchorX;
                    petFootY = pet.AnchorY;
                }
                else
                {
                    var prim = WindowFx.GetPrimaryScreen();
                    // Without a visible pet, the anchor is 200px left of the primary work area's
                    // right edge, on its bottom edge.
                    petFootX = prim.Work.Right - 200;
                    petFootY = prim.Work.Bottom;
                }
                var srcScreen = WindowFx.GetScreenForPoint(petFootX, petFootY);

                // 横向：放到锚点右边 96px；放不下就翻到左边
                int desiredX = petFootX + 96;
                int desiredY = petFootY - hh; // 贴着脚的地面，底边对齐

                // Example on a work area whose right edge is 1920 with ww = 340. A foot at 1000
                // gives 1096, and 1096 + 340 ≤ 1912, so it stays. A foot at 1700 gives 2136 >
                // 1912, so it flips to 1700 − 340 − 96 = 1264.
                if (desiredX + ww > srcScreen.Work.Right - 8)
                    desiredX = petFootX - ww - 96;
                // The clamps run after the flip and keep an 8px margin. Vertically the top clamp
                // runs last, so a window taller than the work area is pinned to the top.
                if (desiredX < srcScreen.Work.Left + 8) desiredX = srcScreen.Work.Left + 8;
                if (desiredY + hh > srcScreen.Work.Bottom - 8) desiredY = srcScreen.Work.Bottom - hh - 8;
                if (desiredY < srcScreen.Work.Top + 8) desiredY = srcScreen.Work.Top + 8;

                WindowFx.MoveToPixels(w, desiredX, desiredY);
            }
            catch (Exception ex) { Log.Warn("面板定位失败: " + ex.Message); }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>几何居中（屏幕工作区中心，而不是宠物旁边）。</summary>
    public static void CenterOnPrimary(Window w)
    {
        w.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var hwnd = new WindowInteropHelper(w).Handle;
                if (hwnd == IntPtr.Zero) return;
                NativeMethods.GetWindowRect(hwnd, out var r);
                var screen = WindowFx.GetPrimaryScreen();
                // Math.Max(0, …) keeps the top-left corner inside the work area when the window is
                // larger than it. Example: work width 1920 and window width 340 give Left + 790.
                int x = screen.Work.Left + Math.Max(0, (screen.Work.Width - r.Width) / 2);
                int y = screen.Work.Top + Math.Max(0, (screen.Work.Height - r.Height) / 2);
                WindowFx.MoveToPixels(w, x, y);
            }
            catch { /* ignore */ }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>几何居中在宠物邻近屏幕（用于关于/升级等不贴宠物的弹窗）。</summary>
    public static void CenterNearPet(Window w)
    {
        w.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var hwnd = new WindowInteropHelper(w).Handle;
                if (hwnd == IntPtr.Zero) return;
                NativeMethods.GetWindowRect(hwnd, out var r);

                int anchorX = 0, anchorY = 0;
                var pet = App.Pet;
                if (pet != null && pet.IsVisible)
                {
                    // This offset point is only used to choose a screen; the window itself is
                    // centred on that screen's work area, not on the pet.
                    anchorX = pet.AnchorX + 120;
                    anchorY = pet.AnchorY + 200;
                }
                else if (NativeMethods.GetCursorPos(out var pt))
                {
                    anchorX = pt.X;
                    anchorY = pt.Y;
                }
                else
                {
                    var prim = WindowFx.GetPrimaryScreen();
                    // This last fallback halves the primary work area's right and bottom
                    // coordinates.
                    anchorX = prim.Work.Right / 2;
                    anchorY = prim.Work.Bottom / 2;
                }

                var screen = WindowFx.GetScreenForPoint(anchorX, anchorY);
                int x = screen.Work.Left + Math.Max(0, (screen.Work.Width - r.Width) / 2);
                int y = screen.Work.Top + Math.Max(0, (screen.Work.Height - r.Height) / 2);
                WindowFx.MoveToPixels(w, x, y);
            }
            catch { /* ignore */ }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>当前宠物一帧的图（用于关于/升级窗口的小形象）。拿不到就返回 null。</summary>
    public static System.Windows.Media.Imaging.BitmapSource? FaceImage(int size)
    {
        try
        {
            // A missing skin, a missing idle state, no frames or any exception all yield null, so
            // callers must handle a null image.
            var s = SkinLibrary.Get(App.Settings.Current.SkinId);
            if (s == null) return null;
            var idle = s.GetState("idle");
            if (idle == null || idle.Frames == null || idle.Frames.Length == 0) return null;
            return SpriteCache.Get(s, idle.Frames[0]);
        }
        catch { return null; }
    }
}
