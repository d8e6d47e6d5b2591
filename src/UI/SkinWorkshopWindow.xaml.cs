/*
 * Turns a folder of PNG frames into a look package and lets the user preview, label, export or
 * import it. LoadFolder scans the folder into the shared _draft and fills the state list.
 * Selecting a row triggers State_SelectionChanged, which decodes that state's frames into _frames,
 * and the DispatcherTimer then cycles through them. Export and import both first copy the text
 * boxes into _draft through ApplyMetadata, then build a zip from it. Import builds into a
 * temporary file, switches the pet to the new skin and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using GuluPet.Core;
using GuluPet.Pet;
using Path = System.IO.Path;

namespace GuluPet.UI;

/// <summary>形象工坊：把一个装满图片的文件夹打包成形象包。</summary>
public partial class SkinWorkshopWindow : Window
{
    /// <summary>开窗前放着的文件夹路径，打开后自动载入。</summary>
    public static string? PendingFolder;

    /// <summary>
    /// One list entry per animation state; the ListBox has no item template, so ToString supplies
    /// the visible label.
    /// </summary>
    public class StateRow
    {
        public string Name { get; set; } = "";
        public int Frames { get; set; }
        /// <summary>
        /// FramePaths holds the absolute paths of the state's frame files used by the preview, and
        /// Frames is their count for the label.
        /// </summary>
        public List<string>? FramePaths { get; set; }

        public override string ToString() => Name + "  ·  " + Frames + " 帧";
    }

    private PackDraft? _draft;
    private string _folder = "";

    // 预览
    private readonly System.Windows.Threading.DispatcherTimer _preview = new();
    /// <summary>
    /// Decoded frames of the selected state and the position in the loop; both are reset on every
    /// selection change.
    /// </summary>
    private List<BitmapSource> _frames = new();
    private int _frameIndex;

    public SkinWorkshopWindow()
    {
        InitializeComponent();
        Chrome.SetupFloating(this);
        // PendingFolder is cleared before loading, so it is consumed once and a later window will
        // not reload it.
        Loaded += (_, _) =>
        {
            Chrome.PlaceNearPet(this);
            if (!string.IsNullOrEmpty(PendingFolder) && Directory.Exists(PendingFolder))
            {
                var f = PendingFolder;
                PendingFolder = null;
                LoadFolder(f);
            }
        };
        _preview.Tick += (_, _) =>
        {
            if (_frames.Count == 0) return;
            // The index wraps with modulo, so with 4 frames it goes 3 → 0.
            _frameIndex = (_frameIndex + 1) % _frames.Count;
            PreviewImage.Source = _frames[_frameIndex];
        };
        // Drops the timer and bitmaps when the window closes so nothing keeps ticking or holding
        // images.
        Closed += (_, _) =>
        {
            _preview.Stop();
            _frames.Clear();
            PreviewImage.Source = null;
        };
    }

    private void PickFolder_Click(object sender, RoutedEventArgs e)
    {
        // 用一个技巧：让用户选到文件夹里的任意一张图片，取它所在的文件夹。
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择图片所在的文件夹（随便选里面一张 PNG 即可）",
            Filter = "图片 (*.png)|*.png",
            CheckFileExists = false,
            ValidateNames = false,
            FileName = "选择此文件夹",
        };
        // CheckFileExists and ValidateNames are off, so the placeholder name is accepted and only
        // its folder is used.
        if (dlg.ShowDialog() != true) return;
        var folder = Path.GetDirectoryName(dlg.FileName);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            HintText.Text = "没选到有效的文件夹。";
            return;
        }
        LoadFolder(folder);
    }

    private void LoadFolder(string folder)
    {
        _folder = folder;
        _draft = SkinPackBuilder.Scan(folder);
        FolderText.Text = folder;

        // Clearing the list can raise SelectionChanged with no selected row, which resets the
        // preview.
        StateList.Items.Clear();
        // 先按标准顺序排，再追加自定义的
        foreach (var s in SkinPackBuilder.StandardStates)
        {
            if (_draft.States.TryGetValue(s, out var files) && files.Count > 0)
                StateList.Items.Add(new StateRow { Name = s, Frames = files.Count, FramePaths = files });
        }
        foreach (var kv in _draft.States)
        {
            // Standard states were already handled above, including empty ones that were left out
            // on purpose.
            if (Array.IndexOf(SkinPackBuilder.StandardStates, kv.Key) >= 0) continue;
            StateList.Items.Add(new StateRow { Name = kv.Key, Frames = kv.Value.Count, FramePaths = kv.Value });
        }

        SummaryText.Text = _draft.States.Count == 0
            ? "没找到可用的帧（文件名要以 idle_ 这类前缀开头）"
            : _draft.States.Count + " 个状态 · " + _draft.FrameCount + " 帧"
              + (_draft.Ignored.Count > 0 ? " · 忽略 " + _draft.Ignored.Count + " 个" : "");

        // Setting SelectedIndex raises SelectionChanged, which loads the preview; with no rows the
        // preview is cleared by hand.
        if (_draft.States.Count > 0 && StateList.Items.Count > 0) StateList.SelectedIndex = 0;
        else { _preview.Stop(); PreviewImage.Source = null; _frames.Clear(); }

        // The boxes are refilled from the scan, so edits made for a previous folder are replaced.
        IdBox.Text = _draft.Id;
        NameBox.Text = _draft.Name;
        DescBox.Text = _draft.Description;

        HintText.Text = _draft.States.Count == 0
            ? "这个文件夹里没有符合命名规则的图片，看看下面的说明。"
            : "共 " + _draft.FrameCount + " 帧，画布按最大边长 " + _draft.Canvas + "px 计算。可以导出 zip 自己留着，也可以直接导入试用。";

        I18n.Refresh(this);
    }

    private void State_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var row = StateList.SelectedItem as StateRow;
        _preview.Stop();
        _frames.Clear();
        _frameIndex = 0;
        PreviewImage.Source = null;

        if (row == null || row.FramePaths == null || row.FramePaths.Count == 0)
        {
            PreviewHint.Visibility = Visibility.Visible;
            return;
        }
        foreach (var f in row.FramePaths)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the file fully during EndInit so it is not left locked, and
                // IgnoreImageCache makes a reload pick up changed files.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.UriSource = new Uri(f, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                _frames.Add(bmp);
            }
            catch { }
        }
        if (_frames.Count == 0) { PreviewHint.Visibility = Visibility.Visible; PreviewStateText.Text = row.Name + " · 0 帧"; return; }
        PreviewHint.Visibility = Visibility.Collapsed;
        PreviewImage.Source = _frames[0];
        PreviewStateText.Text = row.Name + " · " + _frames.Count + " 帧";

        var fps = SkinPackBuilder.DefaultFps.TryGetValue(row.Name, out var stateFps) ? stateFps : 10;
        // The interval is 1000/fps with a floor of 40 ms: 10 fps gives 100 ms, 30 fps gives 33.3
        // and is raised to 40, and 0 fps is treated as 1 and gives 1000 ms.
        _preview.Interval = TimeSpan.FromMilliseconds(Math.Max(40, 1000.0 / Math.Max(1, fps)));
        _preview.Start();
    }

    /// <summary>
    /// Only non-blank trimmed text overwrites the draft, so an emptied box keeps the scanned value;
    /// the id is also lowercased.
    /// </summary>
    private void ApplyMetadata()
    {
        if (_draft == null) return;
        var name = (NameBox.Text ?? "").Trim();
        if (name.Length > 0) _draft.Name = name;
        var id = (IdBox.Text ?? "").Trim().ToLowerInvariant();
        if (id.Length > 0) _draft.Id = id;
        var desc = (DescBox.Text ?? "").Trim();
        if (desc.Length > 0) _draft.Description = desc;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_draft == null || _draft.States.Count == 0)
        {
            HintText.Text = "还没有可打包的帧。";
            return;
        }
        ApplyMetadata();
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出形象包",
            Filter = "形象包 (*.zip)|*.zip",
            FileName = _draft.Id + ".zip",
        };
        if (dlg.ShowDialog() != true) return;

        // BuildZip returns null on success and an error message otherwise.
        var err = SkinPackBuilder.BuildZip(_draft, dlg.FileName);
        if (err != null)
        {
            HintText.Text = "打包失败：" + err;
            ConfirmWindow.Ask("打包失败", err, "知道了", false);
            return;
        }
        // The written zip is checked again so the user sees the same verdict an import would give.
        var check = SkinPacks.Validate(dlg.FileName);
        HintText.Text = check.Message;
        if (check.Ok)
        {
            ConfirmWindow.Ask("导出成功", check.Message + "\n\n文件：" + dlg.FileName, "知道了", false);
            // 同时在资源管理器里高亮
            try
            {
                // "/select," opens Explorer with the exported file highlighted; a failure here
                // does not affect the export.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + dlg.FileName + "\"")
                { UseShellExecute = true });
            }
            catch { }
        }
        else ConfirmWindow.Ask("导出后校验没通过", check.Message, "知道了", false);
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_draft == null || _draft.States.Count == 0)
        {
            HintText.Text = "还没有可打包的帧。";
            return;
        }
        ApplyMetadata();
        // The GUID in "N" format gives each attempt its own temporary file name.
        var tmp = Path.Combine(Path.GetTempPath(), "gulu-workshop-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            var err = SkinPackBuilder.BuildZip(_draft, tmp);
            if (err != null)
            {
                ConfirmWindow.Ask("打包失败", err, "知道了", false);
                return;
            }
            var res = SkinPacks.Import(tmp);
            if (!res.Ok)
            {
                ConfirmWindow.Ask("导入失败", res.Message, "知道了", false);
                return;
            }
            // 导入后直接切换过去试一下
            App.Settings.Update(c => { c.SkinId = res.Skin!.Id; c.EquippedAccessory = ""; }, true, true);
            // App.Pet may be null, in which case only the saved setting changes.
            App.Pet?.ApplySkin(res.Skin!.Id);
            Log.Info("形象工坊导入并切换: " + res.Skin!.Id);
            HintText.Text = "已导入并切换到「" + res.Skin!.Name + "」。";
            Close();
        }
        catch (Exception ex)
        {
            ConfirmWindow.Ask("导入失败", ex.Message, "知道了", false);
        }
        finally
        {
            // Runs on every path, including the early returns, so the temporary zip never stays
            // behind; a failed delete is ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    private void Header_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            // DragMove throws when the button is no longer down, so that exception is swallowed.
            try { DragMove(); } catch { }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The Closed handler stops the timer as well, so stopping it here is a duplicate.
        _preview.Stop();
        Close();
    }
}
