/*
 * Moves files and folders into the holding folder, keeps an index of them, and can move them back,
 * delete them, recycle them or move the whole set to a new folder. Every change to the in-memory
 * list happens under _gate, and the index file is rewritten after each change. Callers read copies
 * through Entries, so their loops are not disturbed by edits made elsewhere. Load fills the list
 * and, until it runs, the list is empty. Changes that users can see raise the stash-changed event
 * on Bus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GuluPet.Core;
using GuluPet.Interop;

namespace GuluPet.Files
{
    /// <summary>
    /// 文件暂存箱：本程序自己的文件架子。
    /// 文件挪进暂存目录，记住原位置，之后可以放回原处。
    /// 索引保存在 stash.json。
    /// </summary>
    public class StashService
    {
        /// <summary>
        /// Guards _entries. It is held only around list access, except in PurgeMissing, where
        /// existence checks also run inside it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Newest entries sit at index 0 because AddFiles inserts at the front. Load replaces the
        /// whole list instead of editing it.
        /// </summary>
        private List<StashEntry> _entries = new List<StashEntry>();

        public IReadOnlyList<StashEntry> Entries
        {
            // Returns an array copied under the lock, so callers can loop over it while Delete or
            // AddFiles change the live list.
            get { lock (_gate) return _entries.ToArray(); }
        }

        public int Count
        {
            get { lock (_gate) return _entries.Count; }
        }

        /// <summary>
        /// Makes sure the holding folder exists and reads the index. It then drops entries whose
        /// items are gone from disk and adds items found on disk that the index lacks.
        /// </summary>
        public void Load()
        {
            try
            {
                var dir = AppPaths.StashDir;
                // A failure here is only logged. PurgeMissing then sees no folder and skips, so an
                // unreachable folder does not wipe the index.
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }
            catch (Exception ex) { Log.Warn("创建暂存目录失败: " + ex.Message); }

            // An empty StashFile is the fallback. A null result or null Items still ends as an
            // empty list.
            var f = Json.Load(AppPaths.StashFile, new StashFile());
            lock (_gate)
            {
                _entries = f != null && f.Items != null ? f.Items : new List<StashEntry>();
            }
            PurgeMissing();
            Reconcile();
        }

        /// <summary>迁移暂存箱的磁盘位置。把索引里登记的条目从 oldDir 搬到 newDir；
        /// 目标已有同名文件就追加序号，绝不互相覆盖。不静默吞：返回是否成功 + 用户能懂的消息。</summary>
        public bool Relocate(string oldDir, string newDir, out string message)
        {
            message = null;
            // An empty target is refused before anything moves.
            if (string.IsNullOrWhiteSpace(newDir)) { message = "目录为空"; return false; }
            // 同一路径就不动
            try
            {
                // Both paths are resolved, trailing backslashes are removed and case is ignored,
                // so C:\A\ and c:\a count as the same folder. If resolving throws, this check is
                // skipped and the move goes ahead.
                if (string.Equals(Path.GetFullPath(oldDir ?? "").TrimEnd('\\'), Path.GetFullPath(newDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                { message = "目录没有变化"; return true; }
            }
            catch { }

            // Each record is {entry, from, to}. The catch block walks the list backwards to undo the
            // moves and give each entry back its old stored name.
            var moved = new List<(StashEntry e, string from, string to)>(); // 记录搬走了啥，失败时回滚
            try
            {
                Directory.CreateDirectory(newDir);
                // 索引里登记过的条目
                foreach (var e in Entries)
                {
                    // Entries without a stored name, or whose item is not in oldDir, are skipped
                    // rather than treated as errors.
                    if (string.IsNullOrEmpty(e.StoredName)) continue;
                    var from = Path.Combine(oldDir, e.StoredName);
                    bool isDir = Directory.Exists(from);
                    bool isFile = File.Exists(from);
                    if (!isDir && !isFile) continue;
                    var to = Path.Combine(newDir, e.StoredName);
                    // When the target name is taken, a counter goes before the extension:
                    // report.txt becomes report-1.txt, then report-2.txt. The loop stops early if
                    // the target is the source itself.
                    int k = 1;
                    while (File.Exists(to) || Directory.Exists(to))
                    { if (string.Equals(to, from, StringComparison.OrdinalIgnoreCase)) break;
                      to = Path.Combine(newDir, Path.GetFileNameWithoutExtension(e.StoredName) + "-" + k + Path.GetExtension(e.StoredName)); k++; }
                    // Only real moves are recorded, so rollback never touches an item that stayed
                    // where it was.
                    if (!string.Equals(to, from, StringComparison.OrdinalIgnoreCase))
                    { MoveRobust(from, to, isDir); moved.Add((e, from, to)); e.StoredName = Path.GetFileName(to); }
                }
                // 搬完了再切路径、重写索引
                if (moved.Count > 0)
                {
                    // The folder override and the index are written only after every move
                    // succeeded, and only when at least one item moved.
                    AppPaths.StashDirOverride = newDir;
                    Save();
                }
                message = "已迁移 " + moved.Count + " 项到新位置";
                return true;
            }
            catch (Exception ex)
            {
                message = "迁移失败：" + ex.Message;
                Log.Warn("文件箱迁移失败: " + ex.Message);
                // 回滚：把已搬走的挪回去
                for (int k = moved.Count - 1; k >= 0; k--)
                {
                    try
                    {
                        var (e, from, to) = moved[k];
                        if (Directory.Exists(to) && !Directory.Exists(from)) MoveRobust(to, from, true);
                        else if (File.Exists(to) && !File.Exists(from)) File.Move(to, from);
                        e.StoredName = Path.GetFileName(from);
                    }
                    catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// Copies the list under the lock and writes the index file outside it.
        /// </summary>
        public void Save()
        {
            StashFile snap;
            lock (_gate) { snap = new StashFile { Items = new List<StashEntry>(_entries) }; }
            Json.Save(AppPaths.StashFile, snap);
        }

        /// <summary>条目在暂存箱里的完整路径。返回 null 表示元数据异常。</summary>
        public string PathOf(StashEntry e)
        {
            if (e == null || string.IsNullOrEmpty(e.StoredName)) return null;
            try
            {
                var full = Path.GetFullPath(Path.Combine(AppPaths.StashDir, e.StoredName));
                var baseDir = Path.GetFullPath(AppPaths.StashDir).TrimEnd('\\') + "\\";
                if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) return null;
                return full;
            }
            catch { return null; }
        }

        /// <summary>把一批文件/文件夹挪进暂存箱。返回成功数。</summary>
        public int AddFiles(IEnumerable<string> paths, out string firstError)
        {
            firstError = null;
            int ok = 0;
            // A null input returns 0 without raising the change event.
            if (paths == null) return 0;
            foreach (var src in paths)
            {
                string name = null, dest = null;
                bool isDir = false;
                try
                {
                    isDir = Directory.Exists(src);
                    bool isFile = File.Exists(src);
                    // Paths that no longer exist are skipped silently and do not set firstError.
                    if (!isFile && !isDir) continue;
                    // 已经在暂存箱里的就不重复收
                    if (IsInsideStash(src)) continue;

                    var stashDir = AppPaths.StashDir;
                    if (!Directory.Exists(stashDir)) Directory.CreateDirectory(stashDir);

                    // Trailing separators are trimmed, so D:\Docs\ yields Docs instead of an empty
                    // name. A bare drive root still yields empty and falls back to a default name.
                    name = Path.GetFileName(src.TrimEnd('\\', '/'));
                    if (string.IsNullOrEmpty(name)) name = "未命名";
                    // Two different sources both called a.txt are stored as a.txt and a-1.txt, and
                    // each entry keeps its own original path.
                    var stored = UniqueStoredName(name);
                    dest = Path.Combine(stashDir, stored);

                    MoveRobust(src, dest, isDir);   // 同卷 Move / 跨卷 复制+删除

                    // Size is measured at the destination after the move. For folders it is summed
                    // recursively.
                    var entry = new StashEntry
                    {
                        DisplayName = name,
                        OriginalPath = src,
                        StoredName = stored,
                        SizeBytes = isDir ? DirSize(dest) : new FileInfo(dest).Length,
                        AddedUtc = DateTime.UtcNow
                    };
                    // Inserted at the front so the list shows the newest item first.
                    lock (_gate) { _entries.Insert(0, entry); }
                    // 索引持久化失败也要回滚已搬走的东西，否则文件就找不回来了
                    if (!Json.Save(AppPaths.StashFile, new StashFile { Items = Snapshot() }))
                    {
                        // The entry is dropped and the item is moved back to its source, so the
                        // disk and the index stay in agreement.
                        lock (_gate) { _entries.Remove(entry); }
                        TryMoveBack(dest, src, isDir);
                        if (firstError == null) firstError = "索引写入失败";
                        continue;
                    }
                    ok++;
                }
                catch (Exception ex)
                {
                    Log.Warn("暂存失败: " + src + " -> " + ex.Message);
                    // dest is set only after a name was chosen, so a failure before that point has
                    // nothing to move back.
                    if (dest != null) TryMoveBack(dest, src, isDir);
                    if (firstError == null) firstError = ex.Message;
                }
            }
            // One change event covers the whole batch, and it is raised only when something was
            // added.
            if (ok > 0) Bus.RaiseStashChanged();
            return ok;
        }

        /// <summary>
        /// Copies the list under the lock so that serialization does not run against the live list.
        /// </summary>
        private List<StashEntry> Snapshot() { lock (_gate) return new List<StashEntry>(_entries); }

        /// <summary>
        /// Moves only when the item is at dest and the original spot is empty, so nothing that has
        /// since appeared at the source is overwritten. Failures are logged, not thrown.
        /// </summary>
        private static void TryMoveBack(string dest, string original, bool isDir)
        {
            try
            {
                if (string.IsNullOrEmpty(dest)) return;
                if (isDir && Directory.Exists(dest) && !Directory.Exists(original)) Directory.Move(dest, original);
                else if (!isDir && File.Exists(dest) && !File.Exists(original)) File.Move(dest, original);
            }
            catch (Exception ex) { Log.Warn("回滚暂存失败: " + ex.Message); }
        }

        /// <summary>
        /// Volumes are judged by comparing path roots, ignoring case. C:\x and c:\y share a root
        /// and use a plain move. C:\x and D:\y go through copy and then delete.
        /// </summary>
        private static void MoveRobust(string from, string to, bool isDir)
        {
            var fromRoot = Path.GetPathRoot(from);
            var toRoot = Path.GetPathRoot(to);
            if (string.Equals(fromRoot, toRoot, StringComparison.OrdinalIgnoreCase))
            {
                if (isDir) Directory.Move(from, to);
                else File.Move(from, to);
            }
            else
            {
                // 跨卷：先复制再删除
                if (isDir)
                {
                    // The source is deleted only after the copy has fully finished, so a failed
                    // copy leaves the source intact.
                    CopyDirectory(from, to);
                    Directory.Delete(from, true);
                }
                else
                {
                    File.Copy(from, to, true);
                    File.Delete(from);
                }
            }
        }

        /// <summary>
        /// Recursive copy that overwrites files at the target. Each level calls CreateDirectory, so
        /// empty subfolders are recreated too.
        /// </summary>
        private static void CopyDirectory(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(src))
                CopyDirectory(dir, Path.Combine(dst, Path.GetFileName(dir)));
        }

        /// <summary>把暂存箱里的条目放回它原本的位置。</summary>
        public bool Restore(StashEntry e, out string message)
        {
            message = null;
            try
            {
                // A missing or out-of-folder item removes the entry from the index, since there is
                // nothing left to return.
                var stored = PathOf(e);
                if (string.IsNullOrEmpty(stored) || (!File.Exists(stored) && !Directory.Exists(stored)))
                {
                    message = "文件已不在暂存箱中";
                    RemoveEntry(e);
                    return false;
                }
                var dest = e.OriginalPath;
                // Entries added by Reconcile have no original path and can only be handled by
                // hand.
                if (string.IsNullOrEmpty(dest))
                {
                    message = "原路径未知，请从「打开暂存目录」自行处理";
                    return false;
                }
                // 兜底：绝不往系统目录写，也不往用户主目录之外写（防止存了历史/备份里的越界路径时取回进系统盘）
                var userHome = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd('\\');
                // The profile path is compared with a trailing backslash, so a sibling such as
                // C:\Users\me2 does not pass for C:\Users\me.
                if (!Path.GetFullPath(dest).StartsWith(userHome + "\\", StringComparison.OrdinalIgnoreCase))
                { message = "为避免写入系统目录，已阻止取回到该位置"; return false; }
                // 目标父目录不在了就先建出来
                var parent = Path.GetDirectoryName(dest);
                // Recreates the original parent folder if it was deleted meanwhile.
                if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
                // 原位置被占用时加序号区分
                if (File.Exists(dest) || Directory.Exists(dest))
                {
                    var bn = Path.GetFileNameWithoutExtension(dest);
                    var ext = Path.GetExtension(dest);
                    var dir = Path.GetDirectoryName(dest);
                    // Tries name(1).ext through name(999).ext, so report.txt becomes report(1).txt
                    // when report.txt is taken.
                    for (int i = 1; i < 1000; i++)
                    {
                        var tryPath = Path.Combine(dir, bn + "(" + i + ")" + ext);
                        if (!File.Exists(tryPath) && !Directory.Exists(tryPath)) { dest = tryPath; break; }
                    }
                }
                // The index entry is removed only after the move succeeds. A thrown move leaves
                // both the item and its entry in place. Folders on another volume are copied, then
                // deleted.
                MoveRobust(stored, dest, Directory.Exists(stored));
                RemoveEntry(e);
                message = "已经放回原处";
                return true;
            }
            catch (Exception ex)
            {
                message = "取回失败：" + ex.Message;
                Log.Warn(message);
                return false;
            }
        }

        /// <summary>永久删掉暂存箱里的条目（同时删盘上的文件）。</summary>
        public bool Delete(StashEntry e, bool toRecycleBin, out string message)
        {
            message = null;
            try
            {
                // A null path means a broken entry: disk work is skipped and only the index entry
                // is removed.
                var stored = PathOf(e);
                if (!string.IsNullOrEmpty(stored))
                {
                    if (Directory.Exists(stored))
                    {
                        // With the recycle option, a failed recycle returns false and keeps both
                        // the item and its entry.
                        if (toRecycleBin)
                        {
                            // 走回收站失败就保住数据，不能私下硬删
                            if (!WindowFx.Recycle(stored)) { message = "无法移入回收站，文件仍保留在文件箱里"; return false; }
                        }
                        else Directory.Delete(stored, true);
                    }
                    else if (File.Exists(stored))
                    {
                        if (toRecycleBin)
                        {
                            if (!WindowFx.Recycle(stored)) { message = "无法移入回收站，文件仍保留在文件箱里"; return false; }
                        }
                        else File.Delete(stored);
                    }
                }
                // Also reached when the item was already gone from disk, so stale entries get
                // cleared.
                RemoveEntry(e);
                return true;
            }
            catch (Exception ex) { message = "删除失败：" + ex.Message; Log.Warn("删除暂存项失败: " + ex.Message); return false; }
        }

        /// <summary>兼容旧调用：默认移入回收站。失败时保住数据返回 false。</summary>
        public bool Delete(StashEntry e, bool toRecycleBin = true) { string m; return Delete(e, toRecycleBin, out m); }

        /// <summary>清空暂存箱（默认进回收站）。返回成功项数。</summary>
        public int ClearAll(bool toRecycleBin = true)
        {
            int n = 0;
            // Loops over the copy from Entries because each Delete removes from the live list.
            // Items that fail to delete stay in the list and are not counted.
            foreach (var e in Entries) { string m; if (Delete(e, toRecycleBin, out m)) n++; }
            return n;
        }

        /// <summary>索引里登记过但盘上已经不在的项，顺手清掉。</summary>
        public void PurgeMissing()
        {
            // 对账必须能看清盘面：目录临时不可达时别把箱里的文件全当成「丢了」并清掉索引
            if (!Directory.Exists(AppPaths.StashDir))
            { Log.Warn("暂存目录不可达，跳过对账: " + AppPaths.StashDir); return; }
            // Runs only when the folder is reachable. Removes entries whose item is missing or
            // whose path resolves outside the folder.
            bool changed = false;
            lock (_gate)
            {
                // Loops over an array copy so that entries can be removed during the loop.
                foreach (var e in _entries.ToArray())
                {
                    var full = PathOf(e);
                    if (string.IsNullOrEmpty(full) || (!File.Exists(full) && !Directory.Exists(full)))
                    {
                        _entries.Remove(e);
                        changed = true;
                    }
                }
            }
            // The index is saved only when something was removed.
            if (changed) Save();
        }

        /// <summary>暂存目录里盘上有、索引没有的文件，补回列表（可能是手动拷进去的）。</summary>
        public void Reconcile()
        {
            try
            {
                if (!Directory.Exists(AppPaths.StashDir)) return;
                // Names are compared ignoring case, as Windows file names are.
                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                lock (_gate) { foreach (var e in _entries) if (!string.IsNullOrEmpty(e.StoredName)) known.Add(e.StoredName); }
                int added = 0;
                foreach (var f in Directory.EnumerateFileSystemEntries(AppPaths.StashDir))
                {
                    var n = Path.GetFileName(f);
                    // Names ending in .tmp are never added to the list.
                    if (known.Contains(n) || n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    bool isDir = Directory.Exists(f);
                    lock (_gate)
                    {
                        // Recovered items have no original path, so Restore refuses them. Folder
                        // sizes are recorded as 0, and the added time is the item's last write
                        // time.
                        _entries.Add(new StashEntry
                        {
                            DisplayName = n,
                            OriginalPath = null,
                            StoredName = n,
                            SizeBytes = isDir ? 0 : new FileInfo(f).Length,
                            AddedUtc = File.GetLastWriteTimeUtc(f)
                        });
                    }
                    added++;
                }
                if (added > 0) { Log.Warn("暂存目录对账补回 " + added + " 个未登记文件"); Save(); Bus.RaiseStashChanged(); }
            }
            catch (Exception ex) { Log.Warn("暂存目录对账失败: " + ex.Message); }
        }

        /// <summary>
        /// Every removal saves the index and raises the change event, so Restore and Delete need no
        /// further bookkeeping.
        /// </summary>
        private void RemoveEntry(StashEntry e)
        {
            lock (_gate) _entries.Remove(e);
            Save();
            Bus.RaiseStashChanged();
        }

        /// <summary>
        /// True for the folder itself or anything under it. The backslash check keeps a sibling
        /// like Stash2 from matching Stash. A resolving error returns false.
        /// </summary>
        private bool IsInsideStash(string p)
        {
            try
            {
                var full = Path.GetFullPath(p).TrimEnd('\\');
                var stash = Path.GetFullPath(AppPaths.StashDir).TrimEnd('\\');
                return full.Equals(stash, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(stash + "\\", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries the plain name, then base-1.ext, base-2.ext and so on, checking both files and
        /// folders and the names in the index. photo.jpg becomes photo-1.jpg if it is taken.
        /// </summary>
        private string UniqueStoredName(string name)
        {
            var baseName = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);
            var candidate = name;
            var indexed = Snapshot();
            int i = 1;
            while (File.Exists(Path.Combine(AppPaths.StashDir, candidate)) || Directory.Exists(Path.Combine(AppPaths.StashDir, candidate))
                   || indexed.Exists(x => string.Equals(x.StoredName, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = baseName + "-" + i + ext;
                i++;
            }
            return candidate;
        }

        /// <summary>
        /// Unreadable files add nothing, and a failed enumeration returns 0, so the result is a
        /// best effort.
        /// </summary>
        private static long DirSize(string dir)
        {
            try
            {
                long s = 0;
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { s += new FileInfo(f).Length; } catch { }
                }
                return s;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Shape of the index file: a single Items list.
        /// </summary>
        private class StashFile
        {
            public List<StashEntry> Items { get; set; } = new List<StashEntry>();
        }
    }
}
