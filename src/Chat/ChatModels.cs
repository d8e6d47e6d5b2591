/*
 * Plain data for chat: a reply with full and short text, the backend that produced it (defaulting
 * to "skill") and an error flag. It also holds timestamped messages, whose role is matched
 * case-insensitively against "user", and a wrapper list for saving the history.
 */
using System;
using System.Collections.Generic;

namespace GuluPet.Chat
{
    public class ChatReply
    {
        public string Full { get; set; } = "";
        public string Short { get; set; } = "";
        public string Backend { get; set; } = "skill";
        public bool IsError { get; set; }
    }

    public class ChatMessage
    {
        public string Role { get; set; }
        public string Text { get; set; }
        public DateTime AtLocal { get; set; } = DateTime.Now;

        public bool IsUser => string.Equals(Role, "user", StringComparison.OrdinalIgnoreCase);
        public string TimeText => AtLocal.ToString("HH:mm");
    }

    public class ChatHistoryFile
    {
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
    }
}
