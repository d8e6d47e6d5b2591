/*
 * Loads, repairs, saves and broadcasts the user settings, and keeps the per-user
 * start-with-Windows registry entry in step with them. Callers change settings through Update,
 * which applies the change, saves, and then notifies both the Changed event and the global bus.
 * The Run value stores this exe's quoted path with a startup flag, and only an exact match counts
 * as enabled.
 */
using System;
using Microsoft.Win32;

namespace GuluPet.Core
{
    public class SettingsService
    {
        private AppSettings _current = new AppSettings();
        public AppSettings Current => _current;

        /// <summary>批量修改时压制通知（避免联动循环）。</summary>
        private bool _loading;

        public event Action Changed;

        public void Load()
        {
            _loading = true;
            try
            {
                _current = Json.Load<AppSettings>(AppPaths.SettingsFile, new AppSettings()) ?? new AppSettings();
                // Lists missing from the file are created, so later code can iterate them without
                // null checks.
                if (_current.ExcludeExtensions == null) _current.ExcludeExtensions = new System.Collections.Generic.List<string>();
                if (_current.ExcludeNames == null) _current.ExcludeNames = new System.Collections.Generic.List<string>();
                if (string.IsNullOrWhiteSpace(_current.PetName)) _current.PetName = "咕噜";
                // 数值越界时回到默认值
                if (_current.SnoozeMinutes < 1 || _current.SnoozeMinutes > 30) _current.SnoozeMinutes = 5;
                if (_current.SedentaryMinutes < 15 || _current.SedentaryMinutes > 240) _current.SedentaryMinutes = 45;
                // For example, a saved scale of 2.0 lies outside 0.6–1.6 and comes back as 1.0;
                // each field falls back on its own.
                if (_current.PetScale < 0.6 || _current.PetScale > 1.6) _current.PetScale = 1.0;
            }
            catch (Exception ex)
            {
                Log.Error("设置加载失败，使用默认值", ex);
                // Any failure while reading or repairing leaves pure defaults, and finally clears
                // the loading flag either way.
                _current = new AppSettings();
            }
            finally { _loading = false; }
        }

        public void Save() => Json.Save(AppPaths.SettingsFile, _current);

        public void Update(Action<AppSettings> mutate, bool renotify = true, bool persist = true)
        {
            // The file is written before listeners run, so handlers see the saved state. Passing
            // renotify=false, or calling during a Load, skips both notifications.
            mutate?.Invoke(_current);
            if (persist) Save();
            if (renotify && !_loading)
            {
                Changed?.Invoke();
                Bus.RaiseSettingsChanged();
            }
        }

        // ---------------- 开机自启动（当前用户级，无需管理员权限） ----------------

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "GuluPet";

        /// <summary>
        /// Quoting keeps a path that contains spaces together as one argument.
        /// </summary>
        private static string ExpectedCommand => "\"" + AppPaths.ExePath + "\" --startup";

        public bool IsAutoStartEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    if (key == null) return false;
                    var v = key.GetValue(RunValue) as string;
                    // 不能只看键在不在：旧版本可能在同一个键名下指着另一路径的 GuluPet.exe。
                    // 值存在但不是当前路径 → 当作未开启。
                    return !string.IsNullOrEmpty(v) &&
                           string.Equals(v.Trim(), ExpectedCommand, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        public bool SetAutoStart(bool enabled)
        {
            try
            {
                // CreateSubKey opens the Run key for writing and creates it if it is absent.
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (key == null) return false;
                    if (enabled) key.SetValue(RunValue, ExpectedCommand);
                    else if (key.GetValue(RunValue) != null) key.DeleteValue(RunValue, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("设置开机自启失败: " + ex.Message);
                return false;
            }
        }

        public void SyncAutoStart()
        {
            // Mirrors the saved preference into the registry; the success result is not used here.
            if (_current.LaunchOnStartup) SetAutoStart(true);
            else SetAutoStart(false);
        }
    }
}
