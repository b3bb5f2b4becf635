namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// An input on a RALLEREX unit that starts something when it closes.
/// </summary>
public class Trigger(byte network, byte unitId, short inputNumber, string name)
{
    public byte Network { get; } = network;
    public byte UnitId { get; } = unitId;
    public short InputNumber { get; } = inputNumber;
    public string Name { get; } = name;

    public string Description => $"{Name} (network {Network}, unit {UnitId:X2}, input {InputNumber})";

    public bool HasSamePhysicalAddress(Trigger? other) => other is not null && other.Network == Network && other.UnitId == UnitId && other.InputNumber == InputNumber;
}
