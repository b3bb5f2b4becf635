using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs.MediaPlayer;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.DotNetShared.Threading;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib.Tests.Player;

/// <summary>
/// The player as a host runs it: settings with an E1.31 universe at 127.0.0.1, a licensed activation, the
/// playback-file service, the send timer, the events, the media-player stand-in; legacy sequences that set
/// DMX channels of universe 1 (raw levels), read back from the universe's packets and the status updates.
/// </summary>
public sealed class PlayerTests : IDisposable
{
    private readonly UdpClient universe = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly ConcurrentQueue<(long Ms, byte[] Slots)> packets = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly string dataFolder;
    private readonly Outputs outputs;
    private readonly PlaybackFileService playbackFiles;
    private readonly HighResTimer timer = new(TimeSpan.FromMilliseconds(20));
    private readonly PlayerEvents events;
    private readonly MediaPlayerStandIn media = new(TimeSpan.FromMilliseconds(100));
    private readonly ZenriVel.PlayerLib.Player player;
    private readonly List<(string Name, bool Cut)> starts = [];
    private volatile SequencePlayerStatusUpdatedEventArgs? status;
    private int statusCount;
    private IPlayerItem? lastRunning;
    private TimeSpan lastPosition;

    public PlayerTests()
    {
        var port = ((IPEndPoint)universe.Client.LocalEndPoint!).Port;
        dataFolder = TestSetup.LoadSettings(new { dmxNetworks = new[] { new { universe = 1, transport = "E131", ipAddress = "127.0.0.1", port } } });
        RALLEREXPath.Instance.DataFolder = dataFolder;
        new Thread(Receive) { IsBackground = true }.Start();
        var activation = TestSetup.Licensed();
        var playerLog = new PlayerLog();
        outputs = new Outputs(new Log(NullLogger.Instance), activation);
        outputs.CreateOutputThreads();
        playbackFiles = new PlaybackFileService(playerLog, activation);
        events = new PlayerEvents(outputs.OutputRALLEREX, timer);
        PlayerItem.PlayerLog = playerLog;
        player = new ZenriVel.PlayerLib.Player(playerLog, activation, events, media, playbackFiles, new Tasks(), outputs);
        player.StatusUpdated += OnStatus;
        player.Enable();
        File.WriteAllBytes(Path.Combine(dataFolder, "song.wav"), []);
    }

    public void Dispose()
    {
        player.Dispose();
        events.Dispose();
        timer.Dispose();
        media.Dispose();
        playbackFiles.Dispose();
        outputs.Dispose();
        universe.Dispose();
        player.DimmingPercentage = 100;
        RALLEREXPath.Instance.DataFolder = null;
        Directory.Delete(dataFolder, true);
    }

    [Fact]
    public void Play_sends_each_channel_change_at_its_time_then_the_next_sequence_then_stops()
    {
        var a = Sequence("a", 1000, null, (1, 200, 700, 200));
        var b = Sequence("b", 800, "song.wav", (2, 100, 500, 100));

        player.Play(Options(a, b));

        AssertRunsToStopped();
        var ch1 = Changes(1);
        var ch2 = Changes(2);
        Assert.Equal([200, 0], ch1.Select(c => c.Level));
        Assert.Equal([100, 0], ch2.Select(c => c.Level));
        Assert.InRange(ch1[1].Ms - ch1[0].Ms, 400, 650);
        Assert.InRange(ch2[0].Ms - ch1[0].Ms, 800, 1150);
        Assert.InRange(ch2[1].Ms - ch2[0].Ms, 300, 550);
        Assert.Equal(["a", "b"], starts.Select(s => s.Name));
        Assert.Equal(Path.Combine(dataFolder, "song.wav"), media.MediaFilepath);
        Assert.Equal(RallerexMediaState.Stopped, media.State);
    }

