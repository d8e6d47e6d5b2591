/*
 * Moves loose files from a source folder (the desktop by default) into category subfolders under
 * the configured tidy root, and records each run so it can be undone. BuildPlan only reads the
 * file system: it filters files, picks a category by extension and reserves a free destination
 * name for each file. Execute then creates the folders and moves the files, storing the moves that
 * worked as a batch at the front of the journal, which is saved at once. Undo walks a batch
 * backwards to put files back and removes the folders that batch created if they are empty. Load
 * replaces the journal from disk and makes sure its batch list exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuluPet.Core;

namespace GuluPet.Files
{
    /// <summary>桌面手动整理：扫描桌面 → 规则分类 → 移动到 TidyRoot → 写日志支持撤销。</summary>
    public class OrganizerService
    {
        /// <summary>
        /// Replaced wholesale by Load; Journal exposes this same instance, so callers see later
        /// changes.
        /// </summary>
        private OrganizeJournal _journal = new OrganizeJournal();

        public OrganizeJournal Journal => _journal;

        public void Load()
        {
            // Falls back to an empty journal when loading yields null.
            _journal = Json.Load(AppPaths.OrganizeFile, new OrganizeJournal()) ?? new OrganizeJournal();
            if (_journal.Batches == null)
                _journal.Batches = new List<OrganizeBatch>();
        }

        public void Save()
        {
            Json.Save(AppPaths.OrganizeFile, _journal);
        }

        /// <summary>
        /// Classify only ever returns these names; the last one is the fallback for unknown or
        /// missing extensions.
        /// </summary>
        public static readonly string[] Categories = { "文档", "图片", "压缩包", "安装包", "其他" };

        public static string Classify(string fileName)
        {
            // The extension is lowercased, so "Report.PDF" matches ".pdf". Only the last extension
            // counts, so "a.tar.gz" is filed by ".gz". A name without an extension gets the
            // fallback category.
            var ext = (Path.GetExtension(fileName) ?? "").ToLowerInvariant();
            // 文档
            switch (ext)
            {
                case ".doc": case ".pdf": case ".odt":
                case ".odp":
                case ".ods":
                case ".txt":
                case ".rtf": case ".wps": case ".ppt":
                case ".xls":
                case ".csv": case ".ofd": case ".key":
                case ".docx": case ".xlsx": case ".pptx":
                case ".epub":
                case ".mobi":
                case ".vsdx":
                case ".md":
                case ".xmind":
                case ".pages": case ".numbers":
                    return "文档";
                // 图片
                case ".jpg": case ".psd": case ".png": case ".bmp": case ".gif":
                case ".tif": case ".svg": case ".raw":
                case ".cr2":
                case ".ico":
                case ".jpeg": case ".webp": case ".tiff":
                case ".heic":
                case ".avif":
                case ".ai":
                    return "图片";
                // 压缩包 / 镜像
                case ".iso": case ".zst": case ".zip": case ".rar": case ".tar": case ".bz2": case ".7z": case ".gz": case ".xz":
                    return "压缩包";
                // 安装包
                case ".exe": case ".apk": case ".msi": case ".dmg": case ".jar":
                case ".pkg": case ".msix": case ".appx":
                    return "安装包";
                default:
                    return "其他";
            }
        }

        /// <summary>是否按排除规则跳过（文件名 / 后缀）。</summary>
        private bool IsExcluded(string filePath, AppSettings cfg)
        {
            var fileName = Path.GetFileName(filePath);
            var ext = (Path.GetExtension(filePath) ?? "").ToLowerInvariant();

            if (cfg.ExcludeExtensions != null)
            {
                foreach (var x in cfg.ExcludeExtensions)
                {
                    if (string.IsNullOrWhiteSpace(x))
                        continue;
                    // Entries may be written with or without the leading dot; "zip" and ".zip"
                    // both exclude "a.ZIP".
                    var needle = x.StartsWith(".") ? x : "." + x;
                    if (string.Equals(needle, ext, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            if (cfg.ExcludeNames != null)
            {
                foreach (var n in cfg.ExcludeNames)
                {
                    // Names must match the whole file name, ignoring case; no wildcards.
                    if (!string.IsNullOrWhiteSpace(n) && string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            // 临时/隐藏常见
            if (fileName.StartsWith("~$", StringComparison.Ordinal))
                return true;
            if (string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>生成整理计划；sourceDir 为空时使用桌面。</summary>
        public Plan BuildPlan(string sourceDirOverride = null)
        {
            var cfg = App.Settings.Current;
            var plan = new Plan
            {
                SourceDir = AppPaths.DesktopPath,
                TargetRoot = cfg.EffectiveTidyRoot
            };

            // An empty or null override keeps the desktop as the source.
            if (!string.IsNullOrEmpty(sourceDirOverride))
                plan.SourceDir = sourceDirOverride;

            string[] files;
            try
            {
                // Only files directly in the folder are listed; subfolders and their contents are
                // never moved.
                files = Directory.GetFiles(plan.SourceDir);
            }
            catch (Exception ex)
            {
                Log.Warn("读取桌面失败: " + ex.Message);
                // If the folder cannot be read, an empty plan comes back; Execute treats that as
                // nothing to do and returns null.
                return plan;
            }

            var root = plan.TargetRoot;

            foreach (var f in files)
            {
                try
                {
                    var attrs = File.GetAttributes(f);
                    // 只收普通文件；跳过隐藏/系统
                    if ((attrs & FileAttributes.Hidden) != 0 || (attrs & FileAttributes.System) != 0)
                    {
                        plan.Skipped++;
                        continue;
                    }

                    if (IsExcluded(f, cfg))
                    {
                        plan.Skipped++;
                        continue;
                    }

                    // 已在规整根下的不再移动
                    if (IsUnder(f, root))
                    {
                        plan.Skipped++;
                        continue;
                    }

                    var cat = Classify(f);
                    var destDir = Path.Combine(root, cat);
                    // The planned moves are passed in so two source files with the same name
                    // cannot be given the same destination.
                    var destPath = UniqueDestination(destDir, Path.GetFileName(f), plan);

                    plan.Moves.Add(new OrganizeMove
                    {
                        From = f,
                        To = destPath,
                        Category = cat
                    });
                    plan.TotalBytes += new FileInfo(f).Length;
                    if (plan.ByCategory.ContainsKey(cat))
                        plan.ByCategory[cat]++;
                    else
                        plan.ByCategory[cat] = 1;
                }
                catch (Exception ex)
                {
                    Log.Warn("整理计划跳过 " + f + " : " + ex.Message);
                    plan.Skipped++;
                }
            }

            return plan;
        }

        /// <summary>目标路径冲突时自动改名 "xxx (1).ext"。</summary>
        private static string UniqueDestination(string destDir, string fileName, Plan plan)
        {
            // Example: if "a.txt" already exists or is planned, the result is "a (1).txt", then "a
            // (2).txt", checked against disk and the plan, ignoring case.
            var candidate = Path.Combine(destDir, fileName);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            int n = 1;
            while (File.Exists(candidate) || Directory.Exists(candidate) ||
                   plan.Moves.Any(m => string.Equals(m.To, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = Path.Combine(destDir, $"{baseName} ({n}){ext}");
                n++;
                // Stops trying after the "(5000)" name and returns that name.
                if (n > 5000)
                    break;
            }
            return candidate;
        }

        private static bool IsUnder(string filePath, string dir)
        {
            try
            {
                var full = Path.GetFullPath(filePath).TrimEnd('\\');
                var d = Path.GetFullPath(dir).TrimEnd('\\');
                // The appended backslash keeps "C:\Tidy2" from counting as under "C:\Tidy"; an
                // equal path counts as under. A path that cannot be resolved counts as not under.
                return full.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(full, d, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>执行计划并写入新批次（最新在最前）。</summary>
        public OrganizeBatch Execute(Plan plan)
        {
            if (plan == null || plan.Moves.Count == 0)
                return null;

            var batch = new OrganizeBatch
            {
                AtLocal = DateTime.Now
            };
            // Only folders this run created are recorded, so Undo never deletes a folder that
            // existed beforehand.
            var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var m in plan.Moves)
            {
                try
                {
                    var destDir = Path.GetDirectoryName(m.To);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                        if (created.Add(destDir))
                            batch.CreatedDirs.Add(destDir);
                    }

                    // A destination taken since planning is skipped silently and does not enter
                    // the batch.
                    if (File.Exists(m.To))
                        continue;

                    File.Move(m.From, m.To);
                    // Only moves that succeeded are recorded, so Undo touches nothing that was
                    // never moved.
                    batch.Moves.Add(m);
                }
                catch (Exception ex)
                {
                    Log.Warn("移动失败 " + m.From + " -> " + m.To + " : " + ex.Message);
                }
            }

            // When nothing moved, no batch is stored and the journal is not saved.
            if (batch.Moves.Count == 0)
                return null;

            batch.Summary = "整理 " + batch.Moves.Count + " 个文件";
            // Newest batch first; once there are more than 20, the oldest are dropped from the end
            // and can no longer be undone.
            _journal.Batches.Insert(0, batch);
            // 保留最近 20 批
            while (_journal.Batches.Count > 20)
                _journal.Batches.RemoveAt(_journal.Batches.Count - 1);

            // TotalFiles is cumulative and is not lowered by Undo.
            _journal.TotalFiles += batch.Moves.Count;
            _journal.LastRunLocal = DateTime.Now;
            Save();

            // 宠物状态：整理计数
            App.PetState.CountOrganize(batch.Moves.Count);

            return batch;
        }

        /// <summary>返回最近一批未撤销且有移动记录的批次。</summary>
        public OrganizeBatch LastUndoableBatch
        {
            get
            {
                // The list is newest first, so this returns the most recent batch that is not
                // marked undone and has moves.
                foreach (var b in _journal.Batches)
                {
                    if (!b.Undone && b.Moves != null && b.Moves.Count > 0)
                        return b;
                }
                return null;
            }
        }

        /// <summary>撤销某一批。</summary>
        public int Undo(OrganizeBatch batch)
        {
            if (batch == null)
                return 0;

            int restored = 0;
            // 逆序还原
            for (int i = batch.Moves.Count - 1; i >= 0; i--)
            {
                var m = batch.Moves[i];
                try
                {
                    // A file no longer at its destination, because the user moved or deleted it,
                    // is skipped.
                    if (!File.Exists(m.To))
                        continue;

                    var back = m.From;
                    // When the original spot is taken, names such as "name-撤销1.ext" are tried, up
                    // to k = 999, until one is free.
                    if (File.Exists(back) || Directory.Exists(back))
                    {
                        var dir = Path.GetDirectoryName(back);
                        var name = Path.GetFileNameWithoutExtension(back);
                        var ext = Path.GetExtension(back);
                        for (int k = 1; k < 1000; k++)
                        {
                            var alt = Path.Combine(dir, $"{name}-撤销{k}{ext}");
                            if (!File.Exists(alt) && !Directory.Exists(alt))
                            {
                                back = alt;
                                break;
                            }
                        }
                    }

                    File.Move(m.To, back);
                    restored++;
                }
                catch (Exception ex)
                {
                    Log.Warn("撤销失败 " + m.To + " : " + ex.Message);
                }
            }

            // 清理空的分类子目录（不删除非空目录）
            foreach (var d in batch.CreatedDirs)
            {
                try
                {
                    // Only empty folders are deleted, so files the user added later keep their
                    // folder.
                    if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0)
                        Directory.Delete(d);
                }
                catch
                {
                    // 权限等问题：忽略
                }
            }

            // Undone is set from this call's result alone, so a batch where nothing came back
            // stays undoable.
            batch.Undone = restored > 0;
            Save();
            Log.Info("撤销整理，恢复 " + restored + " / " + batch.Moves.Count + " 个文件");
            return restored;
        }

        /// <summary>撤销最近一批未撤销的整理。</summary>
        public int UndoLast()
        {
            var last = LastUndoableBatch;
            if (last != null)
                return Undo(last);
            return 0;
        }

        public DateTime? LastRunLocal => _journal.LastRunLocal;
        public int TotalFiles => _journal.TotalFiles;

        public class Plan
        {
            public string SourceDir { get; set; }
            public string TargetRoot { get; set; }
            public List<OrganizeMove> Moves { get; set; } = new List<OrganizeMove>();
            public List<string> CreatedDirs { get; set; } = new List<string>();
            public long TotalBytes { get; set; }
            public int Skipped { get; set; }
            /// <summary>
            /// Number of planned moves per category name, filled as moves are added.
            /// </summary>
            public Dictionary<string, int> ByCategory { get; set; } = new Dictionary<string, int>();
        }
    }
}
