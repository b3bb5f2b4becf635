/*
 * Turns per-unit pixel states into RALLEREX packets on each tick. A heartbeat goes first if more
 * than 250 ms have passed since the last one. Each unit's intensities are then compressed against
 * the bytes last stored for that unit, and units whose compressed bytes match share one RGB
 * packet. Units are forced to send full intensities in rotation, one at a time. Per-unit
 * baselines, the heartbeat time and the last forced unit persist between calls, so successive
 * GetPackets calls build on each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZenriVel.DotNetShared;

namespace ZenriVel.PlayerLib.Comm;

[Obfuscation(Feature = "preset(maximum)", Exclude = false)]
public class EnhancedProtocolBuilder
{
    /// <summary>
    /// The command type uses bits 5 and 6 of a header byte, and the low 5 bits carry a count.
    /// </summary>
    private const byte CommandCopyBytes = 0;
    private const byte CommandRepeatRGB = 64;
    private const byte CommandSkipBytes = 32;
    private const int HeartbeatMillisec = 250;
    private readonly uint individualUnitForceMillisec;

    /// <summary>
    /// The last full intensity list per unit, used as the baseline for skip commands.
    /// </summary>
    private readonly Dictionary<byte, List<byte>> unitIntensities = new();
    private DateTime lastForcedFullIntensitiesTime;
    private byte lastForcedFullIntensitiesUnit;
    private DateTime lastHeartbeat;

    public EnhancedProtocolBuilder(DateTime startTime, uint forceMillisec)
    {
        // Backdating by one minute makes the first GetPackets call emit a heartbeat.
        lastHeartbeat = startTime - TimeSpan.FromMinutes(1);
        lastForcedFullIntensitiesTime = startTime;
        lastForcedFullIntensitiesUnit = 0x0;
        individualUnitForceMillisec = forceMillisec;
    }

    internal List<RALLEREXPacket> GetPackets(Dictionary<byte, RALLEREXPixelBlockState> pixelBlockStates, DateTime now, bool controlLights)
    {
        var ret = new List<RALLEREXPacket>();
        AddHeartbeatIfAppropriate(ret, now);
        AddIntensityPackets(ret, pixelBlockStates, now, controlLights);
        return ret;
    }

    /// <summary>
    /// Emits literal bytes in chunks of at most 255 per header. For example, 300 bytes become
    /// header 0x1F,255 with 255 bytes, then header 0x1F,45 with 45 bytes.
    /// </summary>
    private static void FormatCopyBytes(IReadOnlyList<byte> intensities, int fromOffset, int numToCopy,
        List<byte> compressed)
    {
        while (numToCopy > 0)
        {
            var numHandled = FormatRGBCommandHeader(CommandCopyBytes, numToCopy, compressed);
            for (var i = 0; i < numHandled; i++)
            {
                compressed.Add(intensities[fromOffset]);
                fromOffset++;
            }

            numToCopy -= numHandled;
        }
    }

    /// <summary>
    /// repeatCount counts RGB triples rather than bytes, and each header is followed by exactly one
    /// 3-byte triple for the receiver to repeat.
    /// </summary>
    private static void FormatRepeatRGB(IReadOnlyList<byte> intensities, int fromOffset, int repeatCount,
        List<byte> compressed)
    {
        while (repeatCount > 0)
        {
            var numHandled = FormatRGBCommandHeader(CommandRepeatRGB, repeatCount, compressed);
            for (var i = 0; i < 3; i++)
            {
                compressed.Add(intensities[fromOffset]);
                fromOffset++;
            }

            repeatCount -= numHandled;
        }
    }

    /// <summary>
    /// Counts below 31 fit in one byte as type|count, so 10 becomes type|10. Larger counts use
    /// type|0x1F plus a count byte capped at 255, so 40 gives type|0x1F,40. Returns how many items
    /// the header covers, which lets callers loop until everything is handled.
    /// </summary>
    private static int FormatRGBCommandHeader(byte type, int numToHandleIfPossible, List<byte> compressed)
    {
        if (numToHandleIfPossible < 0x1F)
        {
            compressed.Add((byte)(type | numToHandleIfPossible));
            return numToHandleIfPossible;
        }

        compressed.Add((byte)(type | 0x1F));
        var count = (byte)Math.Min(numToHandleIfPossible, Byte.MaxValue);
        compressed.Add(count);
        return count;
    }

    /// <summary>
    /// Skip commands carry no data bytes, only headers.
    /// </summary>
    private static void FormatSkipBytes(int numToSkip, List<byte> compressed)
    {
        while (numToSkip > 0)
        {
            var numHandled = FormatRGBCommandHeader(CommandSkipBytes, numToSkip, compressed);
            numToSkip -= numHandled;
        }
    }

    private void AddHeartbeatIfAppropriate(List<RALLEREXPacket> packets, DateTime now)
    {
        // The comparison is strictly greater than, so exactly 250 ms does not trigger a heartbeat.
        if ((now - lastHeartbeat).TotalMilliseconds > HeartbeatMillisec)
        {
            packets.Add(new RALLEREXPacketHeartbeat());
            lastHeartbeat = now;
        }
    }

    /// <summary>
    /// Produces one RGB packet per distinct compressed byte sequence, addressed to every unit that
    /// produced it.
    /// </summary>
    private static void AddIntensitiesForUnits(List<RALLEREXPacket> packets,
        Dictionary<List<byte>, List<byte>> unitsByBytes)
    {
        foreach (var kr in unitsByBytes)
        {
            var rallerexPacketIntensities = new RALLEREXPacketRGB(kr.Value, kr.Key);
            packets.Add(rallerexPacketIntensities);
        }
    }

    private void AddIntensityPackets(List<RALLEREXPacket> packets, Dictionary<byte, RALLEREXPixelBlockState> pixelBlockStates,
        DateTime now, bool controlLights)
    {
        // Stays 0 when no unit is forced this tick.
        var unitToForce = (byte)0x0;
        var forceFullIntensities = CheckForForceFullIntensities(pixelBlockStates, now, ref unitToForce);
        // Each unit's compressed bytes are a new list, so grouping units under one key depends on
        // ByteListComparer matching lists by content.
        var unitsByBytes = new Dictionary<List<byte>, List<byte>>(new ByteListComparer());
        UpdateIntensitiesAndCompress(pixelBlockStates, unitsByBytes, now, forceFullIntensities, unitToForce, controlLights);
        AddIntensitiesForUnits(packets, unitsByBytes);
    }

    /// <summary>
    /// Integer division spreads the forces across units: forceMillisec 1000 with 4 units forces one
    /// unit every 250 ms, so each unit comes round about once a second. The unit chosen is the key
    /// after the last forced one in enumeration order, wrapping to the first. With keys 1,2,3, last
    /// 2 picks 3, and last 3 picks 1.
    /// </summary>
    private bool CheckForForceFullIntensities(Dictionary<byte, RALLEREXPixelBlockState> pixelBlockStates, DateTime now,
        ref byte unitToForce)
    {
        var numUnits = pixelBlockStates.Count;
        // With no units, nothing is forced and the timestamp is left alone.
        if (numUnits < 1) return false;
        long numMillisecBetweenForce = individualUnitForceMillisec / numUnits;
        if ((long)(now - lastForcedFullIntensitiesTime).TotalMilliseconds < numMillisecBetweenForce) return false;

        var searchState = SearchStatus.FindFirst;
        foreach (var kr in pixelBlockStates)
        {
            if (searchState == SearchStatus.FindFirst)
            {
                unitToForce = kr.Key;
                searchState = SearchStatus.Continue;
            }

            if (searchState == SearchStatus.UseNext)
            {
                unitToForce = kr.Key;
                searchState = SearchStatus.Done;
                break;
            }

            if (kr.Key == lastForcedFullIntensitiesUnit) searchState = SearchStatus.UseNext;
        }

        // The time and unit are recorded only when a force actually happens.
        lastForcedFullIntensitiesTime = now;
        lastForcedFullIntensitiesUnit = unitToForce;
        return true;
    }

    /// <summary>
    /// Counts consecutive 3-byte groups equal to the group at the offset, which need not be a
    /// multiple of 3. Bytes 5,6,7,5,6,7,5,6,7,9 at offset 0 give a count of 3. It reports true only
    /// for two or more groups.
    /// </summary>
    private static bool CheckForRepeatableThrees(IReadOnlyList<byte> intensities, int intensitiesOffset,
        out int repeatableThreesCount)
    {
        repeatableThreesCount = 1;
        var nextThreeOffset = intensitiesOffset + 3;
        while (intensities.Count >= nextThreeOffset + 3 && intensities[intensitiesOffset] ==
               intensities[nextThreeOffset] &&
               intensities[intensitiesOffset + 1] == intensities[nextThreeOffset + 1] &&
               intensities[intensitiesOffset + 2] == intensities[nextThreeOffset + 2])
        {
            nextThreeOffset += 3;
            repeatableThreesCount++;
        }

        return repeatableThreesCount > 1;
    }

    /// <summary>
    /// Counts bytes from the offset that equal the baseline, stopping at the end of either list. A
    /// forced unit never skips.
    /// </summary>
    private bool CheckForSkippability(List<byte> intensities, List<byte> recentIntensities, bool forceFullIntensities,
        int intensitiesOffset, ref int numToSkip)
    {
        if (forceFullIntensities) return false;
        var newOffset = intensitiesOffset;
        while (intensities.Count > newOffset && recentIntensities.Count > newOffset &&
               intensities[newOffset] == recentIntensities[newOffset]) newOffset++;
        numToSkip = newOffset - intensitiesOffset;
        return numToSkip > 0;
    }

    /// <summary>
    /// A greedy pass: at each position it prefers a skip or a triple repeat and otherwise grows a
    /// literal run.
    /// </summary>
    private void CompressIntensities(List<byte> intensities, List<byte> recentIntensities, bool forceFullIntensities,
        List<byte> compressed)
    {
        compressed.Clear();
        var byteCount = intensities.Count;
        var intensitiesOffset = 0;
        var copyNumToCopy = 0;
        var copyFromOffset = 0;

        while (intensitiesOffset < byteCount)
        {
            var numToSkip = 0;
            var canSkip = CheckForSkippability(intensities, recentIntensities, forceFullIntensities,
                intensitiesOffset, ref numToSkip);
            // Unchanged trailing bytes are left unencoded. If nothing changed at all, compressed
            // stays empty and the unit is dropped.
            if (canSkip && intensitiesOffset + numToSkip == byteCount) break;

            var canRepeatThree = CheckForRepeatableThrees(intensities, intensitiesOffset, out var numRepeatableThrees);
            var repeatableThreesLength = 3 * numRepeatableThrees;

            // When both options apply, the longer span wins and a tie goes to skip. A 6-byte skip
            // against a 9-byte repeat chooses the repeat.
            if (canSkip && canRepeatThree)
            {
                if (numToSkip < repeatableThreesLength)
                    canSkip = false;
                else
                    canRepeatThree = false;
            }

            // A pending literal run is flushed before any skip or repeat, so commands stay in byte
            // order.
            if ((canSkip || canRepeatThree) && copyNumToCopy > 0)
            {
                FormatCopyBytes(intensities, copyFromOffset, copyNumToCopy, compressed);
                copyNumToCopy = 0;
            }

            if (canSkip)
            {
                FormatSkipBytes(numToSkip, compressed);
                intensitiesOffset += numToSkip;
            }
            else if (canRepeatThree)
            {
                FormatRepeatRGB(intensities, intensitiesOffset, numRepeatableThrees, compressed);
                intensitiesOffset += repeatableThreesLength;
            }
            else
            {
                // Adjacent non-compressible bytes join one run, which starts at the first of them.
                if (copyNumToCopy == 0) copyFromOffset = intensitiesOffset;
                copyNumToCopy++;
                intensitiesOffset++;
            }
        }

        // Flushes a literal run that reaches the end or precedes unchanged trailing bytes.
        if (copyNumToCopy > 0) FormatCopyBytes(intensities, copyFromOffset, copyNumToCopy, compressed);
    }

    private void UpdateIntensitiesAndCompress(Dictionary<byte, RALLEREXPixelBlockState> pixelBlockStates,
        Dictionary<List<byte>, List<byte>> unitsByBytes, DateTime now, bool forceFullIntensities,
        byte forceFullIntensitiesForUnit, bool controlLights)
    {
        unitsByBytes.Clear();
        foreach (var kr in pixelBlockStates)
        {
            var unit = kr.Key;
            var state = kr.Value;
            // Only the rotation's chosen unit is forced, even though the flag covers the whole
            // tick.
            var force = forceFullIntensities && forceFullIntensitiesForUnit == unit;
            var compressed = new List<byte>();
            UpdateIntensitiesAndCompressForUnit(unit, state, now, force, compressed, controlLights);
            // Units with nothing to send get no packet.
            if (compressed.Count == 0) continue;
            if (unitsByBytes.TryGetValue(compressed, out var units))
                units.Add(unit);
            else
                unitsByBytes[compressed] = [unit];
        }
    }

    private void UpdateIntensitiesAndCompressForUnit(byte unit, PixelBlockState state, DateTime now,
        bool forceFullIntensities, List<byte> compressed, bool controlLights)
    {
        compressed.Clear();
        // A unit seen for the first time has an empty baseline, so none of its bytes can be
        // skipped.
        if (!unitIntensities.TryGetValue(unit, out var recentIntensities)) recentIntensities = [];
        // Works on a copy, so the old baseline survives for comparison while the state updates the
        // new list.
        var curIntensities = new List<byte>(recentIntensities);
        // When the update call returns false and the unit isn't forced, nothing is stored or sent
        // for it.
        if (!state.UpdateIntensitiesAndStates(now, true, !controlLights, curIntensities) &&
            !forceFullIntensities) return;
        // The new bytes become the baseline before compression, so the next tick compares against
        // what this tick encoded.
        unitIntensities[unit] = curIntensities;
        CompressIntensities(curIntensities, recentIntensities, forceFullIntensities, compressed);
    }

    /// <summary>
    /// Steps of the rotation search in CheckForForceFullIntensities.
    /// </summary>
    private enum SearchStatus
    {
        FindFirst,
        Continue,
        UseNext,
        Done
    }
}
