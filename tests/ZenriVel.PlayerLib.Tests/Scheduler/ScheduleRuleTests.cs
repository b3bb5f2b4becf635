/*
 * Pins down the schedule rules through ScheduleEntry.RunsAt, ScheduleFileRepository and
 * AtomicSchedule. It covers which dates and times an entry covers, when a schedule file is
 * refused, how sun-relative times resolve, and which event the schedule picks. Each theory builds
 * its entries in code or in a temporary file. It then asks for the run or event on fixed December
 * 2026 dates and compares either local "dd HH:mm" text or the event name. The pick theory reads
 * its whole setup from the situation text, so each case's wording chooses both the call made and
 * the shows, on-demand event and play history it runs against.
 */
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib.Tests.Scheduler;

/// <summary>
/// When schedule entries run, and which show the schedule picks, on Monday 2026-12-14 (local time).
/// </summary>
public class ScheduleRuleTests
{
    /// <summary>
    /// Fixed so that weekday cases repeat: 2026-12-14 is a Monday, so the Friday,Saturday entry
    /// gives no run on it but does give one on Friday the 18th.
    /// </summary>
    private static readonly DateOnly Monday = new(2026, 12, 14);

    /// <summary>
    /// An entry from "start" to "end" (hh:mm, or sunrise/sunset with an offset) on the days and dates
    /// given; expected: the run that starts on <paramref name="date"/>, local "dd HH:mm-dd HH:mm", or none.
    /// </summary>
    [Theory]
    [InlineData("Friday,Saturday", null, null, "18:00", "20:00", "2026-12-14", null)]
    [InlineData("Friday,Saturday", null, null, "18:00", "20:00", "2026-12-18", "18 18:00-18 20:00")]
    [InlineData(null, "2026-12-01", "2026-12-24", "18:00", "20:00", "2026-11-30", null)]
    [InlineData(null, "2026-12-01", "2026-12-24", "18:00", "20:00", "2026-12-24", "24 18:00-24 20:00")]
    [InlineData(null, "2026-12-01", "2026-12-24", "18:00", "20:00", "2026-12-25", null)]
    [InlineData(null, null, null, "22:00", "02:00", "2026-12-14", "14 22:00-15 02:00")]
    public void AnEntryRunsOnItsDaysAndDatesAndEndsPastMidnight(string? days, string? from, string? to, string start, string end,
                                                                           string date, string? expected)
    {
        // A null days list becomes an empty array and null dates leave the entry unbounded; the
        // last case, with neither, still runs on this Monday, so no days and no dates means every
        // day.
        var entry = new ScheduleEntry
        {
            Days = days?.Split(',').Select(Enum.Parse<DayOfWeek>).ToArray() ?? [],
            StartDate = from is null ? null : DateOnly.Parse(from),
            EndDate = to is null ? null : DateOnly.Parse(to),
            Start = new ScheduleTime { Time = TimeSpan.Parse(start) },
            End = new ScheduleTime { Time = TimeSpan.Parse(end) },
        };

        // Coordinates are null because only clock times are used here. The date bounds are
        // inclusive: an entry from 2026-12-01 to 2026-12-24 runs on the 24th but not on the 25th
        // or on 30 November.
        var range = entry.RunsAt(DateOnly.Parse(date), null, null);

        // An end earlier than the start rolls over to the next day, so 22:00 to 02:00 started on
        // the 14th formats as "14 22:00-15 02:00".
        Assert.Equal(expected, range is null ? null : $"{range.StartTime:dd HH:mm}-{range.EndTime:dd HH:mm}");
    }

    /// <summary>
    /// An entry that gives only one of start and end leaves the schedule file unread.
    /// </summary>
    [Theory]
    [InlineData("start")]
    [InlineData("end")]
    public void AnEntryWithoutStartOrEndIsNotRead(string given)
    {
        var file = Path.GetTempFileName();
        // The $$ raw string takes {{given}} as its interpolation, so single braces stay literal
        // JSON and the entry holds only a "start" or only an "end" object.
        File.WriteAllText(file, $$"""[ { "filepath": "/shows/a.zvlshow", "scheduleEntries": [ { "{{given}}": { "time": "18:00:00" } } ] } ]""");

        Assert.Empty(new ScheduleFileRepository(file).GetScheduledShows());
        File.Delete(file);
    }

