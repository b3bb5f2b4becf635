namespace ZenriVel.DotNetShared;

/// <summary>
/// One channel's address: a circuit on a RALLEREX network unit, or a channel (circuit) of a DMX universe
/// (network number). Compared by value, so it serves as a dictionary key.
/// </summary>
public record struct ChannelStruct
{
    public RALLEREXDeviceType DeviceType { get; set; }
    public int NetworkNumber { get; set; }
    public byte UnitNumber { get; set; }
    public int Circuit { get; set; }
}
