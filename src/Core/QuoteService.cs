/*
 * Picks a random spoken line for a category. The Chinese and English quote banks are read from
 * embedded resources on first use. Get chooses a bank by interface language and falls back from
 * the requested category to "idle", and from English to Chinese. It also tries to avoid repeating
 * the previous pick and fills in the pet's name. Greeting, Idle and Part only map a situation to a
 * category.
 */
using System;
using System.Collections.Generic;

namespace GuluPet.Core
{
    public class QuoteService
    {
        private readonly QuoteBank _bank = new QuoteBank();
        private readonly QuoteBank _bankEn = new QuoteBank();
        private readonly Random _rnd = new Random();
        /// <summary>
        /// Remembers the last line returned for each requested category, so an immediate repeat can
        /// be avoided.
        /// </summary>
        private readonly Dictionary<string, string> _last = new Dictionary<string, string>();
        private bool _loadedEn;
        private bool _loaded;

        public void Load()
        {
            // The flag is set before reading, so a failed or empty load is not retried during this
            // run.
            if (_loaded) return;
            _loaded = true;
            try
            {
                var txt = Pet.SkinLibrary.ReadResourceText("assets/quotes.json");
                if (string.IsNullOrEmpty(txt)) return;
                var bank = Json.LoadFromText<QuoteBank>(txt);
                // Entries are copied into the existing bank object, so the readonly field never
                // needs replacing.
                if (bank?.Lines != null) foreach (var kv in bank.Lines) _bank.Lines[kv.Key] = kv.Value;
            }
            catch (Exception ex) { Log.Error("语录库加载失败", ex); }
        }

        private void LoadEnglish()
        {
            if (_loadedEn) return;
            _loadedEn = true;
            try
            {
                var txt = Pet.SkinLibrary.ReadResourceText("assets/quotes.en.json");
                if (string.IsNullOrEmpty(txt)) return;
                var bank = Json.LoadFromText<QuoteBank>(txt);
                if (bank?.Lines != null) foreach (var kv in bank.Lines) _bankEn.Lines[kv.Key] = kv.Value;
            }
            catch (Exception ex) { Log.Warn("英文语料加载失败: " + ex.Message); }
        }

        public string Get(string category, string petName = null)
        {
            Load();
            if (string.IsNullOrEmpty(category)) category = "idle";
            // 界面语言选英文 → 优先用英文语料；没收录的类别回落到中文，保证语录从不空。
            bool en = App.Settings != null && string.Equals(App.Settings.Current.Lang, "en", StringComparison.OrdinalIgnoreCase);
            if (en) LoadEnglish();
            List<string> pool = null;
            bool hit = false;
            if (en)
            {
                // In English, the order is the requested category, then English idle. Only if both
                // are missing or empty is the Chinese bank tried, again with idle as its fallback.
                // When nothing fits, "……" is returned.
                hit = _bankEn.Lines.TryGetValue(category, out pool) && pool != null && pool.Count > 0;
                if (!hit) hit = _bankEn.Lines.TryGetValue("idle", out pool) && pool != null && pool.Count > 0;
            }
            if (!hit)
            {
                pool = null;
                if (!_bank.Lines.TryGetValue(category, out pool) || pool == null || pool.Count == 0)
                    if (!_bank.Lines.TryGetValue("idle", out pool) || pool == null || pool.Count == 0)
                        return "……";
            }

            // 同一类别连着两次不一样
            string pick = pool[_rnd.Next(pool.Count)];
            if (pool.Count > 1 && _last.TryGetValue(category, out var prev) && prev == pick)
                pick = pool[(pool.IndexOf(pick) + 1 + _rnd.Next(pool.Count - 1)) % pool.Count];
            _last[category] = pick;

            // 语料里的 {n} 换成宠物名
            pick = string.IsNullOrEmpty(petName) ? pick.Replace("{n}", I18n.PetName(null))
                : pick.Replace("{n}", I18n.PetName(petName));
            return pick;
        }

        public string Greeting(string petName)
        {
            // Local hours map to categories: 5–10 is morning, 11–13 noon, 14–17 afternoon, 18–22
            // evening, and 23–4 night.
            var h = DateTime.Now.Hour;
            string k;
            if (h >= 5 && h < 11) k = "greet_morning";
            else if (h >= 11 && h < 14) k = "greet_noon";
            else if (h >= 14 && h < 18) k = "greet_afternoon";
            else if (h >= 18 && h < 23) k = "greet_evening";
            else k = "greet_night";
            return Get(k, petName);
        }

        public string Idle(string petName) => Get("idle", petName);

        public string Part(string part, string petName)
        {
            if (part == "head") return Get("pet_head", petName);
            if (part == "tail") return Get("pet_tail", petName);
            // Any part other than head or tail, including null, uses the body lines.
            return Get("pet_body", petName);
        }
    }
}
