/*
 * Talks to any OpenAI-compatible chat-completions endpoint the user configures. The base URL is
 * completed to a full endpoint, the request carries the model, the system prompt followed by the
 * conversation, and max_tokens, with Bearer auth. The first choice's message content is returned;
 * an HTTP failure or an unreadable answer becomes an exception with a readable message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GuluPet.Chat
{
    /// <summary>OpenAI 兼容的 chat/completions 客户端。</summary>
    public class OpenAiChatClient
    {
        /// <summary>
        /// A single static HttpClient serves every instance, since ChatService builds a new
        /// OpenAiChatClient for each message. The 60-second timeout applies regardless of the
        /// caller's token. When it expires the token is not cancelled, so ChatService's filtered
        /// catch sends the timeout to its error-reply branch instead of rethrowing it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly string _endpoint;
        private readonly string _apiKey;
        private readonly string _model;
        private readonly int _maxTokens;

        public OpenAiChatClient(string baseUrl, string apiKey, string model, int maxTokens)
        {
            // The endpoint is completed once here and reused by every request; a blank baseUrl
            // yields an empty endpoint.
            _endpoint = NormalizeEndpoint(baseUrl);
            // Null key and model become empty strings, so neither the Bearer header nor the JSON
            // body carries null; maxTokens goes into the body unchanged.
            _apiKey = apiKey ?? "";
            _model = model ?? "";
            _maxTokens = maxTokens;
        }

        /// <summary>
        /// 补全接口地址：没写协议补 https://；已是 …/chat/completions 原样返回；
        /// 以 /v1（或 /v4 等版本号）结尾只补 /chat/completions；否则补 /v1/chat/completions。
        /// </summary>
        public static string NormalizeEndpoint(string baseUrl)
        {
            string u = (baseUrl ?? "").Trim();
            if (u.Length == 0) return "";
            if (!u.Contains("://")) u = "https://" + u;
            u = u.TrimEnd('/');
            if (u.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return u;
            // Any path ending in v plus digits counts as a version segment; a base such as
            // "host/api" does not match and falls through to get "/v1/chat/completions" appended.
            if (Regex.IsMatch(u, @"/v\d+$", RegexOptions.IgnoreCase)) return u + "/chat/completions";
            return u + "/v1/chat/completions";
        }

        /// <summary>发一次对话请求，返回第一条回复的文字。</summary>
        public async Task<string> CompleteAsync(string systemPrompt, IEnumerable<ChatMessage> messages, CancellationToken ct)
        {
            // The system prompt always comes first, followed by the messages in the order given;
            // any message that is not from the user is sent with the assistant role.
            var list = new List<object> { new { role = "system", content = systemPrompt ?? "" } };
            foreach (var m in messages)
                list.Add(new { role = m.IsUser ? "user" : "assistant", content = m.Text ?? "" });
            // The anonymous-type property names are serialized as written, so the body's fields
            // are exactly model, messages and max_tokens.
            string body = JsonSerializer.Serialize(new { model = _model, messages = list, max_tokens = _maxTokens });

            using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status check so that a failing response can still supply
            // its error text.
            string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                string detail = ErrorMessageOf(text);
                throw new HttpRequestException("接口返回 " + (int)resp.StatusCode + " " + resp.ReasonPhrase
                    + (detail.Length > 0 ? "：" + detail : ""), null, resp.StatusCode);
            }

            try
            {
                using var doc = JsonDocument.Parse(text);
                // Each step along choices[0].message.content throws its own exception type when
                // the shape is wrong, which is why the catch below lists exactly those types. A
                // JSON null content comes back as an empty string, which ChatService then turns
                // into its empty-reply error.
                var content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content");
                return (content.GetString() ?? "").Trim();
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException
                                       || ex is InvalidOperationException || ex is IndexOutOfRangeException)
            {
                throw new InvalidOperationException("接口返回的内容里没有找到回复：" + Snippet(text), ex);
            }
        }

        /// <summary>取 {"error":{"message":…}} 里的说明；不是这种格式就用原文开头。</summary>
        private static string ErrorMessageOf(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var err))
                {
                    // Two shapes are accepted: error as a plain string, or an object with a string
                    // message. An empty message gives an empty detail, and the status line is then
                    // thrown without a suffix.
                    if (err.ValueKind == JsonValueKind.String) return err.GetString() ?? "";
                    if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var msg)
                        && msg.ValueKind == JsonValueKind.String) return msg.GetString() ?? "";
                }
            }
            catch (JsonException) { }
            // A body that is not JSON, or JSON without a usable error field, falls back to its
            // opening text.
            return Snippet(body);
        }

        private static string Snippet(string s)
        {
            s = (s ?? "").Trim();
            // A 300-character error page becomes its first 120 characters plus an ellipsis, which
            // keeps exception messages short.
            return s.Length > 120 ? s.Substring(0, 120) + "…" : s;
        }
    }
}
