/*
 * Shows a system notification through the tray icon's balloon when the user has notifications on.
 * Without a tray icon, or with notifications off, nothing is shown.
 */
using GuluPet.Interop;

namespace GuluPet.UI;

/// <summary>系统通知（托盘气泡）。flags 取 NIIF_*。</summary>
public static class Toast
{
    public static void Show(string title, string body, uint flags)
    {
        if (App.Tray == null || App.Settings?.Current?.ToastEnabled != true) return;
        App.Tray.ShowBalloon(title, body, flags);
    }
}
