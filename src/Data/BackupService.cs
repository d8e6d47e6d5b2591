/*
 * Packs the app's data files, its skin files and, optionally, every held file into an in-memory
 * zip with a manifest, then writes it plain or password-encrypted. Import reverses this. It
 * detects the encrypted header and decrypts, checks the manifest's schema number, saves a snapshot
 * of the current data, and extracts entries by prefix. Entries under data/ go under the root and
 * entries under stash/ go into the holding folder; any path that would land outside them is
 * refused. The encrypted layout is header, salt, nonce, tag and then ciphertext, with the key
 * derived from the password.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GuluPet.Core;

namespace GuluPet.Data
{
    public static class BackupService
    {
        /// <summary>
        /// Top-level files exported under data/. Any that do not exist are skipped.
        /// </summary>
        private static readonly string[] DataFiles = new[]
        {
            "settings.json", "petstate.json", "alarms.json", "focus.json",
            "quickfolders.json", "stash.json", "todos.json", "chathistory.json",
        };

        /// <summary>
        /// Ok stays false on any failure, and Message then holds the reason. Files counts the
        /// entries written or extracted.
        /// </summary>
        public class Result
        {
            public bool Ok;
            public string Message;
            public int Files;
        }

        public static Result Export(string outPath, string password, bool includeStashFiles, string root = null)
        {
            var r = new Result();
            // An empty root falls back to the app's data root. Otherwise the given folder is used.
            root = string.IsNullOrEmpty(root) ? AppPaths.Root : root;
            try
            {
                // The whole zip is built in memory before the output file is touched, so a failure
                // while building writes no output.
                var zipBytes = BuildZip(root, includeStashFiles, out int files);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
                if (string.IsNullOrEmpty(password)) File.WriteAllBytes(outPath, zipBytes);
                else using (var fs = File.Create(outPath)) WriteEncrypted(fs, zipBytes, password);
                r.Ok = true; r.Files = files;
                // Size is the plain zip's length in KB, rounded, so 3072 bytes reports 3.
                r.Message = "已导出 " + files + " 个文件，约 " + Math.Round(zipBytes.Length / 1024.0, 0) + " KB" + (string.IsNullOrEmpty(password) ? "（未加密）" : "（已加密）");
                Log.Info("备份导出: " + outPath + " " + r.Message);
                return r;
            }
            catch (Exception ex)
            {
                Log.Error("导出备份失败", ex); r.Message = "导出失败：" + ex.Message; return r;
            }
        }

        /// <summary>防 zip-slip：只接受写到 baseDir 之内的相对路径。</summary>
        private static bool TryResolveInside(string baseDir, string relative, out string fullPath)
        {
            fullPath = null;
            try
            {
                // Rejects empty names, rooted paths and anything with a colon before resolving.
                // The colon check also catches drive-relative forms like C:x.
                if (string.IsNullOrWhiteSpace(relative)) return false;
                // 绝对路径或含盘符就拒
                if (Path.IsPathRooted(relative)) return false;
                if (relative.IndexOf(':') >= 0) return false;
                var baseFull = Path.GetFullPath(baseDir);
                if (!baseFull.EndsWith("\\")) baseFull += "\\";
                var combined = Path.GetFullPath(Path.Combine(baseFull, relative));
                // The result must start with the base plus a backslash, so ..\x resolves to the
                // parent folder and is refused.
                if (!combined.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) return false;
                fullPath = combined; return true;
            }
            catch { return false; }
        }

        public static Result Import(string path, string password, string root = null, bool autoBackup = true)
        {
            var r = new Result();
            root = string.IsNullOrEmpty(root) ? AppPaths.Root : root;
            try
            {
                var raw = File.ReadAllBytes(path);
                byte[] zipBytes;
                // Encryption is detected from the leading bytes, not from the file extension.
                if (IsEncrypted(raw))
                {
                    if (string.IsNullOrEmpty(password)) { r.Message = "这个备份有口令，请填写口令后再导入。"; return r; }
                    zipBytes = ReadEncrypted(raw, password);
                    // Null covers both a wrong password and damaged data, since the tag check
                    // fails in either case.
                    if (zipBytes == null) { r.Message = "口令不对，或者备份文件损坏。"; return r; }
                }
                else zipBytes = raw;

                using (var ms = new MemoryStream(zipBytes))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    var manifest = zip.GetEntry("manifest.json");
                    if (manifest == null) { r.Message = "这不是有效的咕噜备份（缺少 manifest.json）。"; return r; }
                    string json;
                    using (var rd = new StreamReader(manifest.Open(), Encoding.UTF8)) json = rd.ReadToEnd();
                    int schema = 1;
                    // The schema number is read with a regex instead of a JSON parser. When the
                    // field is absent, schema stays 1.
                    var sm = Regex.Match(json, "\"schemaVersion\"\\s*:\\s*(\\d+)");
                    if (sm.Success) int.TryParse(sm.Groups[1].Value, out schema);
                    // Only schema 1 or lower is accepted.
                    if (schema > 1) { r.Message = "备份来自更新的版本（schema " + schema + "），当前程序读不了。"; return r; }

                    // 导入前先自动备份当前数据，避免「一恢复就把现在的东西丢了」
                    try
                    {
                        // The snapshot includes held files and is written unencrypted to the
                        // backup folder under a timestamped name. If it fails, this is logged and
                        // the import continues.
                        if (autoBackup)
                        {
                            var pre = Path.Combine(AppPaths.BackupDir, "auto-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".gpbak");
                            Directory.CreateDirectory(AppPaths.BackupDir);
                            File.WriteAllBytes(pre, BuildZip(root, true, out _));
                            Log.Info("导入前已自动备份当前数据: " + pre);
                        }
                    }
                    catch (Exception bex) { Log.Warn("自动备份失败（继续导入）: " + bex.Message); }
                    int n = 0;
                    foreach (var e in zip.Entries)
                    {
                        if (e.FullName.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
                        {
                            // data/settings.json becomes settings.json under root, with forward
                            // slashes turned into backslashes before the containment check.
                            var rel = e.FullName.Substring(5).Replace('/', '\\');
                            // An unsafe path aborts the import through the outer catch. Entries
                            // extracted before it stay written.
                            if (!TryResolveInside(root, rel, out var dst))
                                throw new InvalidDataException("备份包里有非法路径: " + e.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(dst));
                            // Existing files with the same name are overwritten.
                            e.ExtractToFile(dst, true);
                            n++;
                        }
                        else if (e.FullName.StartsWith("stash/", StringComparison.OrdinalIgnoreCase))
                        {
                            var rel = e.FullName.Substring(6).Replace('/', '\\');
                            // The bare prefix and folder entries ending in a slash are skipped.
                            // Folders are created from the file paths instead.
                            if (rel.Length == 0 || rel.EndsWith("\\")) continue;
                            // Held files go into the current holding folder, not under root. Their
                            // index comes back separately as data/stash.json.
                            if (!TryResolveInside(AppPaths.StashDir, rel, out var dstS))
                                throw new InvalidDataException("备份包里有非法路径: " + e.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(dstS));
                            e.ExtractToFile(dstS, true);
                            n++;
                        }
                    }
                    r.Ok = true;
                    r.Files = n;
                    r.Message = "已恢复 " + n + " 个文件。建议重启咕噜桌宠让设置完全生效。";
                    Log.Info("备份导入: " + path + " " + r.Message);
                    return r;
                }
            }
            catch (Exception ex)
            {
                Log.Error("导入备份失败", ex); r.Message = "导入失败：" + ex.Message; return r;
            }
        }

        /// <summary>
        /// Header that marks an encrypted backup. Its bytes are only compared.
        /// </summary>
        private static readonly byte[] Magic = { 0x47, 0x50, 0x42, 0x4B, 0x31 };
        /// <summary>
        /// With the 5-byte header, a file has 5 + 16 + 12 + 16 = 49 bytes before the ciphertext.
        /// </summary>
        private const int SaltSize = 16, IvSize = 12, TagSize = 16, Pbkdf2Rounds = 100_000;

        public static bool IsEncrypted(byte[] head)
        {
            // Null or too-short input counts as unencrypted, so Import then treats it as a plain
            // zip.
            if (head == null || head.Length < Magic.Length) return false;
            for (int i = 0; i < Magic.Length; i++) if (head[i] != Magic[i]) return false;
            return true;
        }

        public static bool IsEncryptedFile(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var buf = new byte[Magic.Length];
                    // A file shorter than the header reads as unencrypted. Open or read errors
                    // also give false.
                    if (fs.Read(buf, 0, buf.Length) < buf.Length) return false;
                    return IsEncrypted(buf);
                }
            }
            catch { return false; }
        }

        private static byte[] BuildZip(string root, bool includeStash, out int files)
        {
            files = 0;
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives the archive's disposal, which
                // writes the zip's central directory. ToArray runs only after that.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var f in DataFiles)
                    {
                        var p = Path.Combine(root, f);
                        if (File.Exists(p)) { zip.CreateEntryFromFile(p, "data/" + f, CompressionLevel.Optimal); files++; }
                    }
                    var skinDir = Path.Combine(root, "skins");
                    if (Directory.Exists(skinDir))
                    {
                        foreach (var f in Directory.GetFiles(skinDir, "*", SearchOption.AllDirectories))
                        {
                            // Names are made relative to the skins folder, so skins\a\b.png
                            // becomes data/skins/a/b.png, and Import writes it back to
                            // root\skins\a\b.png.
                            var rel = f.Substring(skinDir.Length).TrimStart('\\').Replace('\\', '/');
                            zip.CreateEntryFromFile(f, "data/skins/" + rel, CompressionLevel.Optimal); files++;
                        }
                    }
                    if (includeStash)
                    {
                        var stash = AppPaths.StashDir; // 文件夹覆盖后是新目录，必须跟着它走
                        if (Directory.Exists(stash))
                        {
                            foreach (var f in Directory.GetFiles(stash, "*", SearchOption.AllDirectories))
                            {
                                // Paths are relative to the holding folder, so they extract into
                                // whichever folder is current at import time.
                                var rel = f.Substring(stash.Length).TrimStart('\\').Replace('\\', '/');
                                zip.CreateEntryFromFile(f, "stash/" + rel, CompressionLevel.Optimal); files++;
                            }
                        }
                    }
                    // The manifest is written last so that its files count covers every entry
                    // added above. It is hand-built JSON.
                    var man = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
                    using (var w = new StreamWriter(man.Open(), new UTF8Encoding(false)))
                    {
                        w.Write("{\n");
                        w.Write("  \"app\": \"GuluPet\",\n");
                        w.Write("  \"schemaVersion\": 1,\n");
                        w.Write("  \"version\": \"" + App.VersionText + "\",\n");
                        w.Write("  \"exportedAt\": \"" + DateTime.Now.ToString("o") + "\",\n");
                        w.Write("  \"includeStash\": " + (includeStash ? "true" : "false") + ",\n");
                        w.Write("  \"files\": " + files + "\n");
                        w.Write("}\n");
                    }
                }
                return ms.ToArray();
            }
        }

        private static void WriteEncrypted(Stream output, byte[] plain, string password)
        {
            // A fresh random salt and nonce are drawn for every export, so the same password and
            // data never reuse a key and nonce pair.
            var salt = new byte[SaltSize]; var iv = new byte[IvSize];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); rng.GetBytes(iv); }
            var key = DeriveKey(password, salt);
            var cipher = new byte[plain.Length]; var tag = new byte[TagSize];
            // The ciphertext has the same length as the zip. The tag is stored separately in the
            // header.
            using (var aes = new AesGcm(key, TagSize)) aes.Encrypt(iv, plain, cipher, tag);
            output.Write(Magic, 0, Magic.Length);
            output.Write(salt, 0, salt.Length);
            output.Write(iv, 0, iv.Length);
            output.Write(tag, 0, tag.Length);
            output.Write(cipher, 0, cipher.Length);
            // The derived key is cleared once it has been used.
            Array.Clear(key, 0, key.Length);
        }

        private static byte[] ReadEncrypted(byte[] data, string password)
        {
            int header = Magic.Length + SaltSize + IvSize + TagSize;
            // Data that is only the 49-byte header, or shorter, has no ciphertext and is rejected.
            if (data.Length <= header) return null;
            var salt = new byte[SaltSize]; var iv = new byte[IvSize]; var tag = new byte[TagSize];
            Buffer.BlockCopy(data, Magic.Length, salt, 0, SaltSize);
            Buffer.BlockCopy(data, Magic.Length + SaltSize, iv, 0, IvSize);
            Buffer.BlockCopy(data, Magic.Length + SaltSize + IvSize, tag, 0, TagSize);
            int cipherLen = data.Length - header;
            var cipher = new byte[cipherLen];
            Buffer.BlockCopy(data, header, cipher, 0, cipherLen);
            var key = DeriveKey(password, salt);
            var plain = new byte[cipherLen];
            try
            {
                // Decrypt throws when the tag does not match, and the catch turns that into null.
                using (var aes = new AesGcm(key, TagSize)) aes.Decrypt(iv, cipher, tag, plain);
                return plain;
            }
            catch { return null; }
            finally { Array.Clear(key, 0, key.Length); }
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            // PBKDF2 with SHA-256 and 100,000 rounds gives a 32-byte key for AES-256.
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", salt, Pbkdf2Rounds, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }
    }
}
