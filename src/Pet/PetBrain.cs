/*
 * Runs the companion's behavior from a 4-second background timer, plus direct calls for touches,
 * feeding and outside events. Each heartbeat ticks the shared pet state and reads the system idle
 * time. It then goes through a fixed order: sleep or wake, work-mode quiet, emotion refresh,
 * sad/happy shows, level-up, walking, desktop organizing, skin behaviors, idle chat and hunger
 * reminders. Attach must run before Start so touch events and the starting level are wired, and
 * every entry point returns early while no window is attached. Scheduling compares local time
 * against next-due timestamps instead of using separate timers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using GuluPet.Core;
using GuluPet.Interop;

namespace GuluPet.Pet
{
    /// <summary>
    /// 生命中枢：让咕噜「活」起来的调度中心。
    /// 情绪（按饥饿/心情/亲密/活力派生）→ 状态机 → 形象表演；
    /// 心跳驱动散步、冒泡、睡觉、饥饿提醒；承接闹钟/久坐等事件的"反应"；
    /// 摸头/投喂这类交互也从这里分发。
    /// </summary>
    public class PetBrain
    {
        private readonly Random _rnd = new Random();
        private PetWindow _pet;
        private DispatcherTimer _heartbeat;

        private DateTime _lastInteractionLocal = DateTime.Now;
        /// <summary>
        /// These first due times only matter before Start, which replaces the walk and chat times
        /// through ScheduleNext.
        /// </summary>
        private DateTime _nextWalkLocal = DateTime.Now.AddSeconds(25);
        private DateTime _nextChatLocal = DateTime.Now.AddMinutes(3);
        private DateTime _nextHungerLocal = DateTime.Now.AddMinutes(20);
        private DateTime _nextEmotionCheck = DateTime.Now.AddSeconds(10);
        private DateTime _nextSadShow = DateTime.Now.AddMinutes(2);
        private DateTime _nextHappyShow = DateTime.Now.AddMinutes(1);
        private DateTime _lastLevelCheck = DateTime.Now;
        /// <summary>
        /// The level seen at the last heartbeat. Attach seeds it, so a level the pet already has is
        /// not celebrated at startup.
        /// </summary>
        private int _lastLevel = 1;
        private bool _sleeping;
        private int _touchBurst;               // 近期连续摸头次数，用于触发彩蛋
        /// <summary>
        /// Start of the 20-second touch window. It is reset only when a touch arrives after the
        /// window has run out.
        /// </summary>
        private DateTime _touchBurstStart = DateTime.Now;
        private bool _stopped;

        /// <summary>
        /// Feed uses the first entry as the fallback for an unknown id.
        /// </summary>
        public static readonly FoodItem[] Foods = new[]
        {
            new FoodItem { Id = "fish", Name = "小鱼干", Desc = "咸香酥脆，日常口粮", Satiety = 22, Mood = 8, Affection = 4 },
            new FoodItem { Id = "pudding", Name = "奶油布丁", Desc = "甜甜的，心情会变好", Satiety = 30, Mood = 14, Affection = 6 },
            new FoodItem { Id = "jelly", Name = "星空果冻", Desc = "闪闪发光的小点心", Satiety = 16, Mood = 18, Affection = 5 },
        };

        public bool IsSleeping { get { return _sleeping; } }

        public void Attach(PetWindow pet)
        {
            _pet = pet;
            _lastLevel = App.PetState.Current.Level;

            pet.PartTouched += OnPartTouched;
        }

        public void Start()
        {
            // Background priority keeps heartbeat work behind input and rendering on the UI
            // dispatcher.
            _heartbeat = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(4) };
            _heartbeat.Tick += (s, e) => Heartbeat();
            _heartbeat.Start();
            _stopped = false;
            ScheduleNext();
        }

        public void Stop()
        {
            // Set first, so a tick that is already queued also does nothing.
            _stopped = true;
            if (_heartbeat != null && _heartbeat.IsEnabled) _heartbeat.Stop();
        }

        private void ScheduleNext()
        {
            var now = DateTime.Now;
            // Walks fall 35–99 s out and chats 120–299 s out, since Random.Next excludes its upper
            // bound.
            _nextWalkLocal = now.AddSeconds(_rnd.Next(35, 100));
            _nextChatLocal = now.AddSeconds(_rnd.Next(120, 300));
        }

        // ===== 心跳 =====
        private void Heartbeat()
        {
            if (_stopped || _pet == null) return;

            var set = App.Settings.Current;
            var local = DateTime.Now;

            // Ticked before any check, so the emotion, level and satiety read below reflect this
            // heartbeat.
            App.PetState.Tick();
            double idle = WindowFx.IdleSeconds();

            // 1) 睡觉判定（久不操作自动眯眯）
            if (!_sleeping && idle > 240 && _pet.IsVisible && !_pet.IsBusy) EnterSleep();
            else if (_sleeping && idle < 6) WakeUp(true);

            // Sleep starts after 240 s idle and waking needs under 6 s idle, so the pet does not
            // flip between the two. While asleep, only desktop organizing (step 6) and the skin
            // behaviors (step 8), whose idle rules wait for a longer idle, still run.
            if (_sleeping) { App.MaybeAutoOrganize(idle); CheckSkinBehaviors(local, idle); return; }

            // 2) 专注/工作模式：形象安静陪伴
            if (set.WorkMode)
            {
                // Idle is forced only when something else is showing, so the idle animation is not
                // restarted every 4 seconds.
                if (_pet.CurrentState != "idle" && !_pet.IsBusy) _pet.PlayState("idle", force: true);
                return;
            }

            // 3) 情绪派生
            if (local > _nextEmotionCheck) { _nextEmotionCheck = local.AddSeconds(20); ApplyEmotion(); }

            // 心情够低 → 偶尔"委屈"，给补偿节奏
            var emo = App.PetState.Current.Emotion;
            if (!_pet.IsBusy && idle < 150)
            {
                // Shows run only if the user was active within the last 150 s. Each show pushes
                // the opposite one at least 60 s out, so a mood swing does not trigger the other
                // animation right away.
                if (emo == Emotion.Sad && local > _nextSadShow)
                {
                    _nextSadShow = local.AddSeconds(_rnd.Next(150, 360));
                    _nextHappyShow = local.AddSeconds(60);
                    _pet.PlayState("sad", force: true);
                    if (set.ShowBubbles) _pet.Say(App.Quotes.Get("hunger", set.PetName), 3800);
                }
                else if (emo == Emotion.Happy && local > _nextHappyShow)
                {
                    _nextHappyShow = local.AddSeconds(_rnd.Next(120, 300));
                    _nextSadShow = local.AddSeconds(60);
                    if (_rnd.NextDouble() < 0.6) _pet.PlayState("happy", force: true);
                }
            }

            // 4) 升级庆祝
            int lv = App.PetState.Current.Level;
            // A level drop only updates the baseline; only a rise since the last heartbeat is
            // celebrated.
            if (lv > _lastLevel)
            {
                _lastLevel = lv;
                _pet.PlayState("jump", force: true);
                _pet.Say(App.Quotes.Get("level_up", set.PetName), 4200);
            }
            else _lastLevel = lv;

            // 5) 散步
            if (!_pet.IsBusy && idle < 120 && local > _nextWalkLocal)
            {
                // The walk slot is rearmed even when the 25% skip happens, so a skipped walk waits
                // for the next slot.
                _nextWalkLocal = local.AddSeconds(_rnd.Next(45, 140));
                if (_rnd.NextDouble() < 0.75) _pet.WalkRandom(_rnd.Next(140, 420));
            }

            // 6) 桌面整理
            App.MaybeAutoOrganize(idle);

            // 7) 自动整理结果在桌面空闲时播报（避免与其它气泡冲突）
            if (idle < 20) App.FlushAutoOrganizeReport(_pet);
            // 8) 形象包自定义行为（按空闲/整点触发，含随机台词）
            CheckSkinBehaviors(local, idle);

            // 9) 随机小话
            if (!_pet.IsBusy && set.ShowBubbles && idle < 90 && local > _nextChatLocal && !App.IsDoNotDisturb)
            {
                // About 45% of due chat slots stay silent, but the next slot is still pushed out.
                _nextChatLocal = local.AddSeconds(_rnd.Next(180, 480));
                if (_rnd.NextDouble() < 0.55) _pet.Say(App.Quotes.Idle(set.PetName), 3600);
            }

            // 10) 饥饿小提醒
            if (!_pet.IsBusy && set.ShowBubbles && App.PetState.Current.Satiety < 18 && !App.IsDoNotDisturb && local > _nextHungerLocal && _rnd.NextDouble() < 0.25)
            {
                // The due time moves only when the 25% roll succeeds. While hungry and due, every
                // heartbeat rolls again, about one reminder per 16 s on average.
                _nextHungerLocal = local.AddMinutes(_rnd.Next(25, 45));
                _pet.Say(App.Quotes.Get("hunger", set.PetName), 3800);
            }
        }

        // ===== 情绪/状态 =====
        public void ApplyEmotion()
        {
            if (_pet == null) return;
            _pet.SetEmotion(App.PetState.Current.Emotion);
        }

        // ===== 睡觉 =====
        public void EnterSleep()
        {
            if (_pet == null || _sleeping) return;
            // Work mode never sleeps, which matches the heartbeat's quiet branch.
            if (App.Settings.Current.WorkMode) return;
            _sleeping = true;
            _pet.StopWalking();
            _pet.PlayState("sleep", force: true);
            if (App.Settings.Current.ShowBubbles && _rnd.NextDouble() < 0.5)
                _pet.Say(App.Quotes.Get("sleepy", App.Settings.Current.PetName), 3000);
        }

        public void WakeUp(bool animate)
        {
            if (!_sleeping) return;
            _sleeping = false;
            if (_pet == null) return;
            if (animate)
            {
                _pet.PlayState("wake", force: true);
                if (App.Settings.Current.ShowBubbles && _rnd.NextDouble() < 0.6)
                    _pet.Say(App.Quotes.Get("wake", App.Settings.Current.PetName), 3200);
            }
            else _pet.PlayState("idle", force: true);
        }

        // ===== 交互 =====
        private void OnPartTouched(string part)
        {
            if (_pet == null) return;
            var set = App.Settings.Current;
            _lastInteractionLocal = DateTime.Now;

            // A touch while asleep only wakes the pet: it grants no pat and does not count toward
            // the touch burst.
            if (_sleeping) { WakeUp(true); return; }

            // The multiplier for App.PetState.PatHead is 1.6 for head, 1.0 for tail and 1.3 for
            // any other part.
            double mFactor = part == "head" ? 1.6 : part == "tail" ? 1.0 : 1.3;
            App.PetState.PatHead(mFactor);

            // 连摸彩蛋计数
            if ((DateTime.Now - _touchBurstStart).TotalSeconds > 20) { _touchBurst = 0; _touchBurstStart = DateTime.Now; }
            _touchBurst++;

            // Example: six touches within 20 s of the first reach the threshold. On the 70% roll
            // the jump plays and the count resets; otherwise each further touch in the window
            // rolls again.
            if (_touchBurst >= 6 && _rnd.NextDouble() < 0.7)
            {
                _touchBurst = 0;
                _pet.PlayState("jump", force: true);
                _pet.Say("嘿嘿，好开心！", 3000);
            }
            else
            {
                // Keeps an alarm show on screen instead of replacing it with the happy animation.
                if (_pet.CurrentState != "alarm") _pet.PlayState("happy", force: true);
                if (set.ShowBubbles) _pet.Say(App.Quotes.Part(part, set.PetName), 3200);
            }
            Bus.RaisePetStateChanged();
        }

        public void PatHead()
        {
            if (_pet == null) return;
            if (_sleeping) { WakeUp(true); return; }
            App.PetState.PatHead(1.6);
            _pet.PlayState("happy", force: true);
            if (App.Settings.Current.ShowBubbles) _pet.Say(App.Quotes.Part("head", App.Settings.Current.PetName), 3200);
        }

        public void Feed(string foodId)
        {
            if (_pet == null) return;
            // A null or unknown id falls back to the first food.
            var food = Array.Find(Foods, f => f.Id == foodId) ?? Foods[0];
            var state = App.PetState.Current;
            _lastInteractionLocal = DateTime.Now;

            // Wakes without the wake animation, so the eat or refuse animation that follows is
            // what shows.
            if (_sleeping) WakeUp(false);

            // At satiety 96 or more the food is refused and no stats change.
            if (state.Satiety >= 96)
            {
                _pet.PlayState("sad", force: true);
                _pet.Say(App.Quotes.Get("feed_full", App.Settings.Current.PetName), 3400);
                return;
            }
            App.PetState.Feed(food.Satiety, food.Mood, food.Affection);
            _pet.PlayState("eat", force: true);
            if (App.Settings.Current.ShowBubbles) _pet.Say(food.Name + "！" + App.Quotes.Get("feed", App.Settings.Current.PetName), 3600);
        }

        // ===== 事件反应 =====
        public void PlayAlarmShow()
        {
            if (_pet == null) return;
            // Sets the flag directly instead of calling WakeUp, so no wake bubble appears.
            _sleeping = false;
            _pet.PlayState("wake", force: true);
            // A one-shot timer: 560 ms lets the wake animation start before the alarm animation
            // replaces it, and the handler stops the timer on its first tick.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(560) };
            t.Tick += (s, e) =>
            {
                t.Stop();
                if (_pet != null) _pet.PlayState("alarm", force: true);
            };
            t.Start();
        }

        public void EndAlarmShow()
        {
            if (_pet == null) return;
            _pet.PlayState("idle", force: true);
            // Brings back the emotion-driven look once the alarm ends.
            ApplyEmotion();
        }

        public void ReactSedentary()
        {
            if (_pet == null) return;
            if (_sleeping) WakeUp(true);
            _pet.PlayState("jump", force: true);
            if (App.Settings.Current.ShowBubbles) _pet.Say(App.Quotes.Get("sedentary", App.Settings.Current.PetName), 4200);
        }

        public void NotifyStash(string text)
        {
            if (_pet == null) return;
            Bus.RaiseStashChanged();
            if (!_pet.IsBusy) _pet.PlayState("happy", force: true);
            if (App.Settings.Current.ShowBubbles) _pet.Say(text, 3200);
        }

        public void ResetIdle()
        {
            _lastInteractionLocal = DateTime.Now;
            // Only the walk and chat due times are pushed back; the other schedules stay as they
            // are.
            ScheduleNext();
        }

        /// <summary>
        /// Keyed by rule instance, since BehaviorRule has no equality override, so rules from a
        /// newly loaded skin start with no cooldown.
        /// </summary>
        private readonly Dictionary<BehaviorRule, DateTime> _behaviorLast = new Dictionary<BehaviorRule, DateTime>();

        private void CheckSkinBehaviors(DateTime now, double idleSeconds)
        {
            // Errors are logged and swallowed, so the chat and hunger steps after this call in the
            // heartbeat still run.
            try
            {
                if (_pet == null || _pet.IsBusy) return;
                var set = App.Settings.Current;
                if (set.WorkMode || App.IsDoNotDisturb) return;
                var skin = _pet.CurrentSkin;
                if (skin == null || skin.Behaviors == null || skin.Behaviors.Count == 0) return;

                foreach (var rule in skin.Behaviors)
                {
                    if (!BehaviorRule.Matches(rule.When, idleSeconds, now)) continue;
                    if (_behaviorLast.TryGetValue(rule, out var last))
                    {
                        // The cooldown is the rule's interval, but never under 5 minutes, which
                        // keeps the two-minute "hourly" window from firing twice.
                        if ((now - last).TotalMinutes < Math.Max(5, rule.EveryMinutes)) continue;
                    }
                    _behaviorLast[rule] = now;
                    // A rule that fires while asleep wakes the pet, so the next heartbeat can put
                    // it back to sleep.
                    _sleeping = false;
                    _pet.PlayState(string.IsNullOrWhiteSpace(rule.State) ? "happy" : rule.State, force: true);
                    if (set.ShowBubbles && !string.IsNullOrWhiteSpace(rule.Line))
                        _pet.Say(rule.Line, 3800);
                    Log.Info("形象行为触发: " + rule.When + " -> " + rule.State);
                    // At most one rule fires per heartbeat, and list order decides which.
                    break;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("形象行为执行失败: " + ex.Message);
            }
        }
    }

    /// <summary>一条帧动画状态。</summary>
    public class AnimState
    {
        public string Name { get; set; }
        public int Fps { get; set; } = 10;
        public bool Loop { get; set; } = true;
        public string[] Frames { get; set; } = new string[0];

        /// <summary>
        /// Fps is floored at 1, so Fps 10 gives 100 ms per frame and 0 or less gives 1000 ms.
        /// </summary>
        public double FrameMs => 1000.0 / Math.Max(1, Fps);
    }

    /// <summary>形象包里的「条件触发行为」规则：按空闲/整点条件触发对应动画与可选台词。</summary>
    public class BehaviorRule
    {
        public string When { get; set; } = "idle_15m";     // idle_5m / idle_15m / idle_30m / hourly
        public string State { get; set; } = "happy";
        public string Line { get; set; } = "";
        public int EveryMinutes { get; set; } = 30;

        public static bool Matches(string when, double idleSeconds, DateTime now)
        {
            if (string.IsNullOrWhiteSpace(when)) return false;
            // Idle thresholds are in seconds of system idle: 300, 900 and 1800. "hourly" holds in
            // minutes 0 and 1 of each hour, and blank or unknown values never match.
            switch (when.Trim().ToLowerInvariant())
            {
                case "idle_5m": return idleSeconds >= 300;
                case "idle_15m": return idleSeconds >= 900;
                case "idle_30m": return idleSeconds >= 1800;
                case "hourly": return now.Minute <= 1;
            }
            return false;
        }
    }
}
