using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib.Tests.Player;

/// <summary>
/// The player as a host runs it (<see cref="PlayerHost"/>), read back from the universe's packets and the
/// status updates.
/// </summary>
public sealed class PlayerTests : IDisposable
{
    private readonly PlayerHost host = new();
    private readonly ZenriVel.PlayerLib.Player player;
    private readonly List<(string Name, bool Cut)> starts = [];
    private volatile SequencePlayerStatusUpdatedEventArgs? status;
    private int statusCount;
    private IPlayerItem? lastRunning;
    private TimeSpan lastPosition;

    public PlayerTests()
    {
        player = host.Player;
        player.StatusUpdated += OnStatus;
        File.WriteAllBytes(Path.Combine(host.DataFolder, "song.wav"), []);
    }

    public void Dispose() => host.Dispose();

    [Fact]
    public void PlaySendsEachChannelChangeAtItsTimeThenTheNextSequenceThenStops()
    {
        var a = host.Sequence("a", 1000, null, (1, 200, 700, 200));
        var b = host.Sequence("b", 800, "song.wav", (2, 100, 500, 100));

        player.Play(Options(a, b));

        AssertRunsToStopped();
        var ch1 = host.Changes(1);
        var ch2 = host.Changes(2);
        Assert.Equal([200, 0], ch1.Select(c => c.Level));
        Assert.Equal([100, 0], ch2.Select(c => c.Level));
        Assert.InRange(ch1[1].Ms - ch1[0].Ms, 400, 650);
        Assert.InRange(ch2[0].Ms - ch1[0].Ms, 800, 1150);
        Assert.InRange(ch2[1].Ms - ch2[0].Ms, 300, 550);
        Assert.Equal(["a", "b"], starts.Select(s => s.Name));
        Assert.Equal(Path.Combine(host.DataFolder, "song.wav"), host.Media.MediaFilepath);
        Assert.Equal(RallerexMediaState.Stopped, host.Media.State);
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
    public void QueueCommandsOnARunningQueueDecideWhatPlays(string command, string listed, string expectedStarts)
    {
        var w = host.Sequence("w", 300, null, (4, 0, 250, 40));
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
            case "AddMissingSequenceThenW": player.Add(Options(Path.Combine(host.DataFolder, "missing.zvlseq"), w), QueueLocation.Bottom); break;
            case "AddWhoseMediaFails":
                player.Add(Options(host.Sequence("m", 300, "gone.wav", (4, 0, 250, 40))), QueueLocation.Top);
                Assert.True(PlayerHost.WaitFor(() => player.GetQueuedToPlay()[0].IsInitialized, 2000));
                File.Delete(Path.Combine(host.DataFolder, "gone.wav"));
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
    public void PauseAndStopHaltSequenceOnlyPlayback(string command, StopOption option, PlaybackState settled, bool channelLit,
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
        Assert.Equal(channelLit, host.Changes(1).Count > 0);
        Assert.Equal(nowPlaying, string.Join(" ", player.GetNowPlaying().Select(i => i.Name)));
        Assert.Equal(queued, player.GetQueuedToPlay().Length);
        player.Resume();
        AssertRunsToStopped();
        Assert.Equal(startsAfterResume, string.Join(" ", starts.Select(s => s.Name)));
        Assert.Equal(command != "Stop" || option == StopOption.Normal, host.Changes(1).Count > 0);
    }

    [Fact]
    public void MarkInMarkOutAndMasterDimmingShapeWhatIsSent()
    {
        var s = host.Sequence("s", 700, null, (1, 100, 200, 200), (2, 300, 400, 200), (3, 500, 600, 200));
        player.DimmingPercentage = 50;

        player.Play(Options(s).Select(o => o with { RunOptions = new PlayRunOptions(MarkIn: TimeSpan.FromMilliseconds(250), MarkOut: TimeSpan.FromMilliseconds(450)) }).Single());

        AssertRunsToStopped();
        Assert.Empty(host.Changes(1));
        Assert.Equal([100, 0], host.Changes(2).Select(c => c.Level));
        Assert.Empty(host.Changes(3));
    }

    /// <summary>
    /// Paused at once, then the command. Expected: the status says Playing while x plays again, or y
    /// after x.
    /// </summary>
    [Theory]
    [InlineData("Restart", "x")]
    [InlineData("RemovePlaying", "y")]
    public void RestartOrRemoveWhilePausedPlaysAsPlaying(string command, string plays)
    {
        StartXYZ(1000);
        player.Pause(StopOption.Immediate);

        if (command == "Restart")
        {
            player.Restart();
        }
        else
        {
            player.Remove([Id("x")]);
        }

        var count = statusCount;
        Assert.True(PlayerHost.WaitFor(() => statusCount > count + 1 && status is { PlaybackState: PlaybackState.Playing } s && s.NowPlaying.FirstOrDefault()?.Name == plays, 2000), "still " + status?.PlaybackState);
    }

    /// <summary>
    /// y (2 s) lights channel 2 from 0 to 1900 ms; played while the running player is disabled, enabled
    /// 900 ms after y is ready. Expected: y plays from its start.
    /// </summary>
    [Fact]
    public void EnableAfterDisablePlaysFromTheStart()
    {
        var y = host.Sequence("y", 2000, null, (2, 0, 1900, 40));
        Assert.True(PlayerHost.WaitFor(() => statusCount > 0, 1000));
        player.Disable();
        player.Play(Options(y));
        Assert.True(PlayerHost.WaitFor(() => player.GetQueuedToPlay()[0].IsInitialized, 3000));
        Thread.Sleep(900);

        player.Enable();

        AssertRunsToStopped();
        var ch2 = host.Changes(2);
        Assert.Equal([40, 0], ch2.Select(c => c.Level));
        Assert.InRange(ch2[1].Ms - ch2[0].Ms, 1700, 2150);
    }

    /// <summary>Plays [x, y, z] (x on channel 1, y on 2, z on 3) and waits until x has played 100 ms.</summary>
    private void StartXYZ(int xLength, int xLitFrom = 0)
    {
        var x = host.Sequence("x", xLength, null, (1, xLitFrom, xLitFrom + 300, 40));
        var y = host.Sequence("y", 300, null, (2, 0, 250, 40));
        var z = host.Sequence("z", 300, null, (3, 0, 250, 40));
        player.Play(Options(x, y, z));
        Assert.True(PlayerHost.WaitFor(() => status?.NowPlaying.FirstOrDefault() is { Name: "x", PlaybackPosition.TotalMilliseconds: >= 100 }, 3000));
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
        Assert.True(PlayerHost.WaitFor(() => statusCount > count + 1, 1000));
        Assert.True(PlayerHost.WaitFor(() => status is { PlaybackState: PlaybackState.Stopped }, timeoutMs), "still " + status?.PlaybackState);
        if (lastRunning is not null && lastPosition < lastRunning.PlaybackEnd - TimeSpan.FromMilliseconds(60))
        {
            starts[^1] = (starts[^1].Name, true);
        }
    }

    private static PlayOptions[] Options(params string[] files) =>
        [.. PlayOptions.Create(files.Select(f => new FilenameTimecode(f)), PlaySource.Unspecified, lightsOffAtEnd: true, runTimes: 1, repeat: 1)];
}
