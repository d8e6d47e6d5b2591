using System.Reflection;
using GuluPet.Calendar;
using GuluPet.Core;
using GuluPet.Reminder;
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
        var tuesday = DateTime.Now.AddYears(1).Date;
        while (tuesday.DayOfWeek != DayOfWeek.Tuesday) tuesday = tuesday.AddDays(1);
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
            "SUMMARY:Standup",
            "RRULE:FREQ=WEEKLY",
            "DTSTART:" + tuesday.ToString("yyyyMMdd") + "T080000",
            "END:VEVENT",
            "BEGIN:VEVENT",
            "SUMMARY:Old",
            "DTSTART:20200101T080000",
            "END:VEVENT",
            "BEGIN:VEVENT",
            "SUMMARY:Pills",
            "DTSTART:20200101T070000",
            "RRULE:FREQ=DAILY",
            "END:VEVENT",
            "BEGIN:VEVENT",
            "SUMMARY:Course",
            "DTSTART:20200101T070000",
            "RRULE:FREQ=DAILY;UNTIL=20210101",
            "END:VEVENT",
            "END:VCALENDAR");

        var events = IcsImporter.Parse(ics);
        var alarms = IcsImporter.ToAlarms(events, out int skipped);

        Assert.Equal(6, events.Count);
        Assert.Equal(2, skipped);
        Assert.Equal(4, alarms.Count);
        Assert.Equal("Team meeting", alarms[0].Label);
        Assert.Equal(AlarmKind.Once, alarms[0].Kind);
        Assert.Equal(9, alarms[0].OnceAtLocal.Hour);
        Assert.Equal(AlarmKind.Weekly, alarms[1].Kind);
        Assert.Equal(new List<int> { 1, 3 }, alarms[1].Days);
        Assert.Equal(19, alarms[1].Hour);
        // A WEEKLY rule without BYDAY, written before DTSTART, takes the start's weekday.
        Assert.Equal(new List<int> { 2 }, alarms[2].Days);
        // A daily event that began years ago and still recurs is imported; one whose UNTIL has
        // passed is not.
        Assert.Equal("Pills", alarms[3].Label);
        Assert.Equal(7, alarms[3].Days.Count);
    }
}

// Adds alarms through AlarmService and runs the check its timer makes, with the data root in a
// temporary folder; Start is never called, so no WPF type is loaded.
[Collection("AppPaths")]
public class AlarmServiceTests
{
    [Fact]
    public void CheckDue_FiresOrReportsOnlySlotsAfterTheAlarmWasAdded()
    {
        using var root = new TempDataRoot();
        var svc = new AlarmService();
        var fired = new List<Alarm>();
        var missed = new List<Alarm>();
        svc.Triggered += fired.Add;
        svc.MissedDetected += missed.Add;
        var checkDue = typeof(AlarmService).GetMethod("CheckDue", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Alarm EveryDayAt(DateTime t) => svc.Add(new Alarm
        {
            Kind = AlarmKind.Weekly, Days = new List<int> { 1, 2, 3, 4, 5, 6, 7 }, Hour = t.Hour, Minute = t.Minute
        });

        // Slots that passed before the alarm was added neither ring nor count as missed.
        var late = EveryDayAt(DateTime.Now.AddMinutes(-30));
        var recent = EveryDayAt(DateTime.Now.AddMinutes(-2));
        checkDue.Invoke(svc, null);
        Assert.Empty(fired);
        Assert.Empty(missed);

        // For alarms added two days ago, the slot within the grace period rings and the older one
        // is reported as missed, each once.
        late.CreatedUtc = recent.CreatedUtc = DateTime.UtcNow.AddDays(-2);
        checkDue.Invoke(svc, null);
        checkDue.Invoke(svc, null);
        Assert.Same(recent, Assert.Single(fired));
        Assert.Same(late, Assert.Single(missed));
        Assert.Same(late, Assert.Single(svc.PendingMissed));

        // An alarm switched off before its slot and on again after it neither rings nor counts as
        // missed for that slot.
        var paused = EveryDayAt(DateTime.Now.AddMinutes(-30));
        paused.CreatedUtc = DateTime.UtcNow.AddDays(-2);
        svc.Toggle(paused);
        svc.Toggle(paused);
        checkDue.Invoke(svc, null);
        Assert.Same(recent, Assert.Single(fired));
        Assert.Same(late, Assert.Single(missed));
    }
}
