using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.DotNetShared.Threading;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib.Tests.Comm;

/// <summary>
/// A standard network (0) and an enhanced one (1) on two pseudo-terminals, driven as the program drives
/// them; each test plays the controllers on the other side.
/// </summary>
public sealed class RallerexNetworkTests : IDisposable
{
    private const string Heartbeat = "00FF815600";
    private readonly PseudoTerminal std = new();
    private readonly PseudoTerminal enh = new();
    private readonly Outputs outputs;

    public RallerexNetworkTests()
    {
        TestSetup.LoadSettings(new
        {
            rallerexNetworks = new object[]
            {
                new { network = 0, name = "Standard", port = std.SlavePath, speed = "Speed115200", enhanced = false },
                new { network = 1, name = "Enhanced", port = enh.SlavePath, speed = "Speed500K", enhanced = true },
            },
        });
        outputs = new Outputs(new Log(NullLogger.Instance), TestSetup.Licensed());
        outputs.CreateOutputThreads();
        // A network has opened its port once its first heartbeat arrives.
        Assert.True(std.Arrives(Heartbeat));
        Assert.True(enh.Arrives(Heartbeat));
    }

    public void Dispose()
    {
        outputs.Dispose();
        std.Dispose();
        enh.Dispose();
    }

    [Fact]
    public void StandardNetworkSendsHeartbeatsAndCommands()
    {
        AssertHeartbeatGaps(std, 450, 1000);

        var rallerex = outputs.OutputRALLEREX;
        var steps = new (Action Send, string Hex)[]
        {
            (() => outputs.SetIntensity(RALLEREXDeviceType.RALLEREX, 0, 1, 1, 100, ChannelEffectEnum.On), "00010301800000"),
            // A raw 0-255 level, a fade from 0 to 100% over 1 s, shimmer and twinkle.
            (() => outputs.SetIntensity(RALLEREXDeviceType.RALLEREX, 0, 1, 2, 128, ChannelEffectEnum.EffectOn), "00010880810000"),
            (() => rallerex.UpdateAddress(0, 2, 1, ChannelEffectEnum.On, 0, 100, 1000), "000204F00101FE800000"),
            (() => rallerex.UpdateAddress(0, 3, 2, ChannelEffectEnum.Shimmer, 100, 100, 0), "000307810000"),
            (() => rallerex.UpdateAddress(0, 4, 1, ChannelEffectEnum.Twinkle, 50, 50, 0), "000406808103800000"),
            // Off for every channel that got a command: unit 1 in one command, the others one each.
            (outputs.LightsOff, "000141" + "000203F08000" + "000303F08100" + "000403F08000" + "00"),
        };
        foreach (var (send, hex) in steps)
        {
            send();
            outputs.SendFrame();
            Assert.True(std.Arrives(hex), hex);
        }

        // A level already sent is not sent again until its cached level is reset.
        void SetHalf()
        {
            outputs.SetIntensity(RALLEREXDeviceType.RALLEREX, 0, 1, 1, 50, ChannelEffectEnum.On);
            outputs.SendFrame();
        }
        SetHalf();
        Assert.True(std.Arrives("00010380800000"));
        SetHalf();
        Assert.False(std.Arrives("00010380800000", 500));
        rallerex.ResetCachedIntensity([new RALLEREXCircuitCommand(0, 0, 1, 1, ChannelEffectEnum.On, 50, 50, 0, false)]);
        SetHalf();
        Assert.True(std.Arrives("00010380800000"));
    }

    [Fact]
    public void EnhancedNetworkSendsHeartbeatsAndIntensityPackets()
    {
        AssertHeartbeatGaps(enh, 230, 700);

        outputs.SetIntensity(RALLEREXDeviceType.RALLEREX, 1, 1, 1, 100, ChannelEffectEnum.On);
        Assert.True(enh.Arrives("00018E01FE00"));
        outputs.OutputELOR.UpdateIntensities(1, 1, [10, 20, 30], 0, 1, 3);
        Assert.True(enh.Arrives("00018E030B151F00"));
        outputs.LightsOff();
        Assert.True(enh.Arrives("00018E0301010100"));
    }

