/*
 * Coordinates two capture modes over one set of static state: scroll stitching into a tall PNG,
 * and timed GIF recording. The _active flag allows one session at a time. Each Begin method
 * records the region, hides the pet, shows the outline and HUD, installs a fresh GlobalHook and
 * starts a DispatcherTimer. Wheel events restart a 150 ms debounce whose tick appends a frame to
 * the stitcher, while the GIF timer grabs frames at a fixed rate. Enter or the HUD's Done finishes
 * a session and Esc or Cancelled discards it. Every finish, cancel and failed start ends in
 * Cleanup, which clears _active, drops the hook and HUD, and shows the pet again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using GuluPet.Core;
using GuluPet.UI;

namespace GuluPet.Capture
{
    /// <summary>
    /// 滚动长图与 GIF 录制的编排层。
    ///
    /// 滚动长图的操作方式：
    ///   1. 点「滚动长图」→ 选好区域 → 出现提示条：「请滚动鼠标」
    ///   2. 鼠标保持在目标窗口里，用滚轮往下翻
    ///   3. 滚到底再滚一下试试：没有新内容了就会自动完成
    ///      （或者直接按回车；按 Esc 取消）
    /// 实现：捕获 = WH_MOUSE_LL 全局钩子，
    /// 每次滚轮事件防抖 150ms 后抓一帧，ScrollStitcher 做重叠匹配拼接。
    /// </summary>
    public static class RecordService
    {
        // ---------------- 全局钩子（滚动 + GIF 都用） ----------------
        private static GlobalHook _hook;
        private static RecordHudWindow _hud;     // 顶部提示条（录制/滚动状态）
        /// <summary>
        /// Screen region of the current session in the same coordinates passed to CaptureBgra; both
        /// modes read it on every frame.
        /// </summary>
        private static Int32Rect _rect;
        /// <summary>
        /// Set by BeginScroll or BeginGif and cleared only in Cleanup; every timer tick and hook
        /// handler checks it, so a late event after finishing is ignored.
        /// </summary>
        private static bool _active;

        private static GuluPet.UI.RegionFrameWindow _frame; // 选择区域的描边框

        /// <summary>
        /// Replaces any previous HUD. If the outline frame fails, the failure is only logged, but
        /// an exception from the HUD reaches the calling Begin method's catch and aborts the
        /// session.
        /// </summary>
        private static void ShowHud(string title, string sub)
        {
            HideHud();
            double scale = ScaleForRect(_rect);
            // 先把区域描边框放到选择区域周围
            try
            {
                _frame = new GuluPet.UI.RegionFrameWindow();
                _frame.PlaceAt(_rect.X, _rect.Y, _rect.Width, _rect.Height, scale);
                _frame.Show();
            }
            catch (Exception ex) { Log.Warn("区域框显示失败: " + ex.Message); }

            _hud = new RecordHudWindow();
            _hud.SetText(title, sub);
            // The HUD takes right and bottom edges, whereas the frame above takes width and
            // height.
            _hud.PlaceAt(_rect.X, _rect.Y, _rect.X + _rect.Width, _rect.Y + _rect.Height, scale);
            _hud.Show();
        }
        /// <summary>
        /// Uses the DPI scale at the region's centre, e.g. a rect at (100,200) sized 800x600 is
        /// sampled at (500,500); any failure falls back to 1.0.
        /// </summary>
        private static double ScaleForRect(Int32Rect rect)
        {
            try
            {
                return CaptureService.DpiScaleForPointStatic(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            }
            catch { return 1.0; }
        }
        private static void HideHud()
        {
            if (_hud != null) { try { _hud.Close(); } catch { } _hud = null; }
            if (_frame != null) { try { _frame.Close(); } catch { } _frame = null; }
        }

        /// <summary>
        /// Disposes an existing hook first, so only one pair of native hooks is live; a failed
        /// install still leaves a session running that can be ended from the HUD.
        /// </summary>
        private static void InstallHook()
        {
            DisposeHook();
            _hook = new GlobalHook();
            if (!_hook.Install()) Log.Warn("全局钩子安装失败，滚动/录制可能收不到事件");
        }
        private static void DisposeHook()
        {
            if (_hook != null)
            {
                try { _hook.Dispose(); } catch { }
                _hook = null;
            }
        }

        private static void Cleanup()
        {
            _active = false;
            DisposeHook();
            HideHud();
            // 录制/滚动结束后把咕噜找回来
            if (App.Pet != null) App.Pet.ShowPet();
        }

        private static void Say(string text, int ms = 3000)
        {
            try { if (App.Pet != null) App.Pet.Say(text, ms); }
            catch { }
        }

        // =================================================================
        // 滚动长图
        // =================================================================
        private static ScrollStitcher _stitcher;
        private static DispatcherTimer _debounce;
        private static bool _capturing;
        private static int _scrollWheelEvents;
        private static int _scrollFrames;
        private static int _scrollRows;
        private static int _endStrikes; // 防抖抓帧连续几次「到底了」

        /// <summary>
        /// Ignored while another session is active. The first frame is appended before any
        /// scrolling, so it becomes the top of the image.
        /// </summary>
        public static void BeginScroll(Int32Rect region)
        {
            try
            {
                if (_active) return;
                _rect = region;
                _active = true;
                if (App.Pet != null) App.Pet.HidePet(false);

                // The stitcher is sized to the region, so every later frame from CaptureBgra must
                // have the same width and height.
                _stitcher = new ScrollStitcher(region.Width, region.Height, 20000);
                _scrollWheelEvents = 0;
                _scrollFrames = 0;
                _scrollRows = 0;
                _endStrikes = 0;
                // 先抓第一帧作为长图的「顶部」
                byte[] first = ScreenCapture.CaptureBgra(region.X, region.Y, region.Width, region.Height);
                _stitcher.Append(first);

                ShowHud("滚动截图", "在目标窗口里滚动鼠标滚轮；滚到底后按回车完成，Esc 取消");
                // These handlers are attached to the new HUD only; ShowHud has already closed the
                // previous one.
                _hud.Done += FinishScroll;
                _hud.Cancelled += CancelScroll;

                InstallHook();
                _hook.Wheel += OnScrollWheel;
                _hook.KeyDown += OnScrollKey;

                // 防抖定时器：一轮滚轮结束后 150ms 抓一帧
                _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                // Stopping inside Tick makes the timer one-shot until the next wheel event
                // restarts it.
                _debounce.Tick += (s, e) => { _debounce.Stop(); CaptureScrollFrame(); };
                // Started immediately, so one frame is captured 150 ms after the start even before
                // any wheel event.
                _debounce.Start();

                Log.Info("长图：开始 " + region.Width + "x" + region.Height);
            }
            catch (Exception ex)
            {
                Log.Error("开始滚动截图失败", ex);
                Cleanup();
                Say("", 3000);
            }
        }

        // 全局滚轮事件：每次滚动都重新开始防抖计时
        private static void OnScrollWheel(int dir)
        {
            // Each wheel notch stops and restarts the timer, so a burst of notches yields a single
            // capture 150 ms after the last one.
            if (!_active || _debounce == null) return;
            _scrollWheelEvents++;
            GuluPet.Core.Log.Info("长图：收到滚轮 dir=" + dir + " 次数=" + _scrollWheelEvents);
            _debounce.Stop();
            _debounce.Start();
        }

        private static void CaptureScrollFrame()
        {
            // _capturing blocks a nested capture while one is in progress.
            if (!_active || _stitcher == null || _capturing) return;
            _capturing = true;
            try
            {
                byte[] buf = ScreenCapture.CaptureBgra(_rect.X, _rect.Y, _rect.Width, _rect.Height);
                ScrollMatch m = _stitcher.Append(buf);
                _scrollFrames++;
                // Only ReachedEnd frames add strikes; a matched frame or an unmatched, non-end
                // frame resets the count, so the strikes must be consecutive.
                if (m.Matched) { _scrollRows += m.NewRows; _endStrikes = 0; }
                else if (m.ReachedEnd) _endStrikes++;
                else _endStrikes = 0;
                Log.Info("长图：抓帧#" + _scrollFrames + " matched=" + m.Matched + " new=" + m.NewRows + " end=" + m.ReachedEnd + " 高度=" + _stitcher.CurrentHeight);
                // The 2 px tolerance matches FinishScroll: with a 600 px region, a height of 602
                // counts as not scrolled and 603 counts as scrolled.
                bool scrolled = _stitcher.CurrentHeight > _rect.Height + 2;
                if (_hud != null)
                {
                    string sub;
                    if (m.Matched) sub = "已拼接 " + _stitcher.CurrentHeight + " px，继续滚动；到底会自动完成，回车也可以";
                    else if (m.ReachedEnd) sub = scrolled ? "看起来到底了，正在收尾…" : "没检测到滚动：确认区域里的内容会跟着滚轮动";
                    else sub = "等待滚动…（回车完成，Esc 取消）";
                    _hud.SetText("滚动截图 · 已拼接 " + _stitcher.CurrentHeight + " px", sub);
                }
                // Auto-finish needs real growth plus two consecutive end frames, so an
                // unscrollable region never finishes by itself and waits for Enter or Esc.
                if (scrolled && _endStrikes >= 2)
                {
                    Log.Info("长图：连续 " + _endStrikes + " 帧无新增，自动完成");
                    FinishScroll();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("滚动抓帧失败: " + ex.Message);
            }
            finally
            {
                _capturing = false;
            }
        }

        private static void OnScrollKey(int vk)
        {
            if (!_active) return;
            const int VK_RETURN = 0x0D, VK_ESCAPE = 0x1B;
            if (vk == VK_RETURN) { FinishScroll(); return; }
            if (vk == VK_ESCAPE) { CancelScroll(); return; }
        }

        /// <summary>
        /// All exits from the try, including the early returns, go through the finally block, which
        /// disposes the stitcher, runs Cleanup and shows msgLine as a speech bubble and a toast.
        /// </summary>
        private static void FinishScroll()
        {
            int viewport = _rect.Height;
            int outW = 0, outH = 0;
            byte[] bgra = null;
            string savedPath = null;
            string msgLine = "长图已结束。";
            try
            {
                // With no stitcher left, this runs Cleanup and returns; the finally block still
                // runs and shows the default message.
                if (_stitcher == null) { Cleanup(); return; }

                // 高度没变化 = 滚动没有生效（常见于选到录屏控制条/置顶窗口上方）
                if (_stitcher.CurrentHeight <= viewport + 2)
                {
                    Log.Info("长图：没有检测到滚动，高度=" + _stitcher.CurrentHeight + " 区域=" + viewport);
                    msgLine = "没检测到滚动，长图没生成：确认选择区域里的内容会跟着滚轮一起动。";
                    return;
                }

                // Finish yields a tightly packed BGRA buffer, so FromBgra is given stride 0 below
                // and computes it as outW * 4.
                bgra = _stitcher.Finish(out outW, out outH);
                if (bgra == null || outW <= 0 || outH <= 0)
                {
                    msgLine = "没有拼到内容，换个区域再试试。";
                    return;
                }
                var bmp = ScreenCapture.FromBgra(bgra, outW, outH, 0);
                savedPath = ScreenCapture.NewImagePath("长图");
                ScreenCapture.SavePng(bmp, savedPath);
                string copied = "并复制";
                // The PNG is already on disk at this point; a clipboard failure changes only the
                // wording of the message.
                try { Clipboard.SetImage(bmp); } catch { copied = "，复制失败"; }
                Log.Info("长图完成: " + savedPath + " " + outW + "x" + outH);
                msgLine = "长图拼好了（" + outH + " px），已保存" + copied + "。";
            }
            catch (Exception ex)
            {
                Log.Error("完成滚动截图失败", ex);
                msgLine = "长图生成失败，看看日志。";
                savedPath = null;
            }
            finally
            {
                if (_stitcher != null) { try { _stitcher.Dispose(); } catch { } _stitcher = null; }
                Cleanup();
                Say(msgLine, 3600);
                // savedPath is non-null only after a successful save, which picks the info icon
                // and opens Explorer with the file selected; every other outcome shows a warning.
                Toast.Show("滚动截图", msgLine, savedPath != null ? GuluPet.Interop.NativeMethods.NIIF_INFO : GuluPet.Interop.NativeMethods.NIIF_WARNING);
                if (savedPath != null)
                {
                    try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + savedPath + "\"") { UseShellExecute = true }); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Drops the stitcher and everything captured so far without saving.
        /// </summary>
        private static void CancelScroll()
        {
            if (_stitcher != null) { try { _stitcher.Dispose(); } catch { } _stitcher = null; }
            Cleanup();
            Say("", 1600); // 立刻隐藏气泡
        }

        // =================================================================
        // GIF 录制
        // =================================================================
        private static DispatcherTimer _gifTimer;
        private static List<byte[]> _gifFrames;
        private static DateTime _gifStart;
        private static long _gifBytes;
        private const int GifFps = 10;
        private const int GifMaxSeconds = 15;
        private const long GifMaxBytes = 220L * 1024 * 1024; // 单次录制 BGRA 帧总量上限

        /// <summary>
        /// Shares the _active guard with scrolling. Frames are kept in memory as raw BGRA buffers
        /// until FinishGif encodes them.
        /// </summary>
        public static void BeginGif(Int32Rect region)
        {
            try
            {
                if (_active) return;
                _rect = region;
                _active = true;
                if (App.Pet != null) App.Pet.HidePet(false);

                _gifFrames = new List<byte[]>();
                _gifBytes = 0;
                _gifStart = DateTime.Now;

                ShowHud("GIF 录制 · 0.0s", "最长 " + GifMaxSeconds + " 秒；按回车或点「完成」结束，Esc 取消");
                _hud.Done += FinishGif;
                _hud.Cancelled += CancelGif;
                InstallHook();
                _hook.KeyDown += OnGifKey;

                // 1000.0 / 10 gives a 100 ms interval; the encoder gets the same 100 ms per-frame
                // delay from the integer 1000 / GifFps.
                _gifTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0 / GifFps) };
                _gifTimer.Tick += (s, e) => CaptureGifFrame();
                _gifTimer.Start();
                Log.Info("GIF：开始录制 " + region.Width + "x" + region.Height);
            }
            catch (Exception ex)
            {
                Log.Error("开始 GIF 录制失败", ex);
                Cleanup();
                Say("", 3000);
            }
        }

        private static void CaptureGifFrame()
        {
            if (!_active) return;
            try
            {
                double elapsed = (DateTime.Now - _gifStart).TotalSeconds;
                // Limits are checked before each grab, so the last frame can push the total past
                // the cap. For an 800x600 region (1,920,000 bytes per frame), 120 frames hold
                // 230,400,000 bytes, under the 230,686,720-byte cap, so frame 121 is grabbed and
                // the next tick finishes after about 12 s, before the 15 s limit.
                if (elapsed >= GifMaxSeconds || _gifBytes >= GifMaxBytes) { FinishGif(); return; }
                byte[] buf = ScreenCapture.CaptureBgra(_rect.X, _rect.Y, _rect.Width, _rect.Height);
                _gifFrames.Add(buf);
                _gifBytes += buf.Length;
                // Updating the HUD every fifth frame means twice a second at 10 fps.
                if (_hud != null && (_gifFrames.Count % 5) == 0)
                {
                    _hud.SetText("GIF 录制 · " + elapsed.ToString("0.0") + "s",
                        _gifFrames.Count + " 帧 · " + (_gifBytes / (1024.0 * 1024)).ToString("0.0") + " MB · 回车完成");
                }
            }
            catch (Exception ex)
            {
                Log.Warn("GIF 抓帧失败: " + ex.Message);
                // A capture failure ends the recording but still encodes the frames gathered so
                // far.
                FinishGif();
            }
        }

        private static void OnGifKey(int vk)
        {
            if (!_active) return;
            if (vk == 0x0D) { FinishGif(); return; }
            if (vk == 0x1B) { CancelGif(); return; }
        }

        private static void FinishGif()
        {
            // The list is detached from the field first, so a second call, such as Enter arriving
            // together with a timer tick, sees null and only cleans up.
            var frames = _gifFrames;
            _gifFrames = null;
            try
            {
                if (_gifTimer != null) { _gifTimer.Stop(); _gifTimer = null; }
                if (frames == null || frames.Count == 0) { Say("", 3000); Cleanup(); return; }
                string path = System.IO.Path.Combine(
                    ScreenCapture.DefaultSaveDir(),
                    "录屏-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".gif");
                // Every buffer was captured at _rect's size, so the encoder can read all frames
                // with _rect.Width and _rect.Height.
                GifEncoder.Encode(path, frames, _rect.Width, _rect.Height, 1000 / GifFps, true, null);
                Log.Info("GIF 完成: " + path + " " + frames.Count + " 帧");
                Say("", 3600);
                RevealInExplorer(path);
            }
            catch (Exception ex)
            {
                Log.Error("导出 GIF 失败", ex);
                Say("", 3000);
            }
            finally
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Discards the recorded frames without encoding them.
        /// </summary>
        private static void CancelGif()
        {
            _gifFrames = null;
            if (_gifTimer != null) { _gifTimer.Stop(); _gifTimer = null; }
            Cleanup();
            Say("", 1600);
        }

        private static void RevealInExplorer(string path)
        {
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
            catch { }
        }

    }
}
