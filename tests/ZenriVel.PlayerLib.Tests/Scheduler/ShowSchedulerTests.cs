using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs.MediaPlayer;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.DotNetShared.Threading;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib.Tests.Scheduler;

/// <summary>
/// The scheduler as the start runs it, on the data folder's schedule file and the player; the test drives the
/// scheduler's clock and its check ticks.
/// </summary>
public sealed class ShowSchedulerTests : IDisposable
{
    private readonly string dataFolder = TestSetup.LoadSettings(new { });
    private readonly Outputs outputs;
    private readonly PlaybackFileService playbackFiles;
    private readonly HighResTimer timer = new(TimeSpan.FromMilliseconds(20));
    private readonly PlayerEvents events;
    private readonly MediaPlayerStandIn media = new();
    private readonly ZenriVel.PlayerLib.Player player;
    private readonly Ticks ticks = new();
    private readonly ShowScheduler scheduler;
    private readonly ConcurrentQueue<string> shows = new();
    private DateTime now = new(2026, 12, 14, 17, 59, 0, DateTimeKind.Local);

    public ShowSchedulerTests()
    {
        RALLEREXPath.Instance.DataFolder = dataFolder;
        var activation = TestSetup.Licensed();
        var playerLog = new PlayerLog();
        outputs = new Outputs(new Log(NullLogger.Instance), activation);
        outputs.CreateOutputThreads();
        playbackFiles = new PlaybackFileService(playerLog, activation);
        events = new PlayerEvents(outputs.OutputRALLEREX, timer);
        PlayerItem.PlayerLog = playerLog;
        player = new ZenriVel.PlayerLib.Player(playerLog, activation, events, media, playbackFiles, new Tasks(), outputs);
        player.ShowStarted += (_, e) => shows.Enqueue("started " + e.Show.Name);
        player.ShowEnded += (_, e) => shows.Enqueue("ended " + e.Show.Name);
        player.Enable();
        var repository = new ScheduleFileRepository(Path.Combine(dataFolder, ScheduleFileRepository.DefaultFilename));
        scheduler = new ShowScheduler(activation, player, repository, new LatLon(51.5m, 0m), ticks, () => now);
    }

    public void Dispose()
    {
        scheduler.Dispose();
        events.Dispose();
        timer.Dispose();
        media.Dispose();
        playbackFiles.Dispose();
        outputs.Dispose();
        RALLEREXPath.Instance.DataFolder = null;
        Directory.Delete(dataFolder, true);
    }

    [Fact]
    public void A_scheduled_show_starts_at_its_time_through_the_player_and_stops_at_its_end()
    {
        var show = Path.Combine(dataFolder, "evening.zvlshow");
        var sequence = Path.Combine(dataFolder, "lit" + FileUtils.LegacySequenceExtension);
        File.WriteAllText(sequence, """{ "length": 60000, "channels": [] }""");
        File.WriteAllText(show, JsonSerializer.Serialize(new { main = new { filenames = new[] { new { filename = sequence } } } }));
        File.WriteAllText(Path.Combine(dataFolder, ScheduleFileRepository.DefaultFilename), JsonSerializer.Serialize(new[]
        {
            new { filepath = show, scheduleEntries = new[] { new { id = Guid.NewGuid(), startDate = "2026-12-14", endDate = "2026-12-14",
                                                                  start = new { time = "18:00:00" }, end = new { time = "18:10:00" } } } },
            new { filepath = Path.Combine(dataFolder, "missing.zvlshow"), scheduleEntries = new[] { new { id = Guid.NewGuid(), startDate = "2026-12-14",
                  endDate = "2026-12-14", start = new { time = "19:00:00" }, end = new { time = "19:10:00" } } } },
        }));
        scheduler.EnableSchedule();

        ticks.Tick();
        Assert.Equal(["evening 14 18:00-14 18:10"], scheduler.GetUpcomingShows(now, now.AddDays(1)).Select(s => $"{s.Name} {s.Range.StartTime:dd HH:mm}-{s.Range.EndTime:dd HH:mm}"));
        Assert.Null(player.NextShow);

        now = now.AddMinutes(1);
        ticks.Tick();
        Assert.True(WaitFor(() => shows.Contains("started evening") && player.GetNowPlaying().Any(i => i.Name == "lit")), string.Join(", ", shows));

        now = now.AddMinutes(10);
        ticks.Tick();
        Assert.True(WaitFor(() => shows.Contains("ended evening")), string.Join(", ", shows));
        ticks.Tick();
        Thread.Sleep(300);
        Assert.Equal(["started evening", "ended evening"], shows);
        Assert.Null(player.ActiveShow);
    }

    [Fact]
    public void ARunPastMidnightStartsAfterMidnightAndNotAgainOnceStopped()
    {
        var show = Path.Combine(dataFolder, "late.zvlshow");
        var sequence = Path.Combine(dataFolder, "lit" + FileUtils.LegacySequenceExtension);
        File.WriteAllText(sequence, """{ "length": 60000, "channels": [] }""");
        File.WriteAllText(show, JsonSerializer.Serialize(new { main = new { filenames = new[] { new { filename = sequence } } } }));
        File.WriteAllText(Path.Combine(dataFolder, ScheduleFileRepository.DefaultFilename), JsonSerializer.Serialize(new[]
        {
            new { filepath = show, scheduleEntries = new[] { new { id = Guid.NewGuid(), start = new { time = "23:00:00" }, end = new { time = "03:00:00" } } } },
        }));
        now = new DateTime(2026, 12, 15, 0, 6, 0, DateTimeKind.Local);
        scheduler.EnableSchedule();

        ticks.Tick();
        Assert.True(WaitFor(() => shows.Contains("started late")), string.Join(", ", shows));
        Assert.Equal("14 23:00-15 03:00", $"{player.ActiveShow!.Monitoring.Range.StartTime:dd HH:mm}-{player.ActiveShow.Monitoring.Range.EndTime:dd HH:mm}");

        scheduler.StopCurrentShow(StopOption.Immediate);
        Assert.True(WaitFor(() => shows.Contains("ended late")), string.Join(", ", shows));
        now = now.AddMinutes(1);
        ticks.Tick();
        Thread.Sleep(300);
        Assert.Equal(["started late", "ended late"], shows);
    }

    private static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = Stopwatch.StartNew();
        while (!condition() && deadline.ElapsedMilliseconds < timeoutMs)
        {
            Thread.Sleep(10);
        }
        return condition();
    }

    private sealed class Ticks : IShowSchedulerEvents
    {
        public event EventHandler? CheckSchedule;

        public void Enable()
        {
        }

        public void Disable()
        {
        }

        public void Tick() => CheckSchedule?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Tasks : IBackgroundTaskManager
    {
        public void Add(BackgroundTask task)
        {
        }
    }
}
