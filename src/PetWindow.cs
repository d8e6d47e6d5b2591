/*
 * Keeps a borderless, transparent window holding the pet, and stores the pet's foot anchor in
 * physical screen pixels. The window's position is worked out from that anchor through the DPI
 * scale. One render-priority DispatcherTimer does three things each tick: it moves the pet
 * (walking toward a target X, or falling under gravity to the work-area bottom), advances frames
 * through the Animator, and spawns sleep particles. The timer's interval is retuned whenever
 * motion or state changes. A left press becomes a drag, a long-press pat or a click on a hit part.
 * Bubbles, badge, accessory and drop hint sit over the image, and other code listens through
 * PartTouched, MenuRequested, FilesDropped and AnchorChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GuluPet.Core;
using GuluPet.Interop;
using GuluPet.Pet;

namespace GuluPet
{
    public partial class PetWindow : Window
    {
        /// <summary>
        /// Stays null until ApplySkin finds a skin, and most layout and render methods return early
        /// while it is null.
        /// </summary>
        private Skin _skin;
        /// <summary>
        /// Owns frame timing; this window only asks it for the current frame file and whether a
        /// non-looping state has finished.
        /// </summary>
        private readonly Animator _anim = new Animator();
        private DispatcherTimer _timer;
        /// <summary>
        /// Monotonic clock used to measure the real time between ticks, so speeds do not depend on
        /// the interval the timer actually delivers.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Physical pixels per device-independent unit, e.g. 1.5 at 150% scaling. Every conversion
        /// between the pixel anchor and Width, Height, Left and Top goes through it, and a value of
        /// 0 or less is read as 1.
        /// </summary>
        private double _dpiScale = 1.0;
        private double _lastTickMs;
        /// <summary>
        /// Name of the state last passed to PlayState; it is recorded even without a skin, so
        /// ApplySkin can replay it.
        /// </summary>
        private string _state = "idle";
        /// <summary>
        /// Frame file last shown; setting it to null makes the next frame render again after a skin
        /// or state change.
        /// </summary>
        private string _lastFrameFile;

        // 窗口固定大小：显示尺寸 + 气泡区
        private const double BubbleAreaHeight = 92;
        /// <summary>
        /// ApplyLayout uses the larger of this and the pet width plus 20, so small skins still
        /// leave room for a bubble.
        /// </summary>
        private const double MinWindowWidth = 248;

        // 锚点 = 脚底中心，单位为物理像素（屏幕坐标）
        private int _anchorX, _anchorY;
        /// <summary>
        /// Y in pixels where falls stop. It is refreshed from the work area of the screen under the
        /// anchor before walking or falling, and after a drag.
        /// </summary>
        private int _groundY;          // 当前地面 = 工作区底部

        // 行走 / 受力状态
        private bool _onScreen;        // 已完成首次定位
        private bool _walking;
        private int _walkTargetX;
        /// <summary>
        /// Set by WalkTo to 46 DIP per second times the DPI scale, e.g. 69 px/s at 150%.
        /// </summary>
        private double _walkSpeedPx;   // 物理像素 / 秒
        private bool _falling;
        /// <summary>
        /// Gravity adds to this every tick while falling. A release after a drag starts it at 120,
        /// and StandOnGround starts it at 0.
        /// </summary>
        private double _fallVelocity;  // 物理像素 / 秒
        /// <summary>
        /// Gravity in physical pixels per second squared.
        /// </summary>
        private const double FallGravity = 2600;
        private const double HopBoost = 0;

        // 拖拽 / 长按
        private bool _dragging;
        /// <summary>
        /// Becomes true once the cursor moves more than 4 px from the press point. At release it
        /// decides between a drop and a click, and it cancels the long press.
        /// </summary>
        private bool _dragMoved;
        /// <summary>
        /// One-shot timer, created anew for each press.
        /// </summary>
        private DispatcherTimer _longPress;
        /// <summary>
        /// Cursor and anchor at press time. While dragging, the anchor is the start anchor plus the
        /// cursor delta, so the pet keeps its offset under the cursor.
        /// </summary>
        private POINT _dragStartCursor;
        private int _dragStartAnchorX, _dragStartAnchorY;

        // 气泡
        private int _bubbleToken;
        /// <summary>
        /// Milliseconds gathered while sleeping; one Z particle is spawned each time this reaches
        /// 950.
        /// </summary>
        private double _zzzAcc;

        // 可见性
        private bool _sleeping;
        /// <summary>
        /// User hiding and system hiding are tracked apart, so ending a system hide does not reveal
        /// a pet the user hid.
        /// </summary>
        private bool _userHidden;
        private bool _systemHidden;
        private bool _paused;

        /// <summary>
        /// While set, left presses on the pet are ignored.
        /// </summary>
        private bool _clickThrough;

        /// <summary>
        /// Raised for a press released without dragging. It carries the skin's part name at the
        /// click point, or "body" when there is no skin or size.
        /// </summary>
        public event Action<string> PartTouched;
        public event Action MenuRequested;
        public event Action<string[]> FilesDropped;

        /// <summary>
        /// Raised when a drag ends, after edge snapping but before any fall, so the reported Y can
        /// lie above where the pet finally lands.
        /// </summary>
        public event Action<int,int> AnchorChanged;

        public Skin CurrentSkin { get { return _skin; } }
        public string CurrentState { get { return _state; } }
        public bool IsUserHidden { get { return _userHidden; } }
        public int AnchorX { get { return _anchorX; } }
        public int AnchorY { get { return _anchorY; } }
        /// <summary>
        /// E.g. a scale of 1.25 gives 125.
        /// </summary>
        public int DpiPercent { get { return (int)Math.Round(_dpiScale * 100.0); } }

        public PetWindow()
        {
            InitializeComponent();
            // Applied again in OnSourceInitialized, once the native window handle exists.
            WindowFx.ApplyExtendedStyles(this);

            // Render priority makes frame updates run ahead of lower-priority dispatcher work.
            _timer = new DispatcherTimer(DispatcherPriority.Render);
            _timer.Tick += OnTick;

            Loaded += OnLoaded;
            SourceInitialized += OnSourceInitialized;
            // The window's pixel size changes with DPI while the anchor stays put, so layout and
            // position are recomputed from the new scale.
            DpiChanged += delegate(object s, DpiChangedEventArgs e)
            {
                _dpiScale = e.NewDpi.DpiScaleX;
                ApplyLayout();
                ApplyPosition();
            };
            // Static system event; the matching unsubscribe is in the Closed handler.
            try { Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged; } catch { }
            // Any size change, including growth of the bubble area, re-derives the position from
            // the anchor so the feet stay in place.
            SizeChanged += delegate { ApplyPosition(); };
            Closing += delegate { StopTimer(); };
            Closed += delegate {
                try { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged; } catch { }
            };

            PetImage.MouseLeftButtonDown += OnPetMouseDown;
            PetImage.MouseMove += OnPetMouseMove;
            PetImage.MouseLeftButtonUp += OnPetMouseUp;
            PetImage.MouseRightButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                if (MenuRequested != null) MenuRequested();
            };
            // Catches right-clicks on host areas outside the image. Clicks on the image were
            // already marked handled there, so the menu is requested only once.
            PetHost.MouseRightButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                if (MenuRequested != null) MenuRequested();
            };

            // The whole window accepts drags; SetDropHover only signals a copy for file drops.
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragOver += OnDragOver;
            DragLeave += OnDragLeave;
            Drop += OnDrop;

            // Must run before any FaceDirection call, which expects this TransformGroup on the
            // image.
            SetupTransforms();
        }

        // ---------------- Transform 设置 ----------------

        private void SetupTransforms()
        {
            // The ScaleTransform must stay at index 0, because FaceDirection looks it up there.
            // The center origin makes a flipped ScaleX mirror the pet in place.
            var tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform(1, 1));
            tg.Children.Add(new TranslateTransform(0, 0));
            PetImage.RenderTransform = tg;
            PetImage.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        // ---------------- 拿到 WPF<->物理像素 的转换比例 ----------------

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // Reads the scale from the screen holding the window; a non-positive result falls back
            // to 1.
            _dpiScale = WindowFx.GetScreenForWindow(this).Scale;
            if (_dpiScale <= 0) _dpiScale = 1;
            WindowFx.ApplyExtendedStyles(this);
            Topmost = App.Settings.Current.AlwaysOnTop;
        }

        // 显示器插拔/分辨率变更：重新算本显示器尺寸并收口锚点
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            try
            {
                // Work is posted to the window's dispatcher because it touches WPF elements. The
                // anchor is clamped to the monitor now under it, so a removed or resized display
                // cannot leave the pet off-screen.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    ScreenInfo scr = WindowFx.GetScreenForPoint(_anchorX, _anchorY);
                    ClampAnchor(scr);
                    ApplyLayout();
                    ApplyPosition();
                }));
            }
            catch { }
        }

        // ---------------- 加载 / 形象 ----------------

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The skin comes first so layout has real sizes, then the saved position. Resetting
            // the tick clock keeps the first dt small.
            ApplySkin(App.Settings.Current.SkinId);
            RestorePosition();
            StartTimer();
            _lastTickMs = _clock.Elapsed.TotalMilliseconds;

            // 首次布局稍晚才完成：拿到实际窗口/Host 尺寸后重算锚点与窗口位置
            ReapplyPositionLater(60);
            ReapplyPositionLater(220);
            ReapplyPositionLater(600);
        }

        /// <summary>
        /// Each one-shot timer stops itself on its first tick.
        /// </summary>
        private void ReapplyPositionLater(int delayMs)
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
            t.Tick += delegate
            {
                t.Stop();
                ApplyPosition();
            };
            t.Start();
        }

        public void ApplySkin(string skinId)
        {
            // An unknown id falls back to "cat"; if that is also missing, the current skin stays
            // unchanged.
            var skin = SkinLibrary.Get(skinId);
            if (skin == null)
            {
                Log.Warn("形象不存在，回退默认: " + skinId);
                skin = SkinLibrary.Get("cat");
            }
            if (skin == null) return;

            _skin = skin;
            _anim.SetSkin(skin);
            _lastFrameFile = null;

            ApplyLayout();
            // Restarts the current state with interrupt so the new skin's frames show at once;
            // PlayState maps states the skin lacks to idle.
            PlayState(string.IsNullOrEmpty(_state) ? "idle" : _state, true);
            RenderFrame(true);
            // Runs after layout because the accessory's size comes from the PetHost size.
            ApplyAccessory();
        }

        public void RefreshScale()
        {
            ApplyLayout();
            ApplyPosition();
            ApplyAccessory();
        }

        private void ApplyLayout()
        {
            if (_skin == null) return;
            // The user scale is clamped to 0.6..1.6. E.g. a 200×208 skin at 1.0 gives a 200×208
            // host and a window max(248, 220) = 248 wide and 208 + 92 = 300 high.
            double scale = App.Settings == null ? 1.0 : App.Settings.Current.PetScale;
            if (scale < 0.6) scale = 0.6;
            if (scale > 1.6) scale = 1.6;

            double w = _skin.DisplayWidth * scale;
            double h = _skin.DisplayHeight * scale;
            double winW = Math.Max(MinWindowWidth, w + 20);
            // The bubble area may be taller than the default while a long bubble is showing.
            double bubbleArea = Math.Max(BubbleAreaHeight, _bubbleArea);
            double winH = h + bubbleArea;

            PetHost.Width = w;
            PetHost.Height = h;
            Width = winW;
            Height = winH;
            MinWidth = w;
            MinHeight = h;
            // Keeps a 7 DIP margin on each side of the bubble inside the window.
            Bubble.MaxWidth = winW - 14;
        }

        /// <summary>
        /// Raised only by EnsureBubbleSpace and returned to 92 by ResetBubbleSpace once the bubble
        /// is hidden.
        /// </summary>
        private double _bubbleArea = BubbleAreaHeight; // 默认 92，长气泡时加高以免遮挡模型

        /// <summary>
        /// Only ever grows the window, adding 8 DIP of margin. E.g. a 120-high bubble needs 128
        /// &gt; 92, so the window becomes host + 128 high. The position is then reapplied so the
        /// feet do not move. The 0.5 tolerance avoids resizing for rounding noise.
        /// </summary>
        private void EnsureBubbleSpace(double bubbleHeight)
        {
            double needed = bubbleHeight + 8;
            if (needed <= _bubbleArea + 0.5) return;
            _bubbleArea = needed;
            if (_skin != null)
            {
                Height = PetHost.Height + _bubbleArea;
                ApplyPosition();
            }
        }

        /// <summary>
        /// Shrinks the window back to host + 92 and reapplies the position; it does nothing when
        /// the area is already at the default.
        /// </summary>
        private void ResetBubbleSpace()
        {
            if (Math.Abs(_bubbleArea - BubbleAreaHeight) < 0.5) return;
            _bubbleArea = BubbleAreaHeight;
            if (_skin != null)
            {
                Height = PetHost.Height + _bubbleArea;
                ApplyPosition();
            }
        }

        private void PositionBubble()
        {
            // ActualHeight can be 0 before layout, so DesiredSize is tried next; with no height at
            // all the bubble is left where it is.
            double bh = BubbleHost.ActualHeight;
            if (bh <= 0)
            {
                bh = BubbleHost.DesiredSize.Height;
            }
            if (bh <= 0) return;

            EnsureBubbleSpace(bh);

            // 让气泡贴近头部（贴近 Host 顶部 + head 区域）
            double top = 0.10;
            Rect head;
            if (_skin != null && _skin.HitAreas != null && _skin.HitAreas.TryGetValue("head", out head))
            {
                if (head.Y > 0) top = head.Y;
            }
            // Host 顶部到窗口顶部的距离
            double offsetWin = Height - PetHost.Height;
            // PetHost is bottom-aligned, so its top sits at window height minus host height.
            double hostTopInWin = offsetWin + PetHost.Height * top;
            // E.g. window 300, host 208 and head Y 0.2 put the head at 92 + 41.6 = 133.6; a
            // 60-high bubble then starts at 133.6 - 60 - 3 = 70.6. The top is never less than 2.
            double bubbleTop = Math.Max(2, hostTopInWin - bh - 3);

            BubbleHost.Margin = new Thickness(0, bubbleTop, 0, 0);
        }

        // ---------------- 位置 / 锚点 ----------------

        private void RestorePosition()
        {
            // The first guess at the ground is the primary screen's work-area bottom.
            AppSettings s = App.Settings.Current;
            ScreenInfo primary = WindowFx.GetPrimaryScreen();
            _groundY = primary.Work.Bottom;

            // Saved coordinates at or below -5000 count as no saved position.
            if (s.HasSavedPos && s.PosX > -5000 && s.PosY > -5000)
            {
                _anchorX = s.PosX;
                _anchorY = s.PosY;
            }
            else
            {
                // 首次启动：放在主显示器右下角
                _anchorX = primary.Work.Right - 180;
                _anchorY = _groundY;
            }

            // The screen is looked up slightly above the anchor, so feet resting on a bottom edge
            // are tested against a point inside the screen.
            ScreenInfo scr = WindowFx.GetScreenForPoint(_anchorX, _anchorY - 4);
            _groundY = scr.Work.Bottom;
            ClampAnchor(scr);
            ApplyPosition();
        }

        // 锚点(脚底)必须落在某块显示器图像"区域"内,且以该显示器宽高算夹取,
        // 这样副屏能完整能走到它自己的左右边缘,而不是被链条上的所有屏吃掉一半宽度。
        private void ClampAnchor(ScreenInfo scr)
        {
            // Horizontal bounds are the monitor edges inset by half the window width plus 4 px.
            // E.g. 248 DIP at 1.5 is 372 px, so halfW = 190, and on a 0..1920 monitor X stays in
            // 190..1730. A window wider than the monitor may use the monitor's full width.
            double scale = _dpiScale <= 0 ? 1.0 : _dpiScale;
            int halfW = (int)Math.Round(Width * scale / 2.0) + 4;
            int xMin = scr.Monitor.Left + halfW;
            int xMax = scr.Monitor.Right - halfW;
            if (xMax < xMin)
            {
                xMin = scr.Monitor.Left;
                xMax = scr.Monitor.Right;
            }
            if (_anchorX < xMin) _anchorX = xMin;
            if (_anchorX > xMax) _anchorX = xMax;

            // 208 is used before layout. The ratio is the skin's AnchorY over CanvasHeight,
            // clamped to 0.5..1.0. E.g. host 208, ratio 0.9 and scale 1 give 187, so Y stays in
            // top + 189 .. bottom - 2 of the monitor (not the work area).
            double petHostH = PetHost.Height > 1 ? PetHost.Height : 208;
            double anchorRatio = 1.0;
            if (_skin != null && _skin.CanvasHeight > 0 && _skin.AnchorY > 0)
                anchorRatio = Math.Max(0.5, Math.Min(1.0, _skin.AnchorY / (double)_skin.CanvasHeight));
            int feetAboveWindowTop = (int)Math.Round(petHostH * anchorRatio * scale);
            int yMin = scr.Monitor.Top + feetAboveWindowTop + 2;
            int yMax = scr.Monitor.Bottom - 2;
            // On a monitor too short for the pet, yMax is raised to yMin, so the pet's head stays
            // on screen.
            if (yMax < yMin) yMax = yMin;
            if (_anchorY < yMin) _anchorY = yMin;
            if (_anchorY > yMax) _anchorY = yMax;
        }

        /// <summary>
        /// DIP distance from window top to feet: the bubble area above the bottom-aligned host plus
        /// the anchor fraction of the host. E.g. window 300, host 208, ratio 1 gives 300.
        /// </summary>
        private double FeetFromWindowTop
        {
            get
            {
                double petHostH = PetHost.Height > 1 ? PetHost.Height : 208;
                double anchorRatio = 1.0;
                if (_skin != null && _skin.CanvasHeight > 0 && _skin.AnchorY > 0)
                    anchorRatio = Math.Max(0.5, Math.Min(1.0, _skin.AnchorY / (double)_skin.CanvasHeight));
                double aboveHostDip = Height - petHostH;
                return (aboveHostDip + petHostH * anchorRatio);
            }
        }

        /// <summary>
        /// Needs a loaded window with a native handle. Left is anchorX minus half the pixel width,
        /// and top is anchorY minus the feet distance in pixels.
        /// </summary>
        private void ApplyPosition()
        {
            if (!IsLoaded) return;
            if (WindowFx.Handle(this) == IntPtr.Zero) return;

            double scale = _dpiScale <= 0 ? 1.0 : _dpiScale;
            int windowW = (int)Math.Round(Width * scale);
            int windowH = (int)Math.Round(Height * scale);

            // E.g. scale 1.5, width 248 → 372 px and feet 300 DIP → 450 px; an anchor of (1500,
            // 1040) puts the window at (1314, 590).
            int left = _anchorX - windowW / 2;
            int feetPx = (int)Math.Round(FeetFromWindowTop * scale);
            // A feet distance under 1 px is replaced by the window height, putting the feet at the
            // window bottom.
            if (feetPx < 1) feetPx = windowH;
            int top = _anchorY - feetPx;

            try
            {
                // The WPF Left/Top values are set in DIP first, then WindowFx.MoveToPixels is
                // given the exact pixel values.
                Left = left / scale;
                Top = top / scale;
            }
            catch { }

            WindowFx.MoveToPixels(this, left, top);
        }

        /// <summary>
        /// The stored anchor may differ from the arguments after clamping. The ground is updated,
        /// but no fall is started.
        /// </summary>
        public void SetAnchor(int xPx, int yPx)
        {
            // 外部接口：以物理像素设置锚点
            _anchorX = xPx;
            _anchorY = yPx;
            ScreenInfo scr = WindowFx.GetScreenForPoint(_anchorX, _anchorY);
            _groundY = scr.Work.Bottom;
            ClampAnchor(scr);
            ApplyPosition();
        }

        // ---------------- 动画计时 ----------------

        public void StartTimer()
        {
            // Resetting the last tick time stops the time spent stopped from being fed in as dt.
            _lastTickMs = _clock.Elapsed.TotalMilliseconds;
            if (!_timer.IsEnabled) _timer.Start();
            ApplyTickInterval();
        }

        public void StopTimer()
        {
            if (_timer != null && _timer.IsEnabled) _timer.Stop();
        }

        private void ApplyTickInterval()
        {
            // Walking, falling and dragging always use 33 ms. Otherwise the state's fps is capped
            // by the setting, and a cap below 10 is read as 30.
            double ms;
            if (_walking || _falling || _dragging)
            {
                ms = 33; // ~30fps
            }
            else
            {
                AnimState st = _skin == null ? null : _skin.GetState(_state);
                double fps = st == null ? 8 : Math.Max(1, st.Fps);
                int cap = App.Settings == null ? 30 : App.Settings.Current.AnimFpsCap;
                if (cap < 10) cap = 30;
                if (fps > cap) fps = cap;
                // E.g. 12 fps → 83.3 ms; 60 fps with cap 30 → 33.3 ms; 1 fps → 1000 ms, held to
                // 400. A state the skin lacks uses 8 fps, i.e. 125 ms.
                ms = 1000.0 / fps;
                if (ms < 1000.0 / cap) ms = 1000.0 / cap;
                if (ms > 400) ms = 400; // 最低 2.5fps
            }
            _timer.Interval = TimeSpan.FromMilliseconds(ms);
        }

        private void OnTick(object sender, EventArgs e)
        {
            // dt comes from the stopwatch rather than the timer interval. Zero is skipped, and
            // anything over 250 ms is capped so a stall does not teleport or slam the pet.
            double nowMs = _clock.Elapsed.TotalMilliseconds;
            double dt = nowMs - _lastTickMs;
            _lastTickMs = nowMs;
            if (dt <= 0) return;
            if (dt > 250) dt = 250;

            // Movement runs before animation, so a landing's state change is rendered in the same
            // tick.
            UpdateMovement(dt);
            UpdateAnimation(dt);
            UpdateSleepFx(dt);
        }

        private void UpdateMovement(double dtMs)
        {
            // While dragging, the mouse handlers own the anchor.
            if (_dragging) return;
            double dt = dtMs / 1000.0;

            if (_walking)
            {
                // E.g. 69 px/s and a 33 ms tick give a 2.28 px step, rounded to 2 px per tick.
                // Within one step the anchor snaps to the target and StopWalking plays idle.
                double step = _walkSpeedPx * dt;
                int remaining = _walkTargetX - _anchorX;
                if (Math.Abs(remaining) <= step)
                {
                    _anchorX = _walkTargetX;
                    StopWalking();
                }
                else
                {
                    _anchorX += (int)Math.Round(remaining > 0 ? step : -step);
                    FaceDirection(remaining > 0 ? 1 : -1);
                    ApplyPosition();
                }
                // Walking and falling are never simulated in the same tick.
                return;
            }

            if (_falling)
            {
                // Velocity is updated before position. E.g. a release at 120 px/s with dt 0.033
                // gives v = 205.8 and a 7 px move.
                _fallVelocity += FallGravity * dt;
                int move = (int)Math.Round(_fallVelocity * dt);
                _anchorY += move;
                if (_anchorY >= _groundY)
                {
                    // Landing faster than 900 px/s plays "jump", otherwise "idle"; the anchor
                    // snaps exactly onto the ground, even if the step overshot.
                    bool wasHard = _fallVelocity > 900;
                    _anchorY = _groundY;
                    _falling = false;
                    _fallVelocity = 0;
                    ApplyPosition();
                    // 着地：根据冲击力轻微反应
                    PlayState(wasHard ? "jump" : "idle", true);
                }
                else
                {
                    ApplyPosition();
                }
            }
        }

        private void UpdateAnimation(double dtMs)
        {
            if (_skin == null) return;
            // The frame is re-rendered only when the file name changes.
            string file = _anim.Advance(dtMs);
            if (file != _lastFrameFile)
            {
                RenderFrame(false);
                _lastFrameFile = file;
            }
            // A finished non-looping state always hands over to idle through OnStateFinished.
            if (_anim.Finished)
            {
                OnStateFinished();
            }
        }

        private void RenderFrame(bool force)
        {
            if (_skin == null) return;
            string file = _anim.CurrentFrameFile();
            if (file == null) return;

            // Unless forced, the frame is skipped when that file is already shown.
            if (!force && file == _lastFrameFile && PetImage.Source != null) return;

            // If the cache returns nothing, the previous image stays; the placeholder is used only
            // when nothing has been shown yet.
            BitmapSource bmp = SpriteCache.Get(_skin, file);
            if (bmp != null)
            {
                PetImage.Source = bmp;
            }
            else if (PetImage.Source == null)
            {
                PetImage.Source = PlaceholderArt(_skin);
            }
        }

        // 刷新待办红点
        public void RefreshTodoBadge()
        {
            try
            {
                if (TodoBadge == null) return;
                int n = App.Todos == null ? 0 : App.Todos.OpenCount;
                if (n <= 0)
                {
                    TodoBadge.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }
                TodoBadgeText.Text = n > 99 ? "99+" : n.ToString();
                TodoBadge.Visibility = System.Windows.Visibility.Visible;
            }
            catch { }
        }

        // ---------------- 配饰叠加 ----------------

        public void ApplyAccessory()
        {
            try
            {
                if (_skin == null || AccImage == null) return;
                // The accessory is looked up by the equipped setting; no match hides the overlay
                // and clears its image.
                var acc = _skin.GetAccessory(App.Settings.Current.EquippedAccessory);
                if (acc == null)
                {
                    AccImage.Visibility = System.Windows.Visibility.Collapsed;
                    AccImage.Source = null;
                    return;
                }
                BitmapSource bmp = SpriteCache.Get(_skin, acc.Image);
                if (bmp == null) { AccImage.Visibility = System.Windows.Visibility.Collapsed; return; }

                // Before layout, the skin's display size stands in for the host, and the canvas
                // falls back to 512 when missing.
                double petW = PetHost.Width > 1 ? PetHost.Width : _skin.DisplayWidth;
                double petH = PetHost.Height > 1 ? PetHost.Height : _skin.DisplayHeight;
                double canvasW = _skin.CanvasWidth > 0 ? _skin.CanvasWidth : 512;
                double canvasH = _skin.CanvasHeight > 0 ? _skin.CanvasHeight : 512;
                double scale = (acc.Scale <= 0 ? 1.0 : acc.Scale);
                // 原始配饰贴图在 512px 画布里的实际尺寸 × 缩放 × 显示倍率
                double dispW = bmp.PixelWidth / canvasW * petW * scale;
                double dispH = bmp.PixelHeight / canvasH * petH * scale;

                AccImage.Source = bmp;
                AccImage.Width = Math.Max(2, dispW);
                AccImage.Height = Math.Max(2, dispH);
                // acc.X and acc.Y are fractions of the pet size, measured from the host's top-left
                // corner, since the overlay is left/top aligned. The rotation turns it about its
                // own center.
                AccImage.Margin = new System.Windows.Thickness(acc.X * petW, acc.Y * petH, 0, 0);
                AccRotate.Angle = acc.Rotation;
                AccImage.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Any failure logs and hides the overlay instead of leaving a half-placed image.
                Log.Warn("应用配饰失败: " + ex.Message);
                if (AccImage != null) AccImage.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private static ImageSource _placeholder;
        /// <summary>
        /// Drawn once into a frozen 256×256 bitmap at 96 DPI and cached statically. It is the same
        /// for every skin, whatever the argument.
        /// </summary>
        private static ImageSource PlaceholderArt(Skin skin)
        {
            if (_placeholder != null) return _placeholder;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var fill = new SolidColorBrush(Color.FromRgb(0xF9, 0xDC, 0xA6));
                var stroke = new SolidColorBrush(Color.FromRgb(0x8A, 0x55, 0x27));
                var pen = new Pen(stroke, 3);
                dc.DrawEllipse(fill, pen, new Point(128, 150), 86, 74);
                dc.DrawEllipse(fill, pen, new Point(128, 86), 66, 58);
                dc.DrawEllipse(stroke, null, new Point(106, 84), 7, 9);
                dc.DrawEllipse(stroke, null, new Point(150, 84), 7, 9);
                dc.DrawEllipse(Brushes.White, null, new Point(103, 81), 2.6, 3.2);
                dc.DrawEllipse(Brushes.White, null, new Point(147, 81), 2.6, 3.2);
            }
            var bmp = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            _placeholder = bmp;
            return _placeholder;
        }

        // ---------------- 行为控制 ----------------

        public void PlayState(string state, bool force = false)
        {
            // Without a skin only the name is recorded.
            if (_skin == null) { _state = state; return; }
            // States the skin does not define become idle.
            if (!_skin.States.ContainsKey(state) && state != "idle") state = "idle";

            // Without force, asking for the current state does nothing, so repeated requests
            // do not restart its frames.
            if (!force && _state == state) return;
            _state = state;
            _anim.Play(state, true);
            _lastFrameFile = null;
            RenderFrame(true);

            // Zzz particles run only in "sleep", and the counter is reset so the first Z comes 950
            // ms after entering it.
            _sleeping = (state == "sleep");
            _zzzAcc = 0;

            if (state == "happy")
            {
                SpawnHearts();
            }

            // Retimes the timer for the new state's frame rate.
            ApplyTickInterval();
        }

        private void OnStateFinished()
        {
            // Every finished state returns to idle.
            string next = "idle";
            if (_state == "walk") next = "idle";
            // 非循环状态播完回到 idle
            PlayState(next, true);
        }

        private Emotion _emotion = Emotion.Calm;
        public void SetEmotion(Emotion e)
        {
            _emotion = e;
        }

        public void WakeUpForAlarm()
        {
            // Ignored while the window is hidden.
            if (!IsVisible) return;
            _sleeping = false;
            PlayState("alarm", true);
        }

        private void FaceDirection(int dir)
        {
            // ScaleX is written only when the direction changes; -1 mirrors the image about its
            // center.
            var tg = PetImage.RenderTransform as TransformGroup;
            if (tg == null) return;
            var st = tg.Children[0] as ScaleTransform;
            if (st == null) return;
            double target = dir < 0 ? -1 : 1;
            if (Math.Abs(st.ScaleX - target) > 0.01) st.ScaleX = target;
        }

        // ---------------- 走动 ----------------

        // 让当前锚点按受力模型对齐地面（地面 = 工作区底部，自动适配上/下副屏）
        public void StandOnGround()
        {
            // The ground is refreshed from the screen under the anchor. Off the ground, a fall
            // starts from rest; an anchor below the ground is snapped up to it on the first tick.
            ScreenInfo scr = WindowFx.GetScreenForPoint(_anchorX, _anchorY);
            _groundY = scr.Work.Bottom;
            if (_anchorY != _groundY)
            {
                _falling = true;
                _fallVelocity = 0;
                ApplyTickInterval();
            }
        }

        // 走到目标水平位置（锚点 X）
        public void WalkTo(int targetX)
        {
            // Ignored while falling or being dragged.
            if (_falling || _dragging) return;

            ScreenInfo scr = WindowFx.GetScreenForPoint(_anchorX, _anchorY);
            _groundY = scr.Work.Bottom;
            // More than 6 px above the ground counts as airborne. With DropToGround the pet falls
            // instead of walking; otherwise it just idles.
            if (_anchorY < _groundY - 6)
            {
                // 不在地面上：先按重力落下，避免悬空走动
                if (App.Settings.Current.DropToGround)
                {
                    StandOnGround();
                    return;
                }
                PlayState("idle", true);
                return;
            }

            // The target is kept inside the work area, inset by half the host width (not the
            // window width) plus 6 px.
            int hw = (int)Math.Round(PetHost.Width * _dpiScale / 2.0) + 6;
            int xMin = scr.Work.Left + hw;
            int xMax = scr.Work.Right - hw;
            if (targetX < xMin) targetX = xMin;
            if (targetX > xMax) targetX = xMax;
            // Targets under 12 px away just play idle.
            if (Math.Abs(targetX - _anchorX) < 12)
            {
                PlayState("idle", true);
                return;
            }

            _walkTargetX = targetX;
            _walking = true;
            _walkSpeedPx = 46.0 * _dpiScale; // ~46 DIP/秒，物理像素速度
            FaceDirection(targetX > _anchorX ? 1 : -1);
            PlayState("walk", true);
            ApplyTickInterval();
        }

        // 在锚点周围随机走一段
        public void WalkRandom(int rangePx = 0)
        {
            // A range of 0 or less means 260. The distance is 60 up to one less than the range, in
            // a random direction. E.g. anchor 1000, dx 150, dir -1 → target 850, which WalkTo may
            // still clamp.
            if (rangePx <= 0) rangePx = 260;
            var rng = new Random();
            int dx = rng.Next(60, rangePx);
            int dir = rng.Next(2) == 0 ? -1 : 1;
            WalkTo(_anchorX + dx * dir);
        }

        public void StopWalking()
        {
            // Also called when a walk reaches its target.
            _walking = false;
            PlayState("idle", true);
            ApplyTickInterval();
        }

        // ---------------- 对话气泡 ----------------

        public void Say(string text, int durationMs = 3600)
        {
            // Skipped when bubbles are turned off or the text is empty.
            if (!App.Settings.Current.ShowBubbles) return;
            if (string.IsNullOrEmpty(text)) return;
            // Each bubble takes a new token, so only the latest bubble's hide timer can hide it.
            int token = ++_bubbleToken;

            // The translated text is displayed, while the untranslated text goes to speech.
            BubbleText.Text = I18n.Translate(text);
            BubbleHost.Visibility = Visibility.Visible;
            BubbleHost.Opacity = 0;
            // A forced layout lets PositionBubble measure the new text before the fade-in starts.
            BubbleHost.UpdateLayout();
            PositionBubble();

            var fade = new System.Windows.Media.Animation.Storyboard();
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
            System.Windows.Media.Animation.Storyboard.SetTarget(fadeIn, BubbleHost);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(fadeIn, new PropertyPath("Opacity"));
            fade.Children.Add(fadeIn);
            fade.Begin();

            HideBubbleLater(token, durationMs);

            try
            {
                // Voice errors are ignored so speech cannot block the bubble.
                if (App.Settings.Current.VoiceEnabled)
                    GuluPet.Speech.Voice.Speak(GuluPet.Speech.Voice.CleanForSpeech(text), App.Settings.Current.VoiceRate);
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread, and the await resumes there. A newer Say makes this one stale.
        /// </summary>
        private async void HideBubbleLater(int token, int durationMs)
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(durationMs);
                if (token != _bubbleToken) return;
                var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
                System.Windows.Media.Animation.Storyboard.SetTarget(fade, BubbleHost);
                System.Windows.Media.Animation.Storyboard.SetTargetProperty(fade, new PropertyPath("Opacity"));
                // The token is checked again because a new bubble may appear during the 220 ms
                // fade. Only then is the host collapsed and the window shrunk.
                fade.Completed += delegate
                {
                    if (token == _bubbleToken)
                    {
                        BubbleHost.Visibility = Visibility.Collapsed;
                        ResetBubbleSpace();
                    }
                };
                var sb = new System.Windows.Media.Animation.Storyboard();
                sb.Children.Add(fade);
                sb.Begin();
            }
            catch { }
        }

        // ---------------- 小粒子（心心 / Zzz） ----------------

        private void SpawnHearts()
        {
            // Three glyphs start across the middle 30-70% of the host width at 30% height. Each is
            // 13-19 in size, lives 1100-1599 ms and rises 34-53 DIP; "♥" is listed twice, so it is
            // drawn more often.
            string[] hearts = { "♥", "❤", "✦", "♥" };
            var rng = new Random();
            for (int i = 0; i < 3; i++)
            {
                double x = PetHost.Width * (0.30 + rng.NextDouble() * 0.40);
                double startY = PetHost.Height * 0.30;
                SpawnFloat(hearts[rng.Next(hearts.Length)], "#FF9B7A", x, startY,
                           13 + rng.NextDouble() * 6, 1100 + rng.Next(500), -34 - rng.Next(20));
            }
        }

        private void UpdateSleepFx(double dtMs)
        {
            if (!_sleeping) return;
            _zzzAcc += dtMs;
            if (_zzzAcc < 950) return;
            _zzzAcc = 0;
            var rng = new Random();
            // One Z at 62-74% of the host width and 26% height, rising 46 DIP over 2.2 s.
            double x = PetHost.Width * (0.62 + rng.NextDouble() * 0.12);
            double y = PetHost.Height * 0.26;
            SpawnFloat("Z", "#9FB3C8", x, y, 11 + rng.NextDouble() * 5, 2200, -46);
        }

        /// <summary>
        /// Coordinates are host DIP on the FxLayer canvas. Rise and fade share one duration, and a
        /// timer of the same length removes the text block so particles never pile up.
        /// </summary>
        private void SpawnFloat(string glyph, string colorHex, double x, double y, double size, int durationMs, double riseY)
        {
            try
            {
                var tb = new TextBlock();
                tb.Text = glyph;
                tb.FontSize = size;
                tb.FontWeight = System.Windows.FontWeights.Bold;
                tb.Foreground = new System.Windows.Media.BrushConverter().ConvertFromString(colorHex) as System.Windows.Media.Brush;
                tb.Opacity = 0.95;
                tb.IsHitTestVisible = false;
                Canvas.SetLeft(tb, x);
                Canvas.SetTop(tb, y);
                FxLayer.Children.Add(tb);

                var duration = TimeSpan.FromMilliseconds(durationMs);
                var rise = new System.Windows.Media.Animation.DoubleAnimation(0, riseY, duration);
                rise.EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
                tb.RenderTransform = new TranslateTransform(0, 0);
                (tb.RenderTransform as TranslateTransform).BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, rise);
                var fade = new System.Windows.Media.Animation.DoubleAnimation(0.95, 0, duration, System.Windows.Media.Animation.FillBehavior.HoldEnd);
                tb.BeginAnimation(System.Windows.UIElement.OpacityProperty, fade);

                var timer = new DispatcherTimer { Interval = duration };
                timer.Tick += delegate
                {
                    timer.Stop();
                    FxLayer.Children.Remove(tb);
                };
                timer.Start();
            }
            catch { }
        }

        public void ClearEffects()
        {
            // Removes every particle at once.
            FxLayer.Children.Clear();
        }

        // ---------------- 左键：长按抚摸 / 拖拽 ----------------

        private void OnPetMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignored while click-through is on.
            if (_clickThrough) return;
            if (e.ChangedButton != MouseButton.Left) return;
            // With the profile setting, a double-click opens the profile panel and no drag starts.
            if (e.ClickCount == 2 && App.Settings.Current.DoubleClickProfile)
            {
                e.Handled = true;
                App.OpenPanel("profile");
                return;
            }

            // The cursor is read in screen pixels, so drag maths uses the same units as the anchor
            // at any DPI.
            POINT c;
            NativeMethods.GetCursorPos(out c);
            _dragStartCursor = c;
            _dragStartAnchorX = _anchorX;
            _dragStartAnchorY = _anchorY;
            _dragging = true;
            _dragMoved = false;
            // Any walk in progress is cancelled by the press; a fall only once the press becomes
            // a drag, so a plain click does not leave the pet in mid-air.
            _walking = false;
            // Mouse capture keeps moves and the release arriving while the cursor is outside the
            // image.
            PetImage.CaptureMouse();
            StartLongPress();
            e.Handled = true;
        }

        private void StartLongPress()
        {
            StopLongPress();
            // Fires after 620 ms only if the button is still down and the cursor has not moved. It
            // ends the drag and releases capture, so the later mouse-up sees no drag and raises no
            // click.
            _longPress = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(620) };
            _longPress.Tick += delegate
            {
                StopLongPress();
                if (!_dragging || _dragMoved) return;
                // 长按但未移动：抚摸（同步放开鼠标捕获避免卡住）
                _dragging = false;
                PetImage.ReleaseMouseCapture();
                try { App.Brain.PatHead(); } catch { }
            };
            _longPress.Start();
        }

        private void StopLongPress()
        {
            if (_longPress != null)
            {
                try { _longPress.Stop(); } catch { }
                _longPress = null;
            }
        }

        private void OnPetMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            POINT c;
            NativeMethods.GetCursorPos(out c);
            int dx = c.X - _dragStartCursor.X;
            int dy = c.Y - _dragStartCursor.Y;

            // Movement over 4 px on either axis turns the press into a drag.
            if (!_dragMoved && (Math.Abs(dx) > 4 || Math.Abs(dy) > 4))
            {
                _dragMoved = true;
                _falling = false;
                StopLongPress();
                PlayState("drag", true);
                ApplyTickInterval();
            }
            if (!_dragMoved) return;

            // The anchor follows the cursor delta, clamped to the monitor under the new anchor.
            _anchorX = _dragStartAnchorX + dx;
            _anchorY = _dragStartAnchorY + dy;
            ScreenInfo scr = WindowFx.GetScreenForPoint(_anchorX, _anchorY);
            ClampAnchor(scr);
            ApplyPosition();
            e.Handled = true;
        }

        private void OnPetMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            StopLongPress();
            PetImage.ReleaseMouseCapture();
            e.Handled = true;

            if (_dragMoved)
            {
                // After a real drag, the ground is taken from the work area of the screen under
                // the drop point.
                ScreenInfo scr = WindowFx.GetScreenForPoint(_anchorX, _anchorY);
                _groundY = scr.Work.Bottom;

                // 边缘吸附：左右两边，吸到该显示器图像区内
                if (App.Settings.Current.EdgeSnap)
                {
                    // If a window side is within 10 DIP (in pixels) of the monitor edge, it is
                    // pulled flush. E.g. scale 1, hw 124, monitor left 0 and anchor 130 give a 6
                    // px gap, so the anchor becomes 124.
                    double scale = _dpiScale <= 0 ? 1.0 : _dpiScale;
                    int hw = (int)Math.Round(Width * scale / 2.0);
                    int snapPx = (int)Math.Round(10.0 * scale);
                    if (_anchorX - hw - scr.Monitor.Left <= snapPx)
                        _anchorX = scr.Monitor.Left + hw;
                    else if (scr.Monitor.Right - (_anchorX + hw) <= snapPx)
                        _anchorX = scr.Monitor.Right - hw;
                }

                if (AnchorChanged != null) AnchorChanged(_anchorX, _anchorY);

                // With DropToGround and more than 4 px above the ground, the pet falls starting at
                // 120 px/s. Otherwise it stays where dropped, held at most 2 px above the monitor
                // bottom, and plays "wake".
                if (App.Settings.Current.DropToGround && _anchorY < _groundY - 4)
                {
                    _falling = true;
                    _fallVelocity = 120;
                    ApplyTickInterval();
                }
                else
                {
                    ScreenInfo dropScr = WindowFx.GetScreenForPoint(_anchorX, _anchorY);
                    if (_anchorY > dropScr.Monitor.Bottom - 2) _anchorY = dropScr.Monitor.Bottom - 2;
                    ApplyPosition();
                    PlayState("wake", true);
                }
            }
            else
            {
                // 单击
                string part = HitPart(e.GetPosition(PetHost));
                if (PartTouched != null) PartTouched(part);
            }
        }

        private string HitPart(Point posInHost)
        {
            // Divides the position by the host size to get 0..1 coordinates for the skin's PartAt.
            if (_skin == null || PetHost.Width <= 0 || PetHost.Height <= 0) return "body";
            double nx = posInHost.X / PetHost.Width;
            double ny = posInHost.Y / PetHost.Height;
            return _skin.PartAt(nx, ny);
        }

        // ---------------- 拖放文件 ----------------

        private bool _dropHover;

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            SetDropHover(true, e);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            SetDropHover(true, e);
        }

        private void SetDropHover(bool on, DragEventArgs e)
        {
            // Only file drops get a Copy effect and the hint; anything else gets None and hides
            // it.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                _dropHover = true;
                DropHint.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                DropHint.Visibility = System.Windows.Visibility.Collapsed;
            }
            e.Handled = true;
        }

        private void OnDragLeave(object sender, DragEventArgs e)
        {
            _dropHover = false;
            DropHint.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            _dropHover = false;
            DropHint.Visibility = System.Windows.Visibility.Collapsed;
            e.Handled = true;
            try
            {
                // An empty or non-array file list raises nothing; errors are logged.
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return;
                if (FilesDropped != null) FilesDropped(files);
            }
            catch (Exception ex) { Log.Error("处理拖放失败", ex); }
        }

        // ---------------- 显示 / 隐藏 ----------------

        public void HidePet(bool byUser)
        {
            // Stopping the timer means no movement or animation runs while hidden.
            _userHidden = byUser;
            StopTimer();
            Hide();
        }

        public void ShowPet()
        {
            // Clears both hide flags. The position is reapplied before the timer restarts, and
            // "wake" plays when a skin exists.
            _userHidden = false;
            _systemHidden = false;
            Show();
            ApplyPosition();
            if (!_paused) StartTimer();
            if (_skin != null) PlayState("wake", true);
        }

        public void SetSystemHidden(bool hidden)
        {
            // Repeating the same value does nothing; a pet the user hid stays hidden both when
            // hiding and when unhiding.
            if (hidden == _systemHidden) return;
            _systemHidden = hidden;
            if (hidden)
            {
                if (!_userHidden) { StopTimer(); Hide(); }
            }
            else
            {
                if (!_userHidden)
                {
                    Show();
                    ApplyPosition();
                    if (!_paused) StartTimer();
                }
            }
        }

        public void SetClickThrough(bool enabled)
        {
            // The flag also makes this window ignore left presses.
            _clickThrough = enabled;
            WindowFx.SetClickThrough(this, enabled);
        }

        public void ApplyTopmost()
        {
            // Set both on the WPF property and through WindowFx.
            Topmost = App.Settings.Current.AlwaysOnTop;
            WindowFx.SetTopmost(this, App.Settings.Current.AlwaysOnTop);
        }

        public void SetPaused(bool paused)
        {
            _paused = paused;
            // Resumes only while the window is visible.
            if (paused) StopTimer();
            else if (IsVisible) StartTimer();
        }

        public bool IsPaused { get { return _paused; } }

        public bool IsBusy
        {
            // True while moving, being dragged, or in the happy, eat or alarm states.
            get { return _walking || _falling || _dragging || _state == "happy" || _state == "eat" || _state == "alarm"; }
        }
    }
}
