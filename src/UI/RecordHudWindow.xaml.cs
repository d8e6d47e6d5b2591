/*
 * Floating recording panel that sits just outside a captured screen region without taking focus.
 * Once the handle exists, it gains no-activate and tool-window styles. Its pixel position is
 * recomputed whenever a target is set and whenever the window loads, resizes or renders. Finish
 * and cancel only raise events, and the subscriber decides what happens next.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GuluPet.Core;
using GuluPet.Interop;

namespace GuluPet.UI
{
    public partial class RecordHudWindow : Window
    {
        public event Action Done;
        public event Action Cancelled;

        public RecordHudWindow()
        {
            InitializeComponent();
            SourceInitialized += (s, e) => MakeNoActivate();
            Loaded += (s, e) => ApplyPosition();
            SizeChanged += (s, e) => ApplyPosition();
            ContentRendered += (s, e) => ApplyPosition();
        }

        private void MakeNoActivate()
        {
            try
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                if (h == IntPtr.Zero) return;
                // The existing extended style is read and the new flags are ORed in, so WPF's own
                // flags are kept; any failure is ignored.
                long ex = NativeMethods.GetWindowLongPtr(h, NativeMethods.GWL_EXSTYLE).ToInt64();
                ex |= (NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
                NativeMethods.SetWindowLongPtr(h, NativeMethods.GWL_EXSTYLE, new IntPtr(ex));
            }
            catch { }
        }

        public void SetText(string title, string sub)
        {
            TitleText.Text = title;
            SubText.Text = sub;
        }

        public void SetDoneText(string text)
        {
            DoneBtn.Content = text;
        }

        // 坐标均为物理像素
        private int _regionX, _regionY, _regionRight, _regionBottom;
        private bool _hasTarget;

        public void PlaceAt(int xPx, int yPx, int regionRight, int regionBottom, double scale = 0)
        {
            _regionX = xPx; _regionY = yPx; _regionRight = regionRight; _regionBottom = regionBottom;
            // ApplyPosition does nothing until a target exists, so the earlier Loaded and
            // SizeChanged calls return immediately.
            _hasTarget = true;
            ApplyPosition();
        }

        private void ApplyPosition()
        {
            if (!_hasTarget) return;
            try
            {
                // Forcing layout first means a size change caused by new text is measured before
                // the window rect is read.
                UpdateLayout();
                int w, h;
                RECT rr = new RECT();
                WindowFx.GetWindowRectPx(this, out rr);
                w = rr.Width; h = rr.Height;
                // Without a native rect, the WPF size is used instead, or 270×90 before layout,
                // scaled by DPI; at 150%, a width of 270 becomes 405 px.
                if (w <= 0 || h <= 0)
                {
                    double scale = 1.0;
                    try { DpiScale dpi = VisualTreeHelper.GetDpi(this); if (dpi.DpiScaleX > 0) scale = dpi.DpiScaleX; } catch { }
                    w = (int)((ActualWidth > 0 ? ActualWidth : 270) * scale);
                    h = (int)((ActualHeight > 0 ? ActualHeight : 90) * scale);
                }

                // The panel uses the monitor holding the region's centre, and its work area unless
                // that area is empty.
                ScreenInfo scr = WindowFx.GetScreenForPoint((_regionX + _regionRight) / 2, (_regionY + _regionBottom) / 2);
                GuluPet.Interop.RECT bounds = scr.Work;
                if (bounds.Width <= 0 || bounds.Height <= 0) bounds = scr.Monitor;
                int margin = 24;
                // By default the panel sits below the region, right-aligned with a 24 px gap; for
                // a region right of 1900, bottom of 1000 and panel width of 405, that gives x 1471
                // and y 1024.
                int x = _regionRight - w - margin;
                int y = _regionBottom + margin;
                // If the panel would pass the screen bottom, it flips above the region. The clamps
                // then keep it 8 px inside the bounds, and the right-edge check runs last, so it
                // wins for x.
                if (y + h > bounds.Bottom) y = _regionY - h - margin;
                if (y < bounds.Top + 8) y = bounds.Top + 8;
                if (x < bounds.Left + 8) x = bounds.Left + 8;
                if (x + w > bounds.Right - 8) x = bounds.Right - w - 8;

                WindowFx.SetRectPixels(this, x, y, w, h);
            }
            catch (Exception ex) { Log.Warn("HUD 定位失败: " + ex.Message); }
        }

        private void Done_Click(object sender, RoutedEventArgs e) { if (Done != null) Done(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { if (Cancelled != null) Cancelled(); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape raises Cancelled just as the cancel button does, and nothing here closes the
            // window.
            if (e.Key == Key.Escape) { if (Cancelled != null) Cancelled(); }
        }
    }
}
