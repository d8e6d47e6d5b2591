/*
 * Tests pet growth through PetStateService under a temporary data root: feeding, patting, level,
 * emotion, saving, and decay charged on save. Festival's table greetings must repeat across one
 * day and be absent on dates outside the table.
 */
using GuluPet.Core;
using GuluPet.Culture;
using Xunit;

namespace GuluPet.Tests;

[Collection("AppPaths")]
public class PetGrowthTests
{
    [Fact]
    public void FeedAndPat_RaiseAffectionLevelAndAreSaved()
    {
        using var root = new TempDataRoot();
        var svc = new PetStateService();
        svc.Load();
        svc.Feed(50, 5, 30);
        Assert.Equal(100, svc.Current.Satiety, 1);
        svc.PatHead(25);
        // After one feed and one pat, affection stands at 55, which puts the pet at level 2 with a
        // happy emotion.
        Assert.Equal(55, svc.Current.Affection, 3);
        Assert.Equal(2, svc.Current.Level);
        Assert.Equal(Emotion.Happy, svc.Current.Emotion);
        svc.Save(true);

        var back = new PetStateService();
        back.Load();
        Assert.Equal(55, back.Current.Affection, 3);
        Assert.Equal(1, back.Current.TotalFeeds);
        Assert.Equal(1, back.Current.TotalTouches);

        // A save an hour after the last decay charges that hour (4 satiety) before it moves on.
        back.Current.LastDecayUtc = DateTime.UtcNow.AddHours(-1);
        // Save applies the pending decay to Current in place before writing, so the reduced
        // satiety is visible right after the call.
        back.Save(true);
        Assert.Equal(96, back.Current.Satiety, 1);
    }

    [Fact]
    public void Festival_GreetsOnTableDatesOnly()
    {
        var line = Festival.TodayLine(new DateTime(2026, 12, 25, 9, 0, 0), "咕噜");
        Assert.Contains(line, new[] { "圣诞快乐！我把袜子挂好了。", "今天会有礼物吗？" });
        // The same date at a different hour gives the same line, so the pick between the two
        // candidates depends on the day, not the time.
        Assert.Equal(line, Festival.TodayLine(new DateTime(2026, 12, 25, 20, 0, 0), "咕噜"));
        // A date with no table entry yields null.
        Assert.Null(Festival.TodayLine(new DateTime(2026, 12, 18), "咕噜"));
    }
}
