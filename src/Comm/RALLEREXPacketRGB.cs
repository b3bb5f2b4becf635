/*
 * Defines the RGB command packet for one or more units, with the multiaddress prefix added when
 * there are several.
 */
using System.Collections.Generic;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
internal class RALLEREXPacketRGB : RALLEREXPacket
{
    internal RALLEREXPacketRGB(IReadOnlyCollection<byte> units, IEnumerable<byte> bytes) : base(units, RALLEREXCmdRGB, bytes)
    {
    }
}
