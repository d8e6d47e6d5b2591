/*
 * Static events let modules signal each other without holding references to one another. Senders
 * call a Raise method and listeners subscribe to the matching event. Each Raise method checks for
 * subscribers first, so raising an event nobody listens to does nothing. Handlers run
 * synchronously, one after another, before Raise returns. An exception thrown in one handler
 * reaches the caller and skips the handlers after it. Because the events are static, a subscriber
 * that never unsubscribes stays referenced for the life of the process.
 */
namespace GuluPet.Core
{
    /// <summary>
    /// 模块间的轻量消息总线。所有事件都在 WPF UI 线程上触发。
    /// 快捷键线程拿不到 WPF，所以它只发 GlobalHotkeyRequested，由 App 切到 UI 线程再转发到这里。
    /// </summary>
    public static class Bus
    {
        public static event System.Action<string> Say;        // 让宠物说一句话
        public static event System.Action SettingsChanged;    // 配置变了，各模块自己重读
        public static event System.Action<string> SkinChanged; // 形象变了，传新的 skin id
        public static event System.Action<bool> WorkModeChanged;  // 工作/摸鱼模式切换
        public static event System.Action<Alarm> AlarmFired;  // 闹钟响了
        public static event System.Action SedentaryFired;     // 久坐提醒
        public static event System.Action StashChanged;       // 文件 / 网址箱内容变了
        public static event System.Action PetStateChanged;     // 养成状态变了
        public static event System.Action<string> PlayState;   // 要求宠物进入某个状态
        public static event System.Action<string> OpenPanel;   // 请求打开某个面板

        /// <summary>
        /// Each Raise method invokes the delegate directly on the caller's thread; it does not
        /// switch threads itself.
        /// </summary>
        public static void RaiseSay(string text) { if (Say != null) Say(text); }
        public static void RaiseSettingsChanged() { if (SettingsChanged != null) SettingsChanged(); }
        public static void RaiseSkinChanged(string id) { if (SkinChanged != null) SkinChanged(id); }
        public static void RaiseWorkModeChanged(bool on) { if (WorkModeChanged != null) WorkModeChanged(on); }
        public static void RaiseAlarmFired(Alarm a) { if (AlarmFired != null) AlarmFired(a); }
        public static void RaiseSedentaryFired() { if (SedentaryFired != null) SedentaryFired(); }
        public static void RaiseStashChanged() { if (StashChanged != null) StashChanged(); }
        public static void RaisePetStateChanged() { if (PetStateChanged != null) PetStateChanged(); }
        public static void RaisePlayState(string state) { if (PlayState != null) PlayState(state); }
        public static void RaiseOpenPanel(string panel) { if (OpenPanel != null) OpenPanel(panel); }
    }
}
