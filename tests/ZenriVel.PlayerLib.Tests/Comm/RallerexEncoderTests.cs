using ZenriVel.DotNetShared;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib.Tests.Comm;

public class RallerexEncoderTests
{
    /// <summary>
    /// Commands are "unit,circuit,effect,centiseconds,start,end" joined by ';'; '|' commits a block. The
    /// expected bytes are those of the last block.
    /// </summary>
    [Theory]
    [InlineData(false, "1,1,On,0,50,50", "00010380800000")] // level 50% -> 0x80, channel 0 -> 0x80
    [InlineData(false, "1,101,On,0,50,50", "00010380E4810000")] // channel 100 takes two bytes
    [InlineData(false, "1,2,EffectOn,0,128,128", "00010880810000")] // raw 0-255 level
    [InlineData(false, "2,1,On,100,0,100", "000204F00101FE800000")] // fade 0 -> 100% over 1 s
    [InlineData(false, "2,1,EffectOn,100,0,255", "000204F00101FE800000")] // raw fade is scaled to percent
    [InlineData(false, "3,2,Shimmer,0,100,100", "000307810000")]
    [InlineData(false, "4,1,Twinkle,0,50,50", "000406808103800000")]
    [InlineData(false, "4,1,Shimmer,100,0,100", "000407808104F00101FE0000")]
    [InlineData(false, "1,1,On,0,50,50;1,3,On,0,50,50", "000133800500")] // same command merged by bitmap
    [InlineData(false, "1,17,On,0,50,50;1,18,On,0,50,50", "00015380410300")] // group 1: multi-map
    [InlineData(false, "1,1,On,0,100,100;1,2,On,0,100,100", "0001310300")] // all 0/100: one on/off command
    [InlineData(false, "1,9,On,0,100,100;1,10,On,0,100,100", "0001210300")]
    [InlineData(true, "1,9,On,0,100,100;1,10,On,0,100,100", "000103018800" + "000000000000" + "000103018900" + "00")] // old cards
    [InlineData(false, "1,1,On,0,50,50;1,2,Shimmer,0,100,100", "000103808000" + "000000000000" + "0001078100" + "00")] // filler
    [InlineData(false, "1,1,On,0,50,50|1,1,On,0,50,50", "")] // the cached level is not sent again
    public void CommandBlocksFollowTheEncodingRules(bool oldMCP, string commands, string expectedHex)
    {
        var buffered = new RALLEREXSerialBuffered(null, 0, oldMCP);
        var block = Array.Empty<byte>();
        foreach (var part in commands.Split('|'))
        {
            foreach (var command in part.Split(';'))
            {
                var f = command.Split(',');
                buffered.AddLightingCommand(byte.Parse(f[0]), int.Parse(f[1]), Enum.Parse<ChannelEffectEnum>(f[2]), int.Parse(f[3]), byte.Parse(f[4]), byte.Parse(f[5]));
            }
            block = buffered.GetCommandBlock();
        }

        Assert.Equal(expectedHex, Convert.ToHexString(block));
    }

    /// <summary>
    /// One unit's raw levels (hex, "hex*n" repeats) sent in one frame and then the next; the expected
    /// bytes are the next frame's packet (levels go out plus one).
    /// </summary>
    [Theory]
    [InlineData("", "0A141E", "00018E030B151F00")] // copy three bytes
    [InlineData("", "0A0A0A*2", "00018E420B0B0B00")] // repeat one colour twice
    [InlineData("", "0A0A0A*40", "00018E5F280B0B0B00")] // count of 31 and up in its own byte
    [InlineData("0A141E28", "0A143228", "00018E22013300")] // skip two, copy one, drop the unchanged tail
    [InlineData("0A0A0A141414", "0A0A0A*2", "00018E420B0B0B00")] // repeat covers more than skip
    [InlineData("0A141E", "0A141E", "")] // unchanged: nothing sent
    [InlineData("", "FF", "00018E01FE00")] // full stays below 0xFF
    public void EnhancedPacketsCompressEachFrame(string previous, string next, string expectedHex)
    {
        var t0 = DateTime.UtcNow;
        var builder = new EnhancedProtocolBuilder(t0, 100_000);
        var state = new RALLEREXPixelBlockState(1);
        var states = new Dictionary<byte, RALLEREXPixelBlockState> { [1] = state };
        SetLevels(state, previous, t0);
        builder.GetPackets(states, t0.AddMilliseconds(10), true);

        SetLevels(state, next, t0.AddMilliseconds(20));
        var packets = builder.GetPackets(states, t0.AddMilliseconds(30), true);

        Assert.Equal(expectedHex, Convert.ToHexString(packets.SelectMany(p => p.Data).ToArray()));
    }

    [Fact]
    public void EnhancedHeartbeatSharedPacketsAndForcedRefresh()
    {
        var t0 = DateTime.UtcNow;
        var builder = new EnhancedProtocolBuilder(t0, 1000);
        var states = new Dictionary<byte, RALLEREXPixelBlockState> { [1] = new(1), [2] = new(1) };
        foreach (var state in states.Values)
        {
            SetLevels(state, "0A", t0);
        }

        string Packets(int ms) => Convert.ToHexString(builder.GetPackets(states, t0.AddMilliseconds(ms), true).SelectMany(p => p.Data).ToArray());

        // Heartbeat first, then units with the same bytes in one multi-address packet.
        Assert.Equal("00FF815600" + "00F20201028E010B00", Packets(10));
        // No heartbeat within 250 ms, nothing changed, no refresh due (1000 ms over two units).
        Assert.Equal("", Packets(100));
        // Heartbeat again, and the first unit's levels sent in full.
        Assert.Equal("00FF815600" + "00018E010B00", Packets(600));
        // Then each unit in turn.
        Assert.Equal("00FF815600" + "00028E010B00", Packets(1100));
        Assert.Equal("00FF815600" + "00018E010B00", Packets(1600));
    }

    [Fact]
    public void LevelsListIsCutToTheUnitsAddresses()
    {
        var state = new RALLEREXPixelBlockState(1);
        List<byte> levels = [1, 1, 1];
        Assert.True(state.UpdateIntensitiesAndStates(DateTime.UtcNow, true, false, levels));
        Assert.False(state.UpdateIntensitiesAndStates(DateTime.UtcNow, true, false, levels));
        Assert.Single(levels);
    }

    private static void SetLevels(RALLEREXPixelBlockState state, string spec, DateTime time)
    {
        var parts = spec.Split('*');
        var levels = Enumerable.Repeat(Convert.FromHexString(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 1).SelectMany(b => b).ToArray();
        state.SetIntensities(levels, 0, 1, levels.Length, time);
    }
}
