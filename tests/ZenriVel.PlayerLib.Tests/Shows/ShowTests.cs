using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib.Tests.Shows;

/// <summary>
/// Show files run through the player as a host runs it (<see cref="PlayerHost"/>), with a standard
/// RALLEREX network on a pseudo-terminal whose controller (unit 1) answers the trigger polls. Each
/// section's sequences light their own DMX channels of universe 1, read back from the packets.
/// </summary>
public sealed class ShowTests : IDisposable
{
    // Channels: background 1-2, startup 3-4, animation 5-6, musical 7-9, cleanup 10, interactive 11-12, shutdown 13-14.
    private static readonly Trigger Start = new(0, 1, 1, "Start");
    private static readonly Trigger Button = new(0, 1, 2, "Button");
    private readonly Controller controller = new();
    private readonly PlayerHost host;
    private readonly ZenriVel.PlayerLib.Player player;
    private readonly ConcurrentQueue<string> showEvents = new();
    private int sequenceLength = 300;
    private volatile SequencePlayerStatusUpdatedEventArgs? status;

    public ShowTests()
    {
        host = new PlayerHost(new { network = 0, name = "Standard", port = controller.Port, speed = "Speed115200", enhanced = false });
        player = host.Player;
        player.ShowStarted += (_, e) => showEvents.Enqueue("started " + e.Show.Name);
        player.ShowEnded += (_, e) => showEvents.Enqueue("ended " + e.Show.Name);
        player.StatusUpdated += (_, e) => status = e;
    }

    public void Dispose()
    {
        host.Dispose();
        controller.Dispose();
    }

