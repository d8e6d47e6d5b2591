/*
 * Takes a screenshot and acts on the result. StartCapture hides the pet and every pin window, then
 * waits 320 ms on a DispatcherTimer before DoCapture grabs a frozen image of the whole virtual
 * desktop and shows a SnipOverlayWindow over it. The overlay's Finished event goes to
 * HandleResult, which shows the pins and the pet again and then copies, pins, saves or starts GIF
 * or scroll recording. Static state shared across calls: _pins holds the open pin windows,
 * _overlay the current overlay, and _lastImage/_lastRect the latest non-cancelled result that
 * PinLast reuses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using GuluPet.Interop;
using GuluPet.UI;

namespace GuluPet.Capture
{
    public static class CaptureService
    {
        /// <summary>
        /// Open pin windows. Each pin removes itself in its Closed handler, so the list only holds
        /// windows that have not closed yet.
        /// </summary>
        private static readonly List<PinWindow> _pins = new();
        /// <summary>
        /// At most one overlay at a time. A capture started while one is open closes the old
        /// overlay first.
        /// </summary>
        private static SnipOverlayWindow _overlay;

        public static void StartCapture()
        {
            // Any failure while hiding the pet or pins is ignored, so the capture still goes
            // ahead.
            try
            {
                if (App.Pet != null) App.Pet.HidePet(false);   // 临时藏起宠物，避免截进去
                HideAllPins();
            }
            catch { }

            // The 320 ms delay gives the hidden pet and pins time to leave the screen before
            // pixels are grabbed. The timer stops itself in its first Tick, so DoCapture runs
            // once.
            var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
            delay.Tick += (s, e) =>
            {
                delay.Stop();
                DoCapture();
            };
            delay.Start();
        }

        private static void DoCapture()
        {
            try
            {
                // 虚拟桌面（物理像素）：截图窗口用它作区域
                GetCursorPos(out POINT cursor);
                RECT vd = WindowFx.VirtualDesktopPx();
                // DPI is read from the monitor under the centre of the virtual desktop. For
                // example, a desktop at Left -1920 with Width 3840 gives centre x 0.
                double dpi = DpiScaleForPoint(vd.Left + vd.Width / 2, vd.Top + vd.Height / 2);

                // The image is captured before the overlay is created, so the overlay never
                // appears in it.
                var frozen = ScreenCapture.CaptureRegion(vd);
                if (_overlay != null)
                {
                    try { _overlay.Close(); } catch { }
                    _overlay = null;
                }
                var overlay = new SnipOverlayWindow(vd, frozen, dpi);
                overlay.Finished += HandleResult;
                // The field is cleared only if it still points at this overlay. A late Closed from
                // a replaced overlay therefore cannot wipe the newer one.
                overlay.Closed += (_, __) =>
                {
                    if (_overlay == overlay) _overlay = null;
                };
                _overlay = overlay;
                overlay.Show();
                overlay.Activate();
                Core.Log.Info($"截图：开始，虚拟桌面 ({vd.Left},{vd.Top}) {vd.Width}x{vd.Height} @{dpi}");
            }
            catch (Exception ex)
            {
                // HandleResult never runs on this path, so the pins and the pet are restored here.
                Core.Log.Error("截图失败", ex);
                RestorePins();
                if (App.Pet != null)
                {
                    App.Pet.ShowPet();
                    App.Pet.Say("截图失败", 3000);
                }
            }
        }

        public static double DpiScaleForPointStatic(int x, int y) => DpiScaleForPoint(x, y);

        private static double DpiScaleForPoint(int x, int y)
        {
            try
            {
                IntPtr hMon = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
                // GetDpiForMonitor returns 0 on success. For example, 144 dpi gives a scale of
                // 1.5. Any failure, exception or zero DPI falls back to 1.0.
                if (GetDpiForMonitor(hMon, MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0 && dpiX > 0)
                    return dpiX / 96.0;
            }
            catch { }
            return 1.0;
        }

        // ---- Result handling ----
        private static void HandleResult(SnipResult r)
        {
            if (r == null) return;  // 取消：覆盖层/编辑条已落下，这里只负责收尾
            RestorePins();
            if (App.Pet != null) App.Pet.ShowPet();

            // Every action except Cancel records the result in _lastImage/_lastRect for PinLast.
            switch (r.Action)
            {
                case SnipAction.Cancel:
                    break;
                case SnipAction.Copy:
                    Say(CopyToClipboard(r.Image) ? "复制成功" : "复制失败");
                    Remember(r);
                    break;
                case SnipAction.Pin:
                    Remember(r);
                    // The pin is placed from the capture rectangle's top-left, which is in
                    // physical pixels.
                    PinImage(r.Image, r.Rect.X, r.Rect.Y);
                    break;
                case SnipAction.Save:
                    SaveImage(r.Image);
                    Remember(r);
                    break;
                case SnipAction.Gif:
                    Remember(r);
                    StartGifRecording(r.Rect);
                    break;
                case SnipAction.Scroll:
                    Remember(r);
                    StartScrollCapture(r.Rect);
                    break;
            }
        }

        public static bool CopyToClipboard(System.Windows.Media.Imaging.BitmapSource image)
        {
            // Clipboard exceptions are logged and turned into false. The caller shows the success
            // or failure message.
            try { if (image != null) System.Windows.Clipboard.SetImage(image); return true; }
            catch (Exception ex) { Core.Log.Warn("复制到剪贴板失败: " + ex.Message); return false; }
        }

        private static System.Windows.Media.Imaging.BitmapSource _lastImage;
        private static Int32Rect _lastRect;

        private static void Remember(SnipResult r)
        {
            _lastImage = r.Image;
            _lastRect = r.Rect;
        }

        public static void PinLast()
        {
            // With nothing captured yet, PinLast starts a new capture instead of pinning.
            if (_lastImage == null)
            {
                StartCapture();
                return;
            }
            // The re-pin is offset 24 physical pixels right and down from the original capture
            // position.
            PinImage(_lastImage, _lastRect.X + 24, _lastRect.Y + 24);
        }

        public static void PinImage(System.Windows.Media.Imaging.BitmapSource image, int screenX, int screenY)
        {
            try
            {
                if (image == null) return;
                // 图按截取物理像素 = 屏幕物理像素给出，DIP 缩放用该位置所在显示器
                double dpi = DpiScaleForPoint(screenX, screenY);
                // Converts physical pixels to DIPs using the scale of the target monitor, then
                // adds 8. For example, x = 1500 at scale 1.5 gives 1000 + 8 = 1008.
                var pin = new PinWindow(image, new Point(screenX / dpi + 8, screenY / dpi + 8), dpi);
                pin.Closed += (_, __) => _pins.Remove(pin);
                _pins.Add(pin);
                pin.Show();
                Say("已贴到屏幕", 2400);
            }
            catch (Exception ex) { Core.Log.Warn("贴图失败: " + ex.Message); }
        }

        public static void CloseAllPins()
        {
            // Iterates over a copy, because each Close raises Closed, which removes the pin from
            // _pins while the loop is running.
            foreach (var p in new List<PinWindow>(_pins))
            {
                try { p.Close(); } catch { }
            }
            _pins.Clear();
        }

        private static void HideAllPins()
        {
            // Pins are collapsed rather than closed, so RestorePins can show the same windows
            // again.
            foreach (var p in _pins)
            {
                try { p.Visibility = Visibility.Collapsed; } catch { }
            }
        }

        private static void RestorePins()
        {
            foreach (var p in _pins)
            {
                try { p.Visibility = Visibility.Visible; } catch { }
            }
        }

        private static void SaveImage(System.Windows.Media.Imaging.BitmapSource image)
        {
            try
            {
                // Save failures from path creation or PNG writing are logged and reported to the
                // user with a message.
                string path = ScreenCapture.NewImagePath("截图");
                ScreenCapture.SavePng(image, path);
                Say("已保存", 3000);
                Core.Log.Info("截图已保存: " + path);
            }
            catch (Exception ex)
            {
                Core.Log.Warn("保存截图失败: " + ex.Message);
                Say("保存失败", 3000);
            }
        }

        public static void StartGifRecording(Int32Rect rect) => RecordService.BeginGif(rect);

        public static void StartScrollCapture(Int32Rect rect) => RecordService.BeginScroll(rect);

        // ---- Interop ----
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT pt);

        /// <summary>
        /// Win32 flag values: MONITOR_DEFAULTTONEAREST picks the closest monitor when the point
        /// lies outside all of them, and MDT_EFFECTIVE_DPI asks for the scaled (effective) DPI.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const int MDT_EFFECTIVE_DPI = 0;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmon, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// Does nothing when no pet exists and swallows exceptions, so a message failure cannot
        /// break a capture action.
        /// </summary>
        private static void Say(string text, int ms = 2600)
        {
            try { if (App.Pet != null) App.Pet.Say(text, ms); } catch { }
        }
    }
}
