/*
 * Records one file or folder moved into the stash: where it came from, its stored name, when it
 * was added and its size. Age, a seven-day expiry flag and a readable size are derived on each
 * read.
 */
using System;

namespace GuluPet.Core
{
    /// <summary>一个被收纳的文件/文件夹。</summary>
    public class StashEntry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; }
        public string OriginalPath { get; set; }

        /// <summary>在收纳库中的存储名。</summary>
        public string StoredName { get; set; }
        public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
        public long SizeBytes { get; set; }

        /// <summary>
        /// Whole days since the entry was added, rounded down and never negative; the entry counts
        /// as expired once this reaches 7.
        /// </summary>
        public int AgeDays => Math.Max(0, (int)(DateTime.UtcNow - AddedUtc).TotalDays);
        public bool IsExpired => AgeDays >= 7;

        public string SizeText
        {
            get
            {
                double b = SizeBytes;
                // Each step divides by 1024, so 1536 bytes shows as "1.5 KB".
                if (b < 1024) return b.ToString("0") + " B";
                if (b < 1024 * 1024) return (b / 1024).ToString("0.#") + " KB";
                if (b < 1024 * 1024 * 1024) return (b / 1024 / 1024).ToString("0.#") + " MB";
                return (b / 1024 / 1024 / 1024).ToString("0.##") + " GB";
            }
        }
    }
}
