/*
 * Builds the byte frame for one RALLEREX command into Data.
 */
using System.Collections.Generic;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
internal class RALLEREXPacket
{
    internal const byte RALLEREXAddressMultiaddress = 0xf2;
    internal const byte RALLEREXAddressUniversal = 0xff;
    internal const byte RALLEREXCmdHeartbeat = 0x81;
    internal const byte RALLEREXCmdRGB = 0x8E;

    internal List<byte> Data { get; } = [];

    internal RALLEREXPacket(IReadOnlyCollection<byte> addresses, byte command, IEnumerable<byte> commandData)
    {
        BuildData(addresses, command, commandData);
    }

    internal RALLEREXPacket(byte address, byte command, IEnumerable<byte> commandData)
    {
        byte[] addresses = [address];
        BuildData(addresses, command, commandData);
    }

    /// <summary>
    /// Layout: a 0; then, when there is more than one address, the multiaddress marker and the
    /// address count; then the addresses, the command, its data and a closing 0. Example: addresses
    /// 3 and 4, command 0x8E and data 10 and 20 give 00 F2 02 03 04 8E 0A 14 00, while a single
    /// address leaves out the marker and count.
    /// </summary>
    private void BuildData(IReadOnlyCollection<byte> addresses, byte command, IEnumerable<byte> commandData)
    {
        Data.Add(0);

        if (addresses.Count > 1)
        {
            Data.Add(RALLEREXAddressMultiaddress);
            Data.Add((byte)addresses.Count);
        }
        Data.AddRange(addresses);
        Data.Add(command);
        Data.AddRange(commandData);
        Data.Add(0);
    }
}
