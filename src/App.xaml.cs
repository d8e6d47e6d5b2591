using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GuluPet.Capture;
using GuluPet.Chat;
using GuluPet.ClipboardHistory;
using GuluPet.Audio;
using GuluPet.Core;
using GuluPet.Culture;
using GuluPet.Files;
using GuluPet.Focus;
using GuluPet.Health;
using GuluPet.Interop;
using GuluPet.Pet;
using GuluPet.Reminder;
using GuluPet.Todos;
using GuluPet.UI;

namespace GuluPet
{
    public partial class App : Application
    {
        /// <summary>
        /// Used as the base text of the tray tooltip and as the caption of the startup-failure
        /// message box.
        /// </summary>
        public const string ProductName = "咕噜桌宠";
        /// <summary>
        /// Assigned at the start of OnStartup. Static helpers such as OpenPanel, RunOrganize and
        /// ChangeStashDir do nothing, or report failure, while it is still null.
        /// </summary>
        public static App Instance { get; private set; }

        /// <summary>
        /// All service properties are assigned once in InitServices and stay null until then, which
        /// is why several static helpers check them for null first.
        /// </summary>
        public static SettingsService Settings { get; private set; }
        public static PetStateService PetState { get; private set; }
        public static QuoteService Quotes { get; private set; }
        public static AlarmService Alarms { get; private set; }
        public static StashService Stash { get; private set; }
        public static OrganizerService Organizer { get; private set; }
        public static QuickFolderService QuickFolders { get; private set; }
        public static SedentaryService Sedentary { get; private set; }
        public static SleepWakeService SleepWake { get; private set; }
        public static HealthService Health { get; private set; }
        public static TodoService Todos { get; private set; }
        public static ClipboardService Clipboard { get; private set; }
        public static PomodoroService Focus { get; private set; }
        public static ChatService Chat { get; private set; }
        public static PetBrain Brain { get; private set; }
        public static TrayIcon Tray { get; private set; }

        // 待办有增删改时刷新桌宠上的待办气泡（桌宠尚未创建时静默跳过）。
        public static void RefreshTodoBadge()
        {
            try { if (Pet != null) Pet.RefreshTodoBadge(); } catch { }
        }
        /// <summary>
        /// Assigned in CreatePet. It stays null on the --selftest path, which exits before the
        /// window is created.
        /// </summary>
        public static PetWindow Pet { get; private set; }
        public static string VersionText
        {
            get
            {
                try
                {
                    var v = typeof(App).Assembly.GetName().Version;
                    return v.Major + "." + v.Minor + "." + v.Build;
                }
                catch { return "1.1.0"; }
            }
        }

        // 设置窗口要打开到哪一页；控制中心的按钮在打开设置前写入，窗口打开后即消费掉。
        public static string PendingSettingsTab { get; set; }

        /// <summary>
        /// Maps a panel key such as "alarm" or "settings" to its open window. ShowPanel reuses a
        /// visible window for that key, and each window's Closed handler removes its entry.
        /// </summary>
        private readonly Dictionary<string, Window> _panels = new Dictionary<string, Window>();

        /// <summary>
        /// Reminder windows in the order they were shown. The count decides how far each new window
        /// is offset, and when the list empties the alarm show ends.
        /// </summary>
        private readonly List<ReminderWindow> _reminders = new List<ReminderWindow>();

        /// <summary>
        /// Set by ShutdownApp and RestartApp. Once set, OnSettingsChanged and DetectFullscreen stop
        /// touching the pet.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// Set only by RestartApp. It makes Cleanup skip saving settings, pet state, chat, alarms,
        /// organizer and stash.
        /// </summary>
        private bool _skipSaveOnExit;
        /// <summary>
        /// Makes the click-through hint appear at most once per process.
        /// </summary>
        private bool _clickThroughWarned;
        private static int? _pendingSoakMinutes;
        /// <summary>
        /// Soak state: the timer ticks every minute. _soakStart is the time elapsed minutes are
        /// measured from. _soakMinutes is the run length, where 0 means no automatic exit.
        /// </summary>
        private DispatcherTimer _soakTimer;
        private DateTime _soakStart;
        private int _soakMinutes;
        /// <summary>
        /// Number of files moved by idle organizing that the user has not yet been told about.
        /// MaybeAutoOrganize adds to it, and FlushAutoOrganizeReport reads it and resets it to
        /// zero.
        /// </summary>
        private static int _autoOrganizePending;
        /// <summary>
        /// Starts at MinValue so the first idle run passes the one-run-per-60-minutes throttle.
        /// </summary>
        private static DateTime _lastAutoOrganize = DateTime.MinValue;
        /// <summary>
        /// Last pomodoro phase seen. OnFocusChanged ignores repeated notifications for the same
        /// phase, so white noise is not started twice.
        /// </summary>
        private static PomodoroPhase _lastFocusPhase = PomodoroPhase.Idle;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Instance = this;
            // With explicit shutdown the process keeps running with only the tray icon, even when
            // every window is hidden or closed. It ends only through the Shutdown calls in this
            // class.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Per-monitor DPI awareness is set before any window exists. If the call fails, only a
            // warning is logged and startup continues.
            try { NativeMethods.SetThreadDpiAwarenessContext(NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
            catch (Exception ex) { Log.Warn("设置线程 DPI 上下文失败: " + ex.Message); }

            // Paths and logging are initialized before the first log line and before the
            // single-instance check, so a second instance that exits at once still logs why.
            AppPaths.Init();
            Log.Init();
            Log.Info("=== 咕噜桌宠启动 v" + VersionText + " ===");

            // A second instance signals the running one to show its pet and then shuts down. The
            // return is needed because Shutdown does not stop the rest of OnStartup.
            if (!AcquireSingleInstance())
            {
                SignalExistingInstance();
                Log.Info("已有实例在运行，退出当前进程");
                Shutdown();
                return;
            }

            // Dispatcher exceptions go to the handler at the end of this class, which can keep the
            // app running. The AppDomain handler only logs, and ignores exception objects that are
            // not Exception.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                if (ex != null) Log.Error("未处理异常", ex);
            };

            try
            {
                // 自测用临时桌面，通过内部字段覆盖，不碰环境变量。
                var organizeSource = ArgValue(e.Args, "--organize-source");
                // The override is applied only when the directory exists, and before InitServices
                // creates the organizer.
                if (!string.IsNullOrEmpty(organizeSource) && Directory.Exists(organizeSource))
                {
                    AppPaths.DesktopOverride = organizeSource;
                    Log.Info("桌面来源被覆盖（仅用于测试/排查）: " + organizeSource);
                }
                InitServices();
                Log.Info("S1 " + Perf.Snapshot(""));
                // "--render hardware" (any letter case) turns hardware rendering on, and any other
                // value turns it off. With persist: false the choice affects this run only, so
                // "--render software" leaves the saved setting unchanged.
                var renderArg = ArgValue(e.Args, "--render");
                if (!string.IsNullOrEmpty(renderArg))
                {
                    bool hw = string.Equals(renderArg, "hardware", StringComparison.OrdinalIgnoreCase);
                    Settings.Update(c => c.HardwareRendering = hw, renotify: false, persist: false);
                }
                // The render policy is applied after settings load and after any command-line
                // override, and before the pet window is created.
                RenderPolicy.Apply(Settings.Current);
                RenderPolicy.LogCurrent();

                // The self-test runs with services ready but no pet window, tray or timers, and
                // the process exits with the code it returns.
                if (HasArg(e.Args, "--selftest"))
                {
                    int code = SelfTest.Run();
                    Shutdown(code);
                    return;
                }

                CreatePet();
                LogScreenInfo();
                Log.Info("启动后资源快照 S2 " + Perf.Snapshot(""));
                // Six seconds after startup a resource snapshot is logged that includes the pet's
                // current state. Pet exists by then because CreatePet has already run.
                Delay(6000, () => Log.Info("运行 6 秒后 S5 " + Perf.Snapshot("pet=" + Pet.CurrentState)));
                if (HasArg(e.Args, "--perf"))
                {
                    // --perf logs a snapshot every 5 seconds and stops after the 24th tick, about
                    // two minutes of sampling.
                    var perfTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                    int n = 0;
                    perfTimer.Tick += (s, ev) =>
                    {
                        n++;
                        Log.Info("周期采样#" + n + " " + Perf.Snapshot("pet=" + Pet.CurrentState));
                        if (n >= 24) perfTimer.Stop();
                    };
                    perfTimer.Start();
                }
                InstallTray();
                Log.Info("S3 " + Perf.Snapshot(""));
                WireEvents();
                StartTimers();
                Log.Info("S4 " + Perf.Snapshot(""));

                // These startup-source flags only affect the log line and the greeting. --wake
                // also triggers the pet's wake-up further down.
                bool startedBySystem = HasArg(e.Args, "--startup");
                bool startedByWake = HasArg(e.Args, "--wake");
                Log.Info("启动来源：" + (startedByWake ? "计划任务唤醒" : startedBySystem ? "开机自启" : "手动"));

                // Marks onboarding as done in memory only (persist: false). RestartApp passes this
                // flag, so a restarted process skips onboarding again.
                if (HasArg(e.Args, "--skip-onboarding"))
                    Settings.Update(c => c.FirstRunDone = true, renotify: false, persist: false);

                // On a first run the onboarding panel opens after 700 ms and no greeting is shown.
                // Otherwise, 1.2 seconds later, missed alarms are checked first and then a
                // greeting may follow.
                if (!Settings.Current.FirstRunDone)
                {
                    Delay(700, () => OpenPanel("onboarding"));
                }
                else
                {
                    Delay(1200, () =>
                    {
                        // CheckMissedAlarms already speaks and opens the alarm panel when
                        // something was missed. The count returned here only decides whether the
                        // greeting is suppressed.
                        int missed = CheckMissedAlarms();
                        if (!Settings.Current.WorkMode)
                        {
                            // 节日问候优先于日常问候；错过闹钟本有专门提示，两个气泡叠在一起时只显示提醒。
                            if (missed <= 0)
                            {
                                string msg = null;
                                if (Settings.Current.FestivalEnabled)
                                    msg = Festival.TodayLine(DateTime.Now, Settings.Current.PetName);
                                if (string.IsNullOrEmpty(msg))
                                    msg = Quotes.Greeting(Settings.Current.PetName);
                                // When started by a wake task, the wake line replaces the festival
                                // line or the daily greeting.
                                Pet.Say(startedByWake ? "闹钟到啦，我先把你叫醒！" : msg, 4000);
                            }
                        }
                    });
                }

                // Runs at 400 ms, before the 1.2-second greeting timer, so the pet is already
                // woken when the wake line is spoken.
                if (startedByWake)
                {
                    Delay(400, () =>
                    {
                        if (Pet != null)
                            Pet.WakeUpForAlarm();
                    });
                }

                // 形象包命令行导入：把指定的形象包装进来，结果写到控制台和 import-skin.txt。
                var importPath = ArgValue(e.Args, "--import-skin");
                // Command-line skin import runs after the pet and tray exist and exits with 0 on
                // success or 2 on failure. The result line also goes to import-skin.txt under the
                // data root, and a failed write of that file is ignored.
                if (!string.IsNullOrEmpty(importPath))
                {
                    var ir = SkinPacks.Import(importPath);
                    string line = (ir.Ok ? "OK " : "FAIL ") + ir.Message;
                    Console.WriteLine(line);
                    try { File.WriteAllText(Path.Combine(AppPaths.Root, "import-skin.txt"), line + Environment.NewLine, Encoding.UTF8); } catch { }
                    Log.Info("命令行导入形象包: " + line);
                    Shutdown(ir.Ok ? 0 : 2);
                    return;
                }

                // Matched case-sensitively through Array.IndexOf, unlike HasArg. At
                // ApplicationIdle priority it turns toasts on, saved persistently, and shows a
                // sample toast.
                if (Array.IndexOf(e.Args, "--toast-demo") >= 0)
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Settings.Update(c => c.ToastEnabled = true, renotify: true, persist: true);
                        Toast.Show("咕噜提醒", "这是一条测试通知：到点、喝水、护眼都会用这种方式提示你。", 1);
                    }), DispatcherPriority.ApplicationIdle);

