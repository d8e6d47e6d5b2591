/*
 * Draws a red, click-through border around a screen region. The transparent, tool-window and
 * no-activate styles let mouse input reach whatever is underneath and stop the frame from taking
 * focus. PlaceAt converts the region's pixel coordinates to WPF units.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using GuluPet.Core;
using GuluPet.Interop;

namespace GuluPet.UI
{
    public partial class RegionFrameWindow : Window
    {
        private const double Inflate = 3;

        public RegionFrameWindow()
        {
            InitializeComponent();
            SourceInitialized += (s, e) =>
            {
                try
                {
                    IntPtr h = new WindowInteropHelper(this).Handle;
                    long ex = NativeMethods.GetWindowLongPtr(h, NativeMethods.GWL_EXSTYLE).ToInt64();
                    ex |= NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE;
                    NativeMethods.SetWindowLongPtr(h, NativeMethods.GWL_EXSTYLE, new IntPtr(ex));
                }
                catch (Exception ex) { Log.Warn("区域框穿透设置失败: " + ex.Message); }
            };
        }

        /// <summary>按物理像素定位+定尺寸，外扩 3 像素。</summary>
        public void PlaceAt(int xPx, int yPx, int wPx, int hPx, double scale)
        {
            try
            {
                if (scale <= 0) scale = 1.0;
                // Pixels are divided by scale to get WPF units, then the window grows by 3 on
                // every side so the 3-unit border sits outside the region. For example, x 300 at
                // scale 1.5 gives Left 197, and a width of 600 gives Width 406.
                Left = xPx / scale - Inflate;
                Top = yPx / scale - Inflate;
                Width = Math.Max(1, wPx / scale + Inflate * 2);
                Height = Math.Max(1, hPx / scale + Inflate * 2);
            }
            catch (Exception ex) { Log.Warn("区域框定位失败: " + ex.Message); }
        }
    }
}
