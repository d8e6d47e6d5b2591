/*
 * Tests the chat job: a time question answered by the offline skill backend through ChatService
 * (with the history saved under a temporary data root), the OpenAI-compatible client against a
 * loopback HttpListener that echoes the last user message or refuses a wrong key with 401, and the
 * endpoint completion rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GuluPet.Chat;
using GuluPet.Core;
using Xunit;

namespace GuluPet.Tests
{
    // Shares the "AppPaths" collection with the other tests that re-point the static AppPaths.
    [Collection("AppPaths")]
    public class ChatTests
    {
        [Fact]
        public async Task SkillBackend_AnswersTime_SavesHistory_AndShortensForBubble()
        {
            using var root = new TempDataRoot();
            // TempDataRoot re-runs AppPaths.Init, so the history file must now sit under the
            // temporary folder; otherwise Load and SendAsync would use the normal data root.
            Assert.StartsWith(root.Dir, AppPaths.ChatHistoryFile);
            var chat = new ChatService();
            chat.Load();
            Assert.Empty(chat.History);

            // In a fresh root the reply must come from the backend named "skill". It must also
            // contain a colon, as a clock time does, and stay within 30 characters.
            var reply = await chat.SendAsync("现在几点了", CancellationToken.None);
            Assert.Equal("skill", reply.Backend);
            Assert.False(reply.IsError);
            Assert.Contains(":", reply.Full);
            Assert.True(reply.Full.Length <= 30);
            // Sending stores both turns: the user message first, then the reply text as the second
            // entry.
            Assert.Equal(2, chat.History.Count);
            Assert.True(chat.History[0].IsUser);
            Assert.Equal(reply.Full, chat.History[1].Text);

            // A second service loading the same file sees both entries, which shows that SendAsync
            // saved the history to disk.
            var again = new ChatService();
            again.Load();
            Assert.Equal(2, again.History.Count);

            string longText = "这是一段为了测试气泡截断而特意写得很长很长的回复内容，它应该被裁剪到气泡能放下的长度为止。";
            // A long reply is cut to at most 34 characters ending in an ellipsis. The check after
            // it shows that a multi-line reply keeps only the text up to its first full-width
            // exclamation mark.
            string shortText = ChatService.MakeShort(longText);
            Assert.True(shortText.Length <= 34);
            Assert.EndsWith("…", shortText);
            Assert.Equal("好的！", ChatService.MakeShort("好的！我这就去办。\n第二行"));
        }

        [Fact]
        public async Task ApiBackend_PostsPromptAndMessages_ReturnsReply_And401Throws()
        {
            // Picks a free port by letting the system assign one, then hands it to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 asks the system for any free port, and LocalEndpoint shows which one it
            // assigned.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string lastBody = null, lastPath = null;
            // The fake server answers exactly two requests: the good-key call, then the wrong-key
            // call. It records the body and path of the latest one, so the first request is
            // inspected before the second overwrites them.
            var server = Task.Run(async () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var ctx = await listener.GetContextAsync();
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) lastBody = await r.ReadToEndAsync();
                    lastPath = ctx.Request.Url.AbsolutePath;
                    string answer;
                    // The correct bearer key gets an OpenAI-style choices array whose message
                    // content echoes the last message with a prefix. Any other key gets a 401 with
                    // an error object.
                    if (ctx.Request.Headers["Authorization"] == "Bearer good-key")
                    {
                        using var doc = JsonDocument.Parse(lastBody);
                        var msgs = doc.RootElement.GetProperty("messages");
                        string last = msgs[msgs.GetArrayLength() - 1].GetProperty("content").GetString();
                        answer = JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content = "听到啦：" + last } } } });
                    }
                    else
                    {
                        ctx.Response.StatusCode = 401;
                        answer = "{\"error\":{\"message\":\"Invalid API key\"}}";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            });

            string baseUrl = "http://127.0.0.1:" + port;
            var history = new List<ChatMessage>
            {
                new ChatMessage { Role = "user", Text = "早" },
                new ChatMessage { Role = "assistant", Text = "早上好" },
                new ChatMessage { Role = "user", Text = "陪我聊聊" },
            };
            // The fourth argument reappears as max_tokens in the posted body, checked below.
            var client = new OpenAiChatClient(baseUrl, "good-key", "test-model", 64);
            string reply = await client.CompleteAsync("你是桌宠", history, CancellationToken.None);
            Assert.Equal("听到啦：陪我聊聊", reply);
            // The client posted to /v1/chat/completions even though baseUrl carried no path.
            Assert.Equal("/v1/chat/completions", lastPath);

            using (var doc = JsonDocument.Parse(lastBody))
            {
                var root = doc.RootElement;
                Assert.Equal("test-model", root.GetProperty("model").GetString());
                Assert.Equal(64, root.GetProperty("max_tokens").GetInt32());
                var msgs = root.GetProperty("messages");
                // There are four messages: the system prompt passed to CompleteAsync, then the
                // three history turns with their roles kept. That puts "assistant" at index 2 and
                // the final "user" at index 3.
                Assert.Equal(4, msgs.GetArrayLength());
                Assert.Equal("system", msgs[0].GetProperty("role").GetString());
                Assert.Equal("你是桌宠", msgs[0].GetProperty("content").GetString());
                Assert.Equal("assistant", msgs[2].GetProperty("role").GetString());
                Assert.Equal("user", msgs[3].GetProperty("role").GetString());
            }

            var bad = new OpenAiChatClient(baseUrl, "wrong-key", "test-model", 64);
            // The 401 surfaces as an HttpRequestException whose message carries both the status
            // code and the server's error text.
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => bad.CompleteAsync("你是桌宠", history, CancellationToken.None));
            Assert.Contains("401", ex.Message);
            Assert.Contains("Invalid API key", ex.Message);
            // Awaiting the server task confirms it handled both requests, and rethrows anything
            // the listener loop threw.
            await server;
        }

        [Fact]
        public void NormalizeEndpoint_CompletesBaseUrls_KeepsFullEndpoint()
        {
            Assert.Equal("https://api.example.com/v1/chat/completions", OpenAiChatClient.NormalizeEndpoint("api.example.com"));
            Assert.Equal("https://api.openai.com/v1/chat/completions", OpenAiChatClient.NormalizeEndpoint("https://api.openai.com/v1"));
            Assert.Equal("https://api.openai.com/v1/chat/completions", OpenAiChatClient.NormalizeEndpoint("https://api.openai.com/v1/"));
            Assert.Equal("https://x.ai/v1/chat/completions", OpenAiChatClient.NormalizeEndpoint("https://x.ai/v1/chat/completions"));
        }
    }
}