    [Fact]
    public void AShowFileRunsItsSectionsOnTheOutputsThenItsShutdownAndEnds()
    {
        var evening = ShowFile("evening", new
        {
            background = List(("bg1", 1), ("bg2", 2)),
            startup = List(("st1", 3), ("st2", 4)),
            main = new { filenames = Files(("an1", 5), ("an2", 6)), animationType = "Sequential" },
            musical = new { filenames = Files(("m1", 7), ("m2", 8)), cleanup = new { filename = Paths(("cl", 10))[0] } },
            shutdown = List(("sd1", 13), ("sd2", 14)),
            interactiveGroups = new[] { Group(false, false, ("i1", 11), ("i2", 12)) },
            startupType = "BlackOut",
            startupTrigger = Start,
            stopOption = "Normal",
        });
        var late = ShowFile("late", new { musical = List(("m3", 9)) });
        AssertNetworkOpen();

        player.SetNextShow(Event(evening));

        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("started evening"), 3000));
        var show = player.ActiveShow;
        Assert.Equal(("evening", true, null, null), (show.Name, show.IsWaitingForStartTrigger, show.ErrorText, show.WarningText));
        var task = Assert.Single(host.Tasks.Added);
        Assert.True(task.Task.IsCompletedSuccessfully);
        // Progress reports reach the show through the thread pool, in no fixed order: the last of the 13
        // sequences counts once the total passes the other twelve.
        Assert.True(PlayerHost.WaitFor(() => show.InitializePercentComplete > 1200.0 / 13, 1000), "at " + show.InitializePercentComplete);
        // BlackOut: nothing plays until the startup trigger.
        Thread.Sleep(300);
        Assert.All(Enumerable.Range(1, 14), ch => Assert.Empty(host.Changes(ch)));

        Assert.True(controller.Press(1));
        Assert.True(PlayerHost.WaitFor(() => Lit(7) > 0 && Lit(8) > 0 && Lit(10) > 0, 4000));
        Assert.True(Lit(1) > 0 && Lit(2) > 0);
        Assert.True(Lit(3) < Lit(4) && Lit(4) < Lit(5) && Lit(4) < Lit(7) && Lit(7) < Lit(10) && Lit(10) < Lit(8));
        Assert.True(PlayerHost.WaitFor(() => Lit(6) > 0, 2000));
        Assert.False(show.IsWaitingForStartTrigger);
        Assert.Equal(("evening", PlaybackState.Playing), (status!.ActiveShow?.Name, status.PlaybackState));
        Assert.Subset(status.NowPlaying.Select(i => i.Name).ToHashSet(), new HashSet<string> { "bg1", "bg2" });

        // The button plays the group's sequences in turn, one per press.
        Assert.True(controller.Press(2));
        Assert.True(PlayerHost.WaitFor(() => Lit(11) > 0, 2000));
        Thread.Sleep(400);
        Assert.True(controller.Press(2));
        Assert.True(PlayerHost.WaitFor(() => Lit(12) > 0, 2000));

        player.SetNextShow(Event(late));
        Assert.Equal(("evening", "late"), (player.ActiveShow.Name, player.NextShow.Name));

        var stopAt = host.Clock;
        player.Stop(StopOption.Normal);
        Assert.Equal((PlaybackState.Stopping, true), (player.PlaybackState, show.IsShuttingDown));
        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("ended evening"), 4000));
        Assert.True(Lit(13) > stopAt && Lit(14) > Lit(13));
        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("started late") && Lit(9) > 0, 3000));
        Assert.Equal(["started evening", "ended evening", "started late"], showEvents);

        player.Stop(StopOption.Immediate);
        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("ended late") && player.PlaybackState == PlaybackState.Stopped, 2000));
        Assert.Null(player.ActiveShow);
    }

    /// <summary>
    /// A show with background (1), musical (7) and a startup trigger. Expected: the channels lit before
    /// the show is let go and after it ("press" the startup trigger, "resume" the player, or nothing);
    /// a show paused and resumed while it waits still hears its trigger.
    /// </summary>
    [Theory]
    [InlineData("BlackOut", false, "", "press", "1 7")]
    [InlineData("NoLeadIn", false, "1", "press", "1 7")]
    [InlineData("LowerCurtain", false, "", "resume", "1 7")]
    [InlineData("NotSpecified", false, "1 7", "", "1 7")]
    [InlineData("BlackOut", true, "", "press", "1 7")]
    public void TheStartupTypeDecidesWhatPlaysBeforeTheStartupTrigger(string startupType, bool pauseWhileWaiting, string litBefore, string action, string litAfter)
    {
        AssertNetworkOpen();
        Run("trigger", new { background = List(("bg1", 1)), musical = List(("m1", 7)), startupType, startupTrigger = Start });
        if (pauseWhileWaiting)
        {
            player.Pause(StopOption.Immediate);
            Thread.Sleep(100);
            player.Resume();
        }
        Thread.Sleep(400);
        Assert.Equal(litBefore, LitChannels());

        if (action == "press")
        {
            Assert.True(controller.Press(1));
        }
        else if (action == "resume")
        {
            player.Resume();
        }
        Assert.True(PlayerHost.WaitFor(() => LitChannels() == litAfter, 2000), LitChannels());
    }

    /// <summary>
    /// Each show flag of the activation, turned off by the test, leaves its section out: the show (no
    /// startup trigger) runs until its musical sequence plays, the button is pressed, then it stops
    /// gracefully and ends.
    /// </summary>
    [Theory]
    [InlineData("", "1 3 7 11 13")]
    [InlineData("Background", "3 7 11 13")]
    [InlineData("Startup", "1 7 11 13")]
    [InlineData("Shutdown", "1 3 7 11")]
    [InlineData("Interactive", "1 3 7 13")]
    public void TheActivationShowFlagsGateTheirSections(string off, string lit)
    {
        host.Activation.SupportsShowBackgroundSequences = off != "Background";
        host.Activation.SupportsShowStartSequences = off != "Startup";
        host.Activation.SupportsShowEndSequences = off != "Shutdown";
        host.Activation.SupportsShowInteractiveGroups = off != "Interactive";
        Run("flags", new
        {
            background = List(("bg1", 1)),
            startup = List(("st1", 3)),
            musical = List(("m1", 7)),
            shutdown = List(("sd1", 13)),
            interactiveGroups = new[] { Group(false, false, ("i1", 11)) },
        });
        Assert.True(PlayerHost.WaitFor(() => Lit(7) > 0, 2000));
        host.Events.RaiseTriggerEvent(Button);
        Thread.Sleep(100);

        player.Stop(StopOption.Normal);

        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("ended flags"), 3000));
        Assert.Equal(lit, LitChannels());
    }

    /// <summary>
    /// The button pressed at 0, 150 and 650 ms, the group's sequences (300 ms each) lighting only the
    /// background queue. Expected: the group's sequences playing just after each press.
    /// </summary>
    [Theory]
    [InlineData(false, false, "i1|i1|i2")]
    [InlineData(false, true, "i1|i2|i1")]
    [InlineData(true, false, "i1 i2|i1 i2|i1 i2")]
    public void ATriggerPlaysItsGroupsNextSequenceAsTheGroupAllows(bool independent, bool interruptible, string playing)
    {
        Run("group", new { musical = List(("m1", 7)), interactiveGroups = new[] { Group(independent, interruptible, ("i1", 11), ("i2", 12)) } });
        var seen = new List<string>();

        foreach (var wait in new[] { 0, 100, 450 })
        {
            Thread.Sleep(wait);
            host.Events.RaiseTriggerEvent(Button);
            Thread.Sleep(50);
            seen.Add(string.Join(" ", player.GetNowPlaying().Concat(player.GetQueuedToPlay()).Where(i => i.Source == PlaySource.ShowInteractive).Select(i => i.Name).Order()));
        }

        Assert.Equal(playing, string.Join("|", seen));
    }

    /// <summary>
    /// A show playing musical m1 (channel 7) then m2 (8), with a shutdown sequence (13); the command at
    /// 100 ms into m1. Expected after 600 ms: the player's state, m1's light (cut short, held, or lit for
    /// the whole of m1), whether the show has ended, and m2 not yet lit; Resume then plays m2 unless the
    /// show has ended. The shutdown sequence never plays.
    /// </summary>
    [Theory]
    [InlineData("Stop", StopOption.Immediate, PlaybackState.Stopped, "cut", true)]
    [InlineData("Pause", StopOption.Immediate, PlaybackState.Paused, "held", false)]
    [InlineData("Pause", StopOption.Normal, PlaybackState.Paused, "whole", false)]
    public void StopAndPauseHaltAShowAsTheirOptionSays(string command, StopOption option, PlaybackState settled, string m1, bool ended)
    {
        Run("halt", new { musical = List(("m1", 7), ("m2", 8)), shutdown = List(("sd1", 13)) });
        Assert.True(PlayerHost.WaitFor(() => player.GetNowPlaying().Any(i => i is { Name: "m1", PlaybackPosition.TotalMilliseconds: >= 100 }), 2000));

        if (command == "Stop")
        {
            player.Stop(option);
        }
        else
        {
            player.Pause(option);
        }
        Thread.Sleep(600);

        var ch7 = host.Changes(7);
        var light = ch7.Count == 1 ? "held" : ch7[1].Ms - ch7[0].Ms < 200 ? "cut" : "whole";
        Assert.Equal((settled, m1, ended, false), (player.PlaybackState, light, showEvents.Contains("ended halt"), Lit(8) > 0));
        player.Resume();
        Assert.Equal(!ended, PlayerHost.WaitFor(() => Lit(8) > 0, 1000));
        Assert.Empty(host.Changes(13));
    }

    /// <summary>
    /// A show paused at once during m1 (channel 7), then stopped gracefully. Expected: m1 plays out, the
    /// shutdown sequence (13) plays after it, the show ends and the player stops.
    /// </summary>
    [Fact]
    public void StopAfterPausePlaysTheShutdownAndEndsTheShow()
    {
        Run("halt", new { musical = List(("m1", 7)), shutdown = List(("sd1", 13)) });
        Assert.True(PlayerHost.WaitFor(() => player.GetNowPlaying().Any(i => i is { Name: "m1", PlaybackPosition.TotalMilliseconds: >= 100 }), 2000));
        player.Pause(StopOption.Immediate);

        player.Stop(StopOption.Normal);

        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("ended halt") && player.PlaybackState == PlaybackState.Stopped, 3000), "still " + player.PlaybackState);
        Assert.True(Lit(13) > host.Changes(7)[^1].Ms);
    }

    /// <summary>
    /// An animation list of an1 and an2 (300 ms each, channels 5 and 6): in turn or together, then again.
    /// </summary>
    [Theory]
    [InlineData("Sequential", 300)]
    [InlineData("Concurrent", 0)]
    public void TheAnimationListPlaysInTurnOrTogetherAndLoops(string animationType, int secondAfterMs)
    {
        Run("animation", new { main = new { filenames = Files(("an1", 5), ("an2", 6)), animationType } });

        Assert.True(PlayerHost.WaitFor(() => Lit(5) >= 0 && Lit(6) >= 0, 2000));
        Assert.InRange(Lit(6) - Lit(5), secondAfterMs - 60, secondAfterMs + 100);
        Assert.True(PlayerHost.WaitFor(() => host.Changes(5).Count(c => c.Level > 0) >= 2, 2000));
    }

    /// <summary>
    /// A musical list of m1-m3 (200 ms each, channels 7-9) with a cleanup sequence (100 ms) and a delay.
    /// Expected: what follows each sequence in the main queue ("m" a musical sequence, "d" the delay),
    /// and the time from the first sequence lighting to the third.
    /// </summary>
    [Theory]
    [InlineData("Musical", "0", "m cl m cl m cl", 600)]
    [InlineData("ShuffleMusical", "0", "m cl m cl m cl", 600)]
    [InlineData("Musical", "00:00:00.3", "m cl d m cl d m cl d", 1200)]
    public void TheMusicalListPlaysEachSequenceThenItsCleanupAndDelay(string musicalType, string delay, string pattern, int firstToThirdMs)
    {
        sequenceLength = 200;
        var cleanup = host.Sequence("cl", 100, null, (10, 0, 50, 50));
        Run("songs", new { musical = new { filenames = Files(("m1", 7), ("m2", 8), ("m3", 9)), musicalType, cleanup = new { filename = cleanup }, delay } });
        Assert.True(PlayerHost.WaitFor(() => player.GetNowPlaying().Any(i => i.Source == PlaySource.ShowMusical), 2000));

        var round = player.GetNowPlaying().Concat(player.GetQueuedToPlay()).Where(i => i.Source is PlaySource.ShowMusical or PlaySource.ShowMusicalCleanup or PlaySource.ShowMusicalDelay).ToList();
        Assert.Equal(pattern, string.Join(" ", round.Select(i => i.Source switch { PlaySource.ShowMusical => "m", PlaySource.ShowMusicalCleanup => "cl", _ => "d" })));
        Assert.Equal(3, round.Where(i => i.Source == PlaySource.ShowMusical).Select(i => i.Name).Distinct().Count());
        Assert.True(PlayerHost.WaitFor(() => new[] { 7, 8, 9 }.All(ch => Lit(ch) >= 0), 3000));
        var lit = new[] { 7, 8, 9 }.Select(Lit).Order().ToList();
        Assert.InRange(lit[2] - lit[0], firstToThirdMs - 60, firstToThirdMs + 250);
    }

    [Fact]
    public void MusicalCommandsReorderTheShowsMusicalQueue()
    {
        sequenceLength = 1500;
        Run("songs", new { musical = new { filenames = Files(("m1", 7), ("m2", 8), ("m3", 9)), cleanup = new { filename = Paths(("cl", 10))[0] } } });
        Assert.True(PlayerHost.WaitFor(() => player.GetNowPlaying().Any(i => i.Name == "m1"), 2000));
        Assert.Equal("cl m2 cl m3 cl", Queued());
        var ids = player.ActiveShow.MusicalSequences.ToDictionary(s => s.Name, s => s.ItemId);

        player.RepeatMusical();
        Assert.Equal("m1 cl m2 cl m3 cl", Queued());
        player.PlayNext(ids["m3"]);
        Assert.Equal("m3 m1 cl m2 cl cl", Queued());
        player.ResetQueue([ids["m2"], ids["m1"]]);
        Assert.Equal("m2 m1", Queued());
    }

    /// <summary>
    /// Harmless mistakes while show "a" runs: a show file that is missing or does not parse changes
    /// nothing; a show with no sequences, or none playable, carries its error text and ends.
    /// </summary>
    [Theory]
    [InlineData("missing", null)]
    [InlineData("{ not json", null)]
    [InlineData("{}", "No sequences within show.")]
    [InlineData("{ \"musical\": { \"filenames\": [ { \"filename\": \"/nowhere/x.zvlseq\" } ] } }", "No playable sequences within show. Check player log for errors.")]
    public void AShowThatCannotRunIsRefusedOrEndsWithItsError(string contents, string? errorText)
    {
        Run("a", new { musical = List(("m1", 7)) });
        var path = Path.Combine(host.DataFolder, "b.json");
        if (contents != "missing")
        {
            File.WriteAllText(path, contents);
        }

        player.SetNextShow(Event(path));

        if (errorText is null)
        {
            Assert.Null(player.NextShow);
            Assert.Equal("a", player.ActiveShow.Name);
            return;
        }
        IPlayerShow? next = null;
        Assert.True(PlayerHost.WaitFor(() => (next ??= player.NextShow) is { IsInitialized: true }, 2000));
        Assert.Equal(errorText, next!.ErrorText);
        player.Stop(StopOption.Immediate);
        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("ended b"), 2000));
        Assert.Equal(["started a", "ended a", "started b", "ended b"], showEvents);
    }

    /// <summary>
    /// A musical sequence whose media is gone fails each time it starts; the fifth failure in a row takes it
    /// out of the show, which, with only its cleanup sequence left, shuts down and ends.
    /// </summary>
    [Fact]
    public void ASequenceFailingFiveTimesInARowLeavesTheShow()
    {
        var bad = host.Sequence("bad", 200, "gone.wav", (7, 0, 150, 50));
        Run("failing", new { musical = new { filenames = new[] { new { filename = bad } }, cleanup = new { filename = host.Sequence("cl", 100, null, (10, 0, 50, 50)) } } });
        File.Delete(Path.Combine(host.DataFolder, "gone.wav"));

        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("ended failing"), 4000));
        Assert.InRange(host.Changes(10).Count(c => c.Level > 0), 4, 6);
    }

    /// <summary>Triggers register only on an open network: its first heartbeat shows it open.</summary>
    private void AssertNetworkOpen() => Assert.True(PlayerHost.WaitFor(() => controller.Opened, 3000));

    private string Queued() =>
        string.Join(" ", player.GetQueuedToPlay().Where(i => i.Source is PlaySource.ShowMusical or PlaySource.ShowMusicalCleanup).Select(i => i.Name));

    /// <summary>Writes the show file, sets it next and waits until it has started.</summary>
    private void Run(string name, object show)
    {
        player.SetNextShow(Event(ShowFile(name, show)));
        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("started " + name), 3000));
    }

    /// <summary>The channels (1-14) that have been lit, in order.</summary>
    private string LitChannels() => string.Join(" ", Enumerable.Range(1, 14).Where(ch => Lit(ch) >= 0));

    private int Lit(int channel) => host.Changes(channel).Select(c => (int)c.Ms).FirstOrDefault(-1);

    private MonitoredShowEvent Event(string path) => new(path, ScheduleType.OnDemand, new TimeRange(), []);

    private string ShowFile(string name, object show)
    {
        var path = Path.Combine(host.DataFolder, name + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(show, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return path;
    }

    private object List(params (string Name, int Channel)[] sequences) => new { filenames = Files(sequences) };

    private object[] Files(params (string Name, int Channel)[] sequences) => [.. Paths(sequences).Select(p => new { filename = p })];

    /// <summary>Sequences (300 ms unless the test says), each lighting its channel until 50 ms before its end.</summary>
    private string[] Paths(params (string Name, int Channel)[] sequences) =>
        [.. sequences.Select(s => host.Sequence(s.Name, sequenceLength, null, (s.Channel, 0, sequenceLength - 50, 50)))];

    private object Group(bool independent, bool interruptible, params (string Name, int Channel)[] sequences) => new
    {
        independent,
        interruptible,
        triggeredSequences = new[] { new { trigger = Button, sequences = Paths(sequences) } },
    };

    /// <summary>
    /// A controller (unit 1) on a pseudo-terminal: answers each poll of unit 1 with its inputs, all open
    /// unless one is pressed.
    /// </summary>
    private sealed class Controller : IDisposable
    {
        private static readonly byte[] Poll = Convert.FromHexString("000188640A00");
        private readonly PseudoTerminal pty = new();
        private readonly Thread thread;
        private volatile bool stopping;
        private volatile bool opened;
        private volatile int inputs;
        private int polls;

        public Controller()
        {
            thread = new Thread(Answer) { IsBackground = true };
            thread.Start();
        }

        public string Port => pty.SlavePath;

        public bool Opened => opened;

        /// <summary>
        /// Closes the input until two polls have read it, then opens it again. False when the unit is
        /// not polled (no trigger registered on it).
        /// </summary>
        public bool Press(int input)
        {
            var before = Volatile.Read(ref polls);
            inputs = 0x80 >> (input - 1);
            var read = PlayerHost.WaitFor(() => Volatile.Read(ref polls) >= before + 2, 1500);
            inputs = 0;
            return read && PlayerHost.WaitFor(() => Volatile.Read(ref polls) >= before + 3, 1500);
        }

        public void Dispose()
        {
            stopping = true;
            thread.Join();
            pty.Dispose();
        }

        private void Answer()
        {
            var got = new List<byte>();
            while (!stopping)
            {
                got.AddRange(pty.Read(TimeSpan.FromMilliseconds(50)));
                opened |= got.Count > 0;
                int at;
                while ((at = CollectionsMarshal.AsSpan(got).IndexOf(Poll)) >= 0)
                {
                    got.RemoveRange(0, at + Poll.Length);
                    var level = inputs;
                    pty.Write(0x00, 0xFE, 0x65, (byte)(0x10 | level >> 4), (byte)(0x10 | level & 0xF), 0x00);
                    Interlocked.Increment(ref polls);
                }
                if (got.Count > 4096)
                {
                    got.RemoveRange(0, got.Count - 16);
                }
            }
        }
    }
}
