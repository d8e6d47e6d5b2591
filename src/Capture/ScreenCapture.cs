/*
 * Grabs screen pixels with GDI into a top-down, 32-bit BGRA byte array, then wraps that buffer as
 * a frozen WPF BitmapSource for display, cropping or PNG saving. CaptureRegion first switches the
 * thread to per-monitor v2 DPI awareness so that coordinates are physical pixels, and restores the
 * previous context afterwards. CaptureBgra on its own uses whatever awareness the thread already
 * has. Save paths combine DefaultSaveDir, which falls back to the desktop, with a timestamped file
 * name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GuluPet.Interop;

namespace GuluPet.Capture
{
    /// <summary>
    /// GDI 屏幕抓取。
    /// 抓取前把线程 DPI 感知临时切到 Per-Monitor v2，
    ///   这样 GetSystemMetrics / 虚拟桌面坐标返回的都是「物理像素」，
    ///   截图不会在 125%/150% 缩放下被裁掉一部分。
    /// </summary>
    public static class ScreenCapture
    {
        private const int SRCCOPY = 0x00CC0020;
        /// <summary>
        /// CAPTUREBLT makes BitBlt include layered windows on top of the region, not just ordinary
        /// window content.
        /// </summary>
        private const int CAPTUREBLT = 0x40000000;
        private const int DIB_RGB_COLORS = 0;
        private const int BI_RGB = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int biSize; public int biWidth; public int biHeight;
            public short biPlanes; public short biBitCount; public int biCompression;
            public int biSizeImage; public int biXPelsPerMeter; public int biYPelsPerMeter;
            public int biClrUsed; public int biClrImportant;
        }

        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int w, int h);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);
        [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines,
            [Out] byte[] bits, ref BITMAPINFOHEADER info, uint usage);

        /// <summary>从屏幕抓一块区域，返回 BGRA 像素缓冲（CPU）。</summary>
        public static byte[] CaptureBgra(int x, int y, int w, int h)
        {
            // An empty or negative size throws before any GDI object is created.
            if (w <= 0 || h <= 0) throw new ArgumentException("抓取区域为空");

            IntPtr screen = IntPtr.Zero, mem = IntPtr.Zero, bmp = IntPtr.Zero, oldObj = IntPtr.Zero;
            try
            {
                screen = GetDC(IntPtr.Zero);
                if (screen == IntPtr.Zero) throw new InvalidOperationException("GetDC 失败");

                mem = CreateCompatibleDC(screen);
                bmp = CreateCompatibleBitmap(screen, w, h);
                if (bmp == IntPtr.Zero) throw new InvalidOperationException("创建位图失败");
                // The previous object is kept so the finally block can select it back before the
                // bitmap is deleted, because GDI should not delete a bitmap that is still selected
                // into a DC.
                oldObj = SelectObject(mem, bmp);

                // Source coordinates are screen coordinates on the desktop DC; the destination
                // always starts at (0,0) of the memory bitmap.
                if (!BitBlt(mem, 0, 0, w, h, screen, x, y, SRCCOPY | CAPTUREBLT))
                    throw new InvalidOperationException("BitBlt 失败");

                // A negative height requests top-down rows, so buffer row 0 is the top of the
                // region, as FromBgra and the stitcher expect.
                var info = new BITMAPINFOHEADER
                {
                    biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER)),
                    biWidth = w,
                    biHeight = -h, // top-down
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = BI_RGB
                };
                // At 32 bits per pixel each row is w * 4 bytes, already DWORD-aligned, so the
                // buffer needs no row padding; e.g. 800x600 needs 1,920,000 bytes.
                byte[] buf = new byte[w * h * 4];
                int rows = GetDIBits(mem, bmp, 0, (uint)h, buf, ref info, DIB_RGB_COLORS);
                if (rows == 0) throw new InvalidOperationException("GetDIBits 失败");
                return buf;
            }
            finally
            {
                // Cleanup runs in the reverse order of creation and skips handles that were never
                // obtained, so a failure at any step releases only what exists.
                if (mem != IntPtr.Zero && oldObj != IntPtr.Zero) SelectObject(mem, oldObj);
                if (bmp != IntPtr.Zero) DeleteObject(bmp);
                if (mem != IntPtr.Zero) DeleteDC(mem);
                if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen);
            }
        }

        /// <summary>把 BGRA 缓冲变成可显示/可保存的 BitmapSource。</summary>
        public static BitmapSource FromBgra(byte[] bgra, int w, int h, int stride = 0)
        {
            // A stride of 0 or less means tightly packed rows, e.g. width 800 gives 3200 bytes.
            if (stride <= 0) stride = w * 4;
            var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bgra, stride);
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            src.Freeze();
            return src;
        }

        /// <summary>抓一块显示器（物理像素坐标）。</summary>
        public static BitmapSource CaptureMonitor(RECT monitor)
        {
            return CaptureRegion(monitor);
        }

        /// <summary>抓物理像素区域并返回 BitmapSource。</summary>
        public static BitmapSource CaptureRegion(RECT rect)
        {
            // 临时进入物理像素坐标系，避免 GDI BitBlt 用逻辑坐标取样
            IntPtr old = IntPtr.Zero;
            // If the call throws or returns zero, capture goes ahead in the current DPI context
            // and nothing is restored afterwards.
            try { old = NativeMethods.SetThreadDpiAwarenessContext(NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
            catch { }
            try
            {
                byte[] buf = CaptureBgra(rect.Left, rect.Top, rect.Width, rect.Height);
                return FromBgra(buf, rect.Width, rect.Height);
            }
            finally
            {
                // A non-zero value is the previous context returned by the switch, restored even
                // when the capture throws.
                if (old != IntPtr.Zero)
                {
                    try { NativeMethods.SetThreadDpiAwarenessContext(old); } catch { }
                }
            }
        }

        /// <summary>裁剪（坐标相对于 source 左上角，单位=source 的像素）。</summary>
        public static BitmapSource Crop(BitmapSource source, int x, int y, int w, int h)
        {
            if (source == null) return null;
            // Clamping keeps the crop inside the source and at least 1x1: for a 100x50 source,
            // (120,-5,30,80) becomes x=99, y=0, w=1, h=50.
            x = Math.Max(0, Math.Min(x, source.PixelWidth - 1));
            y = Math.Max(0, Math.Min(y, source.PixelHeight - 1));
            w = Math.Max(1, Math.Min(w, source.PixelWidth - x));
            h = Math.Max(1, Math.Min(h, source.PixelHeight - y));
            var cb = new CroppedBitmap(source, new System.Windows.Int32Rect(x, y, w, h));
            cb.Freeze();
            return cb;
        }

        /// <summary>保存 PNG 到磁盘。</summary>
        public static void SavePng(BitmapSource image, string path)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(image));
            using (var fs = File.Create(path))
            {
                enc.Save(fs);
            }
        }

        /// <summary>默认保存目录（图片库 / 咕噜截图 子文件夹）。</summary>
        public static string DefaultSaveDir()
        {
            try
            {
                // The "咕噜截图" subfolder goes under Pictures, or under the Desktop when Pictures is
                // not available, and it is created on demand.
                string pics = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (string.IsNullOrEmpty(pics))
                    pics = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var dir = Path.Combine(pics, "咕噜截图");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
            catch
            {
                // On any failure, including failing to create the folder, files go straight onto
                // the desktop without the subfolder.
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }

        /// <summary>拼一个带时间戳的截图文件名。</summary>
        public static string NewImagePath(string prefix)
        {
            // The timestamp has one-second resolution, so two images with the same prefix in the
            // same second get the same path.
            string name = prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png";
            return Path.Combine(DefaultSaveDir(), name);
        }
    }
}