                // 工坊预览：命令行指定目录后直接打开形象工坊。
                var workshop = ArgValue(e.Args, "--workshop");
                // PendingFolder is set before the workshop panel is posted, so the window finds
                // the folder when it opens.
                if (!string.IsNullOrEmpty(workshop))
                {
                    SkinWorkshopWindow.PendingFolder = workshop;
                    Dispatcher.BeginInvoke(new Action(() => OpenPanel("workshop")));
                }

                // 压测：--soak 运行若干分钟后自动退出，写一份内存/线程/句柄/CPU 采样。
                var soakArg = ArgValue(e.Args, "--soak");
                // ArgValue returns null when --soak is the last argument, so no soak starts then.
                // A value that is not an integer becomes 0, meaning an unlimited run. "--soak 30"
                // exits after about 30 minutes.
                if (soakArg != null)
                {
                    int sm = int.TryParse(soakArg, out var parsedSm) ? parsedSm : 0;
                    Dispatcher.BeginInvoke(new Action(() => StartSoak(sm)), DispatcherPriority.ApplicationIdle);
                }

                // 皮肤模板生成器。
                var tplPath = ArgValue(e.Args, "--make-skin-template");
                // Prints whatever SkinTemplate.Create returns and exits 0 regardless of that
                // result.
                if (!string.IsNullOrEmpty(tplPath))
                {
                    Console.WriteLine(SkinTemplate.Create(tplPath));
                    Shutdown(0);
                    return;
                }
                // 形象包校验（只读，不改动安装）：重装或导入后用它自检。
                var checkPath = ArgValue(e.Args, "--check-skin");
                // Validation only reads the pack. It prints OK or FAIL with the message and exits
                // 0 or 2 to match.
                if (!string.IsNullOrEmpty(checkPath))
                {
                    var check = SkinPacks.Validate(checkPath);
                    Console.WriteLine((check.Ok ? "OK " : "FAIL ") + check.Message);
                    Shutdown(check.Ok ? 0 : 2);
                    return;
                }
                // 导出一份诊断摘要，打印文件路径后退出。
                if (HasArg(e.Args, "--diagnose"))
                {
                    // Prints the path of the exported diagnostics file, or FAIL when none came
                    // back. The exit code is 2 for a null or empty path and 0 otherwise.
                    var diagFile = Diagnostics.Export();
                    Console.WriteLine(diagFile ?? "FAIL");
                    Shutdown(string.IsNullOrEmpty(diagFile) ? 2 : 0);
                    return;
                }

                // 截图留存：命令行自验 PNG 与 GIF 编码，抓几帧写出文件再退出。
                if (HasArg(e.Args, "--capture-demo"))
                {
                    // Each demo switch runs after the full UI is up, prints its own result and
                    // exits with the demo's code.
                    int code = RunCaptureDemo();
                    Shutdown(code);
                    return;
                }

                // 截长图自验：把合成长页逐屏喂给拼接器，检查拼出来的高度与终止判断。
                if (HasArg(e.Args, "--scroll-demo"))
                {
                    int code = RunScrollDemo();
                    Shutdown(code);
                    return;
                }

                // 真实数据自验：--stitch-test 图1 图2
                if (HasArg(e.Args, "--stitch-test"))
                {
                    int code = RunStitchTest(e.Args);
                    Shutdown(code);
                    return;
                }
                // The skin switch waits 300 ms so the pet window is shown first. SwitchSkin
                // ignores the same id that is already set.
                var skinArg = ArgValue(e.Args, "--skin");
                if (!string.IsNullOrEmpty(skinArg))
                    Delay(300, () => SwitchSkin(skinArg));
                var panelArg = ArgValue(e.Args, "--panel");
                // --settings-tab is stored before the panel opens 600 ms later, so the settings
                // window can pick the tab up on opening.
                if (!string.IsNullOrEmpty(panelArg))
                {
                    // 允许自验直接落到设置页的某一页，免得人工点进去才能看见功能入口。
                    PendingSettingsTab = ArgValue(e.Args, "--settings-tab");
                    Log.Info("命令行请求打开面板: " + panelArg + (PendingSettingsTab == null ? "" : " tab=" + PendingSettingsTab));
                    Delay(600, () => OpenPanel(panelArg));
                }

                // Auto-start is re-synced to the setting on every normal launch.
                Settings.SyncAutoStart();
                // Click-through saved in settings is reapplied to the freshly created pet window.
                if (Settings.Current.ClickThrough)
                    Pet.SetClickThrough(true);

