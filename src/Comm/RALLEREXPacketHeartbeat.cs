/*
 * Defines the heartbeat packet sent to the universal address with one fixed data byte.
 */
namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
internal class RALLEREXPacketHeartbeat : RALLEREXPacket
{
    private static readonly byte[] CommandData = [86];

    internal RALLEREXPacketHeartbeat() : base(RALLEREXAddressUniversal, RALLEREXCmdHeartbeat, CommandData)
    {
    }
}
