using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GuluPet.Audio;
using GuluPet.Core;
using GuluPet.Focus;
using GuluPet.Pet;

namespace GuluPet.UI;

/// <summary>构建右键菜单与托盘菜单。</summary>
public static class MenuFactory
{
    public static ContextMenu BuildPetMenu()
    {
        var menu = NewMenu();

        menu.Items.Add(Item(I18n.T("menu.todo"), Geo("IcoCheck"),
            () => App.OpenPanel("todo"), App.Todos != null && App.Todos.OpenCount != 0 ? App.Todos.OpenCount + I18n.T("unit.open_tasks") : ""));

        // NextUpcoming returns a nullable time: null shows the not-set text, otherwise the format
        // depends on the UI language.
        var next = App.Alarms.NextUpcoming();
        menu.Items.Add(Item(I18n.T("menu.alarm"), Geo("IcoClock"),
            () => App.OpenPanel("alarm"), next == null ? I18n.T("menu.not_set") : next.Value.ToString(I18n.IsEnglish ? "MMM d HH:mm" : "M月d日 HH:mm")));

        int stash = App.Stash.Count;
        menu.Items.Add(Item(I18n.T("menu.stash"), Geo("IcoFolder"),
            () => App.OpenPanel("stash"), stash > 0 ? stash + I18n.T("unit.items") : ""));

        // 专注 / 聊天 / 剪贴板 / 白噪音
        menu.Items.Add(Item(I18n.T("menu.focus"), Geo("IcoClock"),
            () => App.OpenPanel("pomodoro"), FocusGesture()));
        menu.Items.Add(Item(I18n.T("menu.chat"), Geo("IcoHeart"),
            () => App.OpenPanel("chat"), null));
        menu.Items.Add(Item(I18n.T("menu.clipboard"), Geo("IcoFolder"),
            () => App.OpenPanel("clipboard"), App.Settings.Current.ClipboardHistoryEnabled ? "" : I18n.T("status.open")));
        // Label, action and hint all depend on IsPlaying as read now. The volume setting is
        // divided by 100, so a setting of 40 plays at 0.4.
        menu.Items.Add(Item(
            WhiteNoiseService.IsPlaying ? I18n.T("menu.noise_stop") : I18n.T("menu.noise_play"), Geo("IcoClock"),
            () => WhiteNoiseService.Toggle(App.Settings.Current.WhiteNoiseVolume / 100d),
            WhiteNoiseService.IsPlaying ? I18n.T("status.working") : ""));

        var org = SubMenu(I18n.T("menu.organize"));
        org.Items.Add(Item(I18n.T("menu.organize_now"), null, () => App.RunOrganize(false), null));
        var undo = Item(I18n.T("menu.organize_undo"), null, () => App.UndoOrganize(), null);
        // Item enables every item that has an action, so this must come after it; undo stays
        // greyed out until the organizer holds a batch it can undo.
        undo.IsEnabled = App.Organizer.LastUndoableBatch != null;
        org.Items.Add(undo);
        org.Items.Add(new Separator());
        org.Items.Add(Item(I18n.T("menu.organize_rule"), null, () => App.OpenPanel("settings"), null));
        menu.Items.Add(org);

        // 互动 = 抚摸 + 喂食
        var interact = SubMenu(I18n.T("menu.interact"), Geo("IcoHeart"));
        interact.Items.Add(Item(I18n.T("menu.pat"), null, () => App.Brain.PatHead(), null));
        var feed = SubMenu(I18n.T("menu.feed"));
        foreach (var f in PetBrain.Foods)
        {
            // Each click lambda captures its own food so the item feeds that food's id.
            var food = f;
            feed.Items.Add(Item(f.Name, null, () => App.Brain.Feed(food.Id), f.Desc));
        }
        interact.Items.Add(feed);
        menu.Items.Add(interact);

        var skins = SubMenu(I18n.T("menu.skins"), Geo("IcoShirt"));
        var current = App.Settings.Current.SkinId;
        foreach (var s in SkinLibrary.All())
        {
            var id = s.Id;
            // The current skin gets a check mark; the others get spaces of similar width so names
            // stay roughly aligned.
            var pre = s.Id == current ? "✓  " : "     ";
            skins.Items.Add(Item(pre + s.Name, null, () => App.SwitchSkin(id), null));
        }
        skins.Items.Add(new Separator());
        skins.Items.Add(Item(I18n.T("menu.skin_manage"), null, () => App.OpenPanel("settings"), null));
        menu.Items.Add(skins);

        var quick = SubMenu(I18n.T("menu.quick"), Geo("IcoFolder"));
        foreach (var qf in App.QuickFolders.Items)
        {
            var folder = qf;
            quick.Items.Add(Item(folder.Name, null, () => App.OpenFolder(folder.Path), null));
        }
        // A placeholder with no action is added only when there are no quick folders; Item
        // disables it because its action is null.
        if (quick.Items.Count == 0) quick.Items.Add(Item(I18n.T("menu.quick_empty"), null, null, null));
        quick.Items.Add(new Separator());
        quick.Items.Add(Item(I18n.T("menu.quick_manage"), null, () => App.OpenPanel("settings"), null));
        menu.Items.Add(quick);

        menu.Items.Add(new Separator());
        var workMode = App.Settings.Current.WorkMode;
        menu.Items.Add(Item((workMode ? "✓  " : "     ") + I18n.T("menu.workmode"), null, () => App.ToggleWorkMode(), null));
        menu.Items.Add(Item(I18n.T("menu.settings"), Geo("IcoGear"), () => App.OpenPanel("settings"), null));
        menu.Items.Add(Item(I18n.T("menu.profile2"), Geo("IcoStar"), () => App.OpenPanel("profile"), null));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(I18n.T("menu.hide_pet"), Geo("IcoMin"), () => App.HidePetToTray(), I18n.T("menu.in_tray")));
        menu.Items.Add(Item(I18n.T("menu.quit"), Geo("IcoPower"), () => App.ShutdownApp(), null));
        return menu;
    }

    /// <summary>托盘右键菜单：只放应用级入口。</summary>
    public static ContextMenu BuildTrayMenu()
    {
        var menu = NewMenu();
        menu.Items.Add(Item(I18n.T("menu.todo"), Geo("IcoCheck"), () => App.OpenPanel("todo"),
            App.Todos == null || App.Todos.OpenCount == 0 ? "" : App.Todos.OpenCount + I18n.T("unit.open_tasks")));

        // Visibility is read once to choose the label, but the action checks it again at click
        // time, so a stale label still does the right thing.
        var visible = App.Pet != null && App.Pet.IsVisible;
        menu.Items.Add(Item(visible ? I18n.T("menu.hide_pet") : I18n.T("menu.show_pet"), null, () =>
        {
            if (App.Pet != null && App.Pet.IsVisible) App.HidePetToTray(); else App.ShowPetFromTray();
        }, null));

        menu.Items.Add(new Separator());
        // Tray entries make sure the pet is shown before opening a panel.
        menu.Items.Add(Item(I18n.T("menu.alarm"), Geo("IcoClock"), () => { App.ShowPetQuietly(); App.OpenPanel("alarm"); }, null));
        menu.Items.Add(Item(I18n.T("menu.stash"), Geo("IcoFolder"), () => { App.ShowPetQuietly(); App.OpenPanel("stash"); }, null));
        menu.Items.Add(Item(I18n.T("menu.focus"), Geo("IcoClock"), () => { App.ShowPetQuietly(); App.OpenPanel("pomodoro"); }, FocusGesture()));
        menu.Items.Add(Item(I18n.T("menu.chat"), Geo("IcoHeart"), () => { App.ShowPetQuietly(); App.OpenPanel("chat"); }, null));
        menu.Items.Add(Item("桌面整理…", null, () => App.RunOrganize(false), null));
        menu.Items.Add(new Separator());
        var workMode = App.Settings.Current.WorkMode;
        menu.Items.Add(Item((workMode ? "✓  " : "     ") + I18n.T("menu.workmode"), null, () => App.ToggleWorkMode(), null));
        // Turns click-through off only when it is on: the setting is saved first, then the pet
        // window is updated and a short bubble is shown; when already off, only a bubble appears.
        menu.Items.Add(Item(I18n.T("menu.clickthrough_off"), null, () =>
        {
            if (App.Settings.Current.ClickThrough)
            {
                App.Settings.Update(c => c.ClickThrough = false);
                App.Pet?.SetClickThrough(false);
                App.Pet?.Say("", 2400);
            }
            else App.Pet?.Say("", 2200);
        }, null));
        menu.Items.Add(Item(I18n.T("menu.settings"), Geo("IcoGear"), () => App.OpenPanel("settings"), null));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(I18n.T("menu.quit"), Geo("IcoPower"), () => App.ShutdownApp(), null));
        return menu;
    }

    /// <summary>
    /// Returns hint text for the focus item. Null focus service gives an empty string, so no hint
    /// is shown. Idle shows the configured minutes. Otherwise it shows a tag plus the remaining
    /// time as minutes:seconds, where minutes come from TotalMinutes and so can pass 59. The paused
    /// tag replaces the phase tag. Example: 24 min 7 s left in Focus, English, gives "Focus 24:07".
    /// </summary>
    private static string? FocusGesture()
    {
        var f = App.Focus;
        if (f == null) return "";
        if (f.Phase == PomodoroPhase.Idle) return App.Settings.Current.FocusMinutes + I18n.T("unit.min");
        var ts = f.Remaining;
        var tag = f.Phase == PomodoroPhase.Focus ? (I18n.IsEnglish ? "Focus " : "专注 ") : (I18n.IsEnglish ? "Break " : "休息 ");
        return (f.IsPaused ? (I18n.IsEnglish ? "Paused " : "暂停 ") : tag) + ((int)ts.TotalMinutes).ToString("00") + ":" + ts.Seconds.ToString("00");
    }

    // ============== helpers ==============

    private static ContextMenu NewMenu() => new()
    {
        Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
        StaysOpen = false,
    };

    /// <summary>
    /// Returns null for a missing key, a resource that is not a Geometry, or any lookup error, so
    /// the item simply gets no icon.
    /// </summary>
    private static Geometry? Geo(string key)
    {
        try
        {
            return Application.Current.TryFindResource(key) as Geometry;
        }
        catch
        {
            return null;
        }
    }

    private static MenuItem Item(string header, Geometry? icon, Action? click, string? gesture)
    {
        var menu = new MenuItem { Header = header };
        if (icon != null)
        {
            // The quit icon is told apart by reference equality with a fresh IcoPower lookup and
            // drawn with the Danger brush. FindResource throws if the Danger or TextSub brush is
            // missing.
            menu.Icon = new Path
            {
                Data = icon,
                Fill = ReferenceEquals(icon, Geo("IcoPower"))
                    ? (Brush)Application.Current.FindResource("Danger")
                    : (Brush)Application.Current.FindResource("TextSub"),
                Stretch = Stretch.Uniform,
                Width = 13,
                Height = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        if (!string.IsNullOrEmpty(gesture)) menu.InputGestureText = gesture;
        if (click != null)
        {
            // Action exceptions are caught and logged with their message, so a failing action does
            // not escape the menu click handler.
            menu.Click += (_, _) =>
            {
                try { click(); }
                catch (Exception ex) { Log.Warn("菜单动作失败: " + ex.Message); }
            };
        }
        else
        {
            // Items without an action are shown disabled.
            menu.IsEnabled = false;
        }
        return menu;
    }

    /// <summary>
    /// Like Item but with no action or hint text, so a submenu header stays enabled and only opens
    /// its children.
    /// </summary>
    private static MenuItem SubMenu(string header, Geometry? icon = null)
    {
        var menu = new MenuItem { Header = header };
        if (icon != null)
        {
            menu.Icon = new Path
            {
                Data = icon,
                Fill = (Brush)Application.Current.FindResource("TextSub"),
                Stretch = Stretch.Uniform,
                Width = 13,
                Height = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        return menu;
    }
}
