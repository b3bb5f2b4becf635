/*
 * Timecode frame rates, including 29.97 drop-frame, numbered 0 through 3.
 */
namespace ZenriVel.PlayerLib.Timecode;

public enum FrameRate
{
    Fps24 = 0,
    Fps25 = 1,
    Fps29_97_DF = 2,
    Fps30 = 3,
}
