/*
 * Runs ShowScheduler end to end on a real data folder. Each test writes the schedule file the
 * repository reads, enables the schedule, then moves the now field and raises a check tick, so the
 * scheduler starts and stops shows on host.Player. The player's start and end events are queued as
 * text, which lets the tests wait on them and then assert the exact order, including that no show
 * starts again. Ticks stands in for the check timer, so checks happen only when a test calls Tick.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib.Tests.Scheduler;

/// <summary>
/// The scheduler as the start runs it, on the data folder's schedule file and the player as PlayerHost composes
/// it; the test drives the scheduler's clock and its check ticks.
/// </summary>
public sealed class ShowSchedulerTests : IDisposable
{
    private readonly PlayerHost host = new();
    private readonly Ticks ticks = new();
    private readonly ShowScheduler scheduler;
    private readonly ConcurrentQueue<string> shows = new();
    /// <summary>
    /// The scheduler reads this through () =&gt; now, and tests advance it before each tick; it
    /// starts one minute before the first test's 18:00 run.
    /// </summary>
    private DateTime now = new(2026, 12, 14, 17, 59, 0, DateTimeKind.Local);

    public ShowSchedulerTests()
    {
        // Queued as text so the assertions can compare the exact sequence of starts and ends.
        host.Player.ShowStarted += (_, e) => shows.Enqueue("started " + e.Show.Name);
        host.Player.ShowEnded += (_, e) => shows.Enqueue("ended " + e.Show.Name);
        var repository = new ScheduleFileRepository(Path.Combine(host.DataFolder, ScheduleFileRepository.DefaultFilename));
        // The position 51.5, 0 only matters for sun-relative entries, which these tests do not
        // use.
        scheduler = new ShowScheduler(host.Activation, host.Player, repository, new LatLon(51.5m, 0m), ticks, () => now);
    }

    public void Dispose()
    {
        scheduler.Dispose();
        host.Dispose();
    }

    [Fact]
    public void AScheduledShowStartsAtItsTimeThroughThePlayerAndStopsAtItsEnd()
    {
        var show = Show("evening");
        File.WriteAllText(Path.Combine(host.DataFolder, ScheduleFileRepository.DefaultFilename), JsonSerializer.Serialize(new[]
        {
            new { filepath = show, scheduleEntries = new[] { new { id = Guid.NewGuid(), startDate = "2026-12-14", endDate = "2026-12-14",
                                                                  start = new { time = "18:00:00" }, end = new { time = "18:10:00" } } } },
            new { filepath = Path.Combine(host.DataFolder, "missing.zvlshow"), scheduleEntries = new[] { new { id = Guid.NewGuid(), startDate = "2026-12-14",
                  endDate = "2026-12-14", start = new { time = "19:00:00" }, end = new { time = "19:10:00" } } } },
        }));
        scheduler.EnableSchedule();

        ticks.Tick();
        // At 17:59 the upcoming list holds only evening; the entry whose show file was never
        // written is left out.
        Assert.Equal(["evening 14 18:00-14 18:10"], scheduler.GetUpcomingShows(now, now.AddDays(1)).Select(s => $"{s.Name} {s.Range.StartTime:dd HH:mm}-{s.Range.EndTime:dd HH:mm}"));
        // Nothing is queued on the player a minute before the start.
        Assert.Null(host.Player.NextShow);

        now = now.AddMinutes(1);
        ticks.Tick();
        // The run counts as started only once the start event is seen and "lit" appears among what
        // is now playing.
        Assert.True(PlayerHost.WaitFor(() => shows.Contains("started evening") && host.Player.GetNowPlaying().Any(i => i.Name == "lit"), 5000), string.Join(", ", shows));

        now = now.AddMinutes(10);
        ticks.Tick();
        Assert.True(PlayerHost.WaitFor(() => shows.Contains("ended evening"), 5000), string.Join(", ", shows));
        // An extra tick after the end, plus a pause, lets any restart of the ended run show up in
        // the queue before the exact check.
        ticks.Tick();
        Thread.Sleep(300);
        Assert.Equal(["started evening", "ended evening"], shows);
        Assert.Null(host.Player.ActiveShow);
    }

    [Fact]
    public void ARunPastMidnightStartsAfterMidnightAndNotAgainOnceStopped()
    {
        var show = Show("late");
        File.WriteAllText(Path.Combine(host.DataFolder, ScheduleFileRepository.DefaultFilename), JsonSerializer.Serialize(new[]
        {
            new { filepath = show, scheduleEntries = new[] { new { id = Guid.NewGuid(), start = new { time = "23:00:00" }, end = new { time = "03:00:00" } } } },
        }));
        // 00:06 on the 15th lies inside the run that began at 23:00 the day before; an entry
        // without dates runs every day.
        now = new DateTime(2026, 12, 15, 0, 6, 0, DateTimeKind.Local);
        scheduler.EnableSchedule();

        ticks.Tick();
        Assert.True(PlayerHost.WaitFor(() => shows.Contains("started late"), 5000), string.Join(", ", shows));
        // The active run keeps the previous day's start, 14 23:00 to 15 03:00.
        Assert.Equal("14 23:00-15 03:00", $"{host.Player.ActiveShow!.Monitoring.Range.StartTime:dd HH:mm}-{host.Player.ActiveShow.Monitoring.Range.EndTime:dd HH:mm}");

        scheduler.StopCurrentShow(StopOption.Immediate);
        Assert.True(PlayerHost.WaitFor(() => shows.Contains("ended late"), 5000), string.Join(", ", shows));
        now = now.AddMinutes(1);
        // Once the show has been stopped by hand, the next tick inside the same run must not start
        // it again.
        ticks.Tick();
        Thread.Sleep(300);
        Assert.Equal(["started late", "ended late"], shows);
    }

    /// <summary>A show file whose main list plays "lit", a minute without channels.</summary>
    private string Show(string name)
    {
        var show = Path.Combine(host.DataFolder, name + ".zvlshow");
        var sequence = Path.Combine(host.DataFolder, "lit" + FileUtils.LegacySequenceExtension);
        File.WriteAllText(sequence, """{ "length": 60000, "channels": [] }""");
        // The show's main list refers to the sequence by its full path in the data folder.
        File.WriteAllText(show, JsonSerializer.Serialize(new { main = new { filenames = new[] { new { filename = sequence } } } }));
        return show;
    }

    private sealed class Ticks : IShowSchedulerEvents
    {
        /// <summary>
        /// Enable and Disable do nothing, so CheckSchedule is raised only when Tick is called.
        /// </summary>
        public event EventHandler? CheckSchedule;

        public void Enable()
        {
        }

        public void Disable()
        {
        }

        public void Tick() => CheckSchedule?.Invoke(this, EventArgs.Empty);
    }
}