    /// <summary>
    /// From 30 minutes before sunset to the next sunrise. Published times (UTC): London 2026-06-21
    /// sunset 20:21, 06-22 sunrise 03:43; New York 2026-12-21 sunset 21:32, 12-22 sunrise 12:17.
    /// </summary>
    [Theory]
    [InlineData(51.5074, -0.1278, "2026-06-21", "2026-06-21 20:21", "2026-06-22 03:43")]
    [InlineData(40.7128, -74.0060, "2026-12-21", "2026-12-21 21:32", "2026-12-22 12:17")]
    public void SunRelativeTimesFollowSunsetAndSunriseAtThePlace(double latitude, double longitude, string date, string sunsetUtc, string sunriseUtc)
    {
        // The -30 minute offset applies to sunset; the end has no offset, so it falls on sunrise
        // itself, which in both cases lies on the following day.
        var entry = new ScheduleEntry
        {
            Start = new ScheduleTime { From = ScheduleTimeBase.Sunset, Time = TimeSpan.FromMinutes(-30) },
            End = new ScheduleTime { From = ScheduleTimeBase.Sunrise },
        };

        // Decimal coordinates feed the sun calculation, and the result is taken as non-null for
        // these places.
        var range = entry.RunsAt(DateOnly.Parse(date), (decimal)latitude, (decimal)longitude)!;

        // Each expected UTC time is shifted by the offset before the local comparison, e.g. a
        // London sunset of 20:21 UTC gives a start of 19:51 UTC.
        AssertNear(DateTime.Parse(sunsetUtc).AddMinutes(-30), range.StartTime);
        AssertNear(DateTime.Parse(sunriseUtc), range.EndTime);
        // Without coordinates a sun-relative entry gives no run at all.
        Assert.Null(entry.RunsAt(DateOnly.Parse(date), null, null));
    }