    /// <summary>
    /// Playing [x, y, z], x (1 s) at 100 ms or more, then the command. Expected: what is playing and queued
    /// right after it, and what started, in order, until the player stops ("~" marks an item cut short).
    /// </summary>
    [Theory]
    [InlineData("Next", "y z", "x~ y z")]
    [InlineData("Previous", "z x y", "x~ z x y")]
    [InlineData("Restart", "x y z", "x~ x y z")]
    [InlineData("Interrupt", "w y z", "x~ w y z")]
    [InlineData("InterruptPlayingStartsNext", "w x y z", "x~ w x y z")]
    [InlineData("AddTop", "x w y z", "x w y z")]
    [InlineData("AddRunTwiceRepeatTwice", "x w y z", "x w w y z w w")]
    [InlineData("AddMissingSequenceThenW", "x y z missing w", "x y z w")]
    [InlineData("AddWhoseMediaFails", "x m y z", "x y z")]
    [InlineData("RemovePlaying", "y z", "x~ y z")]
    [InlineData("RemoveQueued", "x z", "x z")]
    [InlineData("MoveLastToTop", "x z y", "x z y")]
    [InlineData("CopyPlayingToBottom", "x y z x", "x y z x")]
    [InlineData("Clear", "x", "x")]
    [InlineData("Blank", "", "x~")]
    public void Queue_commands_on_a_running_queue_decide_what_plays(string command, string listed, string expectedStarts)
    {
        var w = Sequence("w", 300, null, (4, 0, 250, 40));
        StartXYZ(1000);

        switch (command)
        {
            case "Next": player.Next(); break;
            case "Previous": player.Previous(); break;
            case "Restart": player.Restart(); break;
            case "Interrupt": player.Interrupt(Options(w), playingStartsNext: false); break;
            case "InterruptPlayingStartsNext": player.Interrupt(Options(w), playingStartsNext: true); break;
            case "AddTop": player.Add(Options(w), QueueLocation.Top); break;
            case "AddRunTwiceRepeatTwice":
                player.Add([.. Options(w).Select(o => o with { RunOptions = new PlayRunOptions(2, 2) })], QueueLocation.Top);
                break;
            case "AddMissingSequenceThenW": player.Add(Options(Path.Combine(dataFolder, "missing.zvlseq"), w), QueueLocation.Bottom); break;
            case "AddWhoseMediaFails":
                player.Add(Options(Sequence("m", 300, "gone.wav", (4, 0, 250, 40))), QueueLocation.Top);
                Assert.True(WaitFor(() => player.GetQueuedToPlay()[0].IsInitialized, 2000));
                File.Delete(Path.Combine(dataFolder, "gone.wav"));
                break;
            case "RemovePlaying": player.Remove([Id("x")]); break;
            case "RemoveQueued": player.Remove([Id("y")]); break;
            case "MoveLastToTop": player.Move([Id("z")], QueueLocation.Top); break;
            case "CopyPlayingToBottom": player.Copy([Id("x")], QueueLocation.Bottom); break;
            case "Clear": player.Clear(); break;
            case "Blank": player.Blank(); break;
        }

        Assert.Equal(listed, string.Join(" ", player.GetNowPlaying().Concat(player.GetQueuedToPlay()).Select(i => i.Name)));
        AssertRunsToStopped(8000);
        Assert.Equal(expectedStarts, string.Join(" ", starts.Select(s => s.Name + (s.Cut ? "~" : ""))));
    }

    /// <summary>
    /// Playing [x, y, z] with no show, x lighting channel 1 from 300 ms to 600 ms, the command at 100 ms
    /// into x. At once: what plays halts (x holds its place or ends) and the lights stay as they were;
    /// gracefully (Normal): x plays out, then the queue pauses at its next item or stops. Resume then plays
    /// what is left.
    /// </summary>
    [Theory]
    [InlineData("Pause", StopOption.Immediate, PlaybackState.Paused, false, "x", 2, "x y z")]
    [InlineData("Stop", StopOption.Immediate, PlaybackState.Stopped, false, "", 0, "x")]
    [InlineData("Pause", StopOption.Normal, PlaybackState.Paused, true, "y", 1, "x y z")]
    [InlineData("Stop", StopOption.Normal, PlaybackState.Stopped, true, "", 0, "x")]
    [InlineData("PauseThenRemoveNext", StopOption.Normal, PlaybackState.Paused, true, "z", 0, "x z")]
    public void Pause_and_stop_halt_sequence_only_playback(string command, StopOption option, PlaybackState settled, bool channelLit,
                                                           string nowPlaying, int queued, string startsAfterResume)
    {
        StartXYZ(700, 300);

        if (command == "Stop")
        {
            player.Stop(option);
        }
        else
        {
            player.Pause(option);
        }
        if (command == "PauseThenRemoveNext")
        {
            player.Remove([Id("y")]);
        }
        Thread.Sleep(900);

        Assert.Equal(settled, status!.PlaybackState);
        Assert.Equal(channelLit, Changes(1).Count > 0);
        Assert.Equal(nowPlaying, string.Join(" ", player.GetNowPlaying().Select(i => i.Name)));
        Assert.Equal(queued, player.GetQueuedToPlay().Length);
        player.Resume();
        AssertRunsToStopped();
        Assert.Equal(startsAfterResume, string.Join(" ", starts.Select(s => s.Name)));
        Assert.Equal(command != "Stop" || option == StopOption.Normal, Changes(1).Count > 0);
    }

    [Fact]
    public void Mark_in_mark_out_and_master_dimming_shape_what_is_sent()
    {
        var s = Sequence("s", 700, null, (1, 100, 200, 200), (2, 300, 400, 200), (3, 500, 600, 200));
        player.DimmingPercentage = 50;

        player.Play(Options(s).Select(o => o with { RunOptions = new PlayRunOptions(MarkIn: TimeSpan.FromMilliseconds(250), MarkOut: TimeSpan.FromMilliseconds(450)) }).Single());

        AssertRunsToStopped();
        Assert.Empty(Changes(1));
        Assert.Equal([100, 0], Changes(2).Select(c => c.Level));
        Assert.Empty(Changes(3));
    }

