using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs.Activation;
using Stubs.MediaPlayer;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Threading;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib.Tests;

/// <summary>
/// The player as a host runs it: settings with an E1.31 universe at 127.0.0.1 (and any RALLEREX networks
/// given), a licensed activation, the playback-file service, the send timer, the events, the media-player
/// stand-in; legacy sequences that set DMX channels of universe 1 (raw levels), read back from the
/// universe's packets.
/// </summary>
internal sealed class PlayerHost : IDisposable
{
    private readonly UdpClient universe = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly ConcurrentQueue<(long Ms, byte[] Slots)> packets = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly PlaybackFileService playbackFiles;
    private readonly HighResTimer timer = new(TimeSpan.FromMilliseconds(20));

    public PlayerHost(params object[] rallerexNetworks)
    {
        var port = ((IPEndPoint)universe.Client.LocalEndPoint!).Port;
        DataFolder = TestSetup.LoadSettings(new { dmxNetworks = new[] { new { universe = 1, transport = "E131", ipAddress = "127.0.0.1", port } }, rallerexNetworks });
        RALLEREXPath.Instance.DataFolder = DataFolder;
        new Thread(Receive) { IsBackground = true }.Start();
        var playerLog = new PlayerLog();
        Outputs = new Outputs(new Log(NullLogger.Instance), Activation);
        Outputs.CreateOutputThreads();
        playbackFiles = new PlaybackFileService(playerLog, Activation);
        Events = new PlayerEvents(Outputs.OutputRALLEREX, timer);
        PlayerItem.PlayerLog = playerLog;
        Player = new ZenriVel.PlayerLib.Player(playerLog, Activation, Events, Media, playbackFiles, Tasks, Outputs);
        Player.Enable();
    }

    public string DataFolder { get; }
    public ActivationStandIn Activation { get; } = TestSetup.Licensed();
    public Outputs Outputs { get; }
    public PlayerEvents Events { get; }
    public MediaPlayerStandIn Media { get; } = new(TimeSpan.FromMilliseconds(100));
    public TaskList Tasks { get; } = new();
    public ZenriVel.PlayerLib.Player Player { get; }

    /// <summary>The time on the packets' clock (ms).</summary>
    public long Clock => clock.ElapsedMilliseconds;

    public void Dispose()
    {
        Player.Dispose();
        Events.Dispose();
        timer.Dispose();
        Media.Dispose();
        playbackFiles.Dispose();
        Outputs.Dispose();
        universe.Dispose();
        Player.DimmingPercentage = 100;
        RALLEREXPath.Instance.DataFolder = null;
        Directory.Delete(DataFolder, true);
    }

    /// <summary>A legacy sequence lighting DMX channels of universe 1 at raw levels (effect "Off").</summary>
    public string Sequence(string name, int length, string? mediaFile, params (int Channel, int StartMs, int EndMs, byte Level)[] effects)
    {
        if (mediaFile is not null)
        {
            File.WriteAllBytes(Path.Combine(DataFolder, mediaFile), []);
        }
        var path = Path.Combine(DataFolder, name + FileUtils.LegacySequenceExtension);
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

    /// <summary>Each change of a channel's level in the packets, with the time it arrived.</summary>
    public List<(long Ms, byte Level)> Changes(int channel)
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

    public static bool WaitFor(Func<bool> condition, int timeoutMs)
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

    /// <summary>The background tasks handed over, as a host's task list keeps them.</summary>
    public sealed class TaskList : IBackgroundTaskManager
    {
        public ConcurrentQueue<BackgroundTask> Added { get; } = new();

        public void Add(BackgroundTask task) => Added.Enqueue(task);
    }
}
