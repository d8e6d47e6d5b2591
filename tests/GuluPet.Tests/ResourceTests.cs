/*
 * Checks the resources shipped under src/assets straight from the source tree: each built-in
 * skin.json carries what SelfTest requires, with its frame and accessory files present and all
 * frames one size, and both quote files parse into QuoteBank with every category the code asks for.
 * The workshop's generated skin.json is read back the same way.
 */
using System.Text.Json;
using GuluPet.Core;
using GuluPet.Pet;
using Xunit;

namespace GuluPet.Tests;

public class ResourceTests
{
    /// <summary>代码里向 QuoteService 要的全部类别（含 Greeting / Part 拼出的）。</summary>
    private static readonly string[] Categories =
    {
        "greet_morning", "greet_noon", "greet_afternoon", "greet_evening", "greet_night",
        "idle", "pet_head", "pet_body", "pet_tail", "feed", "feed_full", "hunger", "sleepy", "wake",
        "level_up", "sedentary", "work_mode", "organize_done", "alarm", "stash_in",
    };

    private static readonly string[] States =
        { "idle", "walk", "sleep", "wake", "happy", "eat", "alarm", "drag", "sad", "jump" };

    private static string Assets()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "src"))) dir = dir.Parent;
        Assert.NotNull(dir);
        return Path.Combine(dir!.FullName, "src", "assets");
    }

    // Skin.LoadFromJson builds System.Windows.Rect hit areas, which needs WindowsBase at run time,
    // so the manifest is read into the same Skin.SkinJson model with the same options instead.
    [Fact]
    public void BuiltinSkinsHaveWhatSelfTestNeeds()
    {
        foreach (var id in SkinLibrary.BuiltinIds)
        {
            string dir = Path.Combine(Assets(), "skins", id);
            var js = JsonSerializer.Deserialize<Skin.SkinJson>(File.ReadAllText(Path.Combine(dir, "skin.json")), Json.Options);
            Assert.False(string.IsNullOrEmpty(js!.Name));
            foreach (var st in States) Assert.True(js.States.TryGetValue(st, out var state) && state.Frames?.Length > 0, id + " " + st);
            foreach (var part in new[] { "head", "body", "tail" }) Assert.True(js.HitAreas.ContainsKey(part), id + " " + part);
            Assert.NotEmpty(js.Accessories);
            Assert.All(js.Accessories, a => Assert.True(File.Exists(Path.Combine(dir, a.Image)), a.Image));
            Assert.Equal(2, js.Behaviors.Count);

            // 所有帧文件都在，且尺寸一致（读 PNG 的 IHDR 宽高）。
            var sizes = js.States.Values.SelectMany(s => s.Frames).Distinct()
                .Select(f => File.ReadAllBytes(Path.Combine(dir, f)).Skip(16).Take(8).ToArray())
                .Select(b => Convert.ToHexString(b)).Distinct();
            Assert.Single(sizes);
        }
        Assert.True(new FileInfo(Path.Combine(Assets(), "skins", "cat", "idle_00.png")).Length > 1000);
    }

    // 工坊生成的 skin.json：多行简介要转义，清单仍可解析且文字原样读回。
    [Fact]
    public void SkinPackBuilder_JsonKeepsMultiLineDescription()
    {
        var draft = new PackDraft { Name = "小\"猫\"", Description = "第一行\r\n第二行\t完" };
        draft.States["idle"] = new List<string> { "idle_00.png" };
        var js = Json.LoadFromText<Skin.SkinJson>(SkinPackBuilder.BuildJson(draft));
        Assert.Equal(draft.Description, js?.Description);
        Assert.Equal(draft.Name, js!.Name);
    }

    [Fact]
    public void QuoteFilesHaveEveryCategory()
    {
        foreach (var file in new[] { "quotes.json", "quotes.en.json" })
        {
            string text = File.ReadAllText(Path.Combine(Assets(), file));
            var bank = Json.LoadFromText<QuoteBank>(text);
            Assert.NotNull(bank);
            foreach (var c in Categories) Assert.True(bank!.Lines.TryGetValue(c, out var l) && l.Count > 0, file + " " + c);
            if (file == "quotes.en.json") Assert.True(text.All(ch => ch < 128), file + " 含非 ASCII 字符");
        }
    }
}
