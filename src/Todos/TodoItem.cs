/*
 * Describes one to-do: its text, whether it is done, an optional local due time and whether the
 * due reminder has already been raised, so TodoService.CheckDue reminds of it only once.
 */
using System;

namespace GuluPet.Todos
{
    /// <summary>一条待办。</summary>
    public class TodoItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Text { get; set; } = "";
        public bool Done { get; set; }

        /// <summary>到点提醒的本地时间；null 表示不提醒。</summary>
        public DateTime? DueAtLocal { get; set; }

        /// <summary>到点提醒是否已经发过，发过就不再重复提醒。</summary>
        public bool Notified { get; set; }
    }
}
