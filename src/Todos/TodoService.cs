/*
 * Holds the to-do list, newest first, and persists it to todos.json as {"items":[…]} through
 * Json. Add, Toggle and Remove save at once and raise Changed. CheckDue raises Due once for each
 * open item whose due time has come, marking it notified; Start polls it every five seconds on
 * the UI dispatcher. Only Start touches WPF types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using GuluPet.Core;

namespace GuluPet.Todos
{
    public class TodoService
    {
        /// <summary>
        /// This wrapper gives the saved JSON an items array rather than a bare list.
        /// </summary>
        private class TodoList { public List<TodoItem> Items { get; set; } = new(); }

        DispatcherTimer? _timer;
        List<TodoItem> _items = new();

        /// <summary>某条待办到点时触发（每条只触发一次）。</summary>
        public event Action<TodoItem>? Due;
        /// <summary>列表有增删或勾选时触发。</summary>
        public event Action? Changed;

        /// <summary>新的在前。</summary>
        public IReadOnlyList<TodoItem> Items => _items;
        public int OpenCount => _items.Count(t => !t.Done);

        public void Load()
        {
            var file = Json.Load<TodoList>(AppPaths.TodoFile, new TodoList());
            // A missing or broken file, or one without items, leaves an empty list.
            _items = file?.Items ?? new();
        }

        public void Save()
        {
            Json.Save(AppPaths.TodoFile, new TodoList { Items = _items });
        }

        public void Start()
        {
            if (_timer == null)
            {
                // DispatcherTimer ticks on the UI thread, so Due handlers may touch the pet window.
                _timer = new DispatcherTimer(DispatcherPriority.Background);
                _timer.Interval = TimeSpan.FromSeconds(5);
                _timer.Tick += (_, _) => CheckDue();
            }
            if (!_timer.IsEnabled) _timer.Start();
        }

        /// <summary>新增一条放在最前。文字为空白时不添加，返回 null。</summary>
        public TodoItem? Add(string text, DateTime? due = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var item = new TodoItem { Text = text.Trim(), DueAtLocal = due };
            _items.Insert(0, item);
            SaveAndNotify();
            return item;
        }

        /// <summary>切换完成状态。</summary>
        public void Toggle(string id)
        {
            var item = _items.FirstOrDefault(t => t.Id == id);
            if (item == null) return;
            item.Done = !item.Done;
            SaveAndNotify();
        }

        public void Remove(string id)
        {
            if (_items.RemoveAll(t => t.Id == id) == 0) return;
            SaveAndNotify();
        }

        /// <summary>未完成、已到点且还没提醒过的待办各触发一次 Due。</summary>
        public void CheckDue()
        {
            var now = DateTime.Now;
            var due = _items.Where(t => !t.Done && !t.Notified && t.DueAtLocal is { } at && at <= now).ToList();
            if (due.Count == 0) return;
            // The flag is saved before the events, so a restart does not remind again.
            foreach (var t in due) t.Notified = true;
            Save();
            // Raised after marking, so handlers may change the list safely.
            foreach (var t in due) Due?.Invoke(t);
        }

        private void SaveAndNotify()
        {
            Save();
            Changed?.Invoke();
        }
    }
}
