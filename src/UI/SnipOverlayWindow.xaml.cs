/*
 * Shows a frozen screen frame at physical-pixel resolution under a dimming layer, lets the user
 * drag, square-lock or nudge a selection, and records annotations as a list that is redrawn in
 * full after every change. All selection and annotation geometry lives in stage coordinates:
 * physical pixels relative to the overlay's top-left. The stage is scaled by 1/scale so it maps
 * onto the window's DIPs, and the toolbar and tips are scaled back up by scale so they keep their
 * normal size. Undo moves the newest annotation to a redo list, and any new annotation clears that
 * list. Finish composes or crops the selection, closes the window, then raises Finished with the
 * image and the selection in screen pixels; scroll mode instead reports wheel ticks and Enter or
 * Esc through its own events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GuluPet.Capture;
using GuluPet.Core;
using GuluPet.Interop;

namespace GuluPet.UI
{
    public enum SnipTool { Select, Rect, Arrow, Text, Mosaic, Number }

    /// <summary>
    /// 截图浮层：冻结当前屏幕，框选区域并做标注，紧凑浮动工具条。
    /// 一排按钮：选区 / 矩形 / 箭头 / 文字 / 马赛克 / 序号 ｜ 撤销 / 重做
    /// ｜ 复制 / 贴图 / 保存 / 滚动 / GIF / 取消；样式条：7 色 ＋ 细/粗。
    /// </summary>
    public partial class SnipOverlayWindow : Window
    {
        /// <summary>马赛克块 / 序号圆的固定 DIP 尺寸（随 DPI 折算）。</summary>
        private const double MosaicBlockDip = 10;
        /// <summary>
        /// Diameter of a numbered badge in DIPs; it is multiplied by the scale, so at 1.5 a badge
        /// is 33 stage pixels wide.
        /// </summary>
        private const double NumberBadgeDip = 22;

        /// <summary>
        /// The frozen frame stays untouched; the bright selection fill, the mosaic samples and the
        /// final crop are all read from it.
        /// </summary>
        private readonly BitmapSource _frozen;   // 该屏冻结帧（原图像素）
        /// <summary>
        /// Screen-pixel position of the overlay's top-left corner, subtracted from cursor positions
        /// to get stage coordinates.
        /// </summary>
        private readonly int _originX, _originY;
        /// <summary>
        /// Overlay size in physical pixels; every stage clamp keeps geometry inside 0..these
        /// values.
        /// </summary>
        private readonly int _pxW, _pxH;
        /// <summary>
        /// Physical pixels per DIP; every use falls back to 1 when it is not positive.
        /// </summary>
        private double _scale;                   // 像素 → DIP

        /// <summary>
        /// Committed annotations in draw order; a Number badge's label is its position among the
        /// Number entries here, so undoing an earlier badge renumbers the later ones.
        /// </summary>
        private readonly List<Annotation> _annos = new();
        /// <summary>
        /// Annotations taken off by undo, newest last; cleared whenever a new annotation is
        /// committed or a new selection is made.
        /// </summary>
        private readonly List<Annotation> _redo = new();
        private Color _color = Color.FromRgb(0xF4, 0x43, 0x36);   // 红（默认色）

        /// <summary>
        /// True while the left button is held to drag out a selection.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// True while the left button is held to drag a Rect, Arrow or Mosaic draft.
        /// </summary>
        private bool _draggingAnno;
        /// <summary>
        /// False while a selection is being dragged, so the mouse-up logic can decide whether the
        /// drag produced a selection.
        /// </summary>
        private bool _hasSelection;
        /// <summary>
        /// Anchor of the current drag; UpdateSelection measures the selection from it.
        /// </summary>
        private Point _start;                    // 框选起点 / 标注起点（stage 坐标）
        /// <summary>
        /// Selection in stage pixels, kept inside 0.._pxW by 0.._pxH.
        /// </summary>
        private Int32Rect _sel = new(0, 0, 0, 0);   // 选区 = 原图像素矩形

        // 重拖选区时保存上一次选区，单击（选区过小）时还原
        private bool _hadSelectionBeforeDrag;
        /// <summary>
        /// Selection saved when a new drag starts; a drag smaller than 3 pixels brings it back
        /// instead of cancelling the capture.
        /// </summary>
        private Int32Rect _selBeforeDrag;

        /// <summary>
        /// Shape being dragged; it is drawn but not part of _annos until mouse-up.
        /// </summary>
        private Annotation? _draft;              // 进行中的标注
        /// <summary>
        /// Inline editor for a text annotation; while it is set, keys go to it and most actions
        /// commit or cancel it first.
        /// </summary>
        private TextBox? _textBox;

        /// <summary>
        /// Active tool; in Select, clicks inside the selection start a new selection rather than an
        /// annotation.
        /// </summary>
        private SnipTool _tool = SnipTool.Select;
        /// <summary>
        /// Stroke width choice, applied only to annotations created after it changes.
        /// </summary>
        private bool _thick;
        /// <summary>
        /// Once set, OnKeyDown passes every key to HandleScrollKey.
        /// </summary>
        private bool _scrollMode;                // 滚动截图模式：按键交给 HandleScrollKey

        /// <summary>
        /// Used both for the FontFamily of on-screen text and for FormattedText when composing, so
        /// the preview and the output use one font.
        /// </summary>
        private static readonly global::System.Windows.Media.Typeface TextTypeface = new(
            new global::System.Windows.Media.FontFamily("Microsoft YaHei UI"),
            global::System.Windows.FontStyles.Normal,
            global::System.Windows.FontWeights.Normal,
            global::System.Windows.FontStretches.Normal);

        /// <summary>
        /// Bold face for badge numbers in the composed image.
        /// </summary>
        private static readonly global::System.Windows.Media.Typeface NumberTypeface = new(
            new global::System.Windows.Media.FontFamily("Microsoft YaHei UI"),
            global::System.Windows.FontStyles.Normal,
            global::System.Windows.FontWeights.Bold,
            global::System.Windows.FontStretches.Normal);

        /// <summary>
        /// Raised once by Finish, after the window has closed, with the image, the screen-pixel
        /// rectangle and the chosen action.
        /// </summary>
        public event Action<SnipResult>? Finished;

        /// <summary>
        /// rectPx is the captured screen area in physical pixels, frozen is its image, and dpiScale
        /// is the pixels-per-DIP that the layout uses until Loaded checks it.
        /// </summary>
        public SnipOverlayWindow(RECT rectPx, BitmapSource frozen, double dpiScale)
        {
            InitializeComponent();
            _frozen = frozen;
            _originX = rectPx.Left;
            _originY = rectPx.Top;
            _pxW = rectPx.Width;
            _pxH = rectPx.Height;
            // A non-positive scale falls back to 1 so that the divisions in ApplyLayout never use
            // zero.
            _scale = dpiScale <= 0 ? 1 : dpiScale;

            // Sets the DIP size and position before the window appears; SourceInitialized then
            // places it by pixels.
            ApplyLayout();

            // 定位在被截屏幕（必须在 HWND 创建后按像素定位）
            SourceInitialized += (_, _) =>
            {
                try { WindowFx.SetRectPixels(this, _originX, _originY, _pxW, _pxH); }
                catch (Exception ex) { Log.Warn("截图浮层定位失败: " + ex.Message); }
            };

            // The stage elements are sized to the pixel frame here, and focus is forced so Esc and
            // the shortcuts work before anything is clicked.
            Loaded += (_, _) =>
            {
                // 实际显示器可能与传入的 DPI 不一致：再次校正一次。
                try
                {
                    // The monitor that receives the window may report another DPI than the caller
                    // passed; the change over 0.01 triggers a second layout and pixel placement.
                    DpiScale d = VisualTreeHelper.GetDpi(this);
                    double real = d.DpiScaleX > 0 ? d.DpiScaleX : 1.0;
                    if (Math.Abs(real - _scale) > 0.01)
                    {
                        Log.Info($"截图浮层 DPI 修正: {_scale} -> {real}");
                        _scale = real;
                        ApplyLayout();
                        WindowFx.SetRectPixels(this, _originX, _originY, _pxW, _pxH);
                    }
                }
                catch (Exception dex) { Log.Warn("截图浮层 DPI 修正失败: " + dex.Message); }

                // Stage, backdrop and dim layer are sized in stage pixels; the 1/scale transform
                // shrinks them to fit the window exactly.
                Stage.Width = _pxW;
                Stage.Height = _pxH;
                Backdrop.Source = _frozen;
                Backdrop.Width = _pxW;
                Backdrop.Height = _pxH;
                Dim.Width = _pxW;
                Dim.Height = _pxH;

                // Brings toolbar highlights, swatch borders and undo states in line with the
                // initial field values.
                UpdateToolButtons();
                UpdateColorButtons();
                UpdateUndoButtons();
                PlaceTopTip();

                // A failure to force the window forward is ignored; Activate and the focus calls
                // below still run.
                try { WindowFx.ForceForeground(this); } catch { }
                Activate();
                Focus();
                Keyboard.Focus(this);
            };
        }

        /// <summary>当前鼠标位置（stage 坐标，相对覆盖窗左上角），用于进入选区前显示瞄准线。</summary>
        private Point CursorInStage()
        {
            // Uses the screen cursor position instead of the event's position so stage coordinates
            // are exact physical pixels no matter how the window is scaled.
            try
            {
                POINT p;
                // Example: with the overlay at screen (1920, 0) and the cursor at (2000, 50), the
                // stage point is (80, 50).
                if (NativeMethods.GetCursorPos(out p))
                    return new Point(p.X - _originX, p.Y - _originY);
            }
            catch { }
            // When the cursor cannot be read, the origin is returned so callers still receive a
            // point.
            return new Point(0, 0);
        }

        // 覆盖窗口对齐目标显示器：Left/Top/Width/Height = 原始像素 / dpi。
        private void ApplyLayout()
        {
            // Example: a 2560×1440 pixel monitor at scale 1.25 gives a 2048×1152 DIP window, and a
            // monitor origin of 2560 px becomes Left 2048.
            double sc = _scale <= 0 ? 1 : _scale;
            Width = _pxW / sc;
            Height = _pxH / sc;
            Left = _originX / sc;
            Top = _originY / sc;
            // Shrinks the pixel-sized stage to DIPs so one stage unit covers one physical pixel on
            // screen.
            StageScale.ScaleX = 1 / sc;   // stage 像素 → 窗口 DIP
            StageScale.ScaleY = 1 / sc;
            // Null checks let this run when InitializeComponent has not yet provided these named
            // elements.
            if (AnnoLayer != null) { AnnoLayer.Width = _pxW; AnnoLayer.Height = _pxH; }
            if (TextEditLayer != null) { TextEditLayer.Width = _pxW; TextEditLayer.Height = _pxH; }
            // Must follow every change of _scale, otherwise the chrome would end up sized under
            // the old counter-scale.
            CounterScaleChrome();
        }

        /// <summary>工具条/提示气泡抵消 stage 缩放（其 LayoutTransform = 1/sc），保持 DIP 尺寸一致。</summary>
        private void CounterScaleChrome()
        {
            // Scaling by sc cancels the stage's 1/sc, so the chrome keeps its design DIP size; its
            // stage footprint is therefore ActualWidth times sc, which the placement code uses.
            double sc = _scale <= 0 ? 1 : _scale;
            // A new transform is assigned on every call instead of changing an existing one.
            foreach (FrameworkElement fe in new[] { Toolbar, SizeTip, ScrollHint, TopTip })
                if (fe != null) fe.LayoutTransform = new ScaleTransform(sc, sc);
        }

        /// <summary>顶部“已冻结当前屏幕”提示：放在鼠标所在屏顶部中央。</summary>
        private void PlaceTopTip()
        {
            // Errors while reading monitor info are logged so a tip that is not placed cannot stop
            // the overlay from opening.
            try
            {
                // Forces a measure pass so ActualWidth is known; before the first layout it is 0,
                // and the 420 DIP fallback is used.
                TopTip.UpdateLayout();
                double sc = _scale <= 0 ? 1 : _scale;
                // Converts the tip width from DIPs into stage pixels because of the counter-scale.
                double w = (TopTip.ActualWidth > 0 ? TopTip.ActualWidth : 420) * sc;
                // 水平居中用「鼠标所在屏」宽度而不是本浮层宽度
                POINT cp; int cx = _originX + _pxW / 2, cy = _originY + 18;
                // When the cursor cannot be read, the point stays at the overlay's top centre, so
                // the tip is centred on that monitor.
                if (NativeMethods.GetCursorPos(out cp)) { cx = cp.X; cy = cp.Y; }
                ScreenInfo scr = WindowFx.GetScreenForPoint(cx, cy);
                // Monitor bounds come back in screen pixels; subtracting the overlay origin turns
                // them into stage coordinates.
                double monLeft = scr.Monitor.Left - _originX;
                double monTop = scr.Monitor.Top - _originY;
                double monW = scr.Monitor.Width;
                // Example: monitor left at stage 0, width 1920, tip 400 px gives left 760.
                double left = monLeft + (monW - w) / 2; // 当前 stage 坐标
                // Keeps an 8-pixel margin from both overlay edges even when the tip is wider than
                // the monitor.
                Canvas.SetLeft(TopTip, Math.Max(8, Math.Min(left, _pxW - w - 8)));
                // Places the tip 18 pixels below the monitor's top, and never above 8.
                Canvas.SetTop(TopTip, Math.Max(8, monTop + 18));
            }
            catch (Exception ex) { Log.Warn("顶部提示定位失败: " + ex.Message); }
        }

        // ------------------------------------------------------------------ 鼠标

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Every click works in stage coordinates from CursorInStage.
            base.OnMouseLeftButtonDown(e);
            // Read before the chrome check only because later branches need it; the chrome check
            // returns without handling the event.
            Point p = CursorInStage();

            // 工具条上的点击交给按钮，不当作框选/标注的起点
            if (Toolbar.IsMouseOver || ScrollHint.IsMouseOver || TopTip.IsMouseOver) return;

            // A click while text is being edited only commits that text; it starts neither a new
            // shape nor a new selection.
            if (_textBox != null) { CommitText(); e.Handled = true; return; }

            // Annotation tools act only inside the current selection; clicks outside it, or any
            // click with the Select tool, start a new selection.
            if (_hasSelection && _tool != SnipTool.Select && InsideSelection(p))
            {
                BeginAnnotation(p);
            }
            else
            {
                BeginSelection(p);
            }
            // Marks the click handled in both branches so it goes no further.
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Handles the drag states first; guides are drawn only while nothing is selected.
            base.OnMouseMove(e);
            // Moves are tracked in stage pixels like the press.
            Point p = CursorInStage();

            // The draft end is clamped to the selection so a shape dragged past the edge stops at
            // the border.
            if (_draggingAnno && _draft != null)
            {
                // Example: selection X 100..300, cursor at X 350, so the draft end X is 300.
                _draft.End = ClampToSelection(p);
                RebuildAnnotations();
                return;
            }
            // Selection dragging is checked second, after the annotation drag.
            if (_dragging)
            {
                UpdateSelection(p);
                return;
            }
            // Crosshair guides help aim the first corner; after a selection exists they are
            // hidden.
            if (!_hasSelection)
                UpdateGuides(p);
            else
                HideGuides();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Each branch releases the capture taken when its drag began.
            base.OnMouseLeftButtonUp(e);

            // An annotation drag ends here; the draft is committed only if it moved at least 3
            // pixels on some axis.
            if (_draggingAnno)
            {
                _draggingAnno = false;
                ReleaseMouseCapture();
                Annotation? a = _draft;
                _draft = null;
                // Example: a 2×2 drag is dropped, while a 10×1 drag makes a thin rectangle or a
                // short horizontal arrow.
                if (a != null && (Math.Abs(a.End.X - a.Start.X) >= 3 || Math.Abs(a.End.Y - a.Start.Y) >= 3))
                {
                    _annos.Add(a);
                    _redo.Clear();
                }
                // Redraws even when the draft was dropped so its preview disappears.
                RebuildAnnotations();
                UpdateUndoButtons();
                e.Handled = true;
                return;
            }

            // A mouse-up with no drag in progress changes nothing.
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();

            // Uses the release point so the final rectangle matches where the button went up.
            Point p = CursorInStage();
            UpdateSelection(p);

            // Both sides must reach 3 pixels; a plain click leaves a width and height of 0 and
            // lands here.
            if (_sel.Width < 3 || _sel.Height < 3)
            {
                // 选区过小（单击）：之前有选区就还原，否则取消截图
                if (_hadSelectionBeforeDrag)
                {
                    // Restores the earlier selection together with its annotations and redo list.
                    _sel = _selBeforeDrag;
                    _hasSelection = true;
                    ApplySelectionVisuals();
                    ShowToolbar();
                }
                else
                {
                    // A click with no earlier selection ends the capture with nothing.
                    Finish(SnipAction.Cancel);
                }
                e.Handled = true;
                return;
            }

            // The new selection becomes final, then annotations and clip are reset to it.
            _hasSelection = true;
            HideGuides();
            // Runs here because the selection changed size; annotations from the old area would
            // not fit it.
            ClearAnnotations();
            UpdateAnnotationClip();
            ShowToolbar();
            e.Handled = true;
        }

        /// <summary>
        /// Starts a fresh selection drag at p, saving the old selection so a click can bring it
        /// back.
        /// </summary>
        private void BeginSelection(Point p)
        {
            if (_textBox != null) CommitText();
            // 重拖选区：保存上一次选区，选区过小时还原
            _hadSelectionBeforeDrag = _hasSelection;
            // Saved as a value copy of the struct, so the new drag cannot alter it.
            _selBeforeDrag = _sel;
            // _hasSelection turns false so the clip is cleared and the guides reappear until
            // release.
            _dragging = true;
            _hasSelection = false;
            _start = p;
            // Starts with zero size so the first redraw hides the bright area until the mouse
            // moves.
            _sel = new Int32Rect((int)p.X, (int)p.Y, 0, 0);
            // Toolbar and scroll hint are hidden so they do not overlap the new drag.
            Toolbar.Visibility = Visibility.Hidden;
            ScrollHint.Visibility = Visibility.Hidden;
            // Annotations and the redo list stay until release: a click restores the old
            // selection with them, and only a real new selection clears them.
            UpdateAnnotationClip();
            // Capture keeps move and release events coming when the cursor leaves the window
            // during the drag.
            CaptureMouse();
            // Without a point the anchor is used, which gives a zero-size selection.
            UpdateSelection();
        }

        /// <summary>Shift 锁正方形；从锚点算出钳在冻结帧像素边内的选区矩形。</summary>
        private void UpdateSelection(Point? current = null)
        {
            // Builds the rectangle from the anchor to the current point in either direction.
            Point cur = current ?? _start;
            // Example: anchor (100,100) and cursor (60,130) give x 60, y 100, w 40, h 30.
            int x = (int)Math.Min(_start.X, cur.X);
            int y = (int)Math.Min(_start.Y, cur.Y);
            // The casts truncate toward zero, so sub-pixel positions drop their fraction.
            int w = (int)Math.Abs(cur.X - _start.X);
            int h = (int)Math.Abs(cur.Y - _start.Y);

            // Shift is read live, so it can be pressed or released during the drag.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // 按主导边长锁成正方形（左/上方向拖放时锚点在右/下）
                int side = Math.Max(w, h);
                // Continuing the example: side 40, cursor left of the anchor gives x 60, cursor
                // below gives y 100, which yields a 40×40 square.
                w = h = side;
                // When dragging left or up, the square grows away from the anchor so the anchor
                // stays a corner.
                if (cur.X < _start.X) x = (int)_start.X - side;
                if (cur.Y < _start.Y) y = (int)_start.Y - side;
            }

            // 钳在冻结帧尺寸内
            x = Math.Max(0, Math.Min(x, _pxW - 1));
            // Keeps x and y as valid pixel indices before limiting the size to the space that
            // remains.
            y = Math.Max(0, Math.Min(y, _pxH - 1));
            // Example: a 1920-wide frame with x 1900 and w 50 gives w 20; the square lock may be
            // lost at an edge.
            w = Math.Max(0, Math.Min(w, _pxW - x));
            h = Math.Max(0, Math.Min(h, _pxH - y));
            // Stored as pixels because Crop, the clip and the size label all use whole pixels.
            _sel = new Int32Rect(x, y, w, h);
            ApplySelectionVisuals();
        }

        /// <summary>按选区像素矩形摆放亮区 + 描边 + 尺寸气泡。</summary>
        private void ApplySelectionVisuals()
        {
            // Lays out the bright area, border, size label and clip from _sel.
            int x = _sel.X, y = _sel.Y, w = _sel.Width, h = _sel.Height;

            // An empty selection hides the bright area and label; the dim layer alone then covers
            // the frame.
            if (w < 1 || h < 1)
            {
                SelRect.Visibility = Visibility.Hidden;
                SelBorder.Visibility = Visibility.Hidden;
                SizeTip.Visibility = Visibility.Hidden;
                UpdateAnnotationClip();
                return;
            }

            // The bright region is a separate rectangle drawn above the dim layer, not a hole cut
            // in it.
            SelRect.Visibility = Visibility.Visible;
            SelBorder.Visibility = Visibility.Visible;
            SizeTip.Visibility = Visibility.Visible;

            // 选区内部：{x,y,w,h} 处摆上冻结帧同一矩形（1:1 真实画质），不是暗幕里的缩放拷贝。
            SelRect.Width = w;
            // Width and position use stage pixels, matching the brush viewbox below.
            SelRect.Height = h;
            Canvas.SetLeft(SelRect, x);
            Canvas.SetTop(SelRect, y);
            // An absolute viewbox fills the rectangle with the same pixels of the frozen frame, so
            // the selection shows them undimmed at 1:1.
            SelRect.Fill = new ImageBrush(_frozen)
            {
                Viewbox = new Rect(x, y, w, h),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.Fill,
            };

            // The border follows the selection bounds exactly; its stroke is centred on that edge.
            SelBorder.Width = w;
            SelBorder.Height = h;
            Canvas.SetLeft(SelBorder, x);
            Canvas.SetTop(SelBorder, y);

            // The label reports physical pixels, which is the size of the output image.
            SizeText.Text = $"{w} × {h}";
            double sc = _scale <= 0 ? 1 : _scale;
            // An estimate is used instead of measuring; it only keeps the label off the right
            // edge.
            double tw = 96 * sc;   // SizeTip 的估宽（小徽标）
            double left = x;
            // Example: at scale 1.5 the label sits 45 pixels above the selection.
            double top = y - 30 * sc;          // 优先显示在选区上方
            // When that would go above the top, the label moves 4 pixels inside the selection's
            // top edge.
            if (top < 4) top = y + 4;          // 上方会出界 → 改放选区内沿
            // Left is clamped so the estimated label stays 4 pixels inside both overlay edges.
            Canvas.SetLeft(SizeTip, Math.Max(4, Math.Min(left, _pxW - tw - 4)));
            Canvas.SetTop(SizeTip, top);

            // Also needed when only the position changed, as when nudging.
            UpdateAnnotationClip();
        }

        /// <summary>
        /// Limits where annotations and the text editor can appear.
        /// </summary>
        private void UpdateAnnotationClip()
        {
            // 标注层与选区同一剪切几何 → 只会落在选区内。
            Geometry? clip = null;
            // The clip exists only for a finished, non-empty selection; during a drag both layers
            // are unclipped.
            if (_hasSelection && _sel.Width > 0 && _sel.Height > 0)
                clip = new RectangleGeometry(new Rect(_sel.X, _sel.Y, _sel.Width, _sel.Height));
            // The same geometry clips the preview and the editor, and ComposeSelection's crop
            // trims the output to those bounds.
            AnnoLayer.Clip = clip;
            TextEditLayer.Clip = clip;
        }

        /// <summary>
        /// Full-width and full-height lines through the cursor, in stage pixels.
        /// </summary>
        private void UpdateGuides(Point p)
        {
            GuideH.Visibility = Visibility.Visible;
            GuideV.Visibility = Visibility.Visible;
            // Sets both ends of a horizontal line to the cursor row.
            GuideH.X1 = 0; GuideH.X2 = _pxW; GuideH.Y1 = GuideH.Y2 = p.Y;
            GuideV.Y1 = 0; GuideV.Y2 = _pxH; GuideV.X1 = GuideV.X2 = p.X;
        }

        private void HideGuides()
        {
            GuideH.Visibility = Visibility.Hidden;
            GuideV.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Edges count as inside, so a click on the right or bottom border line can begin an
        /// annotation.
        /// </summary>
        private bool InsideSelection(Point p)
        {
            // A zero-size selection contains no points.
            return _sel.Width > 0 && _sel.Height > 0
                && p.X >= _sel.X && p.X <= _sel.X + _sel.Width
                && p.Y >= _sel.Y && p.Y <= _sel.Y + _sel.Height;
        }

        /// <summary>
        /// Pins a point to the selection bounds on each axis; used for draft start and end points.
        /// </summary>
        private Point ClampToSelection(Point p)
        {
            // Example: selection 100..300 by 50..150 turns (20, 400) into (100, 150).
            return new Point(
                Math.Max(_sel.X, Math.Min(p.X, _sel.X + _sel.Width)),
                Math.Max(_sel.Y, Math.Min(p.Y, _sel.Y + _sel.Height)));
        }

        /// <summary>工具条定位在选区右下角；放不下就翻到上方/里侧。</summary>
        private void ShowToolbar()
        {
            // Made visible before measuring because hidden elements still measure, but this makes
            // ActualWidth valid for the placement below.
            Toolbar.Visibility = Visibility.Visible;
            // Forces measure so ActualWidth and ActualHeight are real on the first show.
            Toolbar.UpdateLayout();

            // Sizes are converted from DIPs to stage pixels because of the counter-scale.
            double sc = _scale <= 0 ? 1 : _scale;
            // Fallback sizes apply only when layout has produced no size yet.
            double tw = (Toolbar.ActualWidth > 0 ? Toolbar.ActualWidth : 330) * sc;
            double th = (Toolbar.ActualHeight > 0 ? Toolbar.ActualHeight : 40) * sc;
            // The gap equals one mosaic block, 10 DIP in stage pixels.
            double gap = MosaicBlockDip * sc;

            // Right-aligns the toolbar with the selection's right edge.
            double left = _sel.X + _sel.Width - tw;
            double top = _sel.Y + _sel.Height + gap;
            // Example: a selection ending at row 1400 on a 1440-row frame with a 60-pixel toolbar
            // cannot fit below, so the toolbar moves above.
            if (top + th > _pxH)
                top = _sel.Y - th - gap;         // 下方放不下 → 翻到上方
            // When above also fails, the toolbar goes 4 pixels inside the selection's top.
            if (top < 4) top = _sel.Y + 4;       // 选区很大 → 贴在选区内沿
            // Horizontal clamp keeps the toolbar 4 pixels inside both edges.
            left = Math.Max(4, Math.Min(left, _pxW - tw - 4));

            Canvas.SetLeft(Toolbar, left);
            Canvas.SetTop(Toolbar, top);
            // Window focus, not a button's, keeps the keyboard shortcuts in OnKeyDown working; the
            // tool buttons are not focusable.
            Activate();
            Focus();
        }

        /// <summary>
        /// Stroke width in stage pixels: 2.5 or 5 DIPs times the scale.
        /// </summary>
        private double StrokeThickness()
        {
            double sc = _scale <= 0 ? 1 : _scale;
            // Example: thick at scale 1.25 gives 6.25 pixels.
            return (_thick ? 5 : 2.5) * sc;
        }

        // ------------------------------------------------------------------ 标注

        private void BeginAnnotation(Point p)
        {
            // Text and Number act on the click at once and need no drag.
            if (_tool == SnipTool.Text) { BeginText(p); return; }
            // Number badges are committed at once instead of becoming a draft.
            if (_tool == SnipTool.Number) { PlaceNumber(p); return; }

            // Any other tool that reaches here draws an arrow.
            AnnoKind kind = _tool == SnipTool.Rect ? AnnoKind.Rect
                : _tool == SnipTool.Mosaic ? AnnoKind.Mosaic : AnnoKind.Arrow;
            // Both ends start at the clamped press point and the end follows the mouse; colour and
            // width are copied now so later style changes leave the shape alone.
            _draft = new Annotation
            {
                Kind = kind,
                Start = ClampToSelection(p),
                End = ClampToSelection(p),
                Color = _color,
                Thickness = StrokeThickness(),
            };
            // From here OnMouseMove updates the draft end until release.
            _draggingAnno = true;
            // Capture keeps the drag alive outside the window.
            CaptureMouse();
            // Draws the zero-length draft; arrows and mosaics of that size produce no visual.
            RebuildAnnotations();
        }

        /// <summary>
        /// Wipes annotations, redo, draft and open text so nothing from the old selection survives.
        /// </summary>
        private void ClearAnnotations()
        {
            // 新选区确定 → 清旧标注 / redo 栈 / 草稿 / 编辑中的文字。
            CancelText();
            // Redo is cleared too, so undone annotations cannot come back onto the new selection.
            _annos.Clear();
            _redo.Clear();
            _draft = null;
            _draggingAnno = false;
            // Refreshes both the drawing and the undo buttons.
            RebuildAnnotations();
            UpdateUndoButtons();
        }

        /// <summary>画布按 (_annos + _draft) 整体重绘。</summary>
        private void RebuildAnnotations()
        {
            // Rebuilds every visual from the list on each call, including every mouse move during
            // a drag; mosaics sample the frame again each time.
            AnnoLayer.Children.Clear();
            // Counts badges in list order so labels stay 1, 2, 3 after undo or redo.
            int number = 0;
            foreach (Annotation a in _annos)
            {
                // Only Number entries raise the count; other kinds pass the current value, which
                // they ignore.
                if (a.Kind == AnnoKind.Number) number++;
                AddAnnotationVisual(a, number);
            }
            // The draft is drawn last so it appears above the committed shapes.
            if (_draft != null)
                AddAnnotationVisual(_draft, _draft.Kind == AnnoKind.Number ? number + 1 : 0);
        }

        /// <summary>
        /// Adds one on-screen element for an annotation in stage pixels; number is the label for a
        /// badge.
        /// </summary>
        private void AddAnnotationVisual(Annotation a, int number)
        {
            // A fresh brush per element; the composing path uses its own frozen brush.
            var brush = new SolidColorBrush(a.Color);

            switch (a.Kind)
            {
                // Width and height come from absolute differences, so drags in any direction give
                // a positive size.
                case AnnoKind.Rect:
                {
                    // The stroke is centred on the bounds, so half the thickness lies outside
                    // them.
                    var r = new Rectangle
                    {
                        Width = Math.Abs(a.End.X - a.Start.X),
                        Height = Math.Abs(a.End.Y - a.Start.Y),
                        Stroke = brush,
                        StrokeThickness = a.Thickness,
                        StrokeLineJoin = PenLineJoin.Round,
                        IsHitTestVisible = false,
                        SnapsToDevicePixels = true,
                    };
                    // The smaller corner values give the top-left for any drag direction.
                    Canvas.SetLeft(r, Math.Min(a.Start.X, a.End.X));
                    Canvas.SetTop(r, Math.Min(a.Start.Y, a.End.Y));
                    AnnoLayer.Children.Add(r);
                    break;
                }
                // One path draws the shaft and, through Fill, the solid head from
                // BuildArrowGeometry.
                case AnnoKind.Arrow:
                {
                    // The pen width also thickens the head outline, so the head looks slightly
                    // larger than its geometry.
                    var path = new Path
                    {
                        Data = BuildArrowGeometry(a.Start, a.End, a.Thickness),
                        Stroke = brush,
                        Fill = brush,
                        StrokeThickness = a.Thickness,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        IsHitTestVisible = false,
                        SnapsToDevicePixels = true,
                    };
                    AnnoLayer.Children.Add(path);
                    break;
                }
                // Text is drawn with its top-left at Start, which CommitText has already shifted
                // to match the editor's inner text.
                case AnnoKind.Text:
                {
                    // Uses the stored FontSize, so text keeps the size it had at commit.
                    var tb = new TextBlock
                    {
                        Text = a.Text ?? "",
                        Foreground = brush,
                        FontFamily = TextTypeface.FontFamily,
                        FontSize = a.FontSize,
                        IsHitTestVisible = false,
                    };
                    // Placement uses the same top-left point that DrawText uses when composing.
                    Canvas.SetLeft(tb, a.Start.X);
                    Canvas.SetTop(tb, a.Start.Y);
                    AnnoLayer.Children.Add(tb);
                    break;
                }
                // A mosaic is a block-averaged copy of the frozen pixels under its rectangle, laid
                // back on top at 1:1.
                case AnnoKind.Mosaic:
                {
                    // dest is the clamped pixel rectangle; null means nothing is drawn, for zero
                    // size or a sampling error.
                    BitmapSource? mos = BuildMosaicBitmap(a, out Rect dest);
                    // An empty result adds no element.
                    if (mos != null)
                    {
                        // Stage units are pixels, so sizing the image to dest shows each mosaic
                        // pixel on one screen pixel.
                        var img = new Image
                        {
                            Source = mos,
                            Width = dest.Width,
                            Height = dest.Height,
                            Stretch = Stretch.Fill,
                            IsHitTestVisible = false,
                            SnapsToDevicePixels = true,
                        };
                        Canvas.SetLeft(img, dest.X);
                        Canvas.SetTop(img, dest.Y);
                        AnnoLayer.Children.Add(img);
                    }
                    break;
                }
                // Badges are centred on Start with the current scale, not a scale stored in the
                // annotation.
                case AnnoKind.Number:
                {
                    // Example: scale 1 gives a 22-pixel circle with a 12.1-pixel label.
                    double d = NumberBadgeDip * Scale();
                    var badge = new Border
                    {
                        Width = d,
                        Height = d,
                        CornerRadius = new CornerRadius(d / 2),
                        Background = brush,
                        BorderBrush = Brushes.White,
                        BorderThickness = new Thickness(Math.Max(1.0, 1.2 * Scale())),
                        IsHitTestVisible = false,
                        Child = new TextBlock
                        {
                            Text = number.ToString(CultureInfo.InvariantCulture),
                            Foreground = Brushes.White,
                            FontFamily = NumberTypeface.FontFamily,
                            FontWeight = FontWeights.Bold,
                            FontSize = d * 0.55,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextAlignment = TextAlignment.Center,
                        },
                    };
                    // Offsets by the radius so Start is the badge centre.
                    Canvas.SetLeft(badge, a.Start.X - d / 2);
                    Canvas.SetTop(badge, a.Start.Y - d / 2);
                    AnnoLayer.Children.Add(badge);
                    break;
                }
            }
        }

        /// <summary>
        /// Pixels-per-DIP with the same non-positive fallback as the other uses of _scale.
        /// </summary>
        private double Scale() => (_scale <= 0 ? 1 : _scale);

        /// <summary>
        /// Adds a numbered badge at p, moved so the whole circle stays inside the selection.
        /// </summary>
        private void PlaceNumber(Point p)
        {
            // Radius of the badge in stage pixels.
            double r = NumberBadgeDip * Scale() / 2;
            // maxX and maxY are the room left for the centre once the diameter is subtracted.
            double maxX = _sel.Width - r * 2;
            double maxY = _sel.Height - r * 2;
            // Example: scale 1, selection X 100 and width 200 give r 11, maxX 178, so the centre X
            // ranges over 111..289; a selection narrower than 22 centres the badge.
            double cx = maxX > 0 ? Math.Max(_sel.X + r, Math.Min(p.X, _sel.X + r + maxX)) : _sel.X + _sel.Width / 2.0;
            double cy = maxY > 0 ? Math.Max(_sel.Y + r, Math.Min(p.Y, _sel.Y + r + maxY)) : _sel.Y + _sel.Height / 2.0;
            // Only Start is set; Thickness and End stay at their defaults since a badge does not
            // use them.
            _annos.Add(new Annotation { Kind = AnnoKind.Number, Start = new Point(cx, cy), Color = _color });
            // A new badge discards the redo list like any other new annotation.
            _redo.Clear();
            RebuildAnnotations();
            UpdateUndoButtons();
        }

        /// <summary>马赛克像素化：区域内按 10 DIP 块为单位取平均色填满，
        /// 显示时 1:1 贴回原位置。</summary>
        private BitmapSource? BuildMosaicBitmap(Annotation a, out Rect dest)
        {
            // dest stays empty on every early return.
            dest = Rect.Empty;
            // Normalises the drag to a top-left corner and a positive size.
            double rx = Math.Min(a.Start.X, a.End.X);
            double ry = Math.Min(a.Start.Y, a.End.Y);
            double rw = Math.Abs(a.End.X - a.Start.X);
            double rh = Math.Abs(a.End.Y - a.Start.Y);
            // Rounds to whole pixels because pixels are copied from the frame.
            int x = (int)Math.Round(rx);
            int y = (int)Math.Round(ry);
            int w = (int)Math.Round(rw);
            int h = (int)Math.Round(rh);
            // First clamp keeps the rectangle inside the stage size.
            x = Math.Max(0, Math.Min(x, _pxW - 1));
            y = Math.Max(0, Math.Min(y, _pxH - 1));
            w = Math.Max(0, Math.Min(w, _pxW - x));
            h = Math.Max(0, Math.Min(h, _pxH - y));
            // A zero-width or zero-height drag gives no mosaic.
            if (w < 1 || h < 1) return null;

            // 冻结帧自身尺寸可能略小于 stage（截到边缘时）
            x = Math.Min(x, Math.Max(0, _frozen.PixelWidth - 1));
            // Second clamp uses the bitmap's own pixel size, which can be smaller than the stage.
            y = Math.Min(y, Math.Max(0, _frozen.PixelHeight - 1));
            // Keeps width and height within the bitmap after x and y have moved.
            w = Math.Min(w, _frozen.PixelWidth - x);
            h = Math.Min(h, _frozen.PixelHeight - y);
            // Rechecked because that clamp can shrink the region to nothing.
            if (w < 1 || h < 1) return null;

            // The on-screen image and the composed drawing both use this rectangle as their
            // target.
            dest = new Rect(x, y, w, h);
            try
            {
                // Conversion to Bgra32 fixes the byte order to blue, green, red, alpha in the
                // loops below.
                BitmapSource src = _frozen;
                // Bitmaps already in Bgra32 are used directly.
                if (src.Format != PixelFormats.Bgra32)
                    src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0); // 保留 alpha
                // Four bytes per pixel with no row padding, so the buffer is exactly w×h×4 bytes.
                int stride = w * 4;
                var px = new byte[stride * h];
                // Copies only the region, so offsets below start at 0 for its top-left.
                src.CopyPixels(new Int32Rect(x, y, w, h), px, stride, 0);
                // Output buffer the same size; every byte is written because the blocks tile the
                // whole region.
                var outp = new byte[stride * h];

                // Block edge in pixels, at least 2; example: scale 1.5 gives 15, so a
                // 37-pixel-wide region has columns of 15, 15 and 7.
                int block = (int)Math.Max(2, Math.Round(MosaicBlockDip * Scale()));
                // Steps through the region in block rows; the last row may be shorter.
                for (int by = 0; by < h; by += block)
                {
                    // Clips the block to the region bottom.
                    int bh = Math.Min(block, h - by);
                    for (int bx = 0; bx < w; bx += block)
                    {
                        // Clips the block to the region right side.
                        int bw = Math.Min(block, w - bx);
                        // Sums per channel in long so a large block cannot overflow.
                        long sb = 0, sg = 0, sr = 0, sa = 0;
                        int n = 0;
                        for (int yy = 0; yy < bh; yy++)
                        {
                            // Byte offset of the block's first pixel in this row.
                            int row = (by + yy) * stride + bx * 4;
                            for (int xx = 0; xx < bw; xx++)
                            {
                                sb += px[row];
                                sg += px[row + 1];
                                sr += px[row + 2];
                                sa += px[row + 3];
                                n++;
                                row += 4;
                            }
                        }
                        // Integer division truncates each average; n is at least 1 since every
                        // block has a positive size.
                        byte aa = (byte)(sa / n), ar = (byte)(sr / n), ag = (byte)(sg / n), ab = (byte)(sb / n);
                        // Fills the whole block in the output with its average colour.
                        for (int yy = 0; yy < bh; yy++)
                        {
                            int row = (by + yy) * stride + bx * 4;
                            for (int xx = 0; xx < bw; xx++)
                            {
                                outp[row] = ab;
                                outp[row + 1] = ag;
                                outp[row + 2] = ar;
                                outp[row + 3] = aa;
                                row += 4;
                            }
                        }
                    }
                }

                // Created at 96 DPI so one image unit equals one pixel when drawn at dest.
                var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, outp, stride);
                // Frozen so the bitmap can be shared and drawn repeatedly without change tracking.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                // Any failure in conversion or copying yields no mosaic rather than an exception
                // in rendering.
                Log.Warn("马赛克取样失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>实心箭头 = 线段 + 端点三角。三角恒指向终点。</summary>
        private Geometry BuildArrowGeometry(Point s, Point e, double thickness)
        {
            // Builds an arrow in stage pixels from s to e; used for both on-screen drawing and
            // composing.
            double sc = _scale <= 0 ? 1 : _scale;
            double dx = e.X - s.X, dy = e.Y - s.Y;
            // len is the shaft length used to size the head.
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Ends closer than 0.01 pixels give an empty geometry, so a click-sized draft draws
            // nothing.
            if (len < 0.01) return Geometry.Empty;
            double ux = dx / len, uy = dy / len;
            // Example: scale 1 and thickness 2.5 give head max(12, 8) = 12; thickness 5 gives 16.
            double head = Math.Max(12 * sc, thickness * 3.2);
            // A short arrow shrinks its head: length 10 gives head 8.
            if (head > len * 0.8) head = len * 0.8;           // 头比箭杆短
            // Head half-width is 45% of its length, at least 2 DIPs; head 12 gives 5.4.
            double half = Math.Max(2 * sc, head * 0.45);      // 头底宽的一半
            // 头的底边中点（从终点往回退 head）
            var baseC = new Point(e.X - ux * head, e.Y - uy * head);
            // 头底边两端 = 底边中点沿法向各偏一半
            var f1 = new Point(baseC.X - uy * half, baseC.Y + ux * half);
            // (-uy, ux) is the unit normal, so f1 and f2 lie on opposite sides of the shaft.
            var f2 = new Point(baseC.X + uy * half, baseC.Y - ux * half);

            // StreamGeometry holds the open shaft figure and the closed head figure in one
            // geometry.
            var sg = new StreamGeometry();
            using (StreamGeometryContext ctx = sg.Open())
            {
                // The shaft figure is not filled and not closed, so only the pen draws it.
                ctx.BeginFigure(s, false, false);
                ctx.LineTo(e, true, false);            // 箭杆
                // The head figure is filled and closed, giving a solid triangle whose tip is e.
                ctx.BeginFigure(f1, true, true);       // 填充三角
                ctx.LineTo(f2, true, false);
                ctx.LineTo(e, true, false);
                ctx.LineTo(f1, true, false);
            }
            // Frozen so the same geometry can be shared and drawn by the path and the drawing
            // context.
            sg.Freeze();
            return sg;
        }

        // ------------------------------------------------------------------ 文字标注

        private void BeginText(Point p)
        {
            // Only one editor exists; starting another commits the previous one.
            if (_textBox != null) CommitText();
            double sc = _scale <= 0 ? 1 : _scale;
            // Border thickness of at least one pixel, at least one DIP on high-DPI screens.
            double tb = Math.Max(1, sc);                       // 1 物理像素的描边
            // Starts at least 30 DIPs before the selection's right edge and 18 DIPs above its
            // bottom so the box is not created mostly outside the clip.
            double x = Math.Min(p.X, _sel.X + _sel.Width - 30 * sc);
            // These limits only move the box left or up; they do not keep it past the selection's
            // left or top.
            double y = Math.Min(p.Y, _sel.Y + _sel.Height - 18 * sc);

            // The editor lives in the stage, so its font and sizes are multiplied by the scale to
            // look like 15 DIPs.
            var box = new TextBox
            {
                Text = "",
                Foreground = new SolidColorBrush(_color),
                Background = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)), // 黑色半透明淡影
                BorderBrush = new SolidColorBrush(Color.FromArgb(170, _color.R, _color.G, _color.B)),
                BorderThickness = new Thickness(tb),
                CaretBrush = new SolidColorBrush(_color),
                FontFamily = TextTypeface.FontFamily,
                FontSize = 15 * sc,
                Padding = new Thickness(tb * 2),
                MinWidth = 24 * sc,
                MaxWidth = Math.Max(48 * sc, _sel.X + _sel.Width - x),
                AcceptsReturn = false,             // 回车提交，不插换行
                AcceptsTab = false,
                TextWrapping = TextWrapping.NoWrap,
                Cursor = Cursors.IBeam,
            };
            // Enter and Esc are handled on the box; focus loss commits.
            box.KeyDown += TextBox_KeyDown;
            // Clicking elsewhere or switching away commits the text by this route.
            box.LostKeyboardFocus += TextBox_LostKeyboardFocus;
            Canvas.SetLeft(box, x);
            Canvas.SetTop(box, y);
            TextEditLayer.Children.Add(box);
            // Stored before focusing so the focus handlers see the box as current.
            _textBox = box;
            // Keyboard focus moves to the box so typing goes there instead of OnKeyDown.
            box.Focus();
            Keyboard.Focus(box);
        }

        /// <summary>
        /// Keys handled by the text editor; other keys go to the box.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Esc is marked handled so it does not reach the window and cancel the whole capture.
            if (e.Key == Key.Escape)
            {
                // Esc 只结束这次文字编辑，不丢已有选区
                CancelText();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // Enter without Shift commits; Shift+Enter is left to the box, which does not
                // accept returns.
                CommitText();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits when focus leaves the box; sender is compared so only the current editor is
        /// handled.
        /// </summary>
        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // CommitText and CancelText clear _textBox before removing the box, so the focus loss
            // caused by removal does not commit again.
            if (sender == _textBox) CommitText();
        }

        /// <summary>落成文字标注；空文本直接丢弃。Ctrl+Z 会先调到这里结束编辑。</summary>
        private void CommitText()
        {
            // Takes the editor out of the field first so any nested focus event sees no editor.
            TextBox? box = _textBox;
            if (box == null) return;
            // Clearing the field before removal keeps LostKeyboardFocus from calling back into a
            // second commit.
            _textBox = null;
            string text = box.Text;
            double bx = Canvas.GetLeft(box);
            double by = Canvas.GetTop(box);
            // The box is removed even when its text is blank.
            TextEditLayer.Children.Remove(box);
            // Blank or whitespace-only text adds no annotation and leaves redo intact.
            if (!string.IsNullOrWhiteSpace(text))
            {
                double sc = _scale <= 0 ? 1 : _scale;
                double tb = Math.Max(1, sc);
                // 与编辑框内文字对齐（描边 + Padding）
                double pad = tb * 3;
                // pad equals the border plus the box padding, tb plus 2×tb, so the drawn text
                // starts where the typed text appeared; colour is the current colour at commit.
                _annos.Add(new Annotation
                {
                    Kind = AnnoKind.Text,
                    Start = new Point(bx + pad, by + pad),
                    Color = _color,
                    FontSize = 15 * sc,
                    Text = text,
                });
                // A committed text annotation discards the redo list.
                _redo.Clear();
                RebuildAnnotations();
                UpdateUndoButtons();
            }
            // Returns keyboard focus to the window so shortcuts work again.
            Focus();
        }

        /// <summary>取消文字编辑（输入框整个直接丢弃）。</summary>
        private void CancelText()
        {
            // Drops the editor and its text without adding an annotation.
            TextBox? box = _textBox;
            if (box == null) return;
            // Cleared before removal for the same reason as in CommitText.
            _textBox = null;
            TextEditLayer.Children.Remove(box);
            // Returns focus to the window for the shortcuts.
            Focus();
        }

        // ------------------------------------------------------------------ 工具按钮

        private void Tool_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag is the tool name; an unknown or missing tag falls back to Select.
            string? tag = (sender as FrameworkElement)?.Tag as string;
            SetTool(Enum.TryParse(tag, out SnipTool t) ? t : SnipTool.Select);
        }

        /// <summary>
        /// Changing tools first commits any text being edited.
        /// </summary>
        private void SetTool(SnipTool tool)
        {
            if (_textBox != null) CommitText();
            _tool = tool;
            // The I-beam cursor shows when clicks will place text.
            Cursor = tool == SnipTool.Text ? Cursors.IBeam : Cursors.Cross;
            UpdateToolButtons();
            Focus();
        }

        /// <summary>
        /// Refreshes highlight states for the six tools and the thin and thick buttons.
        /// </summary>
        private void UpdateToolButtons()
        {
            // The tool and the stroke width are highlighted independently of each other.
            SetActive(BtnSelect, _tool == SnipTool.Select);
            SetActive(BtnRect, _tool == SnipTool.Rect);
            SetActive(BtnArrow, _tool == SnipTool.Arrow);
            SetActive(BtnText, _tool == SnipTool.Text);
            SetActive(BtnMosaic, _tool == SnipTool.Mosaic);
            SetActive(BtnNumber, _tool == SnipTool.Number);
            SetActive(BtnThin, !_thick);
            SetActive(BtnThick, _thick);
        }

        /// <summary>
        /// Null-safe so it can run with buttons that do not exist yet.
        /// </summary>
        private static void SetActive(Button? b, bool active)
        {
            if (b == null) return;
            // 橙色 = 激活。
            b.Background = active
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0xE8, 0xD9))
                : Brushes.Transparent;
            // Inactive buttons get the text colour set in the ToolButton style.
            b.Foreground = active
                ? new SolidColorBrush(Color.FromRgb(0xB5, 0x5A, 0x2A))
                : new SolidColorBrush(Color.FromRgb(0x4A, 0x3B, 0x30));
        }

        /// <summary>
        /// Marks the swatch whose fill equals the current colour with a border.
        /// </summary>
        private void UpdateColorButtons()
        {
            foreach (object child in StyleBar.Children)
            {
                // Swatches are the StyleBar buttons tagged with a '#' colour; the thin and thick
                // buttons are skipped.
                if (child is Button b && b.Tag is string tag && tag.StartsWith("#"))
                {
                    // Compared by colour value, so the default red matches the first swatch at
                    // startup.
                    bool active = b.Background is SolidColorBrush sb && sb.Color == _color;
                    b.BorderBrush = active
                        ? new SolidColorBrush(Color.FromRgb(0xE8, 0xA8, 0x7C))
                        : Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// Takes the colour from the swatch's background and applies it to later annotations.
        /// </summary>
        private void Color_Click(object sender, RoutedEventArgs e)
        {
            // Colour is read from the background brush, not the tag.
            if (sender is Button b && b.Background is SolidColorBrush sb)
                _color = sb.Color;
            // The text being edited is recoloured at once; CommitText uses _color, so the
            // committed text gets the new colour too.
            if (_textBox != null)
            {
                _textBox.Foreground = new SolidColorBrush(_color);
                _textBox.CaretBrush = new SolidColorBrush(_color);
                _textBox.BorderBrush = new SolidColorBrush(Color.FromArgb(170, _color.R, _color.G, _color.B));
            }
            // Focus goes back to the window as the swatches cannot take it.
            UpdateColorButtons();
            Focus();
        }

        /// <summary>
        /// Affects only annotations created after this.
        /// </summary>
        private void Thin_Click(object sender, RoutedEventArgs e)
        {
            _thick = false;
            UpdateToolButtons();
            Focus();
        }

        /// <summary>
        /// Same as thin, with the 5-DIP width.
        /// </summary>
        private void Thick_Click(object sender, RoutedEventArgs e)
        {
            _thick = true;
            UpdateToolButtons();
            Focus();
        }

        /// <summary>
        /// Toolbar buttons share the Ctrl+Z and Ctrl+Y paths.
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e) { Undo(); }
        private void Redo_Click(object sender, RoutedEventArgs e) { Redo(); }

        /// <summary>
        /// Moves the newest annotation to the redo list; while text is open it only commits the
        /// text.
        /// </summary>
        private void Undo()
        {
            // 编辑中 Ctrl+Z 先结束文字编辑（确认文本）。
            if (_textBox != null) { CommitText(); return; }
            // Nothing to undo leaves everything unchanged.
            if (_annos.Count == 0) return;
            // The index-from-end operator picks the newest annotation.
            Annotation last = _annos[^1];
            _annos.RemoveAt(_annos.Count - 1);
            // Appended, so redo returns annotations newest-undone first.
            _redo.Add(last);
            RebuildAnnotations();
            UpdateUndoButtons();
        }

        /// <summary>
        /// Restores the most recently undone annotation; unlike undo it commits open text and then
        /// continues.
        /// </summary>
        private void Redo()
        {
            // 编辑中先确认文本，再从 redo 栈挪一条回标注栈。
            if (_textBox != null) CommitText();
            // An empty redo list does nothing.
            if (_redo.Count == 0) return;
            Annotation last = _redo[^1];
            _redo.RemoveAt(_redo.Count - 1);
            // Appending keeps draw order, and a restored badge takes the next number again.
            _annos.Add(last);
            RebuildAnnotations();
            UpdateUndoButtons();
        }

        /// <summary>
        /// Buttons follow the list sizes so they are disabled when there is nothing to do.
        /// </summary>
        private void UpdateUndoButtons()
        {
            // Called after every change to either list.
            BtnUndo.IsEnabled = _annos.Count > 0;
            BtnRedo.IsEnabled = _redo.Count > 0;
        }

        // ------------------------------------------------------------------ 键盘

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Order matters: the editor, then scroll mode, then the Ctrl combinations, then single
            // keys.
            base.OnKeyDown(e);
            // While text is edited the window ignores keys even if they reach it.
            if (_textBox != null) return;   // 文字编辑中，键盘归输入框

            // Scroll mode only reacts to Enter and Esc.
            if (_scrollMode) { HandleScrollKey(e); return; }

            // Modifiers are read from the keyboard state at the time of the key.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            // Ctrl+Z 撤销 / Ctrl+Y 与 Ctrl+Shift+Z 重做
            if (ctrl && e.Key == Key.Z) { if (shift) Redo(); else Undo(); e.Handled = true; return; }
            // Ctrl+Y and Ctrl+Shift+Z both redo.
            if (ctrl && e.Key == Key.Y) { Redo(); e.Handled = true; return; }

            // Letter keys pick tools without Ctrl and run actions with Ctrl, as shown in the
            // tooltips.
            switch (e.Key)
            {
                // Esc cancels at any stage, even with no selection.
                case Key.Escape:
                    Finish(SnipAction.Cancel);
                    e.Handled = true;
                    break;
                // Enter copies only when a selection exists; otherwise it is left unhandled.
                case Key.Enter:
                    if (_hasSelection) { Finish(SnipAction.Copy); e.Handled = true; }
                    break;
                // A serves as both Ctrl+A and the arrow tool.
                case Key.A:
                    // Ctrl+A selects the whole frame directly, without a drag.
                    if (ctrl)
                    {
                        // Ctrl+A 选中整屏
                        _sel = new Int32Rect(0, 0, _pxW, _pxH);
                        _hasSelection = true;
                        // Resets the anchor to the top-left, matching the new selection.
                        _start = new Point(0, 0);
                        // Annotations already made stay in place, since this path does not clear
                        // them.
                        ApplySelectionVisuals();
                        ShowToolbar();
                        e.Handled = true;
                    }
                    else { SetTool(SnipTool.Arrow); e.Handled = true; }
                    break;
                // Each tool key is ignored when Ctrl is down, so Ctrl+V and similar do nothing
                // here.
                case Key.V: if (!ctrl) { SetTool(SnipTool.Select); e.Handled = true; } break;
                case Key.R: if (!ctrl) { SetTool(SnipTool.Rect); e.Handled = true; } break;
                // Scroll, Save and Gif need a selection; without one the keys do nothing.
                case Key.L: if (ctrl && _hasSelection) { Finish(SnipAction.Scroll); e.Handled = true; } break;
                case Key.T: if (!ctrl) { SetTool(SnipTool.Text); e.Handled = true; } break;
                case Key.M: if (!ctrl) { SetTool(SnipTool.Mosaic); e.Handled = true; } break;
                case Key.N: if (!ctrl) { SetTool(SnipTool.Number); e.Handled = true; } break;
                // Save finishes with the annotated image like Copy.
                case Key.S: if (ctrl && _hasSelection) { Finish(SnipAction.Save); e.Handled = true; } break;
                case Key.G: if (ctrl && _hasSelection) { Finish(SnipAction.Gif); e.Handled = true; } break;
                case Key.C:
                    if (ctrl && _hasSelection) { Finish(SnipAction.Copy); e.Handled = true; }
                    break;
                // The four arrow keys move the selection; without a selection they are left
                // unhandled.
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                    // Handled so the arrow keys do not move focus elsewhere.
                    if (_hasSelection)
                    {
                        Nudge(e.Key);
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>用方向键平移选区 1px（Shift = 10px）。</summary>
        private void Nudge(Key key)
        {
            // Moves the selection without changing its size.
            int step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
            int dx = key == Key.Left ? -step : key == Key.Right ? step : 0;
            int dy = key == Key.Up ? -step : key == Key.Down ? step : 0;
            // Clamped so the whole selection stays inside the frame: x ranges over 0.._pxW −
            // width.
            int x = Math.Max(0, Math.Min(_sel.X + dx, _pxW - _sel.Width));
            int y = Math.Max(0, Math.Min(_sel.Y + dy, _pxH - _sel.Height));
            // Annotations keep their stage positions, so after a nudge they sit at a different
            // offset from the selection and may be clipped.
            _sel = new Int32Rect(x, y, _sel.Width, _sel.Height);
            ApplySelectionVisuals();
            // The toolbar follows the moved selection.
            ShowToolbar();
        }

        // ------------------------------------------------------------------ 工具条按钮

        private void Copy_Click(object sender, RoutedEventArgs e) { Finish(SnipAction.Copy); }
        /// <summary>
        /// Every toolbar action goes through Finish, which handles text, image and closing.
        /// </summary>
        private void Pin_Click(object sender, RoutedEventArgs e) { Finish(SnipAction.Pin); }
        private void Save_Click(object sender, RoutedEventArgs e) { Finish(SnipAction.Save); }
        private void Scroll_Click(object sender, RoutedEventArgs e) { Finish(SnipAction.Scroll); }
        private void Gif_Click(object sender, RoutedEventArgs e) { Finish(SnipAction.Gif); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { Finish(SnipAction.Cancel); }

        /// <summary>
        /// Ends the capture with one action: builds the image, logs, closes, then reports.
        /// </summary>
        private void Finish(SnipAction action)
        {
            // Open text is dropped on cancel and committed for every other action so it appears in
            // the image.
            if (_textBox != null)
            {
                // Committing runs before the image is built.
                if (action == SnipAction.Cancel) CancelText();
                else CommitText();   // 合成（复制/保存/贴图）前先把正在编辑的文字落进去
            }
            // Cancel yields a null image.
            BitmapSource? image = null;
            // Scroll and Gif get a crop of the frozen frame without annotations; other actions get
            // the composed image.
            if (action != SnipAction.Cancel)
            {
                // 长图/GIF 只收干净裁剪；其余动作带标注
                if (action == SnipAction.Scroll || action == SnipAction.Gif)
                    image = ScreenCapture.Crop(_frozen, _sel.X, _sel.Y, _sel.Width, _sel.Height);
                else
                    image = ComposeSelection();
            }
            // 每次结束记一条：选区 / 显示器 / 标注数量 / 动作
            Log.Info($"截图选区(px) {_sel.X},{_sel.Y} {_sel.Width}x{_sel.Height} 显示器 {_pxW}x{_pxH} scale={_scale} 标注={_annos.Count} 动作={action}");
            // The handler is copied before Close so it is still called after the window shuts.
            Action<SnipResult>? cb = Finished;
            // Closes first so the overlay is gone before the callback acts on the screen.
            Close();
            // The rectangle is returned in screen pixels by adding the overlay origin back to the
            // stage selection.
            cb?.Invoke(new SnipResult
            {
                Image = image,
                Rect = new Int32Rect(_originX + _sel.X, _originY + _sel.Y, _sel.Width, _sel.Height),
                Action = action,
            });
        }

        /// <summary>选区像素 + 标注 → 一张带标注的位图（画布 = 选区，标注按选区偏移平移）。</summary>
        private BitmapSource? ComposeSelection()
        {
            // Flattens the frozen selection and all committed annotations into one bitmap the size
            // of the selection.
            int w = _sel.Width, h = _sel.Height;
            // An empty selection gives no image.
            if (w <= 0 || h <= 0) return null;
            // The base is the plain crop, the same pixels that Scroll and Gif receive.
            BitmapSource baseImg = ScreenCapture.Crop(_frozen, _sel.X, _sel.Y, w, h);

            // A DrawingVisual renders without being in the visual tree.
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // The crop fills the canvas at 1:1.
                dc.DrawImage(baseImg, new Rect(0, 0, w, h));
                // Example: selection at (300, 200) means an annotation at stage (350, 260) is
                // drawn at (50, 60); anything outside falls off the canvas.
                dc.PushTransform(new TranslateTransform(-_sel.X, -_sel.Y)); // stage 坐标 → 画布坐标
                // Numbers badges in list order to match the screen.
                int number = 0;
                foreach (Annotation a in _annos)
                {
                    if (a.Kind == AnnoKind.Number) number++;
                    DrawAnnotation(dc, a, number);
                }
                // Pops the translation pushed above.
                dc.Pop();
            }

            // Rendered at 96 DPI so canvas units are pixels and the output is exactly w×h.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Frozen so the result can be passed on and used off this thread.
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Draws one annotation into a drawing context with the same geometry as the on-screen
        /// element.
        /// </summary>
        private void DrawAnnotation(DrawingContext dc, Annotation a, int number)
        {
            // Frozen brushes and pens can be shared and cost less to render.
            var brush = new SolidColorBrush(a.Color);
            brush.Freeze();
            // Round caps and joins match the on-screen path and rectangle.
            var pen = new Pen(brush, a.Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            // The pen is frozen like the brush.
            pen.Freeze();

            switch (a.Kind)
            {
                // Same normalised rectangle as the screen version.
                case AnnoKind.Rect:
                    dc.DrawRectangle(null, pen,
                        new Rect(Math.Min(a.Start.X, a.End.X), Math.Min(a.Start.Y, a.End.Y),
                                 Math.Abs(a.End.X - a.Start.X), Math.Abs(a.End.Y - a.Start.Y)));
                    break;
                // Filled and stroked like the screen path, reusing the same geometry builder.
                case AnnoKind.Arrow:
                    // A zero-length arrow gives an empty geometry and draws nothing.
                    dc.DrawGeometry(brush, pen, BuildArrowGeometry(a.Start, a.End, a.Thickness));
                    break;
                case AnnoKind.Text:
                {
                    // Uses the stored font size; the pixels-per-dip argument is 1.0 to match the
                    // 96 DPI canvas.
                    var ft = new FormattedText(a.Text ?? "", CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, TextTypeface, a.FontSize, brush, 1.0);
                    // Start is the text's top-left, as on screen.
                    dc.DrawText(ft, a.Start);
                    break;
                }
                case AnnoKind.Mosaic:
                {
                    // The mosaic is sampled again from the frozen frame and drawn at its clamped
                    // rectangle.
                    BitmapSource? mos = BuildMosaicBitmap(a, out Rect dest);
                    if (mos != null) dc.DrawImage(mos, dest);
                    break;
                }
                case AnnoKind.Number:
                {
                    // Badges use the current scale, the same as on screen.
                    double d = NumberBadgeDip * Scale();
                    double r = d / 2;
                    // White outline at least 1 pixel wide, as on screen.
                    var border = new Pen(Brushes.White, Math.Max(1.0, 1.2 * Scale()));
                    border.Freeze();
                    // Circle centred on Start with the badge radius.
                    dc.DrawEllipse(brush, border, a.Start, r, r);
                    // The label is measured so it can be centred on the circle.
                    var ft = new FormattedText(number.ToString(CultureInfo.InvariantCulture),
                        CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, NumberTypeface,
                        d * 0.55, Brushes.White, 1.0);
                    // Subtracting half the measured size centres the label on Start.
                    dc.DrawText(ft, new Point(a.Start.X - ft.Width / 2, a.Start.Y - ft.Height / 2));
                    break;
                }
            }
        }

        // ------------------------------------------------------------------ 滚动截图模式

        /// <summary>进入滚动截图模式：隐藏工具条与提示，在选区上方显示滚动提示，
        /// 并以屏幕坐标选区触发 ScrollStarted。</summary>
        private void BeginScrollMode()
        {
            // Needs a selection; it switches the overlay from editing into scroll capture without
            // closing it.
            if (!_hasSelection) return;
            // After this, every key goes to HandleScrollKey and every wheel tick is swallowed.
            _scrollMode = true;
            Toolbar.Visibility = Visibility.Hidden;
            TopTip.Visibility = Visibility.Hidden;
            SizeTip.Visibility = Visibility.Hidden;
            ScrollHint.Visibility = Visibility.Visible;
            // Measure pass so ActualWidth is valid for centring.
            ScrollHint.UpdateLayout();

            // 提示条放在选区顶部、水平居中
            double sc = _scale <= 0 ? 1 : _scale;
            // Fallback width and DIP-to-pixel conversion as for the top tip.
            double w = (ScrollHint.ActualWidth > 0 ? ScrollHint.ActualWidth : 420) * sc;
            // Example: selection X 100, width 800, hint 400 gives x 300.
            double x = _sel.X + _sel.Width / 2.0 - w / 2;    // 水平相对选区中心
            Canvas.SetLeft(ScrollHint, Math.Max(8, Math.Min(x, _pxW - w - 8)));
            // Placed 16 pixels inside the selection's top, never above 8.
            Canvas.SetTop(ScrollHint, Math.Max(8, _sel.Y + 16));

            ScrollTitle.Text = $"滚动截图 · 区域 {_sel.Width} × {_sel.Height}";
            ScrollSub.Text = "在区域里滚动鼠标滚轮，滚到底后按回车结束，Esc 取消";
            // Reports the selection in screen pixels, the same form as SnipResult.Rect.
            ScrollStarted?.Invoke(new Int32Rect(_originX + _sel.X, _originY + _sel.Y, _sel.Width, _sel.Height));
        }

        /// <summary>滚动模式启动（屏幕坐标选区）。</summary>
        public event Action<Int32Rect>? ScrollStarted;
        /// <summary>滚动模式内每次滚轮滚动。</summary>
        public event Action? ScrollTick;
        /// <summary>滚动模式结束（true = 回车结束，false = Esc 取消）。</summary>
        public event Action<bool>? ScrollEnded;

        /// <summary>
        /// The preview event sees the wheel before any child element could use it.
        /// </summary>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            // Outside scroll mode the wheel is left alone.
            if (!_scrollMode) return;
            e.Handled = true;   // 滚动模式里吞掉滚轮事件，只通知 ScrollTick
            // Each tick is reported without delta or position.
            ScrollTick?.Invoke();
        }

        /// <summary>
        /// Scroll-mode keys: Enter ends and keeps the window, Esc ends and closes it.
        /// </summary>
        private void HandleScrollKey(KeyEventArgs e)
        {
            // Enter leaves the overlay open; CloseAfterScroll is provided to close it.
            if (e.Key == Key.Enter)
            {
                // 回车结束：隐藏提示，通知结束
                _scrollMode = false;
                // Hides the hint without restoring the toolbar.
                ScrollHint.Visibility = Visibility.Hidden;
                // True reports a completed scroll.
                ScrollEnded?.Invoke(true);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Esc 取消：通知结束并关闭浮层
                _scrollMode = false;
                // False reports a cancel, sent before the window closes.
                ScrollEnded?.Invoke(false);
                // Closing here does not raise Finished.
                Close();
                e.Handled = true;
            }
        }

        /// <summary>滚动截图结束后由调用方关闭浮层。</summary>
        public void CloseAfterScroll() => Close();

        /// <summary>更新滚动提示文字。</summary>
        public void SetScrollTitle(string title, string sub)
        {
            // Replaces both hint lines without repositioning the hint, so longer text can grow
            // past its centred position.
            ScrollTitle.Text = title;
            ScrollSub.Text = sub;
        }

        /// <summary>
        /// One annotation in stage pixels; which fields matter depends on Kind.
        /// </summary>
        private sealed class Annotation
        {
            /// <summary>
            /// Selects both the on-screen element and the composed drawing.
            /// </summary>
            public AnnoKind Kind;
            /// <summary>
            /// Top-left for text, centre for a badge, and first corner or tail for rectangles,
            /// mosaics and arrows.
            /// </summary>
            public Point Start;
            /// <summary>
            /// Second corner or arrow tip; unset for text and badges.
            /// </summary>
            public Point End;
            /// <summary>
            /// Copied at creation, so later swatch clicks leave the annotation unchanged.
            /// </summary>
            public Color Color;
            /// <summary>
            /// Stroke width in stage pixels for rectangles and arrows.
            /// </summary>
            public double Thickness;
            /// <summary>
            /// Font size in stage pixels, used only by text.
            /// </summary>
            public double FontSize;
            /// <summary>
            /// Content of a text annotation; drawing treats null as an empty string.
            /// </summary>
            public string? Text;
        }

        /// <summary>
        /// Kinds with explicit values; Number entries also drive the badge count.
        /// </summary>
        private enum AnnoKind
        {
            Rect = 0,
            Arrow = 1,
            Text = 2,
            Mosaic = 3,
            Number = 4,
        }
    }
}
