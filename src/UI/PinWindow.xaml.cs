/*
 * Pins a captured bitmap as a borderless, topmost window sized to the image's device-independent
 * size. Left-drag moves it, the wheel zooms around the cursor, Ctrl+wheel changes opacity, and the
 * corner grip resizes it freely. Everything that sets the size goes through _zoom and ApplyZoom,
 * except the grip, which writes Width and Height directly and afterwards rebuilds _zoom from the
 * new width. Copy and save always use the unscaled source bitmap, whatever the current size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GuluPet.Capture;
using GuluPet.Core;

namespace GuluPet.UI
{
    /// <summary>贴图：把截图置顶显示，可拖动/缩放。</summary>
    public partial class PinWindow : Window
    {
        private readonly BitmapSource _source;
        /// <summary>
        /// Size at zoom 1.0 in device-independent units, fixed at construction; every zoom step
        /// multiplies these values.
        /// </summary>
        private readonly double _baseW, _baseH;
        private Point _dragStart;
        private bool _dragging;
        private bool _resizing;
        private Point _resizeStart;
        private double _resizeStartW, _resizeStartH;
        private double _zoom = 1.0;

        public PinWindow(BitmapSource image, Point screenDip, double dpiScale = 0)
        {
            InitializeComponent();
            _source = image;
            Pic.Source = image;
            // A caller-supplied scale wins; otherwise the window is asked (the system scale while it
            // has no presentation source), and any non-positive result falls back to 1.0. Example:
            // a 300 px wide image at scale 1.5 opens 200 units wide.
            var scale = dpiScale > 0 ? dpiScale : VisualTreeHelperSafe.DpiScale(this);
            if (scale <= 0) scale = 1.0;
            _baseW = image.PixelWidth / scale;
            _baseH = image.PixelHeight / scale;
            Width = _baseW;
            Height = _baseH;
            Left = screenDip.X;
            Top = screenDip.Y;

            Loaded += (s, e) => { Activate(); Focus(); };
        }

        private void ApplyZoom()
        {
            // Clamps the factor to 0.1–4.0 before applying it, so repeated wheel steps stop at the
            // limits instead of shrinking or growing without bound.
            _zoom = Math.Max(0.1, Math.Min(4.0, _zoom));
            Width  = _baseW * _zoom;
            Height = _baseH * _zoom;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A double click resets to the original size and does not begin a drag.
            if (e.ClickCount == 2) { _zoom = 1.0; ApplyZoom(); e.Handled = true; return; }
            _dragging = true;
            _dragStart = e.GetPosition(this);
            CaptureMouse();
            // The thicker frame and resize grip appear on the first left press and stay shown
            // afterwards; nothing in this class hides them again.
            TriggerShowControls();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            var pos = e.GetPosition(this);
            // The cursor position is relative to the window, which moves along with it, so each
            // move event applies only the offset since the previous one.
            Left += pos.X - _dragStart.X;
            Top += pos.Y - _dragStart.Y;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragging) { _dragging = false; ReleaseMouseCapture(); }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Opacity moves in steps of 0.1 and stays within 0.2–1.0, so the pinned image
                // never becomes fully invisible.
                var op = e.Delta > 0 ? 0.1 : -0.1;
                Opacity = Math.Max(0.2, Math.Min(1.0, Opacity + op));
            }
            else
            {
                var pos = e.GetPosition(this);
                double oldW = Width, oldH = Height;
                _zoom *= (e.Delta > 0 ? 1.1 : 1 / 1.1);
                ApplyZoom();
                // Shifts the window so that the point under the cursor stays put. Example: width
                // 200 with the cursor at x 50, zooming by 1.1 gives width 220, so Left moves back
                // by 50 / 200 × 20 = 5. When the zoom is already clamped the size is unchanged and
                // the shift is zero.
                Left -= pos.X / oldW * (Width - oldW);
                Top  -= pos.Y / oldH * (Height - oldH);
            }
            e.Handled = true;
        }

        private void TriggerShowControls()
        {
            Frame.BorderThickness = new Thickness(3);
            Grip.Visibility = Visibility.Visible;
        }

        private void Grip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _resizing = true;
            _resizeStart = e.GetPosition(this);
            _resizeStartW = Width;
            _resizeStartH = Height;
            Grip.CaptureMouse();
            e.Handled = true;
        }

        private void Grip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_resizing) return;
            var pos = e.GetPosition(this);
            // Width and height follow the drag independently, each at least 24 units, so the
            // image's proportions can change here.
            double newW = Math.Max(24, _resizeStartW + (pos.X - _resizeStart.X));
            double newH = Math.Max(24, _resizeStartH + (pos.Y - _resizeStart.Y));
            Width  = newW;
            Height = newH;
        }

        private void Grip_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_resizing) return;
            _resizing = false;
            Grip.ReleaseMouseCapture();
            // Only the width ratio is kept, so the next zoom step sets both sides from it and
            // restores the image's proportions.
            _zoom = _baseW > 0 ? Width / _baseW : 1.0;
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Escape || e.Key == Key.Delete) { Close(); e.Handled = true; return; }
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Copies the full-resolution source; clipboard failures are swallowed.
                try { Clipboard.SetImage(_source); } catch { }
                e.Handled = true; return;
            }
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            // The menu is rebuilt on each right-button release, so the topmost check mark always
            // reflects the current state.
            var menu = new ContextMenu();
            menu.Items.Add(MakeItem("复制", () => { try { Clipboard.SetImage(_source); } catch { } }));
            menu.Items.Add(MakeItem("另存为…", () => { SaveAs(); }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MakeItem("原尺寸", () => { _zoom = 1.0; ApplyZoom(); }));
            menu.Items.Add(MakeItem("放大 10%", () => { _zoom *= 1.1; ApplyZoom(); }));
            menu.Items.Add(MakeItem("缩小 10%", () => { _zoom /= 1.1; ApplyZoom(); }));
            menu.Items.Add(new Separator());
            var top = new MenuItem { Header = "置顶显示", IsCheckable = true, IsChecked = Topmost };
            top.Click += (s, ev) => { Topmost = top.IsChecked; };
            menu.Items.Add(top);
            menu.Items.Add(new Separator());
            menu.Items.Add(MakeItem("关闭（Esc）", () => { Close(); }));
            menu.PlacementTarget = this;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private static MenuItem MakeItem(string header, Action action)
        {
            var mi = new MenuItem { Header = header };
            // Any exception thrown by a menu action is swallowed here, so a failing command leaves
            // the window open and usable.
            mi.Click += (s, ev) => { try { action(); } catch { } };
            return mi;
        }

        private void SaveAs()
        {
            try
            {
                // The suggested file name carries the current local time, down to the second.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PNG 图片 (*.png)|*.png",
                    FileName = "贴图-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png"
                };
                if (dlg.ShowDialog() == true) ScreenCapture.SavePng(_source, dlg.FileName);
            }
            catch (Exception ex) { Log.Warn("另存贴图失败: " + ex.Message); }
        }
    }

    /// <summary>
    /// Reads the device scale factor of the screen the window is rendered on.
    /// </summary>
    internal static class VisualTreeHelperSafe
    {
        public static double DpiScale(Window w)
        {
            try
            {
                var src = PresentationSource.FromVisual(w);
                if (src != null && src.CompositionTarget != null)
                    return src.CompositionTarget.TransformToDevice.M11;
            }
            catch { }
            return GuluPet.Interop.WindowFx.SystemDpiScale();
        }
    }
}