    /// <summary>
    /// The controller answers a poll of unit 5, whose inputs 3 and 9 have triggers, with
    /// <paramref name="replyHex"/>: input bytes as nibble pairs after a count of 101-104.
    /// </summary>
    [Theory]
    [InlineData("FE651210", 3)] // one input byte, 0x20: input 3
    [InlineData("FE6610101810", 9)] // two input bytes, the second 0x80: input 9
    public void AnsweredPollRaisesInputTrigger(string replyHex, short expectedInput)
    {
        // Heard as the player hears it: through PlayerEvents on the RALLEREX output.
        var fired = new ConcurrentQueue<Trigger>();
        using var timer = new HighResTimer(TimeSpan.FromMilliseconds(25));
        var events = new PlayerEvents(outputs.OutputRALLEREX, timer);
        events.InputTrigger += (_, trigger) => fired.Enqueue(trigger);
        outputs.OutputRALLEREX.RegisterTrigger(new Trigger(0, 5, 3, "Door"));
        outputs.OutputRALLEREX.RegisterTrigger(new Trigger(0, 5, 9, "Gate"));

        // The controller answers each poll until the reply is taken: 0x69 goes out after it.
        const string poll = "00000588640A00";
        var (pollBytes, ack) = (Convert.FromHexString(poll), Convert.FromHexString("00000588690A00"));
        var answered = 0;
        var got = std.ReadUntil(g =>
        {
            for (var polls = Occurrences(g, pollBytes); answered < polls; answered++)
            {
                std.Write([0x00, .. Convert.FromHexString(replyHex), 0x00]);
            }
            return Occurrences(g, ack) > 0;
        }, TimeSpan.FromSeconds(3));
        Assert.Equal(1, Occurrences([.. got], ack));
        // The next poll shows the output still running.
        Assert.True(std.Arrives(poll));

        var trigger = Assert.Single(fired);
        Assert.Equal((0, 5, expectedInput, expectedInput == 3 ? "Door" : "Gate"), (trigger.Network, trigger.UnitId, trigger.InputNumber, trigger.Name));

        outputs.ClearTriggers();
        std.ReadUntil(_ => false, TimeSpan.FromMilliseconds(100));
        Assert.False(std.Arrives(poll, 600));
        events.Dispose();
    }

    [Fact]
    public async Task ClientTakesAPortAndGivesItBack()
    {
        var info = NetworkPreferences.Instance.GetRallerexNetworkInfo(0)!;
        Assert.True(await StatusBecomes(info, running: true));

        outputs.HandleCommPortControl((byte)std.PortNumber, false, "In use by client");
        Assert.True(await StatusBecomes(info, running: false));
        Assert.Equal("In use by client", info.InUseMessage);
        Assert.True(NetworkPreferences.Instance.GetRallerexNetworkInfo(1)!.IsRunning);
        std.ReadUntil(_ => false, TimeSpan.FromMilliseconds(100));
        Assert.Empty(std.Read(TimeSpan.FromMilliseconds(800)));

        outputs.HandleCommPortControl((byte)std.PortNumber, true, null!);
        Assert.True(std.Arrives(Heartbeat));
        Assert.True(await StatusBecomes(info, running: true));
        Assert.Null(info.InUseMessage);
    }

    [Fact]
    public void LightsGoDarkWhileAnotherProgramHasThemAndOffWhenRetaken()
    {
        outputs.SetIntensity(RALLEREXDeviceType.RALLEREX, 0, 1, 1, 100, ChannelEffectEnum.On);
        outputs.SetIntensity(RALLEREXDeviceType.RALLEREX, 1, 1, 1, 100, ChannelEffectEnum.On);
        outputs.SendFrame();
        Assert.True(std.Arrives("00010301800000"));
        Assert.True(enh.Arrives("00018E01FE00"));

        outputs.HandlePhysicalLightsControl(false);
        Assert.True(enh.Arrives("00018E010100"));

        outputs.HandlePhysicalLightsControl(true);
        Assert.True(std.Arrives("000103F0800000"));
        outputs.SetIntensity(RALLEREXDeviceType.RALLEREX, 1, 1, 1, 100, ChannelEffectEnum.On);
        Assert.True(enh.Arrives("00018E01FE00"));
    }

    private static int Occurrences(List<byte> got, byte[] frame)
    {
        var rest = CollectionsMarshal.AsSpan(got);
        var count = 0;
        for (int at; (at = rest.IndexOf(frame)) >= 0; rest = rest[(at + frame.Length)..])
        {
            count++;
        }
        return count;
    }

    private static void AssertHeartbeatGaps(PseudoTerminal pty, int minMilliseconds, int maxMilliseconds)
    {
        // The first may have waited in the buffer; the two gaps after it are timed as they arrive, and
        // averaged, since a late write shortens the next gap.
        var times = new List<DateTime>();
        while (times.Count < 4)
        {
            Assert.True(pty.Arrives(Heartbeat));
            times.Add(DateTime.UtcNow);
        }
        Assert.InRange((times[3] - times[1]).TotalMilliseconds / 2, minMilliseconds, maxMilliseconds);
    }

    private async Task<bool> StatusBecomes(RallerexNetworkInfo info, bool running)
    {
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < deadline)
        {
            await outputs.UpdateNetworkStatusAsync();
            if (info.IsRunning == running)
            {
                return true;
            }
            await Task.Delay(50);
        }
        return false;
    }
}