    /// <summary>Plays [x, y, z] (x on channel 1, y on 2, z on 3) and waits until x has played 100 ms.</summary>
    private void StartXYZ(int xLength, int xLitFrom = 0)
    {
        var x = Sequence("x", xLength, null, (1, xLitFrom, xLitFrom + 300, 40));
        var y = Sequence("y", 300, null, (2, 0, 250, 40));
        var z = Sequence("z", 300, null, (3, 0, 250, 40));
        player.Play(Options(x, y, z));
        Assert.True(WaitFor(() => status?.NowPlaying.FirstOrDefault() is { Name: "x", PlaybackPosition.TotalMilliseconds: >= 100 }, 3000));
    }

    private Guid Id(string name) => player.GetNowPlaying().Concat(player.GetQueuedToPlay()).First(i => i.Name == name).Id;

    /// <summary>
    /// Records each start of an item: the first status where it has run, or where its position went back
    /// (restarted; a media sync moves it back a few ms only); the item before is marked cut when it
    /// stopped short of its end.
    /// </summary>
    private void OnStatus(object? sender, SequencePlayerStatusUpdatedEventArgs e)
    {
        status = e;
        Interlocked.Increment(ref statusCount);
        var running = e.NowPlaying.FirstOrDefault();
        if (running is null || running.PlaybackPosition <= TimeSpan.Zero)
        {
            return;
        }
        if (running.Id != lastRunning?.Id || running.PlaybackPosition < lastPosition - TimeSpan.FromMilliseconds(50))
        {
            if (lastRunning is not null)
            {
                starts[^1] = (starts[^1].Name, lastPosition < lastRunning.PlaybackEnd - TimeSpan.FromMilliseconds(60));
            }
            starts.Add((running.Name, false));
        }
        (lastRunning, lastPosition) = (running, running.PlaybackPosition);
    }

    /// <summary>Waits until a status made after the call says Stopped.</summary>
    private void AssertRunsToStopped(int timeoutMs = 6000)
    {
        var count = statusCount;
        Assert.True(WaitFor(() => statusCount > count + 1, 1000));
        Assert.True(WaitFor(() => status is { PlaybackState: PlaybackState.Stopped }, timeoutMs), "still " + status?.PlaybackState);
        if (lastRunning is not null && lastPosition < lastRunning.PlaybackEnd - TimeSpan.FromMilliseconds(60))
        {
            starts[^1] = (starts[^1].Name, true);
        }
    }

    /// <summary>A legacy sequence lighting DMX channels of universe 1 at raw levels (effect "Off").</summary>
    private string Sequence(string name, int length, string? mediaFile, params (int Channel, int StartMs, int EndMs, byte Level)[] effects)
    {
        if (mediaFile is not null)
        {
            File.WriteAllBytes(Path.Combine(dataFolder, mediaFile), []);
        }
        var path = Path.Combine(dataFolder, name + FileUtils.LegacySequenceExtension);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            length,
            media = mediaFile,
            channels = effects.Select(e => new
            {
                address = new { deviceType = "DMX", networkNumber = 1, unitNumber = 0, circuit = e.Channel },
                effects = new[] { new { startMs = e.StartMs, endMs = e.EndMs, effect = "Off", startIntensity = e.Level, endIntensity = e.Level } },
            }),
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return path;
    }

    private static PlayOptions[] Options(params string[] files) =>
        [.. PlayOptions.Create(files.Select(f => new FilenameTimecode(f)), PlaySource.Unspecified, lightsOffAtEnd: true, runTimes: 1, repeat: 1)];

    /// <summary>Each change of a channel's level in the packets, with the time it arrived.</summary>
    private List<(long Ms, byte Level)> Changes(int channel)
    {
        var changes = new List<(long Ms, byte Level)>();
        foreach (var (ms, slots) in packets)
        {
            var level = slots[channel - 1];
            if ((changes.Count == 0 ? 0 : changes[^1].Level) != level)
            {
                changes.Add((ms, level));
            }
        }
        return changes;
    }

    private static bool WaitFor(Func<bool> condition, int timeoutMs)
    {
        var deadline = Stopwatch.StartNew();
        while (!condition())
        {
            if (deadline.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>
    /// On its own thread, so each data packet's arrival time is read as it arrives (sync packets are skipped).
    /// </summary>
    private void Receive()
    {
        try
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                var packet = universe.Receive(ref from);
                if (packet.Length == 638)
                {
                    packets.Enqueue((clock.ElapsedMilliseconds, packet[126..]));
                }
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
        {
        }
    }

    private sealed class Tasks : IBackgroundTaskManager
    {
        public void Add(BackgroundTask task)
        {
        }
    }
}
