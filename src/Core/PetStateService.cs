/*
 * Owns the single live PetState: it loads the state, ages it with time, applies interaction
 * effects and writes it back. Load, Tick and Save run the time-based decay. Interaction methods change
 * values, then mark the state dirty, raise the pet-state event and try a throttled save.
 * Save(true) bypasses both the dirty flag and the throttle.
 */
using System;

namespace GuluPet.Core
{
    public class PetStateService
    {
        private PetState _state = new PetState();
        public PetState Current => _state;

        /// <summary>
        /// Set by any change worth persisting; a non-forced save does nothing until this is true.
        /// </summary>
        private bool _dirty;
        private DateTime _lastSave = DateTime.MinValue;

        public void Load()
        {
            _state = Json.Load<PetState>(AppPaths.PetStateFile, new PetState()) ?? new PetState();
            // A year before 2000 treats the loaded first-met date as unset and restarts the count
            // from now.
            if (_state.FirstMetUtc.Year < 2000) _state.FirstMetUtc = DateTime.UtcNow;
            _state.Satiety = Clamp(_state.Satiety, 0, 100);
            _state.Mood = Clamp(_state.Mood, 0, 100);
            // Decay runs right after loading, so time spent while the app was closed is charged at
            // once, up to the 72-hour cap.
            ApplyDecay();
        }

        /// <summary>关掉 app 时一定落盘一次，保证时间相关的数据不丢。</summary>
        public void Save(bool force = false)
        {
            var now = DateTime.UtcNow;
            if (!force && !_dirty) return;
            // 频繁的交互不要每下都写盘，压到至少 60 秒一次
            if (!force && (now - _lastSave).TotalSeconds < 60) return;
            // The decay since the last tick is charged first; then both timestamps move to the
            // save time, so the next decay counts from here.
            ApplyDecay();
            _state.LastSeenUtc = now;
            _state.LastDecayUtc = now;
            Json.Save(AppPaths.PetStateFile, _state);
            _lastSave = now;
            _dirty = false;
        }

        public void Tick()
        {
            var before = _state.Emotion;
            var beforeS = _state.Satiety;
            var beforeM = _state.Mood;
            ApplyDecay();
            // Listeners hear about decay only when it moves the pet into another emotion band, not
            // on every small drop.
            if (_state.Emotion != before) Bus.RaisePetStateChanged();
            // A change of at least 0.5 in a single tick marks the state dirty; smaller drifts
            // don't cause a save by themselves.
            if (Math.Abs(_state.Satiety - beforeS) >= 0.5 || Math.Abs(_state.Mood - beforeM) >= 0.5)
                _dirty = true;
            if (_dirty) Save();
        }

        private void ApplyDecay()
        {
            var now = DateTime.UtcNow;
            var hours = (now - _state.LastDecayUtc).TotalHours;
            if (hours <= 0) return;
            // Absence beyond three days is charged as 72 hours. For example, 10 hours away takes
            // satiety from 70 to 30. Since 30 is not below 25, mood then falls at 2 per hour, from
            // 70 to 50.
            if (hours > 72) hours = 72;
            _state.Satiety = Clamp(_state.Satiety - hours * 4.0, 0, 100);
            // 饿了心情掉得更快
            var factor = _state.Satiety < 25 ? 4.0 : 2.0;
            _state.Mood = Clamp(_state.Mood - hours * factor, 0, 100);
            _state.LastDecayUtc = now;
        }

        // ---------- 交互入口 ----------
        public void Touch()
        {
            _state.TotalTouches++;
            _state.Affection += 1;
            _state.Mood = Clamp(_state.Mood + 3, 0, 100);
            AfterInteraction();
        }

        /// <summary>摸头的独立入口：按强度累加好感。</summary>
        public void PatHead(double amount)
        {
            _state.TotalTouches++;
            _state.Affection += amount;
            _state.Mood = Clamp(_state.Mood + amount * 2.2, 0, 100);
            AfterInteraction();
        }

        public void Feed(double satiety, double mood, double affection)
        {
            _state.TotalFeeds++;
            _state.Satiety = Clamp(_state.Satiety + satiety, 0, 100);
            _state.Mood = Clamp(_state.Mood + mood, 0, 100);
            _state.Affection += affection;
            _state.LastFeedUtc = DateTime.UtcNow;
            AfterInteraction();
        }

        public void AddAffection(double amount)
        {
            // Unlike the other entry points, this floors affection at zero, so a negative amount
            // can lower it but never below 0.
            _state.Affection = Math.Max(0, _state.Affection + amount);
            AfterInteraction();
        }

        public void CountAlarmAck(bool snoozed)
        {
            _state.TotalAlarmsAcked++;
            if (snoozed) _state.TotalSnoozes++;
            // A snooze counts as an acknowledgement but earns no affection; a plain
            // acknowledgement gives 2.
            _state.Affection += snoozed ? 0 : 2;
            AfterInteraction();
        }

        public void CountStash(int files)
        {
            _state.TotalStashed += files;
            _state.Affection += 1.5;
            AfterInteraction();
        }

        public void CountOrganize(int files)
        {
            _state.TotalOrganizeRuns++;
            _state.TotalFilesOrganized += files;
            _state.LastOrganizeUtc = DateTime.UtcNow;
            _state.Affection += 3;
            AfterInteraction();
        }

        /// <summary>重置全部状态并立即落盘。</summary>
        public void ResetAll()
        {
            _state = new PetState();
            // Forced, so the fresh state is written even inside the 60-second window.
            Save(true);
            Bus.RaisePetStateChanged();
        }

        private void AfterInteraction()
        {
            // Every interaction ends here. The save still obeys the 60-second throttle, so a
            // change skipped now is written by a later Tick or a forced save.
            _dirty = true;
            Bus.RaisePetStateChanged();
            Save();
        }

        private static double Clamp(double v, double min, double max) { if (v < min) return min; if (v > max) return max; return v; }
    }
}
