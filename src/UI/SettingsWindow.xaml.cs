/*
 * Shows the app's settings in one window, copies them into the controls after the window loads,
 * and writes user changes back to App.Settings. Checkbox toggles, radio buttons and button actions
 * apply at once. Numeric, name, folder, time and API text fields are committed in batches when the
 * user switches sections and when the window closes; numbers are clamped to fixed ranges. The
 * _loading flag is true until LoadAll finishes, so handlers fired while controls are being filled
 * are ignored. The window also handles skin packs, quick folders, the stash and data folders,
 * backups, diagnostics, calendar import, the chat API test and hotkey capture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using GuluPet.Calendar;
using GuluPet.Chat;
using GuluPet.Core;
using GuluPet.Data;
using GuluPet.Files;
using GuluPet.Interop;
using GuluPet.Pet;

namespace GuluPet.UI
{
    /// <summary>应用内设置中心：分组导航 + 卡片式开关。</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Text of the hotkey box when it gained focus, so Escape during capture can put the old
        /// value back.
        /// </summary>
        private string _hotKeyBefore;
        /// <summary>
        /// Starts true so that events raised while XAML is built, the first section is picked and
        /// LoadAll fills controls do not write anything back; LoadAll clears it in its finally
        /// block.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Tag of the selected navigation item; it decides which panel is shown and whether Apply
        /// runs the live effects.
        /// </summary>
        private string _section = "general";
        /// <summary>
        /// Chat backend currently chosen in the radio group, kept here so SaveApiConfig writes the
        /// same value the radios show.
        /// </summary>
        private string _chatBackend = "auto";

        public SettingsWindow()
        {
            InitializeComponent();
            Chrome.SetupFloating(this);
            // Placement and LoadAll wait for Loaded, so the controls exist and the window has a
            // size before they are filled.
            Loaded += (_, __) => { Chrome.PlaceNearPet(this); LoadAll(); };
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            // Closing runs the same commits as switching sections, so edits typed into the current
            // panel are saved without leaving the field first. A failed API save is swallowed so
            // it cannot block the close.
            Closing += (_, __) =>
            {
                try { if (ApiBaseBox != null) SaveApiConfig(); } catch { }
                CommitTexts();
                CommitFocusTexts();
                CommitHealthTexts();
                CommitExtraTexts();
            };
            // Maps a requested tab name to its index in NavList; null or an unknown name keeps
            // index 0, the general section.
            var start = 0;
            switch (App.PendingSettingsTab)
            {
                case "hotkeys": start = 1; break;
                case "alarm": start = 2; break;
                case "health": start = 3; break;
                case "focus": start = 4; break;
                case "files": start = 5; break;
                case "skin": start = 6; break;
                case "chat": start = 7; break;
                case "extra": start = 8; break;
                case "about": start = 9; break;
            }
            // Setting the index raises Nav_SelectionChanged at once. Because _loading is still
            // true, the commits it calls return early and only the panel visibility changes.
            NavList.SelectedIndex = start;
            // The request is cleared after use, so the next window opens on the general section
            // unless a new tab is requested.
            App.PendingSettingsTab = null;
        }

        private void LoadAll()
        {
            // Raised again here so the Checked handlers of radio buttons that are set below cannot
            // write settings back while the form is being filled.
            _loading = true;
            try
            {
                var s = App.Settings.Current;
                NameBox.Text = s.PetName;
                // Only the two fixed scales choose Small or Large, within 0.01; any other value,
                // such as 1.1, shows Normal.
                if (Math.Abs(s.PetScale - 0.85) < 0.01) SizeSmall.IsChecked = true;
                else if (Math.Abs(s.PetScale - 1.2) < 0.01) SizeLarge.IsChecked = true;
                else SizeNormal.IsChecked = true;
                TopmostChk.IsChecked = s.AlwaysOnTop;
                ClickThroughChk.IsChecked = s.ClickThrough;
                BubbleChk.IsChecked = s.ShowBubbles;
                FullscreenChk.IsChecked = s.AutoHideFullscreen;
                HardwareChk.IsChecked = s.HardwareRendering;
                WorkModeChk.IsChecked = s.WorkMode;
                AutoStartChk.IsChecked = s.LaunchOnStartup;
                LocalStatsChk.IsChecked = s.LocalStats;
                SnoozeBox.Text = s.SnoozeMinutes.ToString();
                SoundChk.IsChecked = s.AlarmSound;
                SleepWakeChk.IsChecked = s.SleepWake;
                MissedChk.IsChecked = s.MissedAlarmTips;
                SedentaryChk.IsChecked = s.SedentaryEnabled;
                SedentaryBox.Text = s.SedentaryMinutes.ToString();
                TidyRootBox.Text = s.EffectiveTidyRoot;
                PreviewChk.IsChecked = s.PreviewBeforeOrganize;
                AutoOrgChk.IsChecked = s.AutoOrganizeIdle;
                AutoOrgMinutesBox.Text = s.AutoOrganizeIdleMinutes.ToString();
                // Shows the stored extensions joined by commas, the same format CommitTexts splits
                // again.
                ExcludeBox.Text = string.Join(",", s.ExcludeExtensions.ToArray());
                StashDirBox.Text = AppPaths.StashDir;
                DropGroundChk.IsChecked = s.DropToGround;
                EdgeSnapChk.IsChecked = s.EdgeSnap;
                DoubleClickChk.IsChecked = s.DoubleClickProfile;
                HotKeyEnabledChk.IsChecked = s.HotKeysEnabled;
                HkCaptureBox.Text = s.HotKeyCapture;
                HkPinBox.Text = s.HotKeyPin;
                HkSummonBox.Text = s.HotKeySummon;
                HkPomodoroBox.Text = s.HotKeyPomodoro;
                HkTodoBox.Text = s.HotKeyTodo;
                // Shows the live registration status from HotKeyManager, not just the stored key
                // strings.
                HotKeyStatusText.Text = "当前状态：" + HotKeyManager.Describe();
                WaterChk.IsChecked = s.WaterEnabled;
                WaterMinutesBox.Text = s.WaterMinutes.ToString();
                EyeChk.IsChecked = s.EyeEnabled;
                EyeMinutesBox.Text = s.EyeMinutes.ToString();
                DndChk.IsChecked = s.DndEnabled;
                DndStartBox.Text = s.DndStartText;
                DndEndBox.Text = s.DndEndText;
                RefreshLangButtons();
                AnimFpsBox.Text = s.AnimFpsCap.ToString();
                ToastChk.IsChecked = s.ToastEnabled;
                VoiceChk.IsChecked = s.VoiceEnabled;
                VoiceRateBox.Text = s.VoiceRate.ToString();
                WhiteNoiseChk.IsChecked = s.WhiteNoiseInFocus;
                WhiteNoiseVolumeBox.Text = s.WhiteNoiseVolume.ToString();
                ClipboardChk.IsChecked = s.ClipboardHistoryEnabled;
                FestivalChk.IsChecked = s.FestivalEnabled;
                DataDirHintText.Text = AppPaths.IsPortable
                    ? "当前为便携模式，数据在 exe 同目录的 data\\ 下。"
                    : "改目录会把现有数据复制过去并切换到新位置，原目录保留作为备份。";
                FocusMinutesBox.Text = s.FocusMinutes.ToString();
                ShortBreakBox.Text = s.ShortBreakMinutes.ToString();
                LongBreakBox.Text = s.LongBreakMinutes.ToString();
                LongBreakEveryBox.Text = s.LongBreakEvery.ToString();
                AutoNextChk.IsChecked = s.AutoStartNextPhase;
                FocusSoundChk.IsChecked = s.FocusSound;
                LoadChatSettings();
                RefreshSkinCards();
                RefreshQuick();
                RefreshStats();
                VersionText.Text = "咕噜桌宠 v" + App.VersionText + " · Windows 10/11 x64";
                // The finally block turns loading off even after an exception, so the window stays
                // editable with whatever fields were filled.
                DataPathText.Text = AppPaths.Root;
            }
            catch (Exception ex) { Log.Error("设置页载入失败", ex); }
            finally { _loading = false; }
        }

        // ---------- 形象包 ----------
        private void RefreshSkinCards()
        {
            // Builds one card per skin from SkinLibrary.All, in that order, and binds them to
            // SkinList in one step.
            var cards = new List<SkinCard>();
            foreach (var skin in SkinLibrary.All())
            {
                ImageSource preview = null;
                // The preview is the first frame of the "idle" state. Skins without that state, or
                // with no frames in it, get a null preview.
                var state = skin.GetState("idle");
                if (state != null && state.Frames != null && state.Frames.Length > 0)
                    preview = SpriteCache.Get(skin, state.Frames[0]);
                cards.Add(new SkinCard
                {
                    Id = skin.Id,
                    Name = skin.Name,
                    Description = skin.Description,
                    Preview = preview,
                    InUseVisibility = skin.Id == App.Settings.Current.SkinId ? Visibility.Visible : Visibility.Collapsed,
                    ExternalVisibility = skin.IsExternal ? Visibility.Visible : Visibility.Collapsed,
                    DeleteVisibility = skin.IsExternal ? Visibility.Visible : Visibility.Collapsed,
                });
            }
            SkinList.ItemsSource = cards;
            // Accessories belong to the active skin, so the combo is rebuilt every time the cards
            // are rebuilt.
            RefreshAccessories();
        }

        /// <summary>皮肤暂时没有配饰槽时是只读状态；换皮肤则重建选项。</summary>
        private void RefreshAccessories()
        {
            // Option 0 always has an empty Id and stands for wearing nothing. The skin's own
            // accessories follow it in their stored order.
            var skin = SkinLibrary.Get(App.Settings.Current.SkinId);
            var list = new List<AccOption> { new AccOption { Id = "", Name = "不戴配饰" } };
            if (skin != null && skin.Accessories != null && skin.Accessories.Count > 0)
                foreach (var a in skin.Accessories)
                    list.Add(new AccOption { Id = a.Id, Name = a.Name });
            // 换列表时 WPF 先清空选择（Accessory_Changed 跳过空选择），再按当前配饰选回
            var current = App.Settings.Current.EquippedAccessory ?? "";
            AccessoryCombo.ItemsSource = list;
            // If the equipped accessory is not in the new list, index 0 is selected. Outside of
            // loading, Accessory_Changed then sees an Id that differs and stores the empty Id, so
            // switching to a skin without that accessory removes it.
            int idx = 0;
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].Id, current, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            AccessoryCombo.SelectedIndex = idx;
            // When the list holds only the "none" option, the combo is disabled.
            AccessoryCombo.IsEnabled = list.Count > 1;
        }

        // ---------- 语言 ----------
        private void LangZh_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage("zh");
        }

        private void LangEn_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage("en");
        }

        private void RefreshLangButtons()
        {
            try
            {
                // The button for the active language gets the PrimaryBtn style and the other gets
                // BtnBase. A missing style resource is ignored.
                bool english = string.Equals(App.Settings.Current.Lang, "en", StringComparison.OrdinalIgnoreCase);
                LangZhBtn.Style = (Style)FindResource(english ? "BtnBase" : "PrimaryBtn");
                LangEnBtn.Style = (Style)FindResource(english ? "PrimaryBtn" : "BtnBase");
            }
            catch { }
        }

        private void SetLanguage(string lang)
        {
            // If the stored language already matches (ignoring case), only the button styles are
            // refreshed, so nothing is saved or announced again.
            if (_loading) return;
            try
            {
                if (string.Equals(lang, App.Settings.Current.Lang, StringComparison.OrdinalIgnoreCase))
                {
                    RefreshLangButtons();
                    return;
                }
                App.Settings.Update(x => x.Lang = lang, true, true);
                I18n.ApplyLanguage();
                App.RefreshTodoBadge();
                Bus.RaiseSettingsChanged();
                RefreshLangButtons();
                if (App.Pet != null)
                    App.Pet.Say(I18n.IsEnglish ? "Switched to English." : "已切换为中文。", 2600);
            }
            catch (Exception ex) { Log.Warn("切换语言失败: " + ex.Message); }
        }

        private void Accessory_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            // A null selection happens while ItemsSource is being replaced and is skipped.
            var opt = AccessoryCombo.SelectedItem as AccOption;
            if (opt == null) return;
            var id = opt.Id;
            // Reselecting the equipped accessory (ignoring case) writes nothing and does not
            // reapply it on the pet.
            if (string.Equals(App.Settings.Current.EquippedAccessory, id, StringComparison.OrdinalIgnoreCase)) return;
            App.Settings.Update(s => s.EquippedAccessory = id, true, true);
            if (App.Pet != null) App.Pet.ApplyAccessory();
        }

        // ---------- 文件整理 ----------
        private void RefreshQuick()
        {
            var rows = new List<QuickRow>();
            foreach (var folder in App.QuickFolders.Items)
                rows.Add(new QuickRow { Name = folder.Name, Path = folder.Path, Folder = folder });
            QuickList.ItemsSource = rows;
        }

        private void RefreshStats()
        {
            var organizer = App.Organizer;
            var text = "累计整理 " + organizer.TotalFiles + " 个文件";
            // Example: 42 files and a last run give "累计整理 42 个文件 · 最近一次 " plus the date formatted
            // with I18n.FormatDate; with no last run, the no-record text is added instead.
            if (organizer.LastRunLocal.HasValue)
                text += " · 最近一次 " + I18n.FormatDate(organizer.LastRunLocal.Value, "M月d日 HH:mm");
            else
                text += " · 还没有整理记录";
            StatsText.Text = text;
            // Undo is enabled only when the organizer still has a batch it can undo.
            UndoBtn.IsEnabled = organizer.LastUndoableBatch != null;
        }

        // ---------- 聊天 ----------
        private void LoadChatSettings()
        {
            var s = App.Settings.Current;
            // A null or empty stored backend counts as "auto", so exactly one of the three radios
            // ends up checked for the known values.
            _chatBackend = string.IsNullOrEmpty(s.ChatBackend) ? "auto" : s.ChatBackend;
            ChatAutoRadio.IsChecked = _chatBackend == "auto";
            ChatSkillRadio.IsChecked = _chatBackend == "skill";
            ChatApiRadio.IsChecked = _chatBackend == "api";
            ApiBaseBox.Text = s.ApiBaseUrl;
            ApiModelBox.Text = s.ApiModel;
            ApiTokensBox.Text = s.ApiMaxTokens.ToString();
            SystemPromptBox.Text = s.ChatSystemPrompt;
            // The stored key is never put back into the box. The box stays empty, and
            // SaveApiConfig keeps the stored key while the box is blank.
            ApiKeyBox.Password = "";
            ApiStatusText.Text = string.IsNullOrEmpty(s.ApiKey)
                ? "尚未保存 API Key"
                : "已保存 API Key（留空则保持不变）；当前回复来源：" + (App.Chat == null ? _chatBackend : App.Chat.BackendLabel);
        }

        // ---------- 文本框提交 ----------
        /// <summary>读取文本框里的整数并限制在范围内；读不出来就还原为当前值。返回值表示是否与当前值不同。</summary>
        private static bool ReadClamped(TextBox box, int min, int max, int current, out int value)
        {
            // Shared by every Commit* method. The box is always rewritten, either with the clamped
            // number or with the current value, so it never keeps invalid text.
            int parsed;
            if (int.TryParse((box.Text ?? "").Trim(), out parsed))
            {
                // Example: "200" with range 1–120 and current 25 gives 120, shows "120" and
                // returns true. "abc" shows "25" and returns false.
                value = Math.Max(min, Math.Min(max, parsed));
                box.Text = value.ToString();
                return value != current;
            }
            value = current;
            box.Text = current.ToString();
            return false;
        }

        /// <summary>
        /// Pomodoro lengths are set directly on the live settings object. Save and the change event
        /// run once, and only when at least one value differs.
        /// </summary>
        private void CommitFocusTexts()
        {
            if (_loading) return;
            var s = App.Settings.Current;
            bool changed = false;
            int v;
            if (ReadClamped(FocusMinutesBox, 1, 120, s.FocusMinutes, out v)) { s.FocusMinutes = v; changed = true; }
            if (ReadClamped(ShortBreakBox, 1, 30, s.ShortBreakMinutes, out v)) { s.ShortBreakMinutes = v; changed = true; }
            if (ReadClamped(LongBreakBox, 1, 60, s.LongBreakMinutes, out v)) { s.LongBreakMinutes = v; changed = true; }
            if (ReadClamped(LongBreakEveryBox, 2, 8, s.LongBreakEvery, out v)) { s.LongBreakEvery = v; changed = true; }
            if (changed)
            {
                App.Settings.Save();
                Bus.RaiseSettingsChanged();
            }
        }

        private void CommitTexts()
        {
            if (_loading) return;
            var s = App.Settings.Current;
            bool changed = false;

            // A blank name falls back to the built-in default name, so PetName is never stored
            // empty.
            var name = (NameBox.Text ?? "").Trim();
            if (name.Length == 0) name = "咕噜";
            if (name != s.PetName) { s.PetName = name; changed = true; }

            int v;
            if (ReadClamped(SnoozeBox, 1, 30, s.SnoozeMinutes, out v)) { s.SnoozeMinutes = v; changed = true; }
            if (ReadClamped(SedentaryBox, 15, 240, s.SedentaryMinutes, out v)) { s.SedentaryMinutes = v; changed = true; }

            var root = (TidyRootBox.Text ?? "").Trim();
            // The trimmed text is compared with TidyRoot, the raw stored value, while LoadAll
            // shows EffectiveTidyRoot. So the first commit can store the shown effective path even
            // when the user typed nothing.
            if (root != s.TidyRoot) { s.TidyRoot = root; changed = true; }

            var exts = new List<string>();
            // Splits on ASCII and full-width commas and semicolons and on spaces. Example:
            // "JPG，png; .Tmp" becomes ".jpg", ".png", ".tmp".
            foreach (var part in (ExcludeBox.Text ?? "").Split(new[] { ',', '，', ';', '；', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ext = part.Trim();
                if (ext.Length == 0) continue;
                if (!ext.StartsWith(".")) ext = "." + ext;
                exts.Add(ext.ToLowerInvariant());
            }
            // The comparison depends on order, so the same extensions typed in another order count
            // as a change and are saved.
            if (!SameList(exts, s.ExcludeExtensions)) { s.ExcludeExtensions = exts; changed = true; }

            // Runs on every commit, even when nothing changed, so the clipboard listener always
            // matches ClipboardHistoryEnabled after Toggle has flipped it.
            if (App.Clipboard != null)
            {
                if (s.ClipboardHistoryEnabled && !App.Clipboard.IsListening) App.Clipboard.Start();
                else if (!s.ClipboardHistoryEnabled && App.Clipboard.IsListening) App.Clipboard.Stop();
            }
            if (!changed) return;
            App.Settings.Save();
            Bus.RaiseSettingsChanged();
        }

        private static bool SameList(List<string> a, List<string> b)
        {
            // A null list never equals anything, not even another null list, so a null
            // ExcludeExtensions always makes CommitTexts store the parsed list.
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;
            // Entries are compared by position with ordinal string equality; Count is already
            // known to match.
            for (int i = 0; i < a.Count; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // ---------- 开关 ----------
        private void Apply(Action<AppSettings> mutate)
        {
            // Every immediate toggle passes through here. It is skipped while loading, so setting
            // control values in LoadAll does not save.
            if (_loading) return;
            App.Settings.Update(mutate, true, true);
            // _section holds the nav item's Tag. Only a missing Tag skips the live refresh.
            if (!string.IsNullOrEmpty(_section)) ApplyLiveEffects();
        }

        /// <summary>
        /// Reapplies scale, topmost, click-through, sedentary and sleep-wake state, whichever
        /// setting changed, so each handler does not have to know which ones matter. Failures are
        /// only logged.
        /// </summary>
        private void ApplyLiveEffects()
        {
            try
            {
                var s = App.Settings.Current;
                if (App.Pet != null)
                {
                    App.Pet.RefreshScale();
                    App.Pet.ApplyTopmost();
                    App.Pet.SetClickThrough(s.ClickThrough);
                }
                App.RefreshSedentary();
                App.RefreshSleepWake();
                Bus.RaisePetStateChanged();
            }
            catch (Exception ex) { Log.Warn("应用设置失败: " + ex.Message); }
        }

        private Visibility PanelVisibility(string section)
        {
            return _section == section ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items without a ListBoxItem wrapper are ignored, so _section and the panels stay as
            // they were.
            var item = NavList.SelectedItem as ListBoxItem;
            if (item == null) return;
            _section = item.Tag as string;
            // Edits on the panel being left are committed before the panels swap, because text
            // fields are saved only here, on close and through explicit buttons.
            try { if (ApiBaseBox != null) SaveApiConfig(); } catch { }
            CommitTexts();
            CommitFocusTexts();
            CommitHealthTexts();
            CommitExtraTexts();
            // Passing false saves hotkeys only when the normalized text differs from the stored
            // text.
            ApplyHotKeys(false);
            PanelGeneral.Visibility = PanelVisibility("general");
            PanelHotKeys.Visibility = PanelVisibility("hotkeys");
            PanelAlarm.Visibility = PanelVisibility("alarm");
            PanelHealth.Visibility = PanelVisibility("health");
            PanelFocus.Visibility = PanelVisibility("focus");
            PanelFiles.Visibility = PanelVisibility("files");
            PanelSkin.Visibility = PanelVisibility("skin");
            PanelChat.Visibility = PanelVisibility("chat");
            PanelExtra.Visibility = PanelVisibility("extra");
            PanelAbout.Visibility = PanelVisibility("about");
            // These sections reload from live state on entry, because organizer runs, chat status
            // or skins may have changed elsewhere while the window was open.
            if (_section == "files") RefreshStats();
            if (_section == "chat") LoadChatSettings();
            if (_section == "skin") RefreshSkinCards();
        }

        private void Size_Checked(object sender, RoutedEventArgs e)
        {
            var radio = sender as RadioButton;
            if (radio == null || _loading) return;
            // Each size radio carries its scale in Tag. It is parsed with the invariant culture,
            // so "0.85" reads the same under locales that use a comma for decimals. A null Tag
            // keeps 1.0.
            double scale = 1.0;
            if (radio.Tag != null)
                double.TryParse(radio.Tag.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out scale);
            Apply(x => x.PetScale = scale);
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove can throw if the button is already released when it runs; that
                // exception is swallowed.
                try { DragMove(); } catch { }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// One handler serves every checkbox in HookToggles. It copies all of them into settings at
        /// once, so it does not need to know which box was clicked.
        /// </summary>
        private void Toggle(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            var current = App.Settings.Current;
            // These values are captured before Apply so that the checks after it can tell whether
            // the values actually changed.
            bool wasWorkMode = current.WorkMode;
            bool wasAutoStart = current.LaunchOnStartup;
            bool wasHardware = current.HardwareRendering;
            Apply(x =>
            {
                x.AlwaysOnTop = TopmostChk.IsChecked == true;
                x.ClickThrough = ClickThroughChk.IsChecked == true;
                x.ShowBubbles = BubbleChk.IsChecked == true;
                x.AutoHideFullscreen = FullscreenChk.IsChecked == true;
                x.HardwareRendering = HardwareChk.IsChecked == true;
                x.DropToGround = DropGroundChk.IsChecked == true;
                x.EdgeSnap = EdgeSnapChk.IsChecked == true;
                x.DoubleClickProfile = DoubleClickChk.IsChecked == true;
                x.HotKeysEnabled = HotKeyEnabledChk.IsChecked == true;
                x.WaterEnabled = WaterChk.IsChecked == true;
                x.EyeEnabled = EyeChk.IsChecked == true;
                x.DndEnabled = DndChk.IsChecked == true;
                x.ToastEnabled = ToastChk.IsChecked == true;
                x.VoiceEnabled = VoiceChk.IsChecked == true;
                x.WhiteNoiseInFocus = WhiteNoiseChk.IsChecked == true;
                x.ClipboardHistoryEnabled = ClipboardChk.IsChecked == true;
                x.FestivalEnabled = FestivalChk.IsChecked == true;
                x.AutoStartNextPhase = AutoNextChk.IsChecked == true;
                x.FocusSound = FocusSoundChk.IsChecked == true;
                x.WorkMode = WorkModeChk.IsChecked == true;
                x.LaunchOnStartup = AutoStartChk.IsChecked == true;
                x.LocalStats = LocalStatsChk.IsChecked == true;
                x.AlarmSound = SoundChk.IsChecked == true;
                x.SleepWake = SleepWakeChk.IsChecked == true;
                x.MissedAlarmTips = MissedChk.IsChecked == true;
                x.SedentaryEnabled = SedentaryChk.IsChecked == true;
                x.PreviewBeforeOrganize = PreviewChk.IsChecked == true;
                x.AutoOrganizeIdle = AutoOrgChk.IsChecked == true;
            });
            var now = App.Settings.Current;
            // Autostart is registered with the system only when the value flips, not on every
            // toggle.
            if (now.LaunchOnStartup != wasAutoStart) App.Settings.SetAutoStart(now.LaunchOnStartup);
            // This runs after any toggle while click-through is on, not only when click-through
            // itself was just turned on.
            if (now.ClickThrough) App.NotifyClickThroughOn();
            if (now.HardwareRendering != wasHardware && App.Pet != null) App.Pet.Say("", 3600);
            // Listeners of the work-mode event hear about it only when the value changed.
            if (now.WorkMode != wasWorkMode) Bus.RaiseWorkModeChanged(now.WorkMode);
        }

        private void HookToggles()
        {
            // This list has to match the assignments in Toggle. A checkbox missing here never
            // saves, and one missing in Toggle saves nothing.
            var boxes = new[]
            {
                TopmostChk, ClickThroughChk, BubbleChk, FullscreenChk, HardwareChk, DropGroundChk, EdgeSnapChk,
                DoubleClickChk, HotKeyEnabledChk, WaterChk, EyeChk, DndChk, ToastChk, VoiceChk, WhiteNoiseChk,
                ClipboardChk, FestivalChk, AutoNextChk, FocusSoundChk, WorkModeChk, AutoStartChk, LocalStatsChk,
                SoundChk, SleepWakeChk, MissedChk, SedentaryChk, PreviewChk, AutoOrgChk,
            };
            foreach (var box in boxes)
                box.Click += Toggle;
        }

        // ---------- 目录 ----------
        private void BrowseTidy_Click(object sender, RoutedEventArgs e)
        {
            var dir = PickTidyRoot();
            // A null result means the picker was cancelled, and the box keeps its text.
            if (dir == null) return;
            TidyRootBox.Text = dir;
            // Committed at once so the new folder is saved without waiting for a section switch or
            // close.
            CommitTexts();
        }

        private string PickTidyRoot()
        {
            return WindowFx.PickFolder(this, "选择桌面整理的目标目录");
        }

        private void OpenTidy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dir = App.Settings.Current.EffectiveTidyRoot;
                // The effective folder is created if missing, so Explorer always has something to
                // open; the path is quoted in case it contains spaces.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("打开整理目录失败: " + ex.Message); }
        }

        private void BrowseStash_Click(object sender, RoutedEventArgs e)
        {
            var dir = WindowFx.PickFolder(this, "选择文件箱的存放目录");
            if (string.IsNullOrEmpty(dir)) return;
            ApplyStashDir(dir);
        }

        private void ResetStash_Click(object sender, RoutedEventArgs e)
        {
            ApplyStashDir("");
        }

        private void ApplyStashDir(string dir)
        {
            string message;
            bool ok = App.ChangeStashDir(dir, out message);
            // The box is reloaded from AppPaths after the attempt, so it shows the folder really
            // in use whether the change worked or not.
            StashDirBox.Text = AppPaths.StashDir;
            if (App.Pet != null)
                App.Pet.Say(ok ? "文件箱换到新地方啦。" + (string.IsNullOrEmpty(message) ? "" : message) : message, 4000);
            if (!ok) Log.Warn("切换文件箱目录失败: " + message);
        }

        private void OpenStash_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dir = AppPaths.StashDir;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("打开文件箱目录失败: " + ex.Message); }
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // The stats are refreshed right after the undo, so the Undo button is disabled once no
            // batch is left.
            int restored = App.Organizer.UndoLast();
            RefreshStats();
            if (App.Pet == null) return;
            if (restored > 0) App.Pet.Say("已经把 " + restored + " 个文件放回去了", 3000);
            else App.Pet.Say("", 2600);
        }

        private void AddQuickFolder_Click(object sender, RoutedEventArgs e)
        {
            var dir = WindowFx.PickFolder(this, "选择要收藏的目录");
            if (dir == null) return;
            App.QuickFolders.Add(dir, null, true);
            RefreshQuick();
        }

        private void MoveQuickUp_Click(object sender, RoutedEventArgs e)
        {
            // The row arrives through the button's Tag. A missing Tag or a null cast returns
            // quietly.
            var row = (sender as Button)?.Tag as QuickRow;
            if (row == null) return;
            // Passes -1, meaning a move one position earlier in the list.
            App.QuickFolders.Move(row.Folder, -1);
            RefreshQuick();
        }

        private void RemoveQuick_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.Tag as QuickRow;
            if (row == null) return;
            App.QuickFolders.Remove(row.Folder);
            RefreshQuick();
        }

        private void Skin_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            var id = btn == null ? null : btn.Tag as string;
            if (string.IsNullOrEmpty(id)) return;
            // The cards are rebuilt after the switch so the in-use badge moves and the accessory
            // list follows the new skin.
            App.SwitchSkin(id);
            RefreshSkinCards();
        }

        // ---------- 关于 ----------
        private void OpenData_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + AppPaths.Root + "\"") { UseShellExecute = true }); }
            catch { }
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + AppPaths.LogDir + "\"") { UseShellExecute = true }); }
            catch { }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user confirms in the dialog.
            if (!ConfirmWindow.Ask("重置养成数据", "好感度、等级、饱食度会回到初始值，这个操作不能撤销。", "确定重置", true)) return;
            App.PetState.ResetAll();
            if (App.Pet != null) App.Pet.Say("", 3000);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // The window closes first so its Closing handler saves pending text edits before the
            // app shuts down.
            Close();
            App.ShutdownApp();
        }

        // ---------- 形象包管理 ----------
        private void OpenWorkshop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The workshop is modal, so the cards are rebuilt only after it closes and include
                // any skins it created.
                new SkinWorkshopWindow { Owner = this }.ShowDialog();
                RefreshSkinCards();
            }
            catch (Exception ex) { ConfirmWindow.Ask("打不开形象工坊", ex.Message, "知道了", false); }
        }

        private void ImportSkin_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择形象包（zip）",
                Filter = "形象包 (*.zip)|*.zip|所有文件 (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog() != true) return;
            var result = SkinPacks.Import(dlg.FileName);
            // A failed import shows the service message, or a generic fallback when none is given,
            // and leaves the list as it was.
            if (!result.Ok)
            {
                ConfirmWindow.Ask("导入失败", result.Message ?? "未知错误", "知道了", false);
                return;
            }
            RefreshSkinCards();
            // The cards are rebuilt before switching so the imported skin exists in the list when
            // SwitchSkin runs.
            if (result.Skin != null) App.SwitchSkin(result.Skin.Id);
            if (App.Pet != null) App.Pet.Say("", 3200);
        }

        private void DeleteSkin_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var id = btn == null ? null : btn.Tag as string;
            if (string.IsNullOrEmpty(id)) return;
            var skin = SkinLibrary.Get(id);
            if (skin == null) return;
            if (!ConfirmWindow.Ask("删除形象包", "会把这个形象包的文件从本机删掉，养成数据不受影响。", "删除", true)) return;
            string error;
            if (!SkinPacks.Remove(skin, out error))
            {
                ConfirmWindow.Ask("删除失败", error, "知道了", false);
                return;
            }
            // If the active skin was deleted (compared ignoring case), the pet falls back to the
            // built-in "cat" skin before the cards are rebuilt.
            if (string.Equals(App.Settings.Current.SkinId, id, StringComparison.OrdinalIgnoreCase))
                App.SwitchSkin("cat");
            RefreshSkinCards();
        }

        private void OpenSkinDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Directory.Exists(AppPaths.SkinsDir)) Directory.CreateDirectory(AppPaths.SkinsDir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + AppPaths.SkinsDir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("打开形象包目录失败: " + ex.Message); }
        }

        // ---------- 聊天 ----------
        private void ChatBackend_Checked(object sender, RoutedEventArgs e)
        {
            var radio = sender as RadioButton;
            if (radio == null || _loading) return;
            var tag = radio.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;
            // The radio's Tag is the backend id. It is stored both here and in settings, so a
            // later SaveApiConfig keeps this choice.
            _chatBackend = tag;
            // Unlike the other writes in this window, this one passes false as the first flag.
            App.Settings.Update(x => x.ChatBackend = tag, false, true);
            ApiStatusText.Text = "回复来源已切换为：" + (App.Chat == null ? tag : App.Chat.BackendLabel);
        }

        private void SaveApi_Click(object sender, RoutedEventArgs e)
        {
            SaveApiConfig();
            ApiStatusText.Text = "已保存。当前回复来源：" + (App.Chat == null ? _chatBackend : App.Chat.BackendLabel);
            if (App.Pet != null) App.Pet.Say("", 2600);
        }

        private void SaveApiConfig()
        {
            if (_loading) return;
            var key = ApiKeyBox.Password;
            int tokens;
            // The token limit falls back to 160 when it cannot be parsed and is then clamped to
            // 32–512. Example: "1000" becomes 512, and "abc" becomes 160.
            if (!int.TryParse((ApiTokensBox.Text ?? "").Trim(), out tokens)) tokens = 160;
            tokens = Math.Max(32, Math.Min(512, tokens));
            ApiTokensBox.Text = tokens.ToString();
            App.Settings.Update(x =>
            {
                x.ApiBaseUrl = (ApiBaseBox.Text ?? "").Trim();
                x.ApiModel = (ApiModelBox.Text ?? "").Trim();
                x.ApiMaxTokens = tokens;
                x.ChatSystemPrompt = (SystemPromptBox.Text ?? "").Trim();
                // The key is replaced only when something non-blank was typed, and it is stored
                // through SecretStore.Protect rather than as the typed text.
                if (!string.IsNullOrWhiteSpace(key)) x.ApiKey = SecretStore.Protect(key);
                x.ChatBackend = _chatBackend;
            }, true, true);
            // The box is cleared after every save, so the plain key does not stay in the control.
            ApiKeyBox.Password = "";
        }

        private async void TestApi_Click(object sender, RoutedEventArgs e)
        {
            // Saving first means the test uses exactly what is in the form, and a newly typed key
            // is already stored when it is read back below.
            SaveApiConfig();
            var s = App.Settings.Current;
            if (string.IsNullOrWhiteSpace(s.ApiBaseUrl) || string.IsNullOrWhiteSpace(s.ApiModel))
            {
                ApiStatusText.Text = "请先填写接口地址和模型名。";
                return;
            }
            if (string.IsNullOrEmpty(s.ApiKey))
            {
                ApiStatusText.Text = "还没有填写 API Key。";
                return;
            }
            // The button stays disabled until the finally block, so a second click cannot start
            // another request during the await.
            TestApiButton.IsEnabled = false;
            ApiStatusText.Text = "正在连接 " + s.ApiModel + " …";
            try
            {
                // The stored key is decrypted only for this test client.
                var client = new OpenAiChatClient(s.ApiBaseUrl, SecretStore.Unprotect(s.ApiKey), s.ApiModel, s.ApiMaxTokens);
                var messages = new List<ChatMessage> { new ChatMessage { Role = "user", Text = "用一个短句跟我打个招呼" } };
                // With no custom system prompt, a built-in short-reply prompt is used.
                var prompt = string.IsNullOrWhiteSpace(s.ChatSystemPrompt)
                    ? "你是一只桌面宠物，用一句中文短句回答，不超过 30 字。"
                    : s.ChatSystemPrompt;
                var reply = await client.CompleteAsync(prompt, messages, CancellationToken.None);
                // Long replies are cut to 60 characters plus an ellipsis so they fit in the status
                // line.
                if (reply.Length > 60) reply = reply.Substring(0, 60) + "…";
                ApiStatusText.Text = "连接成功：" + reply;
            }
            catch (Exception ex) { ApiStatusText.Text = "连接失败：" + ex.Message; }
            finally { TestApiButton.IsEnabled = true; }
        }

        private void ClearChat_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmWindow.Ask("清空对话记录", "本机保存的聊天记录会被全部删除，不能撤销。", "清空", true)) return;
            if (App.Chat != null) App.Chat.Clear();
            ApiStatusText.Text = "对话记录已清空。";
        }

        private void OpenPomodoro_Click(object sender, RoutedEventArgs e)
        {
            App.OpenPanel("pomodoro");
        }

        // ---------- 快捷键 ----------
        private void HotKeyBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null) _hotKeyBefore = box.Text;
        }

        private void HotKeyBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyHotKeys(true);
        }

        private void HotKeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null) return;
            // Every key press is consumed, so the box shows only combinations built below and
            // never text typed directly.
            e.Handled = true;
            if (e.Key == Key.Escape)
            {
                // Escape restores the text from before focus. Clearing focus raises LostFocus,
                // which then runs ApplyHotKeys(true) on the restored value.
                box.Text = _hotKeyBefore ?? "";
                Keyboard.ClearFocus();
                return;
            }
            // When Alt is held, WPF reports Key.System and keeps the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier pressed alone leaves the box unchanged, so the text updates only once a
            // main key is added.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin)
                return;
            var mods = Keyboard.Modifiers;
            var sb = new StringBuilder();
            // Modifiers are always written in the order Ctrl, Alt, Shift, Win. Example:
            // Shift+Ctrl+K held gives "Ctrl+Shift+K".
            if ((mods & ModifierKeys.Control) != 0) sb.Append("Ctrl+");
            if ((mods & ModifierKeys.Alt) != 0) sb.Append("Alt+");
            if ((mods & ModifierKeys.Shift) != 0) sb.Append("Shift+");
            if ((mods & ModifierKeys.Windows) != 0) sb.Append("Win+");
            sb.Append(key.ToString());
            box.Text = sb.ToString();
        }

        private void ResetHotKeys_Click(object sender, RoutedEventArgs e)
        {
            // These default bindings are written into the boxes and then normalized, saved and
            // registered through ApplyHotKeys.
            HkCaptureBox.Text = "F1";
            HkPinBox.Text = "F3";
            HkSummonBox.Text = "Ctrl+Alt+G";
            HkPomodoroBox.Text = "Ctrl+Alt+T";
            HkTodoBox.Text = "Ctrl+Alt+J";
            ApplyHotKeys(true);
        }

        private void ReapplyHotKeys_Click(object sender, RoutedEventArgs e)
        {
            ApplyHotKeys(true);
            // ApplyHotKeys registers only when the text changed, so this call registers the stored
            // keys again even when nothing changed.
            HotKeyManager.Apply(App.Settings.Current);
            HotKeyStatusText.Text = "当前状态：" + HotKeyManager.Describe();
        }

        /// <summary>
        /// Voice rate is clamped to -5–5, idle organize minutes to 5–240, the animation cap to
        /// 10–30 and white-noise volume to 0–100. Example: an animation cap of "60" is stored and
        /// shown as 30.
        /// </summary>
        private void CommitExtraTexts()
        {
            if (_loading) return;
            var s = App.Settings.Current;
            bool changed = false;
            int v;
            if (ReadClamped(VoiceRateBox, -5, 5, s.VoiceRate, out v)) { s.VoiceRate = v; changed = true; }
            if (ReadClamped(AutoOrgMinutesBox, 5, 240, s.AutoOrganizeIdleMinutes, out v)) { s.AutoOrganizeIdleMinutes = v; changed = true; }
            if (ReadClamped(AnimFpsBox, 10, 30, s.AnimFpsCap, out v)) { s.AnimFpsCap = v; changed = true; }
            if (ReadClamped(WhiteNoiseVolumeBox, 0, 100, s.WhiteNoiseVolume, out v)) { s.WhiteNoiseVolume = v; changed = true; }
            if (changed)
            {
                App.Settings.Save();
                Bus.RaiseSettingsChanged();
            }
        }

        private void CommitHealthTexts()
        {
            if (_loading) return;
            var s = App.Settings.Current;
            bool changed = false;
            int v;
            if (ReadClamped(WaterMinutesBox, 15, 240, s.WaterMinutes, out v)) { s.WaterMinutes = v; changed = true; }
            if (ReadClamped(EyeMinutesBox, 5, 120, s.EyeMinutes, out v)) { s.EyeMinutes = v; changed = true; }

            TimeSpan time;
            // A parsed time is written back as zero-padded hh:mm, so a value read as 9 h 30 m is
            // shown and stored as "09:30". Unparsable text is replaced by the stored text.
            if (AppSettings.TryParseTime(DndStartBox.Text, out time))
            {
                var text = time.ToString("hh\\:mm");
                // The new value is compared with DndStartText but assigned to DndStart.
                if (text != s.DndStartText) { s.DndStart = text; changed = true; }
                DndStartBox.Text = text;
            }
            else DndStartBox.Text = s.DndStartText;

            if (AppSettings.TryParseTime(DndEndBox.Text, out time))
            {
                var text = time.ToString("hh\\:mm");
                if (text != s.DndEndText) { s.DndEnd = text; changed = true; }
                DndEndBox.Text = text;
            }
            else DndEndBox.Text = s.DndEndText;

            if (changed)
            {
                App.Settings.Save();
                Bus.RaiseSettingsChanged();
            }
        }

        private void ApplyHotKeys(bool save)
        {
            if (_loading) return;
            var s = App.Settings.Current;
            // Each box is normalized by HotKeyManager, and the boxes are rewritten below so they
            // show the normalized form.
            var capture = HotKeyManager.Normalize(HkCaptureBox.Text);
            var pin = HotKeyManager.Normalize(HkPinBox.Text);
            var summon = HotKeyManager.Normalize(HkSummonBox.Text);
            var pomodoro = HotKeyManager.Normalize(HkPomodoroBox.Text);
            var todo = HotKeyManager.Normalize(HkTodoBox.Text);
            bool changed = capture != s.HotKeyCapture || pin != s.HotKeyPin || summon != s.HotKeySummon
                || pomodoro != s.HotKeyPomodoro || todo != s.HotKeyTodo;
            HkCaptureBox.Text = capture;
            HkPinBox.Text = pin;
            HkSummonBox.Text = summon;
            HkPomodoroBox.Text = pomodoro;
            HkTodoBox.Text = todo;
            // If save is false and nothing changed, the method stops here. If save is true and
            // nothing changed, it assigns the same values, skips Save and registration, and only
            // refreshes the status line.
            if (!save && !changed) return;
            s.HotKeyCapture = capture;
            s.HotKeyPin = pin;
            s.HotKeySummon = summon;
            s.HotKeyPomodoro = pomodoro;
            s.HotKeyTodo = todo;
            if (changed)
            {
                App.Settings.Save();
                HotKeyManager.Apply(s);
            }
            // The null check guards against the status control not existing yet.
            if (HotKeyStatusText != null)
                HotKeyStatusText.Text = "当前状态：" + HotKeyManager.Describe();
        }

        // ---------- 数据与备份 ----------
        private void ChangeDataDir_Click(object sender, RoutedEventArgs e)
        {
            var dir = WindowFx.PickFolder(this, "选择新的数据目录（会复制现有数据）");
            if (string.IsNullOrEmpty(dir)) return;
            // Full paths are compared after trimming trailing backslashes and ignoring case, so
            // "D:\Data\" and "d:\data" both count as the current folder and do nothing.
            if (string.Equals(System.IO.Path.GetFullPath(dir).TrimEnd('\\'), AppPaths.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            string message;
            if (!App.ChangeDataRoot(dir, out message))
            {
                ConfirmWindow.Ask("切换失败", message, "知道了", false);
                return;
            }
            // The path text shows the new folder at once, and the dialog says a restart is needed
            // for the change to fully apply.
            DataPathText.Text = AppPaths.Root;
            ConfirmWindow.Ask("数据目录已切换", message + "\n\n重启咕噜桌宠后完全生效。", "知道了", false);
        }

        private void ExportBackup_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "导出备份",
                Filter = "咕噜备份 (*.gpbak)|*.gpbak",
                FileName = "GuluPet-备份-" + DateTime.Now.ToString("yyyyMMdd") + ".gpbak",
            };
            if (dlg.ShowDialog() != true) return;
            var password = PromptWindow.Ask(this, "备份口令（可留空）", "填了口令就用它加密这个备份；换电脑导入时需要同一个口令。\n留空则导出未加密的备份。", true, "");
            // A null result means the password prompt was cancelled, and nothing is exported.
            if (password == null) return;
            // Files are included only when the user clicks the include button; cancelling the
            // dialog exports the list only.
            bool includeFiles = ConfirmWindow.Ask("包含文件箱里的文件？",
                "把文件箱里的实际文件也打进去，备份会变大一整份；\n只备份清单则换电脑后文件箱是空的，但设置与养成都在。\n\n点「包含文件」一起备份，点「取消」只备份清单。",
                "包含文件", false);
            var result = BackupService.Export(dlg.FileName, password, includeFiles, null);
            BackupHintText.Text = result.Message;
            if (!result.Ok)
            {
                ConfirmWindow.Ask("导出失败", result.Message, "知道了", false);
                return;
            }
            if (App.Pet != null) App.Pet.Say("", 3200);
            // After a successful export, Explorer opens with the new backup file selected.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + dlg.FileName + "\"") { UseShellExecute = true }); }
            catch { }
        }

        private void ImportBackup_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择备份文件",
                Filter = "咕噜备份 (*.gpbak;*.zip)|*.gpbak;*.zip|所有文件 (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog() != true) return;
            var password = "";
            // The password is asked for only when the file is detected as encrypted; otherwise an
            // empty password is passed through.
            if (BackupService.IsEncryptedFile(dlg.FileName))
            {
                password = PromptWindow.Ask(this, "备份口令", "这个备份是加密的，请输入导出时设置的口令。", true, "");
                if (password == null) return;
            }
            if (!ConfirmWindow.Ask("导入备份", "会用备份里的设置、养成、闹钟等覆盖当前数据（当前数据会先自动备份到 backups 目录）。\n\n继续吗？", "导入", false)) return;
            var result = BackupService.Import(dlg.FileName, password, null, true);
            BackupHintText.Text = result.Message;
            if (!result.Ok)
            {
                ConfirmWindow.Ask("导入失败", result.Message, "知道了", false);
                return;
            }
            // The user is offered a restart right away; declining shows the warning about
            // restarting manually.
            if (ConfirmWindow.Ask("导入完成", result.Message + "\n\n需要重启咕噜桌宠才能完全生效，现在重启吗？", "现在重启", false))
            {
                App.RestartApp();
                return;
            }
            ConfirmWindow.Ask("稍后重启", "那请手动退出并重新启动，否则本次导入会在退出时被旧数据覆盖。", "知道了", false);
        }

        private void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            var file = GuluPet.Core.Diagnostics.Export();
            // A null or empty path from Diagnostics.Export means the export failed.
            if (string.IsNullOrEmpty(file))
            {
                ConfirmWindow.Ask("导出失败", "请查看日志；也可能是数据目录不可写。", "知道了", false);
                return;
            }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true }); }
            catch { }
            ConfirmWindow.Ask("诊断包已导出",
                "已打开文件所在位置：\n" + file + "\n\n里面只有日志、版本、配置（API Key 已打码），不含聊天记录与文件内容。",
                "知道了", false);
        }

        private void ImportIcs_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择日历文件",
                Filter = "日历文件 (*.ics)|*.ics|所有文件 (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var events = IcsImporter.ParseFile(dlg.FileName);
                int skipped;
                // Converts parsed events to alarms and counts skipped ones. Example: 10 events
                // giving 7 alarms with 3 skipped are described in one summary before anything is
                // added.
                var alarms = IcsImporter.ToAlarms(events, out skipped);
                if (alarms.Count == 0)
                {
                    ConfirmWindow.Ask("没有可导入的日程", "解析到 " + events.Count + " 条日程，但没有可用的提醒（全天事件或时间已过）。", "知道了", false);
                    return;
                }
                var summary = "解析到 " + events.Count + " 条日程，可导入 " + alarms.Count + " 个提醒"
                    + (skipped > 0 ? "，跳过 " + skipped + " 条（全天 / 已过期）" : "")
                    + "。\n\n导入后会出现在闹钟列表里，可随时修改或删除。";
                if (!ConfirmWindow.Ask("导入日历", summary, "导入", false)) return;
                // All alarms are added first, then saved once, and sleep-wake is refreshed so the
                // new alarm times are taken into account.
                foreach (var alarm in alarms)
                    App.Alarms.Add(alarm);
                App.Alarms.Save();
                App.RefreshSleepWake();
                ConfirmWindow.Ask("导入完成", "已添加 " + alarms.Count + " 个提醒。", "知道了", false);
                Log.Info("日历导入: " + dlg.FileName + " → " + alarms.Count + " 个提醒");
            }
            catch (Exception ex)
            {
                Log.Warn("导入日历失败: " + ex.Message);
                ConfirmWindow.Ask("导入失败", ex.Message, "知道了", false);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The checkbox handlers are attached once per window, after the XAML controls exist.
            HookToggles();
        }

        /// <summary>
        /// Binding model for one skin card. The three Visibility properties turn the in-use,
        /// external and delete markers on or off.
        /// </summary>
        public class SkinCard
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public ImageSource Preview { get; set; }
            public Visibility InUseVisibility { get; set; }
            public Visibility ExternalVisibility { get; set; }
            public Visibility DeleteVisibility { get; set; }
        }

        /// <summary>
        /// Binding row for a quick folder. Folder points to the QuickFolder entry the move and
        /// remove buttons act on.
        /// </summary>
        public class QuickRow
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public QuickFolder Folder { get; set; }
        }

        /// <summary>
        /// Item in the accessory combo. An empty Id means no accessory, and ToString returns the
        /// display name shown in the combo.
        /// </summary>
        public class AccOption
        {
            public string Id { get; set; }
            public string Name { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
