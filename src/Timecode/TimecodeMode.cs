/*
 * Timecode direction: none (0), receiving (1) or transmitting (2).
 */
namespace ZenriVel.PlayerLib.Timecode;

public enum TimecodeMode
{
    None = 0,
    Receive = 1,
    Transmit = 2,
}
