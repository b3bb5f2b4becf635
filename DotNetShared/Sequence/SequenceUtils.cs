namespace ZenriVel.Sequence;

/// <summary>
/// Which generation a sequence file is (see <see cref="ZenriVel.DotNetShared.FileUtils.GetSequenceFileGeneration"/>).
/// </summary>
public enum SequenceFileGeneration
{
    None,
    /// <summary>Current ("edit") generation: channels are a preview's props, by name.</summary>
    RallerexSequence,
    /// <summary>Legacy generation: channels are addressed directly.</summary>
    LegacySequence,
}

public static class SequenceUtils
{
    /// <summary>
    /// The intensity a fade from <paramref name="startIntensity"/> to <paramref name="endIntensity"/> has
    /// reached at <paramref name="ratio"/> (0 to 1) of its time, rounded.
    /// </summary>
    public static int MidIntensity(double ratio, byte startIntensity, byte endIntensity) =>
        (int)Math.Round(startIntensity + ratio * (endIntensity - startIntensity), MidpointRounding.AwayFromZero);

    /// <summary>
    /// How far <paramref name="currentTime"/> is from start to end, 0 to 1 (1 when the span is empty).
    /// </summary>
    public static double TimeRatio(int startTime, int currentTime, int endTime) =>
        endTime <= startTime ? 1.0 : Math.Clamp((double)(currentTime - startTime) / (endTime - startTime), 0.0, 1.0);
}
