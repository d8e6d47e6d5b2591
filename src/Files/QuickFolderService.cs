/*
 * Keeps an ordered list of folder bookmarks and writes the whole list to the quick-folders file
 * after each change. Load seeds the desktop, Downloads and Documents when the file has no items,
 * then saves once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GuluPet.Core;

namespace GuluPet.Files
{
    /// <summary>自定义快捷文件夹书签。</summary>
    public class QuickFolderService
    {
        private List<QuickFolder> _items = new List<QuickFolder>();

        /// <summary>
        /// Items are in display order; Move changes it by swapping neighbours.
        /// </summary>
        public IReadOnlyList<QuickFolder> Items => _items;

        public void Load()
        {
            var data = Json.Load(AppPaths.QuickFoldersFile, new FileData());
            _items = data?.Items ?? new List<QuickFolder>();
            // An empty list also brings back the defaults, so removing every bookmark restores
            // them on the next Load.
            if (_items.Count == 0)
            {
                // Add does not save here, so the three defaults are written together by the single
                // Save that follows.
                Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "桌面", persist: false);
                Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), "下载", persist: false);
                Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "文档", persist: false);
                Save();
            }
        }

        public void Save()
        {
            Json.Save(AppPaths.QuickFoldersFile, new FileData { Items = _items });
        }

        public void Add(string path, string name = null, bool persist = true)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            // Folders that do not exist are ignored, so a missing Downloads folder is left out of
            // the defaults.
            if (!Directory.Exists(path))
                return;
            // Duplicates are plain case-insensitive string matches; "C:\A" and "C:\A\" count as
            // different.
            foreach (var f in _items)
                if (string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))
                    return;

            if (string.IsNullOrWhiteSpace(name))
                name = Path.GetFileName(path.TrimEnd('\\'));
            if (string.IsNullOrWhiteSpace(name))
                name = path;

            _items.Add(new QuickFolder
            {
                Name = name,
                Path = path
            });
            if (persist)
                Save();
        }

        public void Remove(QuickFolder f)
        {
            // Removes by reference and saves even when the item was not in the list.
            _items.Remove(f);
            Save();
        }

        public void Move(QuickFolder f, int delta)
        {
            var idx = _items.IndexOf(f);
            // A delta of −1 swaps the item with the one above it; a target outside the list does
            // nothing.
            var j = idx + delta;
            if (idx < 0 || j < 0 || j >= _items.Count)
                return;
            var tmp = _items[idx];
            _items[idx] = _items[j];
            _items[j] = tmp;
            Save();
        }

        private class FileData
        {
            public List<QuickFolder> Items { get; set; } = new List<QuickFolder>();
        }
    }
}
