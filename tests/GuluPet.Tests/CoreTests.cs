/*
 * Checks core helpers: AppSettings time parsing and do-not-disturb windows, including one that
 * wraps past midnight. It also covers the Json save/load round trip with its handling of malformed
 * or missing files, and digit hot-key names. A second class, in the shared AppPaths collection,
 * checks that Diagnostics leaves the content of an unparsable settings file out of its sanitized
 * output.
 */
using System.Reflection;
using GuluPet.Core;
using GuluPet.Interop;
using Xunit;

namespace GuluPet.Tests;

public class CoreTests
{
    [Fact]
    public void QuietHours_ParseTimesAndSpanMidnight()
    {
        Assert.True(AppSettings.TryParseTime("8:5", out var t));
        Assert.Equal(new TimeSpan(8, 5, 0), t);
        // A full-width colon is accepted like ':' and single-digit parts parse, while an hour of
        // 25 is rejected.
        Assert.True(AppSettings.TryParseTime("22：30", out t));
        Assert.Equal(new TimeSpan(22, 30, 0), t);
        Assert.False(AppSettings.TryParseTime("25:00", out _));

        // A start later than the end means the window crosses midnight: 23:00 and 07:00 fall
        // inside it, noon does not.
        var night = new AppSettings { DndEnabled = true, DndStart = "22:30", DndEnd = "08:00" };
        Assert.True(night.IsDndNow(new DateTime(2026, 12, 2, 23, 0, 0)));
        Assert.True(night.IsDndNow(new DateTime(2026, 12, 2, 7, 0, 0)));
        Assert.False(night.IsDndNow(new DateTime(2026, 12, 2, 12, 0, 0)));

        var day = new AppSettings { DndEnabled = true, DndStart = "09:00", DndEnd = "18:00" };
        Assert.True(day.IsDndNow(new DateTime(2026, 12, 2, 10, 0, 0)));
        Assert.False(day.IsDndNow(new DateTime(2026, 12, 2, 19, 0, 0)));
        // With DndEnabled false, even a window covering nearly the whole day reports not active.
        Assert.False(new AppSettings { DndEnabled = false, DndStart = "00:00", DndEnd = "23:59" }.IsDndNow(DateTime.Now));
    }

    [Fact]
    public void Json_RoundTripsAndRejectsMalformedText()
    {
        var path = Path.Combine(Path.GetTempPath(), "gulu-test-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            Assert.True(Json.Save(path, new PetState { Affection = 123.5, TotalTouches = 7 }));
            // Property names are written in lower camel case, as "affection" shows.
            Assert.Contains("\"affection\"", File.ReadAllText(path));
            var back = Json.Load(path, new PetState());
            Assert.Equal(123.5, back.Affection);
            Assert.Equal(7, back.TotalTouches);
        }
        finally { File.Delete(path); }
        // Malformed text yields null rather than an exception.
        Assert.Null(Json.LoadFromText<PetState>("{ this is not json "));
        var fallback = new PetState();
        // The finally block has deleted the file, so Load returns the very fallback instance it
        // was given.
        Assert.Same(fallback, Json.Load(path, fallback));
    }

    [Fact]
    public void HotKeyDigit_MapsToItsKeyName()
    {
        Assert.Equal("D5", HotKeyManager.NormalizeKeyName("5"));
    }
}

[Collection("AppPaths")]
public class DiagnosticsTests
{
    [Fact]
    public void SettingsThatDoNotParse_AreLeftOutOfThePackage()
    {
        using var root = new TempDataRoot();
        // The file is truncated JSON holding a key-like value, and the sanitized output must not
        // contain that value.
        File.WriteAllText(AppPaths.SettingsFile, "{ \"apiKey\": \"sk-secret\", ");
        // SanitizedSettings is static and non-public, so it is fetched by reflection and invoked
        // with no target and no arguments.
        var sanitized = typeof(Diagnostics).GetMethod("SanitizedSettings", BindingFlags.Static | BindingFlags.NonPublic)!;
        Assert.DoesNotContain("sk-secret", (string)sanitized.Invoke(null, null)!);
    }
}
