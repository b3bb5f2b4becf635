namespace ZenriVel.PlayerLib.Comm;

/// <summary>
/// DMP layer of an E1.31 data packet: flags and length, vector, address and data type, first property
/// address, address increment, property value count, then the DMX start code; the slots follow it.
/// </summary>
internal class E131DeviceManagementProtocol
{
    private const int HeaderSize = 11;
    private const byte VectorDmpSetProperty = 0x02;
    private const byte AddressTypeDataType = 0xA1;

    internal E131DeviceManagementProtocol(int slots)
    {
        Slots = slots;
    }

    internal int Slots { get; }

    /// <summary>
    /// The layer's bytes, slots included.
    /// </summary>
    internal int Length => HeaderSize + Slots;

    internal void ToBfr(byte[] buffer, int offset)
    {
        Extensions.UInt16ToBfrSwapped((ushort)(0x7000 | Length), buffer, offset);
        buffer[offset + 2] = VectorDmpSetProperty;
        buffer[offset + 3] = AddressTypeDataType;
        Extensions.UInt16ToBfrSwapped(0, buffer, offset + 4);
        Extensions.UInt16ToBfrSwapped(1, buffer, offset + 6);
        // The count includes the start code.
        Extensions.UInt16ToBfrSwapped((ushort)(Slots + 1), buffer, offset + 8);
        buffer[offset + 10] = 0x00;
    }
}
