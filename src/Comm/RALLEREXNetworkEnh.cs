/*
 * Keeps per-unit pixel block state for a RALLEREX network and turns it into packets that are
 * queued and sent one at a time. Effects and raw intensities go to a unit's block state, which is
 * created on first use. QueuePackets asks the protocol builder for packets built from all block
 * states and appends them, and each SendPacket call writes one queued packet to the port.
 */
using ZenriVel.DotNetShared;
using System;
using System.Collections.Generic;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
internal class RALLEREXNetworkEnh : RALLEREXNetworkBase
{
    private readonly EnhancedProtocolBuilder protocolBuilder;
    private readonly Queue<RALLEREXPacket> packetQueue = [];
    /// <summary>
    /// Keyed by unit number; only units 1 to 240 are added.
    /// </summary>
    private readonly Dictionary<byte, RALLEREXPixelBlockState> pixelBlockStates = [];

    internal int UnsentPacketCount => packetQueue.Count;

    internal RALLEREXNetworkEnh(Log commLog, byte networkNumber, ComPortId portId, RALLEREXNetworkSpeed speedCode, DateTime startTime, uint enhForceMillisec)
        : base(commLog, networkNumber, portId, speedCode)
    {
        protocolBuilder = new EnhancedProtocolBuilder(startTime, enhForceMillisec);
        SerialPort = new RALLEREXSerialBase();
    }

    protected override RALLEREXSerialBase SerialPort { get; }

    internal override void HandleAllOff()
    {
        var now = DateTime.UtcNow;
        // Only block states already created are set off; nothing is transmitted here.
        foreach (var pixelBlockState in pixelBlockStates.Values)
        {
            pixelBlockState.SetAllOff(now);
        }
    }

    internal bool QueuePackets(DateTime now)
    {
        // With the port closed, no packets are built and false is returned.
        if (!SerialPort.IsOpen)
        {
            return false;
        }
        var packets = protocolBuilder.GetPackets(pixelBlockStates, now, ControlLights);
        foreach (var packet in packets)
        {
            packetQueue.Enqueue(packet);
        }
        return true;
    }

    internal void HandleEffectForAddress(byte unit, int circuit, ChannelEffectEnum effectType, byte startIntensity, byte endIntensity, uint durationMillisec)
    {
        var pixelBlockState = FindPixelBlockState(unit);
        pixelBlockState?.SetAddressState(circuit, effectType, startIntensity, endIntensity, durationMillisec, DateTime.UtcNow);
    }

    internal void HandleIntensities(byte unit, byte[] sourceData, int sourceStart, int destStart, int length)
    {
        var pixelBlockState = FindPixelBlockState(unit);
        pixelBlockState?.SetIntensities(sourceData, sourceStart, destStart, length, DateTime.UtcNow);
    }

    internal bool SendPacket()
    {
        // False when the queue is empty; otherwise the port's result for the one packet removed.
        var assumedResult = false;
        if (packetQueue.Count > 0)
        {
            var packet = packetQueue.Dequeue();
            var data = packet.Data.ToArray();
            assumedResult = SerialPort.XmitData(data);
        }
        return assumedResult;
    }

    private RALLEREXPixelBlockState? FindPixelBlockState(byte unit)
    {
        if (pixelBlockStates.TryGetValue(unit, out var existingBlockState))
        {
            return existingBlockState;
        }

        // Example: unit 0 or 241 is logged as invalid and null is returned, so the caller drops
        // the effect.
        if (unit is < 1 or > 240)
        {
            CommLog.Add(LogSource, "Invalid RALLEREX unit: " + unit, Microsoft.Extensions.Logging.LogLevel.Warning);
            return null;
        }
        var newPixelBlockState = new RALLEREXPixelBlockState(1);
        pixelBlockStates[unit] = newPixelBlockState;
        return newPixelBlockState;
    }
}
