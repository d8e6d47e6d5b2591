/*
 * Keeps the chat history (saved to chathistory.json) and answers each message through one of two
 * backends chosen by the ChatBackend setting: "skill" is the offline SkillEngine, "api" the
 * user's OpenAI-compatible endpoint, and "auto" the API once its address, model and key are all
 * set, otherwise the skill engine. Settings are read at each call; when App or its settings are
 * not available, defaults are used. Cancellation propagates; other API failures become an error
 * reply that is shown but not kept in the history.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GuluPet.Core;

namespace GuluPet.Chat
{
    /// <summary>聊天：历史记录 + 选择回复来源（本地技能 / 大模型接口）。</summary>
    public class ChatService
    {
        /// <summary>发给大模型的最近消息条数（含本次提问）。</summary>
        private const int ContextMessages = 12;
        /// <summary>本地最多保留的消息条数，多了丢最早的。</summary>
        private const int MaxKept = 200;
        private const int ShortMax = 34;

        private readonly SkillEngine _skill = new SkillEngine();
        private List<ChatMessage> _messages = new List<ChatMessage>();

        public IReadOnlyList<ChatMessage> History => _messages;

        public void Load()
        {
            var file = Json.Load<ChatHistoryFile>(AppPaths.ChatHistoryFile, new ChatHistoryFile());
            _messages = file?.Messages ?? new List<ChatMessage>();
            _messages.RemoveAll(m => m == null);
        }

        public void Save() => Json.Save(AppPaths.ChatHistoryFile, new ChatHistoryFile { Messages = _messages });

        public void Clear()
        {
            _messages.Clear();
            Save();
        }

        /// <summary>当前回复来源的说明文字（设置页和聊天窗标题栏显示）。</summary>
        public string BackendLabel
        {
            get
            {
                var s = CurrentSettings();
                string label = UsesApi(s) ? "大模型 · " + s.ApiModel : "本地小技能";
                return IsAuto(s) ? "自动 · " + label : label;
            }
        }

        /// <summary>
        /// 记下用户的话，向选中的来源要回复，记下回复并保存。取消会抛出 OperationCanceledException；
        /// 接口的其他错误变成 IsError 的回复（不写进历史）。
        /// </summary>
        public async Task<ChatReply> SendAsync(string text, CancellationToken ct)
        {
            var s = CurrentSettings();
            Append(new ChatMessage { Role = "user", Text = text, AtLocal = DateTime.Now });

            ChatReply reply;
            if (!UsesApi(s))
            {
                reply = Make(_skill.Reply(text), "skill");
            }
            else
            {
                try
                {
                    reply = Make(await AskApiAsync(s, ct), "api");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    Log.Warn("大模型回复失败: " + ex.Message);
                    return new ChatReply { Full = "没连上大模型：" + ex.Message, Short = "哎呀，没连上大模型。", Backend = "api", IsError = true };
                }
            }

            Append(new ChatMessage { Role = "assistant", Text = reply.Full, AtLocal = DateTime.Now });
            Save();
            return reply;
        }

        private async Task<string> AskApiAsync(AppSettings s, CancellationToken ct)
        {
            if (!ApiConfigured(s)) throw new InvalidOperationException("请先在 设置 › 聊天 里填好接口地址、模型和 API Key。");
            var client = new OpenAiChatClient(s.ApiBaseUrl, SecretStore.Unprotect(s.ApiKey), s.ApiModel, s.ApiMaxTokens);
            int from = Math.Max(0, _messages.Count - ContextMessages);
            var recent = _messages.GetRange(from, _messages.Count - from);
            string prompt = string.IsNullOrWhiteSpace(s.ChatSystemPrompt)
                ? "你是桌面宠物「" + (string.IsNullOrWhiteSpace(s.PetName) ? "咕噜" : s.PetName) + "」，用一两句中文短句回答，语气可爱。"
                : s.ChatSystemPrompt;
            string answer = await client.CompleteAsync(prompt, recent, ct);
            if (answer.Length == 0) throw new InvalidOperationException("大模型返回了空回复。");
            return answer;
        }

        private void Append(ChatMessage m)
        {
            _messages.Add(m);
            if (_messages.Count > MaxKept) _messages.RemoveRange(0, _messages.Count - MaxKept);
        }

        private static ChatReply Make(string full, string backend)
        {
            return new ChatReply { Full = full, Short = MakeShort(full), Backend = backend };
        }

        /// <summary>
        /// 气泡用的精简版：取第一行的第一句，超过 34 字截断并加「…」。
        /// </summary>
        public static string MakeShort(string text)
        {
            string t = (text ?? "").Trim();
            int nl = t.IndexOfAny(new[] { '\r', '\n' });
            if (nl >= 0) t = t.Substring(0, nl).Trim();
            int end = t.IndexOfAny(new[] { '。', '！', '？', '!', '?' });
            if (end >= 0) t = t.Substring(0, end + 1);
            return t.Length <= ShortMax ? t : t.Substring(0, ShortMax - 1) + "…";
        }

        private static bool IsAuto(AppSettings s)
        {
            return !string.Equals(s.ChatBackend, "skill", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(s.ChatBackend, "api", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"api" 总走接口；"auto"（或没设）在地址、模型、Key 都填了时走接口。</summary>
        private static bool UsesApi(AppSettings s)
        {
            if (string.Equals(s.ChatBackend, "api", StringComparison.OrdinalIgnoreCase)) return true;
            return IsAuto(s) && ApiConfigured(s);
        }

        private static bool ApiConfigured(AppSettings s)
        {
            return !string.IsNullOrWhiteSpace(s.ApiBaseUrl) && !string.IsNullOrWhiteSpace(s.ApiModel)
                && !string.IsNullOrEmpty(s.ApiKey);
        }

        /// <summary>
        /// 当前设置；App 还没准备好（或根本没有 WPF 环境）时用默认设置。
        /// App 只在 AppSettingsFromApp 里出现，读不到时异常在这里被接住。
        /// </summary>
        private static AppSettings CurrentSettings()
        {
            try { return AppSettingsFromApp() ?? new AppSettings(); }
            catch (Exception) { return new AppSettings(); }
        }

        private static AppSettings AppSettingsFromApp() => App.Settings?.Current;
    }
}
