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

    public ShowTests()
    {
        host = new PlayerHost(new { network = 0, name = "Standard", port = controller.Port, speed = "Speed115200", enhanced = false });
        player = host.Player;
        player.ShowStarted += (_, e) => showEvents.Enqueue("started " + e.Show.Name);
        player.ShowEnded += (_, e) => showEvents.Enqueue("ended " + e.Show.Name);
    }

    public void Dispose()
    {
        host.Dispose();
        controller.Dispose();
    }

    [Fact]
    public void A_show_file_runs_its_sections_on_the_outputs_then_its_shutdown_and_ends()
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

        player.SetNextShow(Event(evening));

        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("started evening"), 3000));
        var show = player.ActiveShow;
        Assert.Equal(("evening", true, null, null), (show.Name, show.IsWaitingForStartTrigger, show.ErrorText, show.WarningText));
        var task = Assert.Single(host.Tasks.Added);
        Assert.True(task.Task.IsCompletedSuccessfully);
        Assert.True(PlayerHost.WaitFor(() => Math.Round(show.InitializePercentComplete, 3) == 100, 1000), "at " + show.InitializePercentComplete);
        // BlackOut: nothing plays until the startup trigger.
        Thread.Sleep(300);
        Assert.All(Enumerable.Range(1, 14), ch => Assert.Empty(host.Changes(ch)));

        Assert.True(controller.Press(1));
        Assert.True(PlayerHost.WaitFor(() => Lit(7) > 0 && Lit(8) > 0 && Lit(10) > 0, 4000));
        Assert.True(Lit(1) > 0 && Lit(2) > 0);
        Assert.True(Lit(3) < Lit(4) && Lit(4) < Lit(5) && Lit(4) < Lit(7) && Lit(7) < Lit(10) && Lit(10) < Lit(8));
        Assert.True(PlayerHost.WaitFor(() => Lit(6) > 0, 2000));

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
        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("ended evening"), 4000));
        Assert.True(Lit(13) > stopAt && Lit(14) > Lit(13));
        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("started late") && Lit(9) > 0, 3000));
        Assert.Equal(["started evening", "ended evening", "started late"], showEvents);

        player.Stop(StopOption.Immediate);
        Assert.True(PlayerHost.WaitFor(() => showEvents.Contains("ended late") && player.PlaybackState == PlaybackState.Stopped, 2000));
        Assert.Null(player.ActiveShow);
    }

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

    /// <summary>Sequences of 300 ms, each lighting its channel from 0 to 250 ms.</summary>
    private string[] Paths(params (string Name, int Channel)[] sequences) =>
        [.. sequences.Select(s => host.Sequence(s.Name, 300, null, (s.Channel, 0, 250, 50)))];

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
        private volatile int inputs;
        private int polls;

        public Controller()
        {
            thread = new Thread(Answer) { IsBackground = true };
            thread.Start();
        }

        public string Port => pty.SlavePath;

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