    /// <summary>
    /// Shows: "season" all December 18:00-22:00, "week" this week 19:00-21:00, "override" today only
    /// 20:30-21:30 (an override), "far" a single day some days ahead 18:00-19:00; an on-demand show
    /// 19:15-21:15 (or to 19:45). Expected: the name of the event the schedule gives (after the running show,
    /// whichever show is offered), or none.
    /// </summary>
    [Theory]
    [InlineData("at 18:30", "season")]
    [InlineData("at 19:30", "week")]
    [InlineData("at 19:30, week played today", "season")]
    [InlineData("at 19:30, on demand", "ondemand")]
    [InlineData("at 19:30, on demand, schedule disabled", "ondemand")]
    [InlineData("at 19:30, schedule disabled", null)]
    [InlineData("after week running at 20:00, on demand", "ondemand")]
    [InlineData("after week running at 20:00, on demand over by 19:45", "override")]
    [InlineData("after override running at 20:45, on demand", "season")]
    [InlineData("determine after week running at 20:00, season offered", "override")]
    [InlineData("next after 2026-12-21 at 23:00, far in 7 days", "far")]
    [InlineData("next after 2026-12-21 at 23:00, far in 8 days", null)]
    public void TheSchedulePicksOnDemandThenTheShortestSpanSkippingWhatPlayedToday(string situation, string? expected)
    {
        // Cases naming 2026-12-21 move to the following Monday, so the far show is counted from
        // there.
        var day = situation.Contains("2026-12-21") ? Monday.AddDays(7) : Monday;
        // The time is the five characters after the first "at ": "at 19:30, on demand" gives 19:30
        // and "after week running at 20:00" gives 20:00.
        var now = day.ToDateTime(TimeOnly.Parse(situation.Split("at ")[1][..5]), DateTimeKind.Local);
        var week = Entry("2026-12-14", "2026-12-20", "19:00", "21:00");
        var shows = new List<ScheduledShow>
        {
            Show("season", Entry("2026-12-01", "2026-12-31", "18:00", "22:00")),
            Show("week", week),
            Show("override", Entry("2026-12-14", "2026-12-14", "20:30", "21:30", ScheduleType.Override)),
        };
        if (situation.Contains("far"))
        {
            // The far show replaces all others; it is found 7 days ahead but not 8, so EventAfter
            // looks no further than 7 days.
            var far = day.AddDays(situation.Contains("7 days") ? 7 : 8).ToString("yyyy-MM-dd");
            shows = [Show("far", Entry(far, far, "18:00", "19:00"))];
        }
        var played = new Dictionary<Guid, DateTime>();
        if (situation.Contains("played today"))
        {
            // Recording the week entry as played at 19:00 today makes the 19:30 pick skip it and
            // fall back to season.
            played[week.Id] = Monday.ToDateTime(new TimeOnly(19, 0), DateTimeKind.Local);
        }
        // The on-demand event runs 19:15 to 21:15, or 19:15 to 19:45 in the "over by 19:45" case,
        // so by 20:00 that one has ended.
        var onDemand = situation.Contains("on demand")
            ? new MonitoredShowEvent("/shows/ondemand.zvlshow", ScheduleType.OnDemand, new TimeRange(now.Date.AddHours(19.25), now.Date.AddHours(situation.Contains("19:45") ? 19.75 : 21.25)), [])
            : null;
        // A disabled schedule still yields the on-demand event but nothing scheduled, so "schedule
        // disabled" alone gives null.
        var schedule = new AtomicSchedule(!situation.Contains("disabled"), onDemand, shows, played, null, null);

        // running is what an enabled schedule without on-demand picks at now, e.g. week at 20:00;
        // offered looks only at the first show, season.
        var running = new AtomicSchedule(true, null, shows, played, null, null).EventFromTime(now);
        var offered = new AtomicSchedule(true, null, shows[..1], played, null, null).EventFromTime(now);
        // The situation's opening word picks the call; any other opening, "after", asks for the
        // event following the running one.
        var found = situation.StartsWith("at") ? schedule.EventFromTime(now)
                  : situation.StartsWith("next") ? schedule.EventAfter(null, now)
                  : situation.StartsWith("determine") ? schedule.DetermineNextEvent(now, running, offered)
                  : schedule.EventAfter(running, now);

        Assert.Equal(expected, found?.Name);
        if (situation == "at 19:30")
        {
            // At 19:30 both season and week cover the time, and the picked event carries two
            // schedule entry ids.
            Assert.Equal(2, found!.ScheduleEntryIds.Count);
        }
    }

    /// <summary>
    /// Entries built here always have both dates, so each runs only inside that inclusive range.
    /// </summary>
    private static ScheduleEntry Entry(string from, string to, string start, string end, ScheduleType type = ScheduleType.Scheduled) => new()
    {
        Type = type,
        StartDate = DateOnly.Parse(from),
        EndDate = DateOnly.Parse(to),
        Start = new ScheduleTime { Time = TimeSpan.Parse(start) },
        End = new ScheduleTime { Time = TimeSpan.Parse(end) },
    };

    private static ScheduledShow Show(string name, ScheduleEntry entry) => new() { Filepath = $"/shows/{name}.zvlshow", ScheduleEntries = [entry] };

    /// <summary>
    /// Converts the published UTC time to local time before comparing and accepts up to two minutes
    /// of difference either way.
    /// </summary>
    private static void AssertNear(DateTime expectedUtc, DateTime actual)
    {
        var expected = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(expectedUtc, DateTimeKind.Utc), TimeZoneInfo.Local);
        Assert.InRange((actual - expected).Duration(), TimeSpan.Zero, TimeSpan.FromMinutes(2));
    }
}
