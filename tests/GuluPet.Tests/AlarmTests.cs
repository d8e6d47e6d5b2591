using GuluPet.Calendar;
using GuluPet.Core;
using Xunit;

namespace GuluPet.Tests;

public class AlarmTests
{
    [Fact]
    public void NextOccurrence_FollowsKindSnoozeAndEnabled()
    {
        var tuesday = new DateTime(2026, 12, 1, 10, 0, 0);
        var weekly = new Alarm { Kind = AlarmKind.Weekly, Days = new List<int> { 3, 5 }, Hour = 8, Minute = 30 };
        Assert.Equal(new DateTime(2026, 12, 2, 8, 30, 0), weekly.NextOccurrence(tuesday));

        var once = new Alarm { Kind = AlarmKind.Once, OnceAtLocal = tuesday.AddHours(2) };
        Assert.Equal(tuesday.AddHours(2), once.NextOccurrence(tuesday));
        Assert.Null(once.NextOccurrence(tuesday.AddHours(3)));

        weekly.SnoozeUntilLocal = tuesday.AddMinutes(5);
        Assert.Equal(tuesday.AddMinutes(5), weekly.NextOccurrence(tuesday));

        weekly.Enabled = false;
        Assert.Null(weekly.NextOccurrence(tuesday));
    }

    [Fact]
    public void IcsImport_UnfoldsLinesAndMapsOneOffWeeklyAndSkipped()
    {
        var next = DateTime.Now.AddYears(1).ToString("yyyyMMdd");
        var ics = string.Join("\r\n",
            "BEGIN:VCALENDAR",
            "BEGIN:VEVENT",
            "SUMMARY:Team",
            "  meeting",
            "DTSTART:" + next + "T093000",
            "END:VEVENT",
            "BEGIN:VEVENT",
            "SUMMARY:Gym",
            "DTSTART:" + next + "T190000",
            "RRULE:FREQ=WEEKLY;BYDAY=MO,WE",
            "END:VEVENT",
            "BEGIN:VEVENT",
            "SUMMARY:Old",
            "DTSTART:20200101T080000",
            "END:VEVENT",
            "END:VCALENDAR");

        var events = IcsImporter.Parse(ics);
        var alarms = IcsImporter.ToAlarms(events, out int skipped);

        Assert.Equal(3, events.Count);
        Assert.Equal(1, skipped);
        Assert.Equal(2, alarms.Count);
        Assert.Equal("Team meeting", alarms[0].Label);
        Assert.Equal(AlarmKind.Once, alarms[0].Kind);
        Assert.Equal(9, alarms[0].OnceAtLocal.Hour);
        Assert.Equal(AlarmKind.Weekly, alarms[1].Kind);
        Assert.Equal(new List<int> { 1, 3 }, alarms[1].Days);
        Assert.Equal(19, alarms[1].Hour);
    }
}
