/*
 * Switches the interface between Chinese and English. The language is read from the settings on
 * every call, so a switch takes effect at once. T looks up menu, status and unit words by key.
 * Translate turns a fixed Chinese interface text into English through a table plus a few patterns
 * for sentences that carry a number, and gives any other text (user content) back unchanged.
 * Apply and Restore rewrite the texts of an element tree in place and put the Chinese back; Hook
 * makes every element loaded later follow the current language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GuluPet.Core
{
    /// <summary>界面语言：中文 / English（设置 › 通用 › 语言）。</summary>
    public static class I18n
    {
        /// <summary>当前是否英文界面。每次现读设置，改了 Lang 下一次调用就跟上。</summary>
        public static bool IsEnglish => string.Equals(App.Settings?.Current?.Lang, "en", StringComparison.OrdinalIgnoreCase);

        /// <summary>按 key 取当前语言的词条（菜单、状态、单位）。</summary>
        public static string T(string key) => T(key, IsEnglish);

        /// <summary>按 key 取指定语言的词条；没收录的 key 原样返回，缺词一眼可见。</summary>
        public static string T(string key, bool english)
            => Keys.TryGetValue(key, out var v) ? (english ? v.En : v.Zh) : key;

        /// <summary>界面上的中文固定文案 → 当前语言。查不到的文字（用户内容）原样返回。</summary>
        public static string Translate(string zh) => Translate(zh, IsEnglish);

        /// <summary>同上，语言由调用方指定：中文原样返回，英文先查整句表，再试带数字的句式。</summary>
        public static string Translate(string zh, bool english)
        {
            // In Chinese mode every text comes back untouched, even one that has a table entry;
            // null and empty pass straight through in both modes.
            if (!english || string.IsNullOrEmpty(zh)) return zh;
            // Only a whole-string match counts: "确定" becomes "OK", but the same word with extra
            // text around it is left for the patterns or returned as is.
            if (Texts.TryGetValue(zh, out var en)) return en;
            // Patterns are tried in array order and the first match wins; each is anchored with ^
            // and $, so only a complete sentence of that form is translated.
            foreach (var (pattern, replacement) in Patterns)
            {
                var m = pattern.Match(zh);
                // Result fills the replacement's $1 and $2 from the captured groups, so "共 3
                // 条未完成。" gives "3 still to do.".
                if (m.Success) return m.Result(replacement);
            }
            // Swap relies on this unchanged return: an English result equal to its input means
            // there was nothing to translate.
            return zh;
        }

        /// <summary>按当前语言格式化日期：中文用调用方给的格式，英文换成对应的英文格式。</summary>
        public static string FormatDate(DateTime time, string zhFormat)
            => IsEnglish && DateFormats.TryGetValue(zhFormat, out var en)
                ? time.ToString(en, CultureInfo.InvariantCulture)
                : time.ToString(zhFormat);

        /// <summary>台词里的宠物名：没起名时用当前语言的默认名；英文界面下默认的中文名也换成英文名。</summary>
        public static string PetName(string name)
            => string.IsNullOrEmpty(name) || name == T("pet.name", false) ? T("pet.name") : name;

        // ---------------- 界面元素 ----------------

        /// <summary>把一棵元素树里的中文固定文案换成英文，并记下原文供 Restore 还原。</summary>
        public static void Apply(DependencyObject root) => Walk(root, true);

        /// <summary>把 Apply 换上的英文还原成中文；之后被代码改成别的文字不动。</summary>
        public static void Restore(DependencyObject root) => Walk(root, false);

        /// <summary>按当前语言刷新一个窗口。</summary>
        public static void Refresh(Window window)
        {
            // English is applied to the whole window tree; Chinese runs Restore, which only undoes
            // texts that still show the English set by this class.
            if (IsEnglish) Apply(window); else Restore(window);
        }

        /// <summary>切换语言后让所有打开的窗口跟上。</summary>
        public static void ApplyLanguage()
        {
            // This needs a running WPF Application, because it walks Application.Current.Windows;
            // each open window is refreshed in full.
            foreach (Window w in Application.Current.Windows) Refresh(w);
        }

        /// <summary>启动时调用一次：此后加载的每个元素（新窗口、列表后生成的行）都跟随当前语言。</summary>
        public static void Hook()
        {
            // The class handler runs for the Loaded event of every FrameworkElement, and each
            // element in a loading tree raises its own Loaded, so swapping only that element still
            // covers the whole new tree. In Chinese mode the handler does nothing and leaves the
            // authored text.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => { if (IsEnglish) SwapTexts((DependencyObject)s, true); }));
        }

        /// <summary>
        /// 换过文字的元素 → 各属性的（中文原文, 换上的英文）。弱引用，窗口关掉后随之回收。
        /// 键用 object：静态初始化不加载 WPF 类型，纯查表的 T / Translate 在没有 WPF 的环境里也能用。
        /// </summary>
        private static readonly ConditionalWeakTable<object, Dictionary<object, (string Zh, string En)>> Originals = new();

        /// <summary>
        /// An explicit stack, rather than recursion, walks deep trees without growing the call
        /// stack; visiting order does not matter, because each element is handled on its own.
        /// </summary>
        private static void Walk(DependencyObject root, bool toEnglish)
        {
            // 逻辑树覆盖窗口里写死的内容（窗口未加载时也在），可视树覆盖模板和列表生成的元素；两边有重叠，走过的记下。
            var seen = new HashSet<DependencyObject>();
            var todo = new Stack<DependencyObject>();
            todo.Push(root);
            while (todo.Count > 0)
            {
                var d = todo.Pop();
                // Add returns false for an element already reached through the other tree, so each
                // element is swapped at most once per walk.
                if (!seen.Add(d)) continue;
                SwapTexts(d, toEnglish);
                // Logical children can be plain objects such as string content, and those are
                // skipped here; such a string is handled instead as its parent's Content property.
                foreach (var child in LogicalTreeHelper.GetChildren(d))
                    if (child is DependencyObject c) todo.Push(c);
                // VisualTreeHelper is called only on Visual instances, so objects that exist only
                // in the logical tree contribute just their logical children.
                if (d is Visual)
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) todo.Push(VisualTreeHelper.GetChild(d, i));
            }
        }

        /// <summary>
        /// The checks are independent, so one element can have several properties swapped: a Button
        /// gets Content and ToolTip, a HeaderedContentControl also gets Header, and a Window gets
        /// Content, ToolTip and Title.
        /// </summary>
        private static void SwapTexts(DependencyObject d, bool toEnglish)
        {
            if (d is TextBlock) Swap(d, TextBlock.TextProperty, toEnglish);
            if (d is ContentControl) Swap(d, ContentControl.ContentProperty, toEnglish);
            if (d is HeaderedContentControl) Swap(d, HeaderedContentControl.HeaderProperty, toEnglish);
            if (d is FrameworkElement) Swap(d, FrameworkElement.ToolTipProperty, toEnglish);
            if (d is Window) Swap(d, Window.TitleProperty, toEnglish);
        }

        private static void Swap(DependencyObject d, DependencyProperty dp, bool toEnglish)
        {
            // 只动字符串；绑定出来的值是数据，不碰。
            if (d.GetValue(dp) is not string now || DependencyPropertyHelper.GetValueSource(d, dp).IsExpression) return;
            (string Zh, string En) was = default;
            // shown is true only when this property has a recorded pair and the value on screen
            // still equals the English that was set. If other code has replaced the text since
            // then, it is false. was keeps the pair for the restore branch.
            bool shown = Originals.TryGetValue(d, out var memo) && memo.TryGetValue(dp, out was) && was.En == now;
            if (toEnglish)
            {
                // The English set earlier is already showing, so a second Apply, or a Loaded event
                // after Apply, changes nothing.
                if (shown) return;
                var en = Translate(now, true);
                // There is nothing to translate, so any older pair for this property is dropped
                // and a later Restore cannot write Chinese over the newer value. memo is null when
                // the element has no pairs yet.
                if (en == now) { memo?.Remove(dp); return; }
                // The pair is recorded before the value is set, and GetOrCreateValue adds the
                // per-element dictionary on the first translated property. For example, Content
                // "保存" is stored as ("保存", "Save") and the button then shows "Save".
                Originals.GetOrCreateValue(d)[dp] = (now, en);
                d.SetValue(dp, en);
            }
            else
            {
                // The Chinese is written back only while the English set here is still showing:
                // with the pair above, "Save" returns to "保存", while a text placed there by other
                // code stays.
                if (shown) d.SetValue(dp, was.Zh);
                // The pair is removed in either case, so a later Apply starts again from whatever
                // text is current.
                memo?.Remove(dp);
            }
        }

        // ---------------- 词表 ----------------

        /// <summary>T 的词条：key → (中文, English)。</summary>
        private static readonly Dictionary<string, (string Zh, string En)> Keys = new()
        {
            { "menu.todo", ("待办", "To-dos") },
            { "menu.alarm", ("闹钟", "Alarms") },
            { "menu.not_set", ("未设置", "Not set") },
            { "menu.stash", ("文件箱", "File box") },
            { "menu.focus", ("番茄钟", "Pomodoro") },
            { "menu.chat", ("聊天", "Chat") },
            { "menu.clipboard", ("剪贴板历史", "Clipboard history") },
            { "menu.noise_play", ("播放白噪音", "Play white noise") },
            { "menu.noise_stop", ("停止白噪音", "Stop white noise") },
            { "menu.organize", ("桌面整理", "Tidy desktop") },
            { "menu.organize_now", ("立即整理", "Tidy now") },
            { "menu.organize_undo", ("撤销上次整理", "Undo last tidy") },
            { "menu.organize_rule", ("整理规则…", "Tidy rules…") },
            { "menu.interact", ("互动", "Interact") },
            { "menu.pat", ("摸摸头", "Pat head") },
            { "menu.feed", ("喂食", "Feed") },
            { "menu.skins", ("形象包", "Skins") },
            { "menu.skin_manage", ("管理形象包…", "Manage skins…") },
            { "menu.quick", ("常用目录", "Quick folders") },
            { "menu.quick_empty", ("还没有常用目录", "No quick folders yet") },
            { "menu.quick_manage", ("管理常用目录…", "Manage quick folders…") },
            { "menu.workmode", ("工作模式", "Work mode") },
            { "menu.settings", ("设置…", "Settings…") },
            { "menu.profile2", ("资料卡", "Profile") },
            { "menu.hide_pet", ("隐藏桌宠", "Hide pet") },
            { "menu.show_pet", ("显示桌宠", "Show pet") },
            { "menu.in_tray", ("收到托盘", "to tray") },
            { "menu.clickthrough_off", ("关闭鼠标穿透", "Turn off click-through") },
            { "menu.quit", ("退出", "Quit") },
            { "status.open", ("未开启", "Off") },
            { "status.working", ("播放中", "Playing") },
            { "unit.open_tasks", (" 条未完成", " open") },
            { "unit.items", (" 个", " items") },
            { "unit.min", (" 分钟", " min") },
            { "toast.water", ("喝水时间", "Time for water") },
            { "pet.name", ("咕噜", "Gulu") },
        };

        /// <summary>Translate 的整句表：界面上的中文固定文案 → English。</summary>
        private static readonly Dictionary<string, string> Texts = new()
        {
            // 通用按钮
            { "确定", "OK" },
            { "确认", "Confirm" },
            { "取消", "Cancel" },
            { "关闭", "Close" },
            { "保存", "Save" },
            { "删除", "Delete" },
            { "移除", "Remove" },
            { "添加", "Add" },
            { "添加…", "Add…" },
            { "清空", "Clear" },
            { "打开", "Open" },
            { "打开目录", "Open folder" },
            { "浏览…", "Browse…" },
            { "更改…", "Change…" },
            { "恢复默认", "Reset to default" },
            { "完成", "Done" },
            { "结束", "Stop" },
            { "知道了", "Got it" },
            { "发送", "Send" },
            { "使用", "Use" },
            { "使用中", "In use" },
            { "上移", "Move up" },
            { "上一步", "Back" },
            { "下一步", "Next" },
            { "跳过", "Skip" },
            { "试一试", "Try it" },
            { "选择文件夹", "Choose folder" },
            { "未设置", "Not set" },
            { "提醒", "Reminder" },

            // 窗口标题与功能名
            { "设置", "Settings" },
            { "待办", "To-dos" },
            { "闹钟", "Alarms" },
            { "聊天", "Chat" },
            { "文件箱", "File box" },
            { "番茄钟", "Pomodoro" },
            { "剪贴板历史", "Clipboard history" },
            { "形象工坊", "Skin workshop" },
            { "截图", "Screenshot" },
            { "贴图", "Pin" },
            { "工作模式", "Work mode" },

            // 设置 › 分区
            { "通用", "General" },
            { "快捷键", "Hotkeys" },
            { "闹钟与提醒", "Alarms & reminders" },
            { "健康", "Health" },
            { "专注", "Focus" },
            { "文件整理", "File tidying" },
            { "形象包", "Skin packs" },
            { "更多", "More" },
            { "关于", "About" },

            // 设置 › 通用
            { "名字", "Name" },
            { "大小", "Size" },
            { "小", "Small" },
            { "标准", "Normal" },
            { "大", "Large" },
            { "总在最前", "Always on top" },
            { "鼠标穿透", "Click-through" },
            { "显示气泡", "Show speech bubbles" },
            { "全屏时自动隐藏", "Hide when a program is fullscreen" },
            { "硬件加速渲染", "Hardware-accelerated rendering" },
            { "松手后落到地面", "Drop to the ground when released" },
            { "语言", "Language" },
            { "动画帧率上限", "Max animation FPS" },
            { "靠边吸附", "Snap to screen edges" },
            { "双击打开资料卡", "Double-click opens the profile" },
            { "开机启动", "Start with Windows" },
            { "本地使用统计", "Local usage stats" },

            // 设置 › 快捷键
            { "启用全局快捷键", "Enable global hotkeys" },
            { "召唤桌宠", "Summon pet" },
            { "召唤 / 收起宠物", "Summon / hide pet" },
            { "打开番茄钟", "Open Pomodoro" },
            { "打开待办", "Open to-dos" },
            { "重新注册", "Re-register" },

            // 设置 › 闹钟与提醒、健康
            { "稍后提醒（分钟）", "Snooze (minutes)" },
            { "闹钟响铃", "Alarm sound" },
            { "睡眠时唤醒电脑", "Wake the PC from sleep" },
            { "需要系统允许唤醒定时器。", "Requires the system to allow wake timers." },
            { "提示错过的闹钟", "Show missed alarms" },
            { "系统通知", "System notifications" },
            { "久坐提醒", "Stand-up reminder" },
            { "久坐间隔（分钟）", "Stand-up interval (minutes)" },
            { "从日历文件导入…", "Import from calendar file…" },
            { "喝水提醒", "Water reminder" },
            { "护眼提醒", "Eye-rest reminder" },
            { "间隔（分钟）", "Interval (minutes)" },
            { "免打扰时段", "Do-not-disturb hours" },
            { "从", "From" },
            { "到", "to" },

            // 设置 › 专注
            { "专注（分钟）", "Focus (minutes)" },
            { "短休息（分钟）", "Short break (minutes)" },
            { "长休息（分钟）", "Long break (minutes)" },
            { "每几轮长休息", "Long break every N rounds" },
            { "自动开始下一阶段", "Start the next phase automatically" },
            { "阶段结束时提示音", "Chime when a phase ends" },

            // 设置 › 文件整理
            { "整理目标目录", "Tidy target folder" },
            { "整理前先预览", "Preview before tidying" },
            { "空闲时自动整理", "Tidy automatically when idle" },
            { "空闲多久后整理（分钟）", "Tidy after idle for (minutes)" },
            { "不整理的扩展名（逗号分隔）", "Extensions to skip (comma-separated)" },
            { "文件箱目录", "File box folder" },
            { "撤销上次整理", "Undo last tidy" },
            { "常用目录", "Quick folders" },

            // 设置 › 形象包
            { "导入形象包…", "Import skin pack…" },
            { "打开形象包目录", "Open skin folder" },
            { "内置", "Built-in" },
            { "外部", "External" },
            { "配饰", "Accessory" },

            // 设置 › 聊天
            { "回复来源", "Reply source" },
            { "自动", "Auto" },
            { "接口地址", "API endpoint" },
            { "模型名", "Model name" },
            { "最大回复长度", "Max reply length" },
            { "系统提示词", "System prompt" },
            { "测试连接", "Test connection" },
            { "清空对话记录", "Clear chat history" },

            // 设置 › 更多、关于
            { "朗读气泡", "Read bubbles aloud" },
            { "语速（-5 ~ 5）", "Speech rate (-5 ~ 5)" },
            { "专注时播放白噪音", "Play white noise while focusing" },
            { "白噪音音量（0 ~ 100）", "White noise volume (0 ~ 100)" },
            { "节日彩蛋", "Holiday surprises" },
            { "数据目录", "Data folder" },
            { "打开数据目录", "Open data folder" },
            { "打开日志目录", "Open log folder" },
            { "更改数据目录…", "Change data folder…" },
            { "导出诊断包", "Export diagnostics" },
            { "导出备份…", "Export backup…" },
            { "导入备份…", "Import backup…" },
            { "重置养成数据", "Reset pet progress" },
            { "退出程序", "Quit" },

            // 闹钟面板
            { "下一次提醒", "Next reminder" },
            { "暂无开启的闹钟", "No alarms on" },
            { "还没有闹钟，在下方新建一个吧。", "No alarms yet. Create one below." },
            { "新建闹钟", "New alarm" },
            { "开关", "On/Off" },
            { "名称", "Name" },
            { "单次", "Once" },
            { "每周重复", "Weekly" },
            { "日期", "Date" },
            { "重复", "Repeat" },
            { "时间", "Time" },
            { "取消编辑", "Cancel edit" },
            { "保存闹钟", "Save alarm" },

            // 待办
            { "要做的事", "Task" },
            { "提醒时间", "Remind at" },
            { "可不填；写成 18:30 这样，到点会提醒", "Optional; write a time like 18:30 to be reminded then" },
            { "还没有待办。", "No to-dos yet." },
            { "在下面写一条要做的事吧。", "Write something to do below." },
            { "标记完成", "Mark as done" },

            // 文件箱、剪贴板
            { "箱子是空的。", "The box is empty." },
            { "把文件拖到我身上，我就先帮你收着。", "Drag files onto me and I'll keep them for you." },
            { "放回", "Put back" },
            { "已放满 7 天，记得处理一下", "Kept for 7 days, time to sort it out" },
            { "还没有记录。", "No records yet." },
            { "复制一段文字试试，它会出现在这里。", "Copy some text and it will show up here." },
            { "删除这条", "Delete this one" },

            // 番茄钟
            { "今日完成", "Done today" },
            { "今日分钟", "Minutes today" },
            { "累计完成", "Total done" },
            { "还没有记录", "No records yet" },
            { "专注 {0} 分钟，休息 {1} 分钟，每 {2} 轮长休 {3} 分钟", "Focus {0} min, break {1} min, long break {3} min every {2} rounds" },

            // 聊天、资料卡、引导、整理预览、形象工坊
            { "Enter 发送 · Shift+Enter 换行", "Enter to send · Shift+Enter for a new line" },
            { "挑一个皮肤", "Pick a skin" },
            { "给它起个名字", "Give it a name" },
            { "开启工作模式", "Turn on work mode" },
            { "准备好了", "All set" },
            { "开始整理", "Start tidying" },
            { "简介", "Description" },
            { "导出 zip", "Export zip" },
            { "导入并试用", "Import and try" },

            // 截图工具条
            { "已冻结当前屏幕 · 拖动框选区域，Esc 取消", "Screen frozen · Drag to select an area, Esc to cancel" },
            { "选区", "Select" },
            { "选区 (V)", "Select (V)" },
            { "矩形", "Rectangle" },
            { "矩形 (R)", "Rectangle (R)" },
            { "箭头", "Arrow" },
            { "箭头 (A)", "Arrow (A)" },
            { "文字", "Text" },
            { "文字 (T)", "Text (T)" },
            { "马赛克", "Mosaic" },
            { "马赛克 (M)", "Mosaic (M)" },
            { "序号", "Number" },
            { "序号 (N)", "Number (N)" },
            { "粗", "Thick" },
            { "粗线", "Thick line" },
            { "细", "Thin" },
            { "细线", "Thin line" },
            { "撤销", "Undo" },
            { "撤销 (Ctrl+Z)", "Undo (Ctrl+Z)" },
            { "重做", "Redo" },
            { "重做 (Ctrl+Y)", "Redo (Ctrl+Y)" },
            { "滚动", "Scroll" },
            { "滚动截图 (Ctrl+L)", "Scrolling capture (Ctrl+L)" },
            { "复制", "Copy" },
            { "复制 (Enter / Ctrl+C)", "Copy (Enter / Ctrl+C)" },
            { "保存 (Ctrl+S)", "Save (Ctrl+S)" },
            { "取消 (Esc)", "Cancel (Esc)" },

            // 气泡
            { "闹钟到啦，我先把你叫醒！", "Alarm time! Waking you up!" },
            { "截图失败", "Screenshot failed" },
            { "嘿嘿，好开心！", "Hehe, so happy!" },
            { "我先帮你收着。", "I'll keep it for you." },
            { "文件箱换到新地方啦。", "The file box has moved." },
        };

        /// <summary>带数字的句子：整句匹配，数字（和冒号后的内容）原样带进英文。</summary>
        private static readonly (Regex Pattern, string Replacement)[] Patterns =
        {
            (new Regex(@"^共 (\d+) 条未完成。$"), "$1 still to do."),
            (new Regex(@"^整理好啦，收起了 (\d+) 个文件。$"), "All tidy! Put away $1 file(s)."),
            (new Regex(@"^已经把 (\d+) 个文件放回桌面啦。$"), "Put $1 file(s) back on the desktop."),
            (new Regex(@"^已经把 (\d+) 个文件放回去了$"), "Put $1 file(s) back."),
            (new Regex(@"^你不在的时候我收拾了 (\d+) 个文件，都还在整理目录里。$"), "While you were away I tidied $1 file(s); they are in the tidy folder."),
            (new Regex(@"^接住啦，一共 (\d+) 个文件。$"), "Got them: $1 files in all."),
            (new Regex(@"^好，那我 (\d+) 分钟后再叫你一次。$"), "OK, I'll call you again in $1 min."),
            (new Regex(@"^收着 (\d+) 项，放满 7 天的会标出来。$"), "Keeping $1 item(s); ones kept for 7 days are marked."),
            (new Regex(@"^共同生活 (\d+) 天$"), "Together for $1 day(s)"),
            (new Regex(@"^相遇于 (.+)　·　好感度累计 (\d+)$"), "Met on $1  ·  Affection $2"),
            (new Regex(@"^该做啦：(.+)$"), "Time to do: $1"),
        };

        /// <summary>FormatDate 的格式：中文格式 → 英文格式。</summary>
        private static readonly Dictionary<string, string> DateFormats = new()
        {
            { "M月d日 HH:mm", "MMM d HH:mm" },
            { "yyyy年M月d日", "MMM d, yyyy" },
        };
    }
}
