/*
 * Checks Timecode's label rules: invalid labels are refused, drop-frame frame counts convert both
 * ways around the skipped labels, and frame counts wrap into a single day.
 */
using ZenriVel.PlayerLib.Timecode;
using Tc = ZenriVel.PlayerLib.Timecode.Timecode;

namespace ZenriVel.PlayerLib.Tests.Timecode;

public class TimecodeRulesTests
{
    [Theory]
    [InlineData(0, 0, 0, 25, FrameRate.Fps25)]
    [InlineData(24, 0, 0, 0, FrameRate.Fps30)]
    [InlineData(0, 1, 0, 0, FrameRate.Fps29_97_DF)]
    public void FromTimeRejectsAnInvalidFrameOrADroppedLabel(int h, int m, int s, int f, FrameRate rate)
    {
        // Frame 25 at 25 fps, hour 24 and 00:01:00;00 in drop-frame, a label skipped in a minute
        // not divisible by ten, all throw.
        Assert.Throws<FormatException>(() => Tc.FromTime(h, m, s, f, rate));
    }

    [Theory]
    [InlineData(1799, "00:00:59;29")]
    [InlineData(1800, "00:01:00;02")]
    [InlineData(17981, "00:09:59;29")]
    [InlineData(17982, "00:10:00;00")]
    [InlineData(17984, "00:10:00;02")]
    [InlineData(19782, "00:11:00;02")]
    public void FromFramesAndTotalFramesRoundTripAcrossTheDropFrameMinute(int frames, string label)
    {
        var timecode = Tc.FromFrames(frames, FrameRate.Fps29_97_DF);

        Assert.Equal(label, timecode.ToString());
        Assert.Equal(frames, timecode.TotalFrames);
        Assert.Equal(timecode, Tc.FromTime(timecode.Hours, timecode.Minutes, timecode.Seconds, timecode.Frames, FrameRate.Fps29_97_DF));
    }

    [Theory]
    [InlineData(FrameRate.Fps25, "23:59:59:24")]
    [InlineData(FrameRate.Fps29_97_DF, "23:59:59;29")]
    public void FromFramesWrapsAtMidnight(FrameRate rate, string lastLabel)
    {
        // -1 wraps to the last frame of the day, and one frame more returns to 00:00:00 with the
        // frame field at 00.
        var last = Tc.FromFrames(-1, rate);

        Assert.Equal(lastLabel, last.ToString());
        Assert.Equal("00:00:00" + (rate.IsDropFrame() ? ";00" : ":00"), Tc.FromFrames(last.TotalFrames + 1, rate).ToString());
    }
}
