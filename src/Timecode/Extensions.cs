using System;

namespace ZenriVel.PlayerLib.Timecode;

/// <summary>
/// Extension methods to assist working with <see cref="FrameRate" />.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Return the integer version of <paramref name="frameRate" />.
    /// </summary>
    /// <param name="frameRate">The frame rate to convert.</param>
    /// <returns>Integer equivalent for <paramref name="frameRate" />.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="frameRate" /> is outside of the defined enum values.
    /// </exception>
    public static int ToInt(this FrameRate frameRate)
    {
        return frameRate switch
        {
            FrameRate.Fps24 => 24,
            FrameRate.Fps25 => 25,
            FrameRate.Fps29_97_DF or FrameRate.Fps30 => 30,
            _ => throw new ArgumentOutOfRangeException(nameof(frameRate), frameRate, null)
        };
    }

    /// <summary>
    /// Return the floating point version of <paramref name="frameRate" />.
    /// </summary>
    /// <param name="frameRate">The frame rate to convert.</param>
    /// <returns>Floating point equivalent for <paramref name="frameRate" />.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="frameRate" /> is outside of the defined enum values.
    /// </exception>
    public static double ToDouble(this FrameRate frameRate)
    {
        // Drop-frame runs at 30000/1001, about 29.97 frames per second. The other rates are whole
        // numbers.
        return frameRate switch
        {
            FrameRate.Fps24 => 24.0,
            FrameRate.Fps25 => 25.0,
            FrameRate.Fps29_97_DF => 30.0 * 1000.0 / 1001.0,
            FrameRate.Fps30 => 30.0,
            _ => throw new ArgumentOutOfRangeException(nameof(frameRate), (int)frameRate, null)
        };
    }

    /// <summary>
    /// Determines whether <paramref name="frameRate" /> is drop-frame.
    /// </summary>
    /// <param name="frameRate">The frame rate to check.</param>
    /// <returns>true if <paramref name="frameRate" /> is drop-frame; otherwise, false.</returns>
    public static bool IsDropFrame(this FrameRate frameRate)
    {
        // Only 29.97 counts as drop-frame. This sets the encoder's bit 10 and decides which
        // decoded frames the decoder accepts.
        return frameRate == FrameRate.Fps29_97_DF;
    }

    public static string UserDescription(this FrameRate frameRate)
    {
        return frameRate switch
        {
            FrameRate.Fps24 => "24 fps",
            FrameRate.Fps25 => "25 fps",
            FrameRate.Fps29_97_DF => "29.97 DF",
            FrameRate.Fps30 => "30 fps",
            _ => string.Empty
        };
    }
}
