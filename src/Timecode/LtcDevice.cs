/*
 * One PortAudio device entry: index, name, channel count and default flag.
 */
namespace ZenriVel.PlayerLib.Timecode;

public readonly record struct LtcDevice(int Index, string Name, int ChannelCount, bool IsDefault);
