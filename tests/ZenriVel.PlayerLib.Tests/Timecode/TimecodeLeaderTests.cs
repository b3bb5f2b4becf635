using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DisplayService;
using Microsoft.Extensions.Logging.Abstractions;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib.Tests.Timecode;

/// <summary>
/// The player as timecode leader, joined as the start joins it: settings whose timecode part enables Art-Net
/// timecode to 127.0.0.1 at 25 fps, a licensed player, and a sequence that starts at timecode 01:00:00:00.
/// </summary>
public class TimecodeLeaderTests
{
    [Fact]
    public void ArtNetTimecodeFollowsThePlayingSequenceFromItsStartTimecode()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6454));
        receiver.Client.ReceiveTimeout = 2000;
        using var host = new PlayerHost();
        var settingsPath = Path.Combine(host.DataFolder, "settings.json");
        var settings = JsonNode.Parse(File.ReadAllText(settingsPath))!;
        settings["timecode"] = new JsonObject
        {
            ["leaderFrameRate"] = "Fps25", ["leaderArtNetEnabled"] = true, ["leaderArtNetIpAddress"] = "127.0.0.1", ["leaderLtcEnabled"] = false,
        };
        using var leader = TimecodeLeader.Start(JsonSerializer.SerializeToElement(settings), host.Outputs, host.Events, NullLoggerFactory.Instance);
        var sequence = host.Sequence("s", 3000, null);

        host.Player.Play(PlayOptions.Create([new FilenameTimecode(sequence) { Timecode = TimeSpan.FromHours(1) }], PlaySource.Unspecified, true, 1, 1).Single());

        // From 01:00:00:xx on (the sequence's first second), the frames count up while the sequence plays.
        var frames = new List<int>();
        var from = new IPEndPoint(IPAddress.Any, 0);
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
}
