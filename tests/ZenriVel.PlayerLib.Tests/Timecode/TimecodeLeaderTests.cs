using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DisplayService;
using Microsoft.Extensions.Logging.Abstractions;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.PlayerLib.Timecode;

namespace ZenriVel.PlayerLib.Tests.Timecode;

/// <summary>
/// The player as timecode leader, joined as the start joins it: settings whose timecode part enables Art-Net
/// timecode to 127.0.0.1 at 25 fps, a licensed player, and a sequence that starts at timecode 01:00:00:00; and the start
/// itself on settings with a bad timecode part.
/// </summary>
public class TimecodeLeaderTests
{
    private static TimecodeSettings ArtNetOnly => new()
    {
        LeaderFrameRate = FrameRate.Fps25, LeaderArtNetEnabled = true, LeaderArtNetIpAddress = "127.0.0.1", LeaderLtcEnabled = false,
    };

    [Fact]
    public void ArtNetTimecodeFollowsThePlayingSequenceFromItsStartTimecode()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6454));
        receiver.Client.ReceiveTimeout = 2000;
        using var host = new PlayerHost();
        using var leader = TimecodeLeader.Start(ArtNetOnly, host.Outputs, host.Events, NullLoggerFactory.Instance);
        var sequence = host.Sequence("s", 3000, null);
        var from = new IPEndPoint(IPAddress.Any, 0);
        // Before anything plays, the packets carry the leader's rate (type 1: 25 fps).
        Assert.Equal(1, receiver.Receive(ref from)[18]);

        host.Player.Play(PlayOptions.Create([new FilenameTimecode(sequence) { Timecode = TimeSpan.FromHours(1) }], PlaySource.Unspecified, true, 1, 1).Single());

        // From 01:00:00:xx on (the sequence's first second), the frames count up while the sequence plays.
        var frames = new List<int>();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (frames.Count < 20 && DateTime.UtcNow < deadline)
        {
            var packet = receiver.Receive(ref from);
            Assert.Equal(19, packet.Length);
            if (packet[17] == 1)
            {
                Assert.Equal(new byte[] { 0, 1, 1 }, packet[16..19]);
                frames.Add(packet[15] * 25 + packet[14]);
            }
        }
        Assert.Equal(20, frames.Count);
        Assert.InRange(frames[0], 0, 24);
        Assert.True(frames[^1] > frames[0], string.Join(",", frames));
        Assert.Equal(frames.Order(), frames);
    }

    [Fact]
    public void ABadTimecodeSettingEndsTheStartWithOneLine()
    {
        var folder = TestSetup.LoadSettings(new { timecode = new { leaderFrameRate = "Fps60" } });
        try
        {
            var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "DisplayService.dll"), folder])
            {
                RedirectStandardError = true, RedirectStandardOutput = true,
            };
            using var process = Process.Start(start)!;
            var error = process.StandardError.ReadToEnd();
            Assert.True(process.WaitForExit(30000));

            Assert.Equal(1, process.ExitCode);
            Assert.StartsWith("Cannot read the settings file", error);
            Assert.Single(error.Trim().Split('\n'));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