                // Reconciles the wake scheduling with the SleepWake setting at each launch.
                RefreshSleepWake();
            }
            catch (Exception ex)
            {
                // Any exception during startup is logged, shown in a message box that includes the
                // log folder, and ends the process.
                Log.Error("启动失败", ex);
                MessageBox.Show("咕噜桌宠启动失败：\n" + ex.Message + "\n\n日志：" + AppPaths.LogDir,
                    ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        // 合成一张带大量文字行的长页，按一屏一屏、每次下移 step 像素的顺序喂给拼接器，
        // 检查匹配的帧数与拼出来的图，并把结果存成 PNG。
        private static int RunScrollDemo()
        {
            try
            {
                // A synthetic page 1200×3600 viewed through a 900-pixel-high window, scrolled 300
                // pixels at a time, so consecutive frames share 600 rows.
                const int srcW = 1200;
                const int srcH = 3600;
                const int viewH = 900;
                const int step = 300;

                var dv = new System.Windows.Media.DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                        new Rect(0, 0, srcW, srcH));
                    // The fixed seed makes colors and box positions repeat from run to run. The
                    // GUID in each line still makes every text row different from the others.
                    var rnd = new Random(7);
                    var linePen = new System.Windows.Media.Pen(
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)), 1);
                    // A line every 40 pixels while i is below 3580: rows 40, 80, …, 3560, which is
                    // 89 lines, each with a text run, a colored box and a separator rule 30 pixels
                    // lower.
                    for (int i = 40; i < srcH - 20; i += 40)
                    {
                        var col = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(
                            (byte)rnd.Next(40, 90), (byte)rnd.Next(40, 90), (byte)rnd.Next(40, 90)));
                        dc.DrawText(new System.Windows.Media.FormattedText(
                            "第 " + (i / 40) + " 行  " + Guid.NewGuid().ToString("N"),
                            System.Globalization.CultureInfo.CurrentCulture,
                            System.Windows.FlowDirection.LeftToRight,
                            new System.Windows.Media.Typeface("Consolas"), 18,
                            col, 1.0), new Point(30, i));
                        // The box starts between x=860 and x=980 and is 40 to 159 pixels wide,
                        // which varies the right side of each row.
                        dc.DrawRectangle(col, null, new Rect(srcW - 220 - rnd.Next(0, 120), i + 6,
                            rnd.Next(40, 160), 16));
                        dc.DrawLine(linePen, new Point(0, i + 30), new Point(srcW, i + 30));
                    }
                }
                // Rendered at 96 DPI so that device-independent units equal pixels. The bitmap is
                // then converted from premultiplied Pbgra32 to Bgra32 bytes with a stride of
                // 1200×4 = 4800.
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    srcW, srcH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(dv);
                var srcBgra = new byte[srcW * srcH * 4];
                var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                    rtb, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                conv.CopyPixels(srcBgra, srcW * 4, 0);

                using (var st = new ScrollStitcher(srcW, viewH, 20000))
                {
                    int frames = 0;
                    int matched = 0;
                    // Offsets 0, 300, …, 2700 satisfy off + 900 ≤ 3600, so at most 10 frames are
                    // fed in. The loop stops earlier if the stitcher reports the end.
                    for (int off = 0; off + viewH <= srcH; off += step)
                    {
                        var shot = new byte[srcW * viewH * 4];
                        for (int y = 0; y < viewH; y++)
                            Buffer.BlockCopy(srcBgra, (off + y) * srcW * 4, shot, y * srcW * 4, srcW * 4);
                        var mr = st.Append(shot);
                        frames++;
                        if (mr.Matched) matched++;
                        if (mr.ReachedEnd) break;
                    }
                    int outW, outH;
                    // Finish returns the stitched pixels and their size, which are saved as
                    // scroll-demo.png in the default capture folder.
                    var result = st.Finish(out outW, out outH);
                    string path = Path.Combine(ScreenCapture.DefaultSaveDir(), "scroll-demo.png");
                    ScreenCapture.SavePng(ScreenCapture.FromBgra(result, outW, outH), path);

                    Console.WriteLine("帧数=" + frames + " 匹配=" + matched + " 输出=" + outW + "x" + outH + " -> " + path);
                    // Passes when at most one frame went unmatched: with 10 frames, 9 matches are
                    // needed. Otherwise it returns 2.
                    return matched >= frames - 1 ? 0 : 2;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("FAIL " + ex.Message);
                return 2;
            }
        }

        // 回放两张真实截屏，打印拼接器对每一帧的匹配结果与拼出来的高度。
        private static int RunStitchTest(string[] args)
        {
            try
            {
                var paths = new List<string>();
                // Stops one short of the end so args[i + 1] always exists. A second path is taken
                // only when it exists and does not start with "--", so "--stitch-test a.png b.png"
                // yields two paths.
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "--stitch-test")
                    {
                        paths.Add(args[i + 1]);
                        if (i + 2 < args.Length && !args[i + 2].StartsWith("--")) paths.Add(args[i + 2]);
                    }
                // Fewer than two images prints a message and exits 2.
                if (paths.Count < 2) { Console.WriteLine("需要两张图片"); return 2; }

                var frames = new List<byte[]>();
                int w = 0, h = 0;
                foreach (var p in paths)
                {
                    // OnLoad caching decodes the whole image during EndInit, so the pixels are
                    // ready for conversion right away. The Uri constructor needs an absolute path,
                    // and a relative one throws and ends up in the FAIL branch.
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(p);
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Width and height are overwritten for each image, so the stitcher is sized
                    // from the last image. The images are expected to share one size.
                    w = bmp.PixelWidth; h = bmp.PixelHeight;
                    var buf = new byte[w * h * 4];
                    new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0)
                        .CopyPixels(buf, w * 4, 0);
                    frames.Add(buf);
                }

                using (var st = new ScrollStitcher(w, h, 20000))
                {
                    // Only the first two frames are appended, even if more paths were collected.
                    // The new-row counts and final height are printed for inspection, and the
                    // result is always 0 unless something throws.
                    var m1 = st.Append(frames[0]);
                    var m2 = st.Append(frames[1]);
                    Console.WriteLine("尺寸 " + w + "x" + h);
                    Console.WriteLine("帧1 matched=" + m1.Matched + " new=" + m1.NewRows + " end=" + m1.ReachedEnd);
                    Console.WriteLine("帧2 matched=" + m2.Matched + " new=" + m2.NewRows + " end=" + m2.ReachedEnd);
                    Console.WriteLine("高度=" + st.CurrentHeight);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("FAIL " + ex.Message);
                return 2;
            }
        }

        // 自验：抓相邻几帧（中间留屏幕变化余地）→ 静态 PNG + 动态 GIF，打印路径与大小。
        private static int RunCaptureDemo()
        {
            try
            {
                // A single 320×200 capture is saved as a PNG at a new image path named with
                // "demo".
                var png = ScreenCapture.FromBgra(ScreenCapture.CaptureBgra(600, 400, 320, 200), 320, 200);
                string pngPath = ScreenCapture.NewImagePath("demo");
                ScreenCapture.SavePng(png, pngPath);

                var frames = new List<byte[]>();
                // Ten captures of the same region, about 70 ms apart, become the GIF frames.
                for (int i = 0; i < 10; i++)
                {
                    frames.Add(ScreenCapture.CaptureBgra(600, 400, 320, 200));
                    System.Threading.Thread.Sleep(70); // 相邻帧之间留出屏幕变化的时间
                }
                string gifPath = Path.Combine(ScreenCapture.DefaultSaveDir(), "demo.gif");
                // The GIF goes to demo.gif in the default capture folder. The printed sizes let
                // both encoders be checked by hand.
                GifEncoder.Encode(gifPath, frames, 320, 200, 100, true);

                Console.WriteLine("PNG=" + pngPath);
                Console.WriteLine("GIF=" + gifPath);
                Console.WriteLine("PNG大小=" + new FileInfo(pngPath).Length + " GIF大小=" + new FileInfo(gifPath).Length);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("FAIL " + ex.Message);
                return 2;
            }
        }

        ///<summary>
        /// 命令行参数：不区分大小写的布尔标志和「--name 值」型。
        ///</summary>
        private static bool HasArg(string[] args, string token)
        {
            // A null argument array means no flags. Matching is whole-token and ignores letter
            // case.
            if (args == null) return false;
            foreach (var a in args)
                if (string.Equals(a, token, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        private static string ArgValue(string[] args, string token)
        {
            // Returns the token after the first match. A flag in last position gives null, and the
            // next token is taken as-is even if it is another flag, so "--skin --panel" yields
            // "--panel".
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], token, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        private static void Delay(int ms, Action action)
        {
            // A one-shot timer on the current dispatcher, so the action runs on the UI thread. It
            // stops itself before running the action so it fires only once, and exceptions from
            // the action are logged, not rethrown.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                try { action(); }
                catch (Exception ex) { Log.Error("延时任务失败", ex); }
            };
            timer.Start();
        }

        private void InitServices()
        {
            // Settings come first because the stash directory override is read from them and set
            // before the stash service is created and loaded. Services without a Load call start
            // from their own defaults.
            Settings = new SettingsService();
            Settings.Load();
            AppPaths.StashDirOverride = Settings.Current.StashDir;
            PetState = new PetStateService();
            PetState.Load();
            Quotes = new QuoteService();
            Quotes.Load();
            Stash = new StashService();
            Stash.Load();
            Organizer = new OrganizerService();
            Organizer.Load();
            QuickFolders = new QuickFolderService();
            QuickFolders.Load();
            Alarms = new AlarmService();
            Alarms.Load();
            Sedentary = new SedentaryService();
            SleepWake = new SleepWakeService();
            Health = new HealthService();
            Todos = new TodoService();
            Todos.Load();
            Clipboard = new ClipboardService();
            Brain = new PetBrain();
            Focus = new PomodoroService();
            Chat = new ChatService();
            Chat.Load();
        }

        private void CreatePet()
        {
            // The language hook is installed before the pet window is constructed. The window's
            // events are subscribed before Show, and the brain is attached only after Pet is
            // assigned.
            GuluPet.Core.I18n.Hook();
            Pet = new PetWindow();
            Pet.MenuRequested += ShowPetMenu;
            Pet.FilesDropped += OnFilesDropped;
            Pet.AnchorChanged += OnPetAnchorChanged;
            Pet.Show();
            RefreshTodoBadge();
            Brain.Attach(Pet);
            Brain.Start();
            Brain.ApplyEmotion();
        }

        private void LogScreenInfo()
        {
            // Logs the monitor, the work area, the scale and the pet anchor for the screen holding
            // the pet. Any failure is ignored because this is diagnostic only.
            try
            {
                var s = WindowFx.GetScreenForWindow(Pet);
                Log.Info("屏幕：显示器=(" + s.Monitor.Left + "," + s.Monitor.Top + ")-(" + s.Monitor.Right + "," + s.Monitor.Bottom
                    + ") 工作区=(" + s.Work.Left + "," + s.Work.Top + ")-(" + s.Work.Right + "," + s.Work.Bottom + ") 缩放=" + s.Scale.ToString("0.##")
                    + " 锚点=(" + Pet.AnchorX + "," + Pet.AnchorY + ")");
            }
            catch { }
        }

        private void InstallTray()
        {
            // Left click toggles the pet, double click always shows it, and right click opens the
            // tray menu. In English mode the tooltip is a fixed text.
            Tray = new TrayIcon();
            Tray.Install();
            Tray.SetTooltip(GuluPet.Core.I18n.IsEnglish ? "Gulu Desktop Pet" : "咕噜桌宠 · 左键显示/隐藏，右键菜单");
            Tray.LeftClick += TogglePetVisibility;
            Tray.DoubleClick += ShowPetFromTray;
            Tray.RightClick += ShowTrayMenu;
        }

        private void WireEvents()
        {
            Alarms.Triggered += OnAlarmTriggered;
            Alarms.MissedDetected += OnAlarmMissed;
            Sedentary.Fired += OnSedentaryFired;
            Health.Reminded += OnHealthReminded;
            Todos.Due += OnTodoDue;
            Todos.Changed += RefreshTodoBadge;
            Bus.SettingsChanged += OnSettingsChanged;
            Bus.WorkModeChanged += OnWorkModeChanged;
            Bus.PetStateChanged += UpdateTrayTooltip;

            // 全局快捷键：按当前设置注册，按下时分派到对应动作。
            GuluPet.Interop.HotKeyManager.Init();
            // Hotkeys are registered from the current settings, and OnSettingsChanged re-applies
            // them whenever settings change.
            GuluPet.Interop.HotKeyManager.Apply(Settings.Current);
            GuluPet.Interop.HotKeyManager.Pressed += OnHotKey;
            Log.Info("快捷键: " + GuluPet.Interop.HotKeyManager.Describe());
        }

        // 快捷键动作分派；不认识的动作直接忽略。
        private static void OnHotKey(string action)
        {
            try
            {
                // Unknown action names fall through and do nothing. "summon" goes through
                // TogglePetVisibilityStatic, which posts the toggle to the dispatcher.
                switch (action)
                {
                    case "summon": TogglePetVisibilityStatic(); break;
                    case "pomodoro": OpenPanel("pomodoro"); break;
                    case "todo": OpenPanel("todo"); break;
                    case "capture": GuluPet.Capture.CaptureService.StartCapture(); break;
                    case "pin": GuluPet.Capture.CaptureService.PinLast(); break;
                }
            }
            catch (Exception ex) { Log.Warn("快捷键动作失败(" + action + "): " + ex.Message); }
        }

        private void StartTimers()
        {
            Alarms.Start();
            if (Settings.Current.SedentaryEnabled) Sedentary.Start();
            // 喝水/护眼节律在 HealthService 内自检设置开关。
            Health.Start();
            Todos.Start();
            // 剪贴板历史按设置开启监听。
            if (Settings.Current.ClipboardHistoryEnabled) Clipboard.Start();

            // 番茄钟阶段切换驱动白噪音。
            Focus.Changed += OnFocusChanged;

            // Fullscreen detection runs every 2.5 seconds at Background priority so it does not
            // compete with UI work.
            _fullscreenTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2.5) };
            _fullscreenTimer.Tick += (s, e) => DetectFullscreen();
            _fullscreenTimer.Start();

            // Pet state is saved every two minutes with Save(false), while Cleanup saves it with
            // Save(true) at exit. Save failures are ignored.
            var saveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(2) };
            saveTimer.Tick += (s, e) => { try { PetState.Save(false); } catch { } };
            saveTimer.Start();
        }

        #region 单实例与激活

        private static Mutex _mutex;
        private static EventWaitHandle _activateEvent;

        private static bool AcquireSingleInstance()
        {
            try
            {
                bool createdNew;
                // A named mutex that this instance owns from creation. If it already existed,
                // another instance is running. It is kept in a static field so it lives until
                // release.
                _mutex = new Mutex(true, "Local\\GuluPet.SingleInstance.v1", out createdNew);
                if (!createdNew) return false;
                // An auto-reset event: each Set from a second instance releases the watcher
                // exactly once.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\GuluPet.Activate.v1");
                // A background thread, so it never keeps the process alive. It blocks on the
                // event, and each signal posts ShowPetFromTray to the UI dispatcher. Any exception
                // ends the loop.
                var watcher = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            _activateEvent.WaitOne();
                            var app = Application.Current;
                            if (app != null)
                                app.Dispatcher.BeginInvoke(new Action(ShowPetFromTray));
                        }
                        catch { break; }
                    }
                }) { IsBackground = true, Name = "GuluPet.ActivateWatcher" };
                watcher.Start();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("单实例检测失败: " + ex.Message);
                // If the check itself throws, startup continues as a normal instance.
                return true; // 检测失败时宁可多开也不要功能不可用
            }
        }

        private static void SignalExistingInstance()
        {
            try
            {
                // Opening the event throws when no instance created it, and that exception is
                // ignored.
                using (var ev = EventWaitHandle.OpenExisting("Local\\GuluPet.Activate.v1"))
                    ev.Set();
            }
            catch { }
        }

        /// <summary>
        /// Created in StartTimers and kept alive for the whole process.
        /// </summary>
        private DispatcherTimer _fullscreenTimer;
        #endregion

        #region 菜单与交互

        private void ShowPetMenu()
        {
            try
            {
                // 先把宠物窗口设为前台，再在鼠标处弹出菜单。
                var h = WindowFx.Handle(Pet);
                // The pet window is brought to the foreground before the menu opens at the mouse
                // position.
                if (h != IntPtr.Zero) NativeMethods.SetForegroundWindow(h);
                var menu = MenuFactory.BuildPetMenu();
                menu.PlacementTarget = Pet;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                menu.IsOpen = true;
                KickPopupRepaint(menu);
            }
            catch (Exception ex) { Log.Error("打开宠物菜单失败", ex); }
        }

        private static void KickPopupRepaint(System.Windows.Controls.ContextMenu menu)
        {
            if (menu == null) return;
            // Posted at Loaded priority so it runs after the popup's first layout pass, then
            // forces another layout and repaint of the menu.
            menu.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { menu.UpdateLayout(); menu.InvalidateVisual(); } catch { }
            }), DispatcherPriority.Loaded);
        }

        private void ShowTrayMenu()
        {
            try
            {
                // The tray's message window is put in the foreground first. The menu has no
                // placement target and opens at the mouse position.
                if (Tray != null && Tray.SinkHandle != IntPtr.Zero)
                    NativeMethods.SetForegroundWindow(Tray.SinkHandle);
                var menu = MenuFactory.BuildTrayMenu();
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                menu.IsOpen = true;
            }
            catch (Exception ex) { Log.Error("打开托盘菜单失败", ex); }
        }

        #endregion

        #region 拖拽与文件接收

        private void OnPetAnchorChanged(int x, int y)
        {
            // Every anchor move is written into settings with renotify: false.
            Settings.Update(c =>
            {
                c.PosX = x;
                c.PosY = y;
                c.HasSavedPos = true;
            }, renotify: false);
        }

        private async void OnFilesDropped(string[] files)
        {
            try
            {
                // Nothing happens for a null or empty drop.
                if (files == null || files.Length == 0) return;
                // 在后台线程收下文件，拷贝大文件时不卡住界面。
                var result = await System.Threading.Tasks.Task.Run(() =>
                {
                    // Runs on a thread-pool thread. The await resumes on the UI thread, so the pet
                    // and brain calls after it run on the dispatcher.
                    string reason;
                    int added = Stash.AddFiles(files, out reason);
                    return new { Added = added, Error = reason };
                });
                // Received files are counted in pet state, and the brain's line reads differently
                // for one file than for many. When nothing was added, the stash's reason is shown,
                // or a default text when it gave none.
                if (result.Added > 0)
                {
                    PetState.CountStash(result.Added);
                    Brain.NotifyStash(result.Added == 1 ? "我先帮你收着。" : "接住啦，一共 " + result.Added + " 个文件。");
                    UpdateTrayTooltip();
                }
                else
                {
                    Pet.Say("这个我还接不住……（" + (result.Error ?? "不支持的类型") + "）", 3400);
                }
            }
            catch (Exception ex)
            {
                Log.Error("暂存失败", ex);
                if (Pet != null) Pet.Say(Strings.Pet.StashFailed, 3000);
            }
        }

        #endregion

        #region 提醒

        private void OnAlarmTriggered(Alarm a)
        {
            // The whole reaction is posted to the dispatcher, because it creates a window and
            // drives the pet.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (Settings.Current.AlarmSound)
                        WindowFx.PlaySystemSound("SystemAsterisk");
                    // The alarm animation plays only when the pet is visible. The reminder window
                    // still appears when it is hidden.
                    if (Pet != null && Pet.IsVisible)
                        Brain.PlayAlarmShow();
                    var w = new ReminderWindow(a, Settings.Current.SnoozeMinutes);
                    // Acknowledge and snooze each report to the alarm service, count the response
                    // in pet state, end the alarm show and refresh the wake scheduling. Snooze
                    // also says when the next ring is due.
                    w.Acknowledged += () =>
                    {
                        Alarms.Acknowledge(a);
                        PetState.CountAlarmAck(false);
                        if (Brain != null) Brain.EndAlarmShow();
                        RemoveReminder(w);
                        UpdateTrayTooltip();
                        RefreshSleepWake();
                    };
                    w.Snoozed += () =>
                    {
                        Alarms.Snooze(a, Settings.Current.SnoozeMinutes);
                        PetState.CountAlarmAck(true);
                        if (Brain != null) Brain.EndAlarmShow();
                        RemoveReminder(w);
                        if (Pet != null) Pet.Say("好，那我 " + Settings.Current.SnoozeMinutes + " 分钟后再叫你一次。", 3200);
                        RefreshSleepWake();
                    };
                    // Closed removes the window too. RemoveReminder may therefore run twice for
                    // the same window, which is harmless because List.Remove then finds nothing.
                    w.Closed += (s, e) => RemoveReminder(w);
                    _reminders.Add(w);
                    w.Show();
                    // The window is offset after Show, using its index in the list: the third open
                    // reminder (index 2) moves 28 pixels left and 44 pixels up.
                    OffsetReminder(w, _reminders.Count - 1);
                    Log.Info("闹钟触发：" + a.Label + " " + a.Id);
                }
                catch (Exception ex) { Log.Error("闹钟提醒展示失败", ex); }
            }));
        }

        private void OffsetReminder(ReminderWindow w, int index)
        {
            // The first reminder keeps its own position.
            if (index <= 0) return;
            // 错开叠放时只移动位置，不改尺寸。
            try { RECT r; WindowFx.GetWindowRectPx(w, out r); WindowFx.MoveToPixels(w, r.Left - 14 * index, r.Top - 22 * index); }
            catch { }
        }

        private void RemoveReminder(ReminderWindow w)
        {
            if (w == null) return;
            _reminders.Remove(w);
            // Once the last reminder is gone, the alarm show ends even if no button was pressed.
            if (_reminders.Count == 0 && Brain != null) Brain.EndAlarmShow();
        }

        /// <summary>启动时收集关机期间错过的闹钟：逐个标记已提示，再说一句话并打开闹钟面板。</summary>
        public int CheckMissedAlarms()
        {
            try
            {
                // Each missed alarm is marked with AckMissed before the notice. Any failure is
                // logged and counted as 0, which lets the normal greeting through.
                var missed = Alarms.CollectMissed();
                if (missed.Count == 0) return 0;
                foreach (var a in missed) Alarms.AckMissed(a, true);
                NotifyMissed(missed);
                return missed.Count;
            }
            catch (Exception ex) { Log.Warn("检查错过闹钟失败: " + ex.Message); return 0; }
        }

        private void OnAlarmMissed(Alarm a)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // PendingMissed is copied first. The notice is shown only when this event's
                    // alarm is the last pending one, so a batch of missed alarms gets one notice.
                    var missed = new List<Alarm>(Alarms.PendingMissed);
                    // 同一轮错过多个时每个都会来一次，只在最后一个时提示一次。
                    if (missed.Count == 0 || missed[missed.Count - 1].Id != a.Id) return;
                    NotifyMissed(missed);
                }
                catch (Exception ex) { Log.Warn("错过提醒展示失败: " + ex.Message); }
            }));
        }

        private void NotifyMissed(IReadOnlyList<Alarm> missed)
        {
            if (missed == null || missed.Count == 0) return;
            // With one missed alarm, its label and schedule are quoted. With more, only the count
            // is given, for example "有 3 个闹钟错过了".
            string first = missed[0].Label + " · " + missed[0].DescribeSchedule();
            string msg = missed.Count == 1
                ? "你不在的时候，有一个闹钟错过了：" + first
                : "你不在的时候，有 " + missed.Count + " 个闹钟错过了，我记在小本本上了。";
            // The bubble stays 7 seconds, and the alarm panel opens 1.6 seconds after it.
            if (Pet != null) Pet.Say(msg, 7000);
            // 稍后打开闹钟面板，方便查看错过的是哪些。
            Delay(1600, () => OpenPanel("alarm"));
        }

        #endregion

        #region 待办与各节律提醒

        private static void OnFocusChanged()
        {
            try
            {
                // Only a real phase change acts. Entering Focus starts white noise only if
                // enabled, at volume / 100, so a setting of 40 gives 0.4. Leaving Focus always
                // stops it. Entering Focus with the setting off does nothing.
                var ph = Focus.Phase;
                if (ph == _lastFocusPhase) return;
                _lastFocusPhase = ph;
                bool inFocus = ph == PomodoroPhase.Focus;
                if (inFocus && Settings.Current.WhiteNoiseInFocus)
                    GuluPet.Audio.WhiteNoiseService.Start(Settings.Current.WhiteNoiseVolume / 100.0);
                else if (!inFocus)
                    GuluPet.Audio.WhiteNoiseService.Stop();
            }
            catch (Exception ex) { GuluPet.Core.Log.Warn("切换白噪音失败: " + ex.Message); }
        }

        private void OnTodoDue(GuluPet.Todos.TodoItem item)
        {
            try
            {
                // The bubble text is cut to 18 characters plus an ellipsis, so a 25-character item
                // shows its first 18. The toast gets the full text.
                if (Pet == null || item == null) return;
                string line = string.IsNullOrEmpty(item.Text) ? "到点了" : item.Text;
                if (line.Length > 18) line = line.Substring(0, 18) + "…";
                Pet.Say("该做啦：" + line, 6000);
                Pet.PlayState("alarm", true);
                if (Settings.Current.AlarmSound) WindowFx.PlaySystemSound("SystemExclamation");
                GuluPet.UI.Toast.Show("待办提醒", item.Text, 2);
                GuluPet.Core.Log.Info("待办到点: " + item.Text);
            }
            catch (Exception ex) { GuluPet.Core.Log.Warn("待办提醒失败: " + ex.Message); }
        }

        /// <summary>当前是否处在设置里的免打扰时段。</summary>
        public static bool IsDoNotDisturb
        {
            // False until settings are loaded. After that it defers to the settings' own time
            // check against now.
            get { return Settings != null && Settings.Current != null && Settings.Current.IsDndNow(DateTime.Now); }
        }

        private void OnHealthReminded(string kind)
        {
            try
            {
                // Nothing is shown during do-not-disturb, in work mode, or when there is no pet.
                if (IsDoNotDisturb || Pet == null) return;
                var s = Settings.Current;
                // 工作模式优先——用户明确要求「别打扰」的状态里喝水另起气泡是违背本意的。
                if (s.WorkMode) return;

                // Any kind other than "water" is treated as an eye reminder. The kind picks the
                // line, the animation, the system sound and the toast text.
                bool isWater = kind == "water";
                string line = isWater ? Health.WaterLine() : Health.EyeLine();
                Pet.Say(line, 4500);
                Pet.PlayState(isWater ? "happy" : "wake", true);
                if (s.AlarmSound) WindowFx.PlaySystemSound(isWater ? "SystemAsterisk" : "SystemExclamation");
                string title = isWater ? "喝水时间" : "护眼时间";
                string first = isWater ? "起来喝口水吧，我等你回来。" : "看远处 20 秒，让眼睛歇一下。";
                GuluPet.UI.Toast.Show(title, first, 1);
                GuluPet.Core.Log.Info("健康提醒: " + kind);
            }
            catch (Exception ex) { GuluPet.Core.Log.Warn("健康提醒失败: " + ex.Message); }
        }

        private void OnSedentaryFired()
        {
            // Posted to the dispatcher. The sound plays only if alarm sounds are enabled, and the
            // brain handles the reaction.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (Pet == null) return;
                    if (Settings.Current.AlarmSound) WindowFx.PlaySystemSound("SystemExclamation");
                    Brain.ReactSedentary();
                }
                catch (Exception ex) { Log.Warn("久坐提醒失败: " + ex.Message); }
            }));
        }

        #endregion

        #region 设置与路径变更

        public void StartSoak(int minutes)
        {
            // The start time is recorded first because every sample is labeled with whole minutes
            // since then.
            _soakMinutes = minutes;
            _soakStart = DateTime.Now;
            var csv = Path.Combine(AppPaths.Root, "soak.csv");
            try
            {
                // The CSV header is written only when the file is new, so repeated soak runs
                // append to the same file. The text is UTF-8 without a byte-order mark.
                if (!File.Exists(csv))
                    File.AppendAllText(csv, "时间,运行分钟,WS(MB),私有(MB),托管(MB),线程,句柄,CPU(s)\r\n", new UTF8Encoding(false));
                // One sample is taken right away, then one per minute.
                Sample(csv);
                _soakTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                _soakTimer.Tick += (s, e) =>
                {
                    Sample(csv);
                    // With 30 minutes set, the process shuts down on the first tick at which at
                    // least 30 minutes have elapsed. With 0 it never exits by itself.
                    if (_soakMinutes > 0 && (DateTime.Now - _soakStart).TotalMinutes >= _soakMinutes)
                    {
                        Log.Info("压测结束：" + _soakMinutes + " 分钟，数据写入 " + csv);
                        _soakTimer.Stop();
                        Shutdown(0);
                    }
                };
                _soakTimer.Start();
                Log.Info("压测开始：" + (_soakMinutes > 0 ? _soakMinutes + " 分钟后自动退出" : "不限时") + "，数据 -> " + csv);
            }
            catch (Exception ex) { Log.Warn("压测启动失败: " + ex.Message); }
        }

        private void Sample(string csv)
        {
            try
            {
                // Elapsed minutes are truncated, so 90 seconds is logged as 1. An empty CSV line
                // from Perf is skipped, and all errors are ignored.
                int minutes = (int)(DateTime.Now - _soakStart).TotalMinutes;
                var line = Perf.CsvLine(minutes);
                if (line.Length > 0)
                    File.AppendAllText(csv, line + "\r\n", new UTF8Encoding(false));
                Log.Info("压测采样 " + minutes + " 分钟: " + Perf.Snapshot(""));
            }
            catch { }
        }

        /// <summary>
        /// 后台安静整理：用户空闲超过阈值时整理一次。
        /// 整理完在泡泡里报一句，用户回来就能看见发生了什么——但绝不在离开时弹 Toast 打扰。
        /// 限制：每小时最多一次 + 仅在用户离开时执行 + 可撤回（Organizer.UndoLast）。
        /// </summary>
        public static void MaybeAutoOrganize(double idleSeconds)
        {
            // The bail-out conditions run in order: feature off, work mode, do-not-disturb, not
            // idle long enough, or ran less than 60 minutes ago.
            try
            {
                var s = Settings.Current;
                if (!s.AutoOrganizeIdle || s.WorkMode || IsDoNotDisturb) return;
                // The idle threshold is at least 5 minutes. A setting of 3 still needs 300 seconds
                // of idle, and a setting of 20 needs 1200.
                if (idleSeconds < Math.Max(5, s.AutoOrganizeIdleMinutes) * 60) return;
                if ((DateTime.Now - _lastAutoOrganize).TotalMinutes < 60) return;
                // The timestamp is taken before the plan is built, so an empty plan or a failed
                // run also waits a full hour before the next try.
                _lastAutoOrganize = DateTime.Now;
                var plan = Organizer.BuildPlan();
                if (plan.Moves.Count == 0) return;
                var batch = Organizer.Execute(plan);
                if (batch != null && batch.Moves.Count > 0)
                {
                    // Moved files accumulate across runs until FlushAutoOrganizeReport reports
                    // them.
                    _autoOrganizePending += batch.Moves.Count;
                    Log.Info("后台整理完成：收起 " + batch.Moves.Count + " 个文件（用户离开 " + (int)(idleSeconds / 60) + " 分钟）");
                }
            }
            catch (Exception ex) { Log.Warn("后台整理失败: " + ex.Message); }
        }

        // 用户回到桌面时汇报一次离开期间的整理结果（泡泡 + 小弹层），避免悄悄发生却没人知道。
        public static void FlushAutoOrganizeReport(PetWindow pet)
        {
            // The count is cleared before the pet check, so each batch is reported at most once,
            // even when the pet is null.
            if (_autoOrganizePending <= 0) return;
            int n = _autoOrganizePending;
            _autoOrganizePending = 0;
            try
            {
                if (pet == null) return;
                pet.PlayState("jump", true);
                pet.Say("你不在的时候我收拾了 " + n + " 个文件，都还在整理目录里。", 4200);
                GuluPet.UI.Toast.Show("后台整理完成", "你离开时整理好了 " + n + " 个文件，随时可以在设置里撤回。", 1);
            }
            catch { }
        }

        private void OnSettingsChanged()
        {
            // 快捷键是进程级资源，跟随设置保持一致。
            GuluPet.Interop.HotKeyManager.Apply(Settings.Current);
            // Hotkeys are re-applied even during shutdown. Everything after this line is skipped
            // once shutdown has started.
            if (_shuttingDown) return;
            try
            {
                // Scale, topmost and click-through are pushed to the pet, then the sedentary
                // timer, wake scheduling and tooltip are brought in line with the new settings.
                if (Pet != null)
                {
                    Pet.RefreshScale();
                    Pet.ApplyTopmost();
                    Pet.SetClickThrough(Settings.Current.ClickThrough);
                }
                RefreshSedentary();
                RefreshSleepWake();
                UpdateTrayTooltip();
            }
            catch (Exception ex) { Log.Warn("应用设置失败: " + ex.Message); }
        }

        private void OnWorkModeChanged(bool on)
        {
            // Running effects are cleared on either change. Turning work mode on also shows the
            // idle animation and speaks the work-mode line.
            if (Pet == null) return;
            Pet.ClearEffects();
            if (on)
            {
                Pet.PlayState("idle", true);
                Pet.Say(Quotes.Get("work_mode", Settings.Current.PetName), 3200);
            }
            else
            {
                Pet.Say("", 3000);
            }
        }

        public static void ToggleWorkMode()
        {
            if (Settings == null) return;
            // The setting is updated first, then the change event is raised with the new value.
            bool next = !Settings.Current.WorkMode;
            Settings.Update(c => c.WorkMode = next);
            Bus.RaiseWorkModeChanged(next);
        }

        public static void SwitchSkin(string skinId)
        {
            // An empty id, or the skin already in use, does nothing. If the library has no entry
            // for the id, the announcement uses a generic word in place of the skin name.
            if (string.IsNullOrEmpty(skinId)) return;
            if (Settings.Current.SkinId == skinId) return;
            Settings.Update(c => c.SkinId = skinId);
            if (Pet != null)
            {
                Pet.ApplySkin(skinId);
                var skin = SkinLibrary.Get(skinId);
                Pet.Say("换好啦，" + (skin == null ? "这" : skin.Name) + "来报到！", 3200);
            }
            // The skin-changed event is raised even when no pet window exists.
            Bus.RaiseSkinChanged(skinId);
        }

        /// <summary>改「文件收到哪」：文件箱搬到新目录，设置只记用户自选的路径（空串 = 默认）。</summary>
        public static bool ChangeStashDir(string newDir, out string message)
        {
            message = null;
            if (Instance == null || Stash == null) { message = "程序尚未就绪"; return false; }
            string oldDir;
            // A blank input means the default stash directory. Otherwise the path is trimmed and
            // made absolute, and an invalid path returns its error text.
            try { newDir = string.IsNullOrWhiteSpace(newDir) ? AppPaths.DefaultStashDir : Path.GetFullPath(newDir.Trim()); }
            catch (Exception ex) { message = "路径无效：" + ex.Message; return false; }
            oldDir = AppPaths.StashDir;
            // The comparison ignores a trailing backslash and letter case, so "D:\Box\" and
            // "d:\box" both count as the same path.
            bool isDefault = string.Equals(newDir.TrimEnd('\\'), AppPaths.DefaultStashDir.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
            try
            {
                // Writability is proven by creating, writing and deleting a probe file before
                // anything is moved.
                Directory.CreateDirectory(newDir);
                var probe = Path.Combine(newDir, ".gulupet-write-test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception ex) { message = "这个目录不可写：" + ex.Message; return false; }
            // If the relocation fails, its message is returned and the override and setting stay
            // unchanged.
            if (!Stash.Relocate(oldDir, newDir, out message)) return false;
            // The default location is stored as null in the override and as an empty string in
            // settings, so only a user-chosen path is remembered.
            AppPaths.StashDirOverride = isDefault ? null : newDir;
            Settings.Update(c => c.StashDir = AppPaths.StashDirOverride ?? "");
            Bus.RaiseStashChanged();
            Log.Info("文件箱目录切换到: " + AppPaths.StashDir + "（" + message + "）");
            return true;
        }

        /// <summary>
        /// 改「整个数据放哪」：把现有数据复制到新目录（原目录保留作备份），并记下新的数据根目录。
        /// 便携模式下不允许更改。
        /// </summary>
        public static bool ChangeDataRoot(string newDir, out string message)
        {
            // A blank or null input throws inside the try and comes back as a failure message.
            message = null;
            if (AppPaths.IsPortable)
            {
                message = "便携模式下数据目录由 exe 旁边的 portable.flag 决定，移除该文件后才能自定义目录。";
                return false;
            }
            try
            {
                newDir = Path.GetFullPath(newDir.Trim());
                // Choosing the current root returns success without copying anything.
                if (string.Equals(newDir.TrimEnd('\\'), AppPaths.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                { message = "目录没有变化"; return true; }
                if (!AppPaths.CanWrite(newDir))
                { message = "这个目录不可写，换一个试试。"; return false; }
                int copied = 0;
                foreach (var f in Directory.GetFiles(AppPaths.Root, "*", SearchOption.AllDirectories))
                {
                    // Each file keeps its path relative to the root, so with root C:\Data the file
                    // C:\Data\logs\a.txt is copied to newDir\logs\a.txt. Existing files there are
                    // overwritten.
                    var rel = f.Substring(AppPaths.Root.Length).TrimStart('\\');
                    var dst = Path.Combine(newDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    File.Copy(f, dst, true);
                    copied++;
                }
                // The original files are not deleted. The new root is only recorded after every
                // copy has succeeded.
                AppPaths.SaveCustomRoot(newDir);
                message = "已复制 " + copied + " 个文件到 " + newDir + "，原目录保留作为备份。";
                Log.Info("数据目录切换到: " + newDir + "（" + copied + " 个文件）");
                return true;
            }
            catch (Exception ex) { message = "切换失败：" + ex.Message; Log.Error("切换数据目录失败", ex); return false; }
        }

        public static void RefreshSedentary()
        {
            // Starts or stops the sedentary timer to match the setting. It does nothing before
            // services exist.
            if (Sedentary == null) return;
            if (Settings.Current.SedentaryEnabled) Sedentary.Start();
            else Sedentary.Stop();
        }

        public static void RefreshSleepWake()
        {
            // When the setting is on, the service is refreshed, and when it is off, DeleteTask is
            // called.
            if (SleepWake == null) return;
            if (Settings.Current.SleepWake) SleepWake.Refresh();
            else SleepWake.DeleteTask();
        }

        public static void NotifyClickThroughOn()
        {
            // The flag is set even when bubbles are off, so the hint is never shown later in the
            // process either.
            if (Instance == null) return;
            if (Instance._clickThroughWarned) return;
            Instance._clickThroughWarned = true;
            if (Settings.Current.ShowBubbles && Pet != null) Pet.Say(GuluPet.Core.I18n.IsEnglish ? "Use hotkey Alt+G or tray right-click → turn off click-through" : "按 Alt+G 或托盘右键 → 关闭穿透", 5200);
        }
        #endregion

        #region 托盘与面板

        public static void ShowPetFromTray()
        {
            // Topmost and click-through are reapplied each time the pet is shown, and the tooltip
            // is refreshed.
            if (Pet == null) return;
            Pet.ShowPet();
            Pet.ApplyTopmost();
            if (Settings.Current.ClickThrough) Pet.SetClickThrough(true);
            UpdateTrayTooltipStatic();
        }

        public static void HidePetToTray()
        {
            // Hides the pet and refreshes the tooltip. The true argument is passed straight to
            // HidePet.
            if (Pet == null) return;
            Pet.HidePet(true);
            UpdateTrayTooltipStatic();
        }

        // 宠物隐藏着时才把它显示出来，其它状态不动。
        public static void ShowPetQuietly()
        {
            if (Pet != null && !Pet.IsVisible)
                Pet.ShowPet();
        }

        private void TogglePetVisibility()
        {
            // Hides the pet when it is visible and shows it when it is hidden.
            if (Pet == null) return;
            if (Pet.IsVisible) HidePetToTray();
            else ShowPetFromTray();
        }

        public static void TogglePetVisibilityStatic()
        {
            // Posts the toggle to the UI dispatcher, so callers such as the hotkey handler do not
            // run it directly.
            var app = Current as App;
            if (app != null) app.Dispatcher.BeginInvoke(new Action(app.TogglePetVisibility));
        }

        private void UpdateTrayTooltip()
        {
            UpdateTrayTooltipStatic();
        }

        public static void UpdateTrayTooltipStatic()
        {
            // Builds, for example, "咕噜桌宠 · Lv.3 · 好感 57 · 下次 07:30 · 文件箱 4". Affection is
            // truncated to an integer, and each part is skipped when its source is missing or
            // empty. English mode always shows a fixed text, and errors are ignored.
            if (Tray == null) return;
            try
            {
                var s = PetState == null ? null : PetState.Current;
                string tip = ProductName;
                if (s != null)
                    tip = tip + " · Lv." + s.Level + " · 好感 " + (int)s.Affection;
                if (Alarms != null)
                {
                    var next = Alarms.NextUpcoming();
                    if (next.HasValue)
                        tip = tip + " · 下次 " + next.Value.ToString("HH:mm");
                }
                if (Stash != null && Stash.Count > 0)
                    tip = tip + " · 文件箱 " + Stash.Count;
                Tray.SetTooltip(GuluPet.Core.I18n.IsEnglish ? "Gulu Desktop Pet" : tip);
            }
            catch { }
        }

        public static void RunOrganize(bool skipPreview)
        {
            // Does nothing until the application instance exists.
            if (Instance == null) return;
            Instance.DoRunOrganize(skipPreview);
        }

        private void DoRunOrganize(bool skipPreview)
        {
            try
            {
                var plan = Organizer.BuildPlan();
                // An empty plan only gets a bubble, and the preview window never opens.
                if (plan.Moves.Count == 0)
                {
                    if (Pet != null) Pet.Say(GuluPet.Core.I18n.IsEnglish ? "Your desktop is already tidy" : "桌面已经很整洁啦。", 3600);
                    return;
                }
                // With preview enabled and not skipped, the modal dialog carries out the plan.
                // Success is celebrated only when the dialog returns true with a result.
                if (Settings.Current.PreviewBeforeOrganize && !skipPreview)
                {
                    var win = new OrganizePreviewWindow(plan);
                    if (win.ShowDialog() == true && win.Result != null)
                    {
                        if (Pet != null)
                        {
                            Pet.PlayState("jump", true);
                            Pet.Say(Quotes.Get("organize_done", Settings.Current.PetName), 3800);
                        }
                        UpdateTrayTooltipStatic();
                    }
                }
                else
                {
                    // Without preview the plan runs directly, and the pet reports how many files
                    // were moved.
                    var batch = Organizer.Execute(plan);
                    if (batch != null && Pet != null)
                    {
                        Pet.PlayState("jump", true);
                        Pet.Say("整理好啦，收起了 " + batch.Moves.Count + " 个文件。", 3800);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("桌面整理失败", ex);
                if (Pet != null) Pet.Say(Strings.App.OrganizeFailed, 3600);
            }
        }

        // 撤回最近一次整理；没有可撤回的内容时也说一句。
        public static void UndoOrganize()
        {
            // An undo count of zero gets the "nothing to undo" line instead.
            if (Instance == null || Organizer == null) return;
            int undone = Organizer.UndoLast();
            if (Pet != null)
            {
                if (undone > 0) Pet.Say("已经把 " + undone + " 个文件放回桌面啦。", 3600);
                else Pet.Say(Strings.App.UndoNothing, 2800);
            }
        }

        public static void OpenFolder(string path)
        {
            try
            {
                // An empty path is ignored, and a missing folder gets a bubble. The path is quoted
                // so folders with spaces open correctly in Explorer.
                if (string.IsNullOrEmpty(path)) return;
                if (!Directory.Exists(path))
                {
                    if (Pet != null) Pet.Say(Strings.App.FolderMissing, 2800);
                    return;
                }
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("打开目录失败: " + ex.Message); }
        }

        public static void OpenPanel(string key)
        {
            // Does nothing until the application instance exists.
            if (Instance == null) return;
            Instance.ShowPanel(key);
        }

        private void ShowPanel(string key)
        {
            try
            {
                Window existing;
                // A visible window for the key is only activated. A hidden one left in the cache
                // is dropped so a new window is created.
                if (_panels.TryGetValue(key, out existing) && existing != null)
                {
                    if (existing.IsVisible) { existing.Activate(); return; }
                    _panels.Remove(key);
                }
                Window win;
                // "organize" runs organizing instead of opening a window. "chat" needs the chat
                // service, and unknown keys are ignored.
                switch (key)
                {
                    case "alarm": win = new AlarmPanelWindow(); break;
                    case "stash": win = new StashPanelWindow(); break;
                    case "settings": win = new SettingsWindow(); break;
                    case "profile": win = new ProfileWindow(); break;
                    case "onboarding": win = new OnboardingWindow(); break;
                    case "pomodoro": win = new PomodoroWindow(Focus); break;
                    case "todo": win = new TodoWindow(Todos); break;
                    case "clipboard": win = new ClipboardWindow(Clipboard); break;
                    case "workshop": win = new SkinWorkshopWindow(); break;
                    case "chat": if (Chat == null) return; win = new ChatWindow(Chat); break;
                    case "organize": RunOrganize(false); return;
                    default: return;
                }
                // The window is cached before Show, and closing it removes its key, so the next
                // request builds a new window.
                win.Closed += (s, e) => _panels.Remove(key);
                _panels[key] = win;
                win.Show();
                win.Activate();
                Log.Info("面板已打开: " + key + " 可见=" + win.IsVisible);
            }
            catch (Exception ex) { Log.Error("打开面板失败: " + key, ex); }
        }

        #endregion

        #region 全屏检测

        private void DetectFullscreen()
        {
            try
            {
                if (Pet == null || _shuttingDown) return;
                // The pet is hidden only when auto-hide is on, the foreground window is
                // fullscreen, and that window is not the desktop or shell. Any other result shows
                // it again.
                bool hide = Settings.Current.AutoHideFullscreen && WindowFx.IsForegroundFullscreen()
                            && !WindowFx.IsForegroundDesktopOrShell();
                Pet.SetSystemHidden(hide);
            }
            catch { }
        }

        #endregion

        #region 退出

        public static void ShutdownApp()
        {
            // The shutting-down flag is set before Shutdown so the settings and fullscreen
            // handlers stop acting during teardown.
            if (Instance == null) return;
            Instance._shuttingDown = true;
            Instance.Shutdown();
        }

        public static void RestartApp()
        {
            // 先放开单实例锁，否则新进程会当成已有实例而直接退出。
            try { if (_mutex != null) { _mutex.ReleaseMutex(); _mutex.Dispose(); _mutex = null; } } catch { }
            // The mutex is released and disposed first; otherwise the new process would find it
            // held and exit as a second instance. The new process starts from the current
            // executable and gets --skip-onboarding when first-run is done.
            try
            {
                var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName) { UseShellExecute = true };
                psi.WorkingDirectory = AppContext.BaseDirectory;
                if (Settings != null && Settings.Current.FirstRunDone)
                    psi.Arguments = "--skip-onboarding";
                Process.Start(psi);
            }
            catch (Exception ex) { Log.Warn("重启失败: " + ex.Message); }
            // Saving is skipped on restart. The old process then shuts down even if starting the
            // new one failed.
            if (Instance != null)
            {
                Instance._skipSaveOnExit = true;
                Instance._shuttingDown = true;
                Instance.Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Cleanup runs before the base OnExit.
            Cleanup();
            base.OnExit(e);
        }

        private void Cleanup()
        {
            try
            {
                Log.Info("开始退出清理");
                // The pet's final anchor is written into settings before they are saved, so the
                // position survives restart-free exits.
                if (Pet != null)
                {
                    try
                    {
                        Settings.Update(c =>
                        {
                            c.PosX = Pet.AnchorX;
                            c.PosY = Pet.AnchorY;
                            c.HasSavedPos = true;
                        }, renotify: false);
                    }
                    catch { }
                }
                // Settings, pet state, chat, alarms, organizer and stash are saved only on a
                // normal exit.
                if (!_skipSaveOnExit)
                {
                    if (Settings != null) Settings.Save();
                    if (PetState != null) PetState.Save(true);
                    if (Chat != null) Chat.Save();
                    if (Alarms != null) Alarms.Save();
                    if (Organizer != null) Organizer.Save();
                    if (Stash != null) Stash.Save();
                }
                if (Sedentary != null) Sedentary.Stop();
                if (Alarms != null) Alarms.Stop();
                if (Brain != null) Brain.Stop();
                if (Pet != null) Pet.StopTimer();
                if (Tray != null) Tray.Dispose();
                // The panel and reminder collections are iterated over copies, because each
                // window's Closed handler removes itself from them while they are being closed.
                foreach (var w in new List<Window>(_panels.Values))
                    try { w.Close(); } catch { }
                foreach (var w in _reminders.ToArray())
                    try { w.Close(); } catch { }
                Log.Info("=== 咕噜桌宠退出 ===");
            }
            catch (Exception ex) { Log.Error("退出清理失败", ex); }
        }

        #endregion

        /// <summary>
        /// The exception-storm counter: a window of up to 60 seconds and the number of dispatcher
        /// exceptions within it.
        /// </summary>
        private DateTime _exceptionWindowStart = DateTime.UtcNow;
        private int _exceptionCount;

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("界面线程异常", e.Exception);
            // A window older than 60 seconds restarts with a count of 0, so the count only
            // measures exceptions within roughly one minute.
            if ((DateTime.UtcNow - _exceptionWindowStart).TotalSeconds > 60)
            {
                _exceptionWindowStart = DateTime.UtcNow;
                _exceptionCount = 0;
            }
            _exceptionCount++;
            // 异常风暴熔断：60 秒内超过 25 次即留下日志并主动退出，不再吞掉异常空转。
            if (_exceptionCount > 25)
            {
                // The 26th exception within one window shuts the app down and leaves the exception
                // unhandled.
                Log.Error("异常风暴，主动退出", e.Exception);
                try { ShutdownApp(); } catch { }
                return;
            }
            // Below the limit the exception is marked handled, so the UI thread keeps running
            // after it is logged.
            e.Handled = true;
        }
    }
}
