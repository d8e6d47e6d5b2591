/*
 * Runs a fixed sequence of checks against the app's resources, services and file formats and turns
 * each outcome into a PASS or FAIL line in one shared report. Every check reports through Assert,
 * which bumps the static pass and fail counters and appends to the shared StringBuilder; Line
 * appends free-form diagnostic lines between them. Most checks wrap their work in try/catch so an
 * exception becomes one failed assertion and the later checks still run. Checks that touch live
 * app state, such as settings, the stash folder, the organize record, pet state, to-dos and the
 * language, save that state first and put it back in finally blocks. Because the buffer and
 * counters are static and unguarded, two overlapping calls to Run would mix their lines and
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GuluPet.Core;
using GuluPet.Pet;
using GuluPet.UI;
using GuluPet.Reminder;
using GuluPet.Chat;

namespace GuluPet
{
    /// <summary>
    /// 逐条自检资源与核心服务。
    /// 结果写到数据目录的 selftest.txt，并回显到控制台/标准输出。
    /// 退出码：全部通过 → 0，否则 1。
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Holds the whole report for the current run; every check writes to it only through Line,
        /// and Run clears it first so a second run starts from an empty report.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder();
        /// <summary>
        /// Changed only by Assert; SKIP lines go through Line and touch neither counter, so a
        /// skipped feature never affects the exit code.
        /// </summary>
        private static int _pass, _fail;

        /// <summary>
        /// Resets the shared buffer and counters, runs every check in order, then writes the
        /// finished report out and turns the failure count into the result.
        /// </summary>
        public static int Run()
        {
            // Both resets are needed because the fields are static and would otherwise carry lines
            // and counts over from an earlier run.
            Sb.Clear();
            _pass = _fail = 0;
            // The version and local timestamp in the header let reports from different runs be
            // told apart.
            Line("咕噜桌宠 自检 v" + App.VersionText + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Line(new string('-', 62));

            // Each call appends its own PASS/FAIL lines; the order only decides the order of the
            // report.
            CheckAssets();
            CheckSkins();
            CheckPersistence();
            CheckAlarms();
            CheckClassification();
            CheckOrganizerRoundtrip();
            CheckStash();
            CheckStashRelocation();
            CheckQuotes();
            CheckChat();
            CheckSkinPackImport();
            CheckCaptureTools();
            CheckDndAndHealth();
            CheckTodos();
            CheckProductivityExtras();
            CheckBackup();
            CheckAccessories();
            CheckBehaviors();
            CheckWorkshop();
            CheckI18n();
            CheckFinalExtras();

            Line(new string('-', 62));
            Line("结果：通过 " + _pass + " 项，失败 " + _fail + " 项");

            string report = Sb.ToString();
            // Written as UTF-8 without a byte-order mark; a failed write is swallowed so the
            // console echo and the return value still happen.
            try { File.WriteAllText(Path.Combine(Core.AppPaths.Root, "selftest.txt"), report, new UTF8Encoding(false)); } catch { }
            // Writing to the console is wrapped as well, so a process with no usable console still
            // returns its result.
            try { Console.Out.Write(report); Console.Out.Flush(); } catch { }
            return _fail == 0 ? 0 : 1;
        }

        // ---------- 资源 ----------
        private static void CheckAssets()
        {
            // The length floor of 100 characters separates a real quote library from an empty or
            // nearly empty resource.
            string quotes = SkinLibrary.ReadResourceText("assets/quotes.json");
            Assert("内嵌语录库存在", quotes != null && quotes.Length > 100);
            // A real icon file is expected to be well over 1000 bytes; null here means the
            // resource could not be read.
            byte[] ico = ReadResource("assets/app.ico");
            Assert("内嵌应用图标存在", ico != null && ico.Length > 1000);
        }

        private static void CheckSkins()
        {
            // Every built-in look is checked in turn; the count check needs at least three of
            // them.
            var all = SkinLibrary.All();
            Assert("内置形象数量 >= 3（当前 " + all.Count + "）", all.Count >= 3);
            foreach (var s in all)
            {
                Assert("形象 [" + s.Id + "] 名称有效", !string.IsNullOrEmpty(s.Name));
                Assert("形象 [" + s.Id + "] 状态数 >= 10（" + s.States.Count + "）", s.States.Count >= 10);
                // Per-look tallies: the total frame count, whether anything failed, and the name
                // of a failing frame; each later failure overwrites firstMissing, so it ends up
                // holding the last one found.
                int frames = 0;
                bool missing = false; string firstMissing = null;
                // Collects each decoded frame's size as a "WxH" string; exactly one entry means
                // all frames share one size, while zero entries (nothing decoded) also fails the
                // check below.
                var sizes = new HashSet<string>();
                foreach (var kv in s.States)
                {
                    var a = kv.Value;
                    // A state with a null or empty frame list is recorded as missing and its
                    // frames are skipped.
                    if (a.Frames == null || a.Frames.Length == 0) { missing = true; firstMissing = kv.Key + " 无帧"; continue; }
                    frames += a.Frames.Length;
                    foreach (var fr in a.Frames)
                    {
                        // A null bitmap from SpriteCache is treated as a frame that failed to
                        // decode; its size is not recorded.
                        var bmp = SpriteCache.Get(s, fr);
                        if (bmp == null) { missing = true; firstMissing = fr; continue; }
                        sizes.Add(bmp.PixelWidth + "x" + bmp.PixelHeight);
                    }
                }
                // The message carries the total frame count, plus the failing name when something
                // was missing.
                Assert("形象 [" + s.Id + "] 共 " + frames + " 帧全部可解码" + (missing ? "（失败：" + firstMissing + "）" : ""), !missing);
                // Lists every distinct size found, so a mismatch shows which sizes are mixed.
                Assert("形象 [" + s.Id + "] 帧尺寸一致 [" + string.Join(",", new List<string>(sizes)) + "]", sizes.Count == 1);
                // The three hit-area keys head, body and tail must all be present.
                Assert("形象 [" + s.Id + "] 命中区域完整", s.HitAreas.ContainsKey("head") && s.HitAreas.ContainsKey("body") && s.HitAreas.ContainsKey("tail"));
                // Together with the state count check, this requires the ten named states to be
                // present, though more may exist.
                Assert("形象 [" + s.Id + "] 必备状态齐全",
                    s.States.ContainsKey("idle") && s.States.ContainsKey("walk") && s.States.ContainsKey("sleep") &&
                    s.States.ContainsKey("wake") && s.States.ContainsKey("happy") && s.States.ContainsKey("eat") &&
                    s.States.ContainsKey("alarm") && s.States.ContainsKey("drag") && s.States.ContainsKey("sad") && s.States.ContainsKey("jump"));
            }
        }

        /// <summary>
        /// Loads an application resource through a pack URI into a byte array; a null stream or any
        /// exception yields null, and the exception is also noted in the report.
        /// </summary>
        private static byte[] ReadResource(string path)
        {
            try
            {
                var ri = Application.GetResourceStream(new Uri("pack://application:,,,/" + path, UriKind.Absolute));
                if (ri == null) return null;
                // Copying into a MemoryStream gives a plain array whose length the callers can
                // test.
                using var ms = new MemoryStream();
                using (ri.Stream) ri.Stream.CopyTo(ms);
                return ms.ToArray();
            }
            catch (Exception ex)
            {
                Line("    资源读取异常: " + path + " -> " + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }

        // ---------- 持久化 ----------
        private static void CheckPersistence()
        {
            // The round-trip file lives in the data root under its own name and is deleted right
            // after the check.
            string tmp = Path.Combine(Core.AppPaths.Root, "selftest-roundtrip.json");
            // Affection gets a fractional value so the round trip also shows that non-integer
            // doubles survive.
            var state = new PetState { Affection = 123.5, Satiety = 42, Mood = 66, TotalTouches = 7 };
            bool ok = Json.Save(tmp, state);
            var back = Json.Load<PetState>(tmp, new PetState());
            // The double is compared with a 0.001 tolerance instead of exact equality.
            Assert("JSON 写入/读取往返", ok && back != null && Math.Abs(back.Affection - 123.5) < 0.001 && back.TotalTouches == 7);
            try { File.Delete(tmp); } catch { }

            // Malformed text must come back as null rather than throw; the assertion fails if a
            // non-null object is returned.
            var corrupt = Json.LoadFromText<PetState>("{ this is not json ");
            Assert("损坏 JSON 不会抛异常（返回 null）", corrupt == null);
        }

        // ---------- 提醒 ----------
        private static void CheckAlarms()
        {
            var tuesday = new DateTime(2026, 12, 1, 10, 0, 0); // 2026-12-01 是周二
            // With the reference moment on a Tuesday at 10:00, days 3 and 5 are expected to give
            // the next day at 08:30, so Days uses the DayOfWeek numbering with Sunday as 0.
            var weekly = new Alarm { Kind = AlarmKind.Weekly, Enabled = true, Days = new List<int> { 3, 5 }, Hour = 8, Minute = 30 };
            // Tuesday 10:00 has no slot left that day, so the first match is Wednesday 08:30, one
            // day later.
            var next = weekly.NextOccurrence(tuesday);
            Assert("重复闹钟推算下次时刻", next.HasValue && next.Value == new DateTime(2026, 12, 2, 8, 30, 0));

            // A one-off alarm five minutes ahead must return exactly its own moment.
            var once = new Alarm { Kind = AlarmKind.Once, Enabled = true, OnceAtLocal = tuesday.AddMinutes(5) };
            Assert("单次闹钟推算下次时刻", once.NextOccurrence(tuesday) == tuesday.AddMinutes(5));
            // A one-off alarm five minutes in the past has no next occurrence and must give null.
            var onceDue = new Alarm { Kind = AlarmKind.Once, Enabled = true, OnceAtLocal = tuesday.AddMinutes(-5) };
            Assert("过期的单次闹钟不再触发", onceDue.NextOccurrence(tuesday) == null);

            // The snooze moment, 10:05 on the same day, must win over the regular Wednesday 08:00
            // slot.
            var snoozed = new Alarm { Kind = AlarmKind.Weekly, Enabled = true, Days = new List<int> { 3 }, Hour = 8, Minute = 0, SnoozeUntilLocal = tuesday.AddMinutes(5) };
            Assert("贪睡优先于常规时刻", snoozed.NextOccurrence(tuesday) == tuesday.AddMinutes(5));

            // Enabled set to false must give null whatever the days and time say.
            var disabled = new Alarm { Kind = AlarmKind.Weekly, Enabled = false, Days = new List<int> { 2 }, Hour = 9, Minute = 0 };
            Assert("停用的闹钟不参与推算", disabled.NextOccurrence(tuesday) == null);

            // Looks backward from Tuesday 10:00: the last Wednesday 08:30 was six days earlier and
            // the last Friday 08:30 four days earlier, so the Friday is expected.
            var recent = Reminder.AlarmService.MostRecentOccurrence(weekly, tuesday);
            Assert("最近一次应响时刻（周二回看应为上周五）", recent.HasValue && recent.Value == new DateTime(2026, 11, 27, 8, 30, 0));
        }

        // ---------- 桌面整理 ----------
        private static void CheckClassification()
        {
            // Maps sample names to expected categories, including an upper-case extension to show
            // matching ignores case and a name with no extension at all.
            var cases = new Dictionary<string, string>
            {
                { "合同.docx", "文档" }, { "报表.xlsx", "文档" }, { "说明书.pdf", "文档" },
                { "截图.PNG", "图片" }, { "photo.jpg", "图片" },
                { "备份.zip", "压缩包" }, { "镜像.7z", "压缩包" },
                { "setup.exe", "安装包" }, { "patch.msi", "安装包" },
                { "unknown.xyz", "其他" }, { "noext", "其他" }
            };
            // Every mismatch is written to the report before the single assertion, so one run
            // lists all wrong mappings rather than just the first.
            bool allOk = true;
            foreach (var kv in cases)
            {
                string got = Files.OrganizerService.Classify(kv.Key);
                if (got != kv.Value) { allOk = false; Line("    分类不符: " + kv.Key + " -> " + got + "（期望 " + kv.Value + "）"); }
            }
            Assert("桌面整理分类规则（" + cases.Count + " 个样例）", allOk);
        }

        /// <summary>
        /// Runs plan, execute and undo against throwaway folders. The tidy root and exclude list
        /// are overridden, and the organize record and pet state files are saved as raw bytes so
        /// they can be put back exactly afterwards.
        /// </summary>
        private static void CheckOrganizerRoundtrip()
        {
            string src = Path.Combine(Path.GetTempPath(), "gulupet-org-" + Guid.NewGuid().ToString("N"));
            string dstRoot = Path.Combine(Path.GetTempPath(), "gulupet-tidy-" + Guid.NewGuid().ToString("N"));
            string origTidy = App.Settings.Current.TidyRoot;
            var origExclude = App.Settings.Current.ExcludeExtensions;
            string recFile = AppPaths.OrganizeFile;
            // A null backup means the file did not exist, which tells the finally block to delete
            // it rather than rewrite it.
            byte[] recBackup = null;
            string petStateFile = AppPaths.PetStateFile;
            byte[] petStateBackup = null;

            try
            {
                if (File.Exists(recFile)) recBackup = File.ReadAllBytes(recFile);
                if (File.Exists(petStateFile)) petStateBackup = File.ReadAllBytes(petStateFile);
                // Replacing the exclude list makes .lnk excluded whatever the user's settings
                // hold.
                App.Settings.Current.ExcludeExtensions = new List<string> { ".lnk", ".url", ".ini" };
                Directory.CreateDirectory(src);
                // Four files: three with extensions that map to categories and one shortcut that
                // the exclude list must skip.
                File.WriteAllText(Path.Combine(src, "季度汇报.docx"), "x");
                File.WriteAllText(Path.Combine(src, "截图.png"), "x");
                File.WriteAllText(Path.Combine(src, "备份.zip"), "x");
                File.WriteAllText(Path.Combine(src, "快捷方式.lnk"), "x");

                // The tidy root is redirected before BuildPlan so every planned destination lands
                // inside the temporary folder.
                App.Settings.Current.TidyRoot = dstRoot;
                var plan = App.Organizer.BuildPlan(src);
                // The message shows the real moves/skipped counts so a failure reports what the
                // plan contained.
                Assert("整理计划：3 个可归类 + 1 个被排除（实际 " + plan.Moves.Count + "/" + plan.Skipped + "）", plan.Moves.Count == 3 && plan.Skipped == 1);
                var batch = App.Organizer.Execute(plan);
                // Each file must land in a subfolder of the tidy root named after its category.
                bool moved = batch != null && batch.Moves.Count == 3
                    && File.Exists(Path.Combine(dstRoot, "文档", "季度汇报.docx"))
                    && File.Exists(Path.Combine(dstRoot, "图片", "截图.png"))
                    && File.Exists(Path.Combine(dstRoot, "压缩包", "备份.zip"));
                Assert("整理执行：按类型归档到子目录", moved);
                // The source must keep exactly one file, the excluded shortcut.
                Assert("整理执行：排除项留在原处", File.Exists(Path.Combine(src, "快捷方式.lnk")) && Directory.GetFiles(src).Length == 1);

                // UndoLast returns the number of files it moved back; all three are expected, and
                // one of them is checked back in the source and gone from its category folder.
                int undone = App.Organizer.UndoLast();
                Assert("撤销整理：文件全部回到原处", undone == 3
                    && File.Exists(Path.Combine(src, "季度汇报.docx"))
                    && !File.Exists(Path.Combine(dstRoot, "文档", "季度汇报.docx")));
            }
            catch (Exception ex)
            {
                Assert("桌面整理往返测试", false);
                Line("    异常: " + ex.Message);
            }
            finally
            {
                // Settings are put back first and outside any try, so they are restored even if
                // the file restore below throws.
                App.Settings.Current.TidyRoot = origTidy;
                App.Settings.Current.ExcludeExtensions = origExclude;
                try
                {
                    // After the record file is rewritten or removed, Organizer.Load reloads it so
                    // the in-memory record matches the disk again; PetState.Load does the same for
                    // the pet state file.
                    if (recBackup != null) File.WriteAllBytes(recFile, recBackup);
                    else if (File.Exists(recFile)) File.Delete(recFile);
                    App.Organizer.Load();
                    if (petStateBackup != null) File.WriteAllBytes(petStateFile, petStateBackup);
                    else if (File.Exists(petStateFile)) File.Delete(petStateFile);
                    App.PetState.Load();
                }
                catch { }
                // Both temporary trees are removed recursively; failures are ignored.
                try { if (Directory.Exists(src)) Directory.Delete(src, true); } catch { }
                try { if (Directory.Exists(dstRoot)) Directory.Delete(dstRoot, true); } catch { }
            }
        }

        // ---------- 文件箱 ----------
        private static void CheckStash()
        {
            // A uniquely named temporary text file, so an existing file is never touched.
            string tmp = Path.Combine(Path.GetTempPath(), "gulupet-selftest-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                File.WriteAllText(tmp, "hello gulu");
                string msg;
                // The file is expected to be moved into the stash, so the source path must no
                // longer exist.
                int n = App.Stash.AddFiles(new[] { tmp }, out msg);
                Assert("拖入暂存（文件被移动到暂存目录）", n == 1 && !File.Exists(tmp));

                // Entries is copied to a list and its first entry is taken as the file just added.
                var entries = new List<StashEntry>(App.Stash.Entries);
                var e = entries.Count > 0 ? entries[0] : null;
                Assert("暂存索引条目有效", e != null && !string.IsNullOrEmpty(e.OriginalPath));
                if (e != null)
                {
                    // Restore must put the file back at the path it came from.
                    bool back = App.Stash.Restore(e, out _);
                    Assert("取回原路径", back && File.Exists(tmp));
                }
            }
            catch (Exception ex)
            {
                Assert("暂存箱流程", false);
                Line("    异常: " + ex.Message);
            }
            finally
            {
                // Removes the test file whether it was restored or left in place.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        // ---------- 句库 ----------
        private static void CheckQuotes()
        {
            // Asks for one line per scene with the same pet name; an empty result or a lone
            // ellipsis counts as a missing category.
            var q = App.Quotes;
            string[] scenes = { "idle", "greet_morning", "pet_head", "pet_body", "pet_tail", "feed", "alarm", "sedentary", "organize_done", "stash_in", "level_up", "work_mode" };
            bool allOk = true;
            foreach (var sc in scenes)
            {
                string line = q.Get(sc, "咕噜");
                if (string.IsNullOrEmpty(line) || line == "……") { allOk = false; Line("    缺台词分类: " + sc); }
            }
            Assert("语录库覆盖 " + scenes.Length + " 个场景", allOk);
            // Only checks that a greeting comes back; which time-based variant is chosen is not
            // checked.
            Assert("问候会按时间选择", !string.IsNullOrEmpty(q.Greeting("咕噜")));
        }

        // ---------- 闭环（文件箱换目录） ----------
        private static void CheckStashRelocation()
        {
            // The new stash folder is a unique temp path; the current override may be null, which
            // the finally block passes back as an empty string.
            string target = Path.Combine(Path.GetTempPath(), "gulupet-stashmove-" + Guid.NewGuid().ToString("N"));
            string oldDir = AppPaths.StashDirOverride;
            try
            {
                string src = Path.Combine(Path.GetTempPath(), "gulupet-mv-" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(src, "x");
                string msg;
                // A file is added first so that there is something for the folder change to move.
                int n = App.Stash.AddFiles(new[] { src }, out msg);
                string err = null;
                // Because of the short-circuit, the folder is only changed when adding the file
                // worked; err is reported in the message on success.
                bool changed = n == 1 && App.ChangeStashDir(target, out err);
                var entries = new List<StashEntry>(App.Stash.Entries);
                // Migration is judged by the first entry's stored file now existing inside the new
                // folder.
                bool landed = entries.Count > 0 && !string.IsNullOrEmpty(entries[0].StoredName)
                    && File.Exists(Path.Combine(target, entries[0].StoredName));
                Assert("文件箱目录可切换并迁移已有文件（" + (changed ? err : "切换失败") + "）", changed && landed);
            }
            catch (Exception ex)
            {
                Assert("文件箱目录迁移", false);
                Line("    异常: " + ex.Message);
            }
            finally
            {
                // Switches the stash back before the cleanup below, so the test entries are
                // deleted from the restored location.
                try { string e; App.ChangeStashDir(oldDir ?? "", out e); } catch { }
                try
                {
                    // Iterates over a copy because Delete changes the collection; only entries
                    // whose display name starts with the test prefix are removed.
                    foreach (var en in new List<StashEntry>(App.Stash.Entries))
                        if (en.DisplayName != null && en.DisplayName.StartsWith("gulupet-mv-", StringComparison.OrdinalIgnoreCase))
                            App.Stash.Delete(en, false);
                }
                catch { }
                try { if (Directory.Exists(target)) Directory.Delete(target, true); } catch { }
            }
        }

        // ---------- 聊天 ----------
        private static void CheckChat()
        {
            // These checks use a fresh SkillEngine and look only at length and content of each
            // reply, not its exact wording.
            var engine = new SkillEngine();
            Assert("技能回复：打招呼", engine.Reply("你好").Length > 0);
            // A time answer is recognised by containing a colon, as in a clock time.
            Assert("技能回复：问时间带冒号", engine.Reply("现在几点了").Contains(":"));
            Assert("技能回复：问闹钟不空", engine.Reply("我的闹钟呢").Length > 0);
            Assert("技能回复：问番茄钟不空", engine.Reply("番茄钟在跑吗").Length > 0);
            Assert("技能回复：问文件箱不空", engine.Reply("文件箱里有啥").Length > 0);
            // A question with no matching skill must still get a non-empty fallback reply.
            Assert("技能回复：未知问题有兜底", engine.Reply("请帮我证明黎曼猜想").Length > 0);
            // Each Reply call is made again here, so the length limit is checked on fresh replies
            // rather than those asserted above.
            Assert("技能回复都不超过 30 字",
                engine.Reply("你好").Length <= 30 && engine.Reply("现在几点了").Length <= 30 &&
                engine.Reply("我的闹钟呢").Length <= 30 && engine.Reply("请帮我证明黎曼猜想").Length <= 30);

            // A long sentence must be cut to at most 34 characters for the speech bubble.
            string shortText = ChatService.MakeShort("这是一段为了测试气泡截断而特意写得很长很长的回复内容，它应该被裁剪到气泡能放下的长度为止。");
            Assert("气泡精简版不超过 34 字（实际 " + shortText.Length + "）", shortText.Length <= 34);

            // A bare host gains the https scheme and the full chat path, a base ending in /v1
            // gains only the missing part, and a complete endpoint must come back unchanged.
            Assert("接口地址补全：裸域名", OpenAiChatClient.NormalizeEndpoint("api.example.com") == "https://api.example.com/v1/chat/completions");
            Assert("接口地址补全：带 /v1", OpenAiChatClient.NormalizeEndpoint("https://api.openai.com/v1") == "https://api.openai.com/v1/chat/completions");
            Assert("接口地址补全：完整端点不改写", OpenAiChatClient.NormalizeEndpoint("https://x.ai/v1/chat/completions") == "https://x.ai/v1/chat/completions");

            // The protected form must differ from the plain text and must turn back into it
            // exactly.
            string protectedKey = SecretStore.Protect("sk-test-123");
            Assert("API Key 加密存储可还原", SecretStore.Unprotect(protectedKey) == "sk-test-123" && protectedKey != "sk-test-123");
        }

        /// <summary>
        /// Builds a minimal look pack from a built-in frame and a hand-written skin.json, imports
        /// it, then builds a second pack holding an executable and expects that import to be
        /// refused; the finally block removes whatever was installed.
        /// </summary>
        private static void CheckSkinPackImport()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gulupet-pack-" + Guid.NewGuid().ToString("N"));
            // The zip paths sit beside the working folder, not inside it, so zipping the folder
            // never picks up a zip.
            string zipGood = dir + "-good.zip";
            string zipBad = dir + "-bad.zip";
            // Remembered so the finally block can uninstall the imported look even after a later
            // failure.
            string importedId = null;
            try
            {
                Directory.CreateDirectory(dir);
                // Real PNG bytes are taken from a built-in frame so the imported pack decodes like
                // a real one.
                var png1 = ReadResourceBytes("assets/skins/cat/idle_00.png");
                Assert("形象包测试素材可读", png1 != null && png1.Length > 1000);
                // The empty-array fallback keeps the write from throwing; the decode check later
                // would then fail.
                File.WriteAllBytes(Path.Combine(dir, "idle_00.png"), png1 ?? new byte[0]);
                File.WriteAllBytes(Path.Combine(dir, "idle_01.png"), png1 ?? new byte[0]);
                // The manifest declares only an idle state with the two copied frames; hit areas
                // are fractions of the canvas.
                File.WriteAllText(Path.Combine(dir, "skin.json"),
                    "{\r\n  \"id\": \"selftestpack\",\r\n  \"name\": \"自检形象\",\r\n  \"description\": \"自检用的一次性形象包\",\r\n"
                    + "  \"canvas\": { \"width\": 512, \"height\": 512 },\r\n  \"display\": { \"width\": 208, \"height\": 208 },\r\n"
                    + "  \"anchor\": { \"x\": 256, \"y\": 460 },\r\n"
                    + "  \"hitAreas\": {\r\n"
                    + "    \"head\": { \"x\": 0.22, \"y\": 0.10, \"w\": 0.56, \"h\": 0.36 },\r\n"
                    + "    \"body\": { \"x\": 0.20, \"y\": 0.44, \"w\": 0.60, \"h\": 0.40 },\r\n"
                    + "    \"tail\": { \"x\": 0.62, \"y\": 0.52, \"w\": 0.36, \"h\": 0.34 }\r\n  },\r\n"
                    + "  \"states\": {\r\n"
                    + "    \"idle\": { \"fps\": 8, \"loop\": true, \"frames\": [\"idle_00.png\", \"idle_01.png\"] }\r\n  }\r\n}",
                    new UTF8Encoding(false));
                // ZipFile.CreateFromDirectory throws if the target file already exists, so any
                // leftover is removed first.
                if (File.Exists(zipGood)) File.Delete(zipGood);
                // The good zip is made before the bad subfolder exists, so it does not contain the
                // executable.
                System.IO.Compression.ZipFile.CreateFromDirectory(dir, zipGood);

                // The result carries Ok, a Message shown in the report, and the installed Skin.
                var r = Pet.SkinPacks.Import(zipGood);
                Assert("形象包导入成功（" + r.Message + "）", r.Ok && r.Skin != null);
                if (r.Ok && r.Skin != null)
                {
                    importedId = r.Skin.Id;
                    // The look must be findable by id in the library and its frame must decode
                    // from the installed copy.
                    Assert("导入后出现在形象列表并可解码", SkinLibrary.Get(importedId) != null && SpriteCache.Get(r.Skin, "idle_00.png") != null);
                }

                // The bad pack reuses the same manifest, so the executable is the only thing that
                // can make it fail.
                string dir2 = Path.Combine(dir, "bad");
                Directory.CreateDirectory(dir2);
                File.Copy(Path.Combine(dir, "skin.json"), Path.Combine(dir2, "skin.json"), true);
                foreach (var f in new[] { "idle_00.png", "idle_01.png" }) File.Copy(Path.Combine(dir, f), Path.Combine(dir2, f), true);
                // A two-byte file with an .exe extension is enough to test the refusal.
                File.WriteAllBytes(Path.Combine(dir2, "evil.exe"), new byte[] { 0x4D, 0x5A });
                if (File.Exists(zipBad)) File.Delete(zipBad);
                System.IO.Compression.ZipFile.CreateFromDirectory(dir2, zipBad);
                var bad = Pet.SkinPacks.Import(zipBad);
                Assert("形象包拒绝包含可执行文件（" + bad.Message + "）", !bad.Ok);
            }
            catch (Exception ex)
            {
                Assert("形象包导入流程", false);
                Line("    异常: " + ex.Message);
            }
            finally
            {
                // Only an external look with that id is removed, so a built-in look is never
                // passed to Remove.
                try { if (importedId != null) { var sk = SkinLibrary.Get(importedId); if (sk != null && sk.IsExternal) { string e; Pet.SkinPacks.Remove(sk, out e); } } } catch { }
                try { if (File.Exists(zipGood)) File.Delete(zipGood); } catch { }
                try { if (File.Exists(zipBad)) File.Delete(zipBad); } catch { }
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// Same loading as ReadResource, but any exception just returns null without a report line.
        /// </summary>
        private static byte[] ReadResourceBytes(string path)
        {
            try
            {
                var ri = Application.GetResourceStream(new Uri("pack://application:,,,/" + path, UriKind.Absolute));
                if (ri == null) return null;
                using var ms = new MemoryStream();
                using (ri.Stream) ri.Stream.CopyTo(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        // ---------- 截图/快捷输入 ----------
        private static void CheckCaptureTools()
        {
            // 1) GIF 编码器
            try
            {
                // Each capture feature has its own try so one exception does not hide the results
                // of the others.
                bool gifOk = Capture.GifEncoder.SelfCheck(out string d1);
                Assert("GIF 编码器可用（" + d1 + "）", gifOk);
            }
            catch (Exception ex) { Assert("GIF 编码器可用", false); Line("    异常: " + ex.Message); }

            // 2) 长图拼接
            try
            {
                bool stitchOk = Capture.ScrollStitcher.SelfCheck(out string d2);
                Assert("滚动长图拼接可用（" + d2 + "）", stitchOk);
            }
            catch (Exception ex) { Assert("滚动长图拼接可用", false); Line("    异常: " + ex.Message); }

            // 3) 抓屏接口（16×12 小区域）
            try
            {
                // A 16×12 region at the screen origin in BGRA format must give 4 bytes per pixel,
                // 768 bytes in all.
                byte[] px = Capture.ScreenCapture.CaptureBgra(0, 0, 16, 12);
                Assert("抓屏接口可返回像素", px != null && px.Length == 16 * 12 * 4);
            }
            catch (Exception ex) { Assert("抓屏接口可返回像素", false); Line("    异常: " + ex.Message); }

            // 4) 快捷键解析
            try
            {
                uint mod, key; string err;
                // The parsed key must equal the virtual-key code WPF's KeyInterop gives for G.
                bool parsed = Interop.HotKeyManager.TryParse("Ctrl+Alt+G", out mod, out key, out err);
                bool combo = parsed && key == (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(System.Windows.Input.Key.G);
                // A lone function key must parse with no modifiers, so mod must be 0.
                bool single = Interop.HotKeyManager.TryParse("F1", out mod, out key, out err) && mod == 0;
                // An unknown key name must make TryParse return false.
                bool bad = !Interop.HotKeyManager.TryParse("Ctrl+NoSuchKey", out mod, out key, out err);
                Assert("快捷键解析：组合键/单键/非法键", combo && single && bad);
            }
            catch (Exception ex) { Assert("快捷键解析", false); Line("    异常: " + ex.Message); }
        }

        // ---------- 勿扰 / 喝水 ----------
        private static void CheckDndAndHealth()
        {
            // The parser must accept an unpadded hour and minute, refuse hour 25, and accept a
            // full-width colon.
            TimeSpan t;
            Assert("时间解析：8:5 → 08:05", AppSettings.TryParseTime("8:5", out t) && t.Hours == 8 && t.Minutes == 5);
            Assert("时间解析：25:00 非法", !AppSettings.TryParseTime("25:00", out t));
            Assert("时间解析：全角冒号", AppSettings.TryParseTime("22：30", out t) && t.Hours == 22 && t.Minutes == 30);

            // For a window from 22:30 to 08:00, 23:00 and 07:00 fall inside and noon falls
            // outside.
            var dnd = new AppSettings { DndEnabled = true, DndStart = "22:30", DndEnd = "08:00" };
            bool atNight = dnd.IsDndNow(new DateTime(2026, 12, 2, 23, 0, 0));
            bool beforeWake = dnd.IsDndNow(new DateTime(2026, 12, 2, 7, 0, 0));
            bool daytime = dnd.IsDndNow(new DateTime(2026, 12, 2, 12, 0, 0));
            Assert("勿扰时段：跨零点正确（23:00✓ 07:00✓ 12:00✗）", atNight && beforeWake && !daytime);
            // For a same-day window from 09:00 to 18:00, 10:00 is inside and 19:00 is outside.
            var day = new AppSettings { DndEnabled = true, DndStart = "09:00", DndEnd = "18:00" };
            Assert("勿扰时段：普通区间", day.IsDndNow(new DateTime(2026, 12, 2, 10, 0, 0)) && !day.IsDndNow(new DateTime(2026, 12, 2, 19, 0, 0)));
            // With the feature off the answer must be false at any moment, so using the current
            // time keeps the test stable.
            Assert("勿扰时段：关闭时不生效", !new AppSettings { DndEnabled = false }.IsDndNow(DateTime.Now));
        }

        /// <summary>
        /// Works on the real to-do file: its text is saved, it is replaced by an empty list, and
        /// the finally block puts the saved text back or deletes the file if there was none.
        /// </summary>
        private static void CheckTodos()
        {
            string backup = null;
            bool hadFile = File.Exists(AppPaths.TodoFile);
            try
            {
                if (hadFile) backup = File.ReadAllText(AppPaths.TodoFile);
                // Seeding an empty item list gives Load a known empty start.
                File.WriteAllText(AppPaths.TodoFile, "{\"items\":[]}", new UTF8Encoding(false));
                var svc = new Todos.TodoService();
                svc.Load();
                int fired = 0;
                // Counts Due events so the two CheckDue calls can be told apart.
                svc.Due += _ => fired++;

                // The first item has no due time; the second is due one second ago, so it is
                // already overdue.
                var a = svc.Add("写周报");
                var b = svc.Add("到点的事", DateTime.Now.AddSeconds(-1));
                // The newest item must come first, so index 0 must hold the second item.
                Assert("待办：新增两条且新的在前", svc.Items.Count == 2 && svc.Items[0].Id == b.Id);

                // Toggle flips the done flag of the item with that id.
                svc.Toggle(a.Id);
                bool done = false;
                foreach (var it in svc.Items) if (it.Id == a.Id && it.Done) done = true;
                Assert("待办：勾选完成", done);

                // The overdue item must raise Due once; the second CheckDue must not raise it
                // again.
                svc.CheckDue();
                Assert("待办：到点触发一次", fired == 1);
                svc.CheckDue();
                Assert("待办：不重复提醒", fired == 1);

                // Removing the overdue item leaves only the first one.
                svc.Remove(b.Id);
                Assert("待办：删除", svc.Items.Count == 1);
                // Reads the file straight from disk, so the remaining item must already have been
                // saved without an explicit save call.
                Assert("待办：持久化到文件", File.ReadAllText(AppPaths.TodoFile).Contains("写周报"));
            }
            catch (Exception ex) { Assert("待办流程", false); Line("    异常: " + ex.Message); }
            finally
            {
                try { if (backup != null) File.WriteAllText(AppPaths.TodoFile, backup, new UTF8Encoding(false)); else if (File.Exists(AppPaths.TodoFile)) File.Delete(AppPaths.TodoFile); } catch { }
            }
        }

        private static void CheckProductivityExtras()
        {
            // 1) ICS 解析：单次 / 周重复
            try
            {
                // Two events with CRLF line endings: a one-off and a weekly event with an RRULE
                // for Monday, Wednesday and Friday.
                const string ics =
                    "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nSUMMARY:项目评审\r\nDTSTART:20261220T140000\r\nEND:VEVENT\r\n" +
                    "BEGIN:VEVENT\r\nSUMMARY:每周站会\r\nDTSTART:20261221T093000\r\nRRULE:FREQ=WEEKLY;BYDAY=MO,WE,FR\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
                var events = Calendar.IcsImporter.Parse(ics);
                Assert("ICS：解析出两条日程", events.Count == 2);
                int skipped;
                // The skipped count is output only; the assertions check the alarms that were
                // produced.
                var alarms = Calendar.IcsImporter.ToAlarms(events, out skipped);
                // The one-off event must become a Once alarm at its own 14:00 start.
                Assert("ICS：单次日程转成一次性闹钟", alarms.Count == 2 && alarms[0].Kind == AlarmKind.Once && alarms[0].OnceAtLocal.Hour == 14 && alarms[0].OnceAtLocal.Minute == 0);
                // BYDAY MO, WE, FR must map to days 1, 3 and 5, the same Sunday-as-0 numbering the
                // alarm check relies on.
                Assert("ICS：周重复转成周一三五 09:30", alarms[1].Kind == AlarmKind.Weekly && alarms[1].Hour == 9 && alarms[1].Minute == 30 && alarms[1].Days.Count == 3 && alarms[1].Days.Contains(1) && alarms[1].Days.Contains(3) && alarms[1].Days.Contains(5));
            }
            catch (Exception ex) { Assert("ICS 解析", false); Line("    异常: " + ex.Message); }

            // 2) 节日彩蛋
            Assert("节日彩蛋：圣诞当天有台词", Culture.Festival.TodayLine(new DateTime(2026, 12, 25), "咕噜") != null);
            // An ordinary day must give null, not a filler line.
            Assert("节日彩蛋：平常日子不硬凑", Culture.Festival.TodayLine(new DateTime(2026, 11, 15), "咕噜") == null);

            // 3) 语音朗读：文本清洗
            Assert("语音清洗：去掉括号说明与省略号", Speech.Voice.CleanForSpeech("好呀（蹭蹭）……马上来") == "好呀，马上来");

            // 4) 白噪音：WAV 头
            try
            {
                // Builds a complete WAV file in memory; the canonical header is 44 bytes, with the
                // data length stored at offset 40.
                byte[] wav = Audio.WhiteNoiseService.BuildRainWav(0.3);
                // Checks the fixed marker bytes at offsets 0 to 3 and 8 to 11 of the header.
                bool hasRiff = wav.Length > 44 && wav[0] == 82 && wav[1] == 73 && wav[2] == 70 && wav[3] == 70
                    && wav[8] == 87 && wav[9] == 65 && wav[10] == 86 && wav[11] == 69;
                // The stored data length must equal the file size minus the 44-byte header, and
                // over 300000 bytes rules out a nearly empty buffer.
                int dataLen = BitConverter.ToInt32(wav, 40);
                Assert("白噪音：WAV 头与数据长度正确", hasRiff && dataLen == wav.Length - 44 && dataLen > 300000);
            }
            catch (Exception ex) { Assert("白噪音 WAV 生成", false); Line("    异常: " + ex.Message); }

            // 5) 剪贴板条目预览
            try
            {
                // A 300-character text must give a preview of at most 92 characters ending with an
                // ellipsis.
                var item = new ClipboardHistory.ClipItem { Text = new string('x', 300) };
                Assert("剪贴板：长文本预览会被截断", item.Preview.Length <= 92 && item.Preview.EndsWith("…"));
            }
            catch (Exception ex) { Assert("剪贴板条目", false); Line("    异常: " + ex.Message); }

            // 6) 语音引擎（无语音组件的机器跳过）
            try
            {
                // Speech is only asserted when available; otherwise, and on any exception, a SKIP
                // line is written that counts as neither pass nor fail.
                if (Speech.Voice.Available)
                {
                    Assert("语音引擎可用（系统 SAPI）", true);
                }
                else Line("  [SKIP] 系统未安装语音组件，语音朗读不可用（功能本身可关闭）");
            }
            catch (Exception ex) { Line("  [SKIP] 语音检测异常: " + ex.Message); }
        }

        /// <summary>
        /// Exports a temporary data folder holding two small JSON files in plain and
        /// password-protected form, then imports each into fresh folders and checks the contents; a
        /// wrong password and a non-backup file must both be refused.
        /// </summary>
        private static void CheckBackup()
        {
            string root = Path.Combine(Path.GetTempPath(), "gulu-bak-root-" + Guid.NewGuid().ToString("N"));
            string bak = Path.Combine(Path.GetTempPath(), "gulu-bak-" + Guid.NewGuid().ToString("N") + ".gpbak");
            // The encrypted backup's path is derived from the plain one so the finally block can
            // find both.
            string enc = bak + ".enc";
            try
            {
                Directory.CreateDirectory(root);
                File.WriteAllText(Path.Combine(root, "settings.json"), "{\"petName\":\"测试猫\"}");
                File.WriteAllText(Path.Combine(root, "petstate.json"), "{\"affection\":123}");

                // A null password gives an unencrypted export, which IsEncryptedFile must report
                // as not encrypted.
                var r1 = Data.BackupService.Export(bak, null, false, root);
                Assert("备份导出（未加密）", r1.Ok && File.Exists(bak) && !Data.BackupService.IsEncryptedFile(bak));

                var r2 = Data.BackupService.Export(enc, "pw123", false, root);
                Assert("备份导出（加密）", r2.Ok && Data.BackupService.IsEncryptedFile(enc));

                // A wrong password must fail the import.
                var bad = Data.BackupService.Import(enc, "wrong", root, false);
                Assert("错误口令不能导入", !bad.Ok);

                // Each successful import goes into its own new folder so its files can be checked
                // on their own.
                string restore = root + "-r1"; Directory.CreateDirectory(restore);
                var r3 = Data.BackupService.Import(enc, "pw123", restore, false);
                Assert("加密备份可恢复且内容一致", r3.Ok && File.ReadAllText(Path.Combine(restore, "settings.json")).Contains("测试猫"));

                string restore2 = root + "-r2"; Directory.CreateDirectory(restore2);
                // The plain backup is imported with an empty password.
                var r4 = Data.BackupService.Import(bak, "", restore2, false);
                Assert("未加密备份可恢复", r4.Ok && File.Exists(Path.Combine(restore2, "petstate.json")));

                // A text file with the backup extension must be refused.
                string junk = Path.Combine(Path.GetTempPath(), "gulu-junk-" + Guid.NewGuid().ToString("N") + ".gpbak");
                File.WriteAllText(junk, "this is not a backup");
                var r5 = Data.BackupService.Import(junk, "", root, false);
                Assert("损坏文件被拒绝", !r5.Ok);
                try { File.Delete(junk); } catch { }
            }
            catch (Exception ex) { Assert("备份迁移流程", false); Line("    异常: " + ex.Message); }
            finally
            {
                // The root, both restore folders and both backups are removed one by one so one
                // failure does not stop the rest.
                try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
                try { if (Directory.Exists(root + "-r1")) Directory.Delete(root + "-r1", true); } catch { }
                try { if (Directory.Exists(root + "-r2")) Directory.Delete(root + "-r2", true); } catch { }
                try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                try { if (File.Exists(enc)) File.Delete(enc); } catch { }
            }
        }

        /// <summary>
        /// Parses an inline skin.json carrying one accessory, then checks that every built-in look
        /// has accessories.
        /// </summary>
        private static void CheckAccessories()
        {
            try
            {
                // 能解析（兼容 skin.json 里的写法：x/y/scale/rotation/image）
                var sk = Skin.LoadFromJson(
                    "{\"id\":\"t\",\"name\":\"测试\",\"canvas\":{\"width\":512,\"height\":512},"
                    + "\"states\":{\"idle\":{\"fps\":8,\"loop\":true,\"frames\":[\"idle_00.png\"]}},"
                    + "\"accessories\":[{\"id\":\"badge\",\"name\":\"徽章\",\"image\":\"acc_badge.png\",\"x\":0.0,\"y\":0.0,\"scale\":1.0,\"rotation\":0}]}", null);
                Assert("配饰：能从 skin.json 解析", sk != null && sk.Accessories.Count == 1 && sk.Accessories[0].Id == "badge" && sk.Accessories[0].Name == "徽章");
                // An id that is not declared must give null.
                Assert("配饰：按 id 能取到", sk.GetAccessory("badge") != null && sk.GetAccessory("nope") == null);

                // 内置形象三份都带了配饰
                int withAcc = 0;
                // Expects exactly three built-ins with accessories, so a fourth built-in with
                // accessories would also fail this check.
                foreach (Skin b in SkinLibrary.Builtins)
                    if (b.Accessories != null && b.Accessories.Count > 0) withAcc++;
                Assert("配饰：内置形象都带了一件（" + withAcc + "/3）", withAcc == 3);
            }
            catch (Exception ex) { Assert("配饰解析", false); Line("    异常: " + ex.Message); }
        }

        /// <summary>
        /// Parses an inline skin.json with one behavior rule, then tests BehaviorRule.Matches with
        /// its idle seconds and clock arguments.
        /// </summary>
        private static void CheckBehaviors()
        {
            try
            {
                // 解析：整点问候
                var sk = Skin.LoadFromJson(
                    "{\"id\":\"t\",\"name\":\"测试\",\"canvas\":{\"width\":512,\"height\":512},"
                    + "\"states\":{\"idle\":{\"fps\":8,\"loop\":true,\"frames\":[\"idle_00.png\"]}},"
                    + "\"behaviors\":[{\"when\":\"hourly\",\"state\":\"happy\",\"line\":\"整点啦\",\"everyMinutes\":45}]}", null);
                Assert("行为包：从 skin.json 解析", sk != null && sk.Behaviors.Count == 1 && sk.Behaviors[0].When == "hourly" && sk.Behaviors[0].EveryMinutes == 45);

                // 条件系统：整点触发
                DateTime onTheHour = new DateTime(2026, 12, 2, 10, 0, 30);
                // 10:00:30 counts as the top of the hour, while 10:20 does not.
                Assert("行为包：hourly 在整点触发", BehaviorRule.Matches("hourly", 0, onTheHour));
                Assert("行为包：hourly 非整点不触发", !BehaviorRule.Matches("hourly", 0, new DateTime(2026, 12, 2, 10, 20, 0)));

                // 条件系统：idle_15m
                Assert("行为包：idle_15m 需满 15 分钟", BehaviorRule.Matches("idle_15m", 15 * 60 + 1, onTheHour) && !BehaviorRule.Matches("idle_15m", 10 * 60, onTheHour));

                // 未知条件不误触发（返回 false）
                Assert("行为包：未知条件不触发", !BehaviorRule.Matches("magic", 99999, onTheHour));

                // 内置形象三份都带了行为
                int withBeh = 0;
                // Sums behaviors over all built-in looks and needs at least six in total, not a
                // set number per look.
                foreach (Skin s in SkinLibrary.Builtins)
                    withBeh += s.Behaviors == null ? 0 : s.Behaviors.Count;
                Assert("行为包：内置形象都带了一条（" + withBeh + "/6）", withBeh >= 6);
            }
            catch (Exception ex) { Assert("行为包解析", false); Line("    异常: " + ex.Message); }
        }

        /// <summary>
        /// Fills a temp folder with generated PNGs named by state prefix and frame number plus one
        /// name with no known prefix, then scans, writes a manifest, zips and validates the result.
        /// </summary>
        private static void CheckWorkshop()
        {
            string folder = Path.Combine(Path.GetTempPath(), "gulu-ws-" + Guid.NewGuid().ToString("N"));
            string zip = folder + ".zip";
            try
            {
                Directory.CreateDirectory(folder);
                // 三张小 PNG：idle_00、idle_01、walk_00
                MakeTestPng(Path.Combine(folder, "idle_00.png"), Color.FromRgb(242, 178, 107));
                MakeTestPng(Path.Combine(folder, "idle_01.png"), Color.FromRgb(242, 200, 139));
                MakeTestPng(Path.Combine(folder, "walk_00.png"), Color.FromRgb(107, 178, 242));
                MakeTestPng(Path.Combine(folder, "封面图.png"), Color.FromRgb(136, 136, 136));   // 应该被忽略

                // 扫描 + 出 skin.json + 可校验
                var draft = Pet.SkinPackBuilder.Scan(folder);
                // Frames are grouped by their name prefix, giving two idle frames and one walk
                // frame.
                Assert("工坊：按前缀归类出 idle×2 + walk×1", draft.States.Count == 2 && draft.States["idle"].Count == 2 && draft.States["walk"].Count == 1);
                // The file with no known prefix must land in Ignored, not in a state.
                Assert("工坊：不认识的文件被忽略", draft.Ignored.Count == 1);

                // The generated JSON is parsed back to show it is valid and keeps both idle
                // frames.
                string json = Pet.SkinPackBuilder.BuildJson(draft);
                var sk = Skin.LoadFromJson(json, null);
                Assert("工坊：生成的 skin.json 可解析且帧数正确", sk != null && sk.States.ContainsKey("idle") && sk.States["idle"].Frames.Length == 2);

                // 打包校验
                string err = Pet.SkinPackBuilder.BuildZip(draft, zip);
                // BuildZip returns null on success and an error text otherwise.
                Assert("工坊：能打包成 zip", err == null && File.Exists(zip));
                // Only Ok is checked here; unlike the import check, no uninstall step follows.
                var imported = Pet.SkinPacks.Validate(zip);
                Assert("工坊：打出的包能通过校验", imported.Ok);
            }
            catch (Exception ex) { Assert("形象工坊流程", false); Line("    异常: " + ex.Message); }
            finally
            {
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            }
        }

        // 直接用 System.Windows.Media 画一张纯色 PNG
        private static void MakeTestPng(string path, Color color)
        {
            // Draws a 128×128 rectangle with no outline pen, renders it at 96 DPI and saves it as
            // PNG.
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
                dc.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, 128, 128));
            var bmp = new RenderTargetBitmap(128, 128, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(vis);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites any existing file at the path.
            using var fs = File.Create(path);
            enc.Save(fs);
        }

        private static void CheckI18n()
        {
            try
            {
                // The current language is saved first so it can be put back at the end.
                string old = App.Settings == null ? null : App.Settings.Current.Lang;
                if (App.Settings == null) { Line("  [SKIP] 设置未初始化，跳过 i18n 自检"); return; }

                // 1) 词条按语言切换
                App.Settings.Current.Lang = "zh";
                string zhMenu = Core.I18n.T("menu.settings");
                string zhQuote = App.Quotes.Idle("咕噜");
                App.Settings.Current.Lang = "en";
                string enMenu = Core.I18n.T("menu.settings");
                string enQuote = App.Quotes.Idle("Gulu");
                Assert("i18n：中文文案", zhMenu == "设置…");
                Assert("i18n：英文文案", enMenu == "Settings…");
                // The English quote must be non-empty and contain only ASCII characters.
                Assert("i18n：英文台词不含中文", IsAscii(enQuote) && enQuote.Length > 0);
                Assert("i18n：中文台词含中文", !string.IsNullOrEmpty(zhQuote) && !IsAscii(zhQuote));

                // 2) 界面文字翻译与还原
                Assert("i18n：整句翻译", Core.I18n.Translate("待办") == "To-dos");
                // A sentence with a number must turn into English and still contain the 3.
                Assert("i18n：拼接句翻译成英文", IsAscii(Core.I18n.Translate("共 3 条未完成。")) && Core.I18n.Translate("共 3 条未完成。").Contains("3"));
                // Text with no translation entry must come back unchanged.
                Assert("i18n：用户内容不被改写", Core.I18n.Translate("我的周报") == "我的周报");

                // A small element tree tests in-place translation; Restore is expected to bring
                // back the Chinese text, so Apply must run before it.
                var panel = new System.Windows.Controls.StackPanel();
                var tb = new System.Windows.Controls.TextBlock { Text = "待办" };
                var btn = new System.Windows.Controls.Button { Content = "保存闹钟" };
                panel.Children.Add(tb);
                panel.Children.Add(btn);
                // Lang is set to English before Apply, then back to Chinese before Restore.
                App.Settings.Current.Lang = "en";
                Core.I18n.Apply(panel);
                bool inEnglish = tb.Text == "To-dos" && (btn.Content as string) == "Save alarm";
                App.Settings.Current.Lang = "zh";
                Core.I18n.Restore(panel);
                bool back = tb.Text == "待办" && (btn.Content as string) == "保存闹钟";
                Assert("i18n：界面元素翻译成英文", inEnglish);
                Assert("i18n：切回中文能还原原文", back);

                // 3) 贴图橙色边框（建一个贴图窗口查看边框后立即关掉）
                try
                {
                    // A 4×4 fully transparent bitmap; the stride of 16 is 4 pixels at 4 bytes
                    // each.
                    var bmp = System.Windows.Media.Imaging.BitmapSource.Create(4, 4, 96, 96,
                        System.Windows.Media.PixelFormats.Bgra32, null, new byte[4 * 4 * 4], 16);
                    // The pin window is created but never shown; FindName looks up its element
                    // named Frame.
                    var pin = new GuluPet.UI.PinWindow(bmp, new Point(0, 0), 1.0);
                    var frame = pin.FindName("Frame") as System.Windows.Controls.Border;
                    // The frame needs a left border of at least 2 and must have hit testing off.
                    bool hasBorder = frame != null && frame.BorderThickness.Left >= 2 && !frame.IsHitTestVisible;
                    var col = frame != null ? frame.BorderBrush as System.Windows.Media.SolidColorBrush : null;
                    // 主题橙 #FF8A65
                    bool orange = col != null && col.Color == (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8A65");
                    // The window is closed before the assertions so it does not stay open.
                    pin.Close();
                    Assert("贴图：有橙色边框且不拦截鼠标", hasBorder);
                    Assert("贴图：边框是主题橙色", orange);
                }
                catch (Exception ex) { Assert("贴图：橙色边框可用", false); Core.Log.Warn("贴图边框检查失败: " + ex.Message); }

                // Falls back to Chinese when no language was set; this line is skipped if an
                // earlier step throws.
                App.Settings.Current.Lang = old ?? "zh";
            }
            catch (Exception ex) { Assert("i18n 流程", false); Line("    异常: " + ex.Message); }
        }

        /// <summary>
        /// Null or empty counts as not ASCII; any character above code 127 makes it false.
        /// </summary>
        private static bool IsAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c > 127) return false;
            return true;
        }

        private static void CheckFinalExtras()
        {
            // 1) 皮肤制作模板：能生成 20 张占位图 + skin.json + README
            string tplDir = Path.Combine(Path.GetTempPath(), "gulu-tpl-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The template must contain exactly 20 PNG files plus skin.json and README.txt.
                Pet.SkinTemplate.Create(tplDir);
                int n = Directory.Exists(tplDir) ? Directory.GetFiles(tplDir, "*.png").Length : 0;
                bool ok = n == 20 && File.Exists(Path.Combine(tplDir, "skin.json")) && File.Exists(Path.Combine(tplDir, "README.txt"));
                Assert("模板：生成 20 张占位图与 skin.json", ok);
            }
            catch (Exception ex) { Assert("模板生成", false); Line("    异常: " + ex.Message); }
            finally { try { if (Directory.Exists(tplDir)) Directory.Delete(tplDir, true); } catch { } }

            // 2) ICS 折行与 UTC 时间
            try
            {
                // The second summary line starts with a space, which marks an iCalendar
                // continuation to be joined onto the line before; the trailing Z marks the start
                // as UTC.
                var ev = Calendar.IcsImporter.Parse("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:折行测试的\r\n 长标题\r\nDTSTART:20261220T060000Z\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                Assert("ICS：折行标题会拼回一整行", ev.Count == 1 && ev[0].Summary.Contains("长标题"));
                // Converting the parsed local start back to UTC must give hour 6 again.
                Assert("ICS：UTC 时间会换算成本地时间", ev.Count == 1 && ev[0].StartLocal.ToUniversalTime().Hour == 6);
            }
            catch (Exception ex) { Assert("ICS 折行/UTC", false); Line("    异常: " + ex.Message); }

            // 3) 备份迁移：拒绝比自己新的版本
            string bak = Path.Combine(Path.GetTempPath(), "gulu-ver-" + Guid.NewGuid().ToString("N") + ".gpbak");
            try
            {
                // Builds a zip holding only a manifest whose schema version is meant to be higher
                // than the importer accepts.
                using (var bfs = File.Create(bak))
                using (var za = new System.IO.Compression.ZipArchive(bfs, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // The writer is disposed inside the archive block so the entry is flushed
                    // before the archive closes.
                    using var w = new StreamWriter(za.CreateEntry("manifest.json").Open());
                    w.Write("{\"app\":\"GuluPet\",\"schemaVersion\":2}");
                }
                var r = Data.BackupService.Import(bak, "", Path.GetTempPath(), false);
                // Besides failing, the message must mention the version.
                Assert("备份：更高版本的数据包被拒绝", !r.Ok && r.Message.Contains("版本"));
            }
            catch (Exception ex) { Assert("备份版本守卫", false); Line("    异常: " + ex.Message); }
            finally { try { if (File.Exists(bak)) File.Delete(bak); } catch { } }

            // 4) 性能 CSV 行格式
            try
            {
                // The row for minute 7 must split into 8 comma-separated fields with 7 as one
                // inner field.
                string row = Perf.CsvLine(7);
                Assert("压测：CSV 每行 8 列且含运行分钟", row.Split(',').Length == 8 && row.Contains(",7,"));
            }
            catch (Exception ex) { Assert("压测 CSV", false); Line("    异常: " + ex.Message); }

            // 5) i18n 关键 key 不缺（两种语言都非空）
            try
            {
                // Each key must be non-blank in both languages; the saved language is restored
                // afterwards.
                string old = App.Settings.Current.Lang;
                string[] keys = { "menu.settings", "menu.quit", "menu.todo", "toast.water", "menu.hide_pet", "status.working" };
                bool allZh = true, allEn = true;
                App.Settings.Current.Lang = "zh";
                foreach (var k in keys) if (string.IsNullOrWhiteSpace(Core.I18n.T(k))) allZh = false;
                App.Settings.Current.Lang = "en";
                foreach (var k in keys) if (string.IsNullOrWhiteSpace(Core.I18n.T(k))) allEn = false;
                App.Settings.Current.Lang = old;
                Assert("i18n：词条两种语言都不为空", allZh && allEn);
            }
            catch (Exception ex) { Assert("i18n 完整性", false); Line("    异常: " + ex.Message); }
        }

        /// <summary>
        /// Every check reports here; the name becomes the text of the PASS or FAIL line.
        /// </summary>
        private static void Assert(string name, bool ok)
        {
            if (ok) { _pass++; Line("  [PASS] " + name); }
            else { _fail++; Line("  [FAIL] " + name); }
        }

        /// <summary>
        /// Appends one line with a newline to the shared report.
        /// </summary>
        private static void Line(string s) { Sb.AppendLine(s); }
    }
}
