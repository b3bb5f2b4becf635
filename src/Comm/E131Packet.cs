using System;
using System.Reflection;

namespace ZenriVel.PlayerLib.Comm;

/// <summary>
///     Static methods implementing the creation of the DATA packet of the ESTA E1.31 protocol
/// </summary>
[Obfuscation(Exclude = false, Feature = "preset(maximum)")]
public static class E131Packet
{
    /// <summary>
    /// DmpOffset 115 is FramingOffset 38 plus E131Framing.PhybufferSize 77. Changing either size
    /// moves the DMP layer and the fixed indices in CopySeqNumSlots.
    /// </summary>
    private const int DmpOffset = 115;
    private const int FramingOffset = 38;
    private const int RootOffset = 0;

    /// <summary>
    ///     This method creates a buffer, fills it, and returns its contents.  This is
    ///     the primary way the data/sync packets are provided to the calling object.
    /// </summary>
    /// <param name="guid">unique id of the sender</param>
    /// <param name="source">user friendly name of the sender</param>
    /// <param name="sequence">sequence of the packet</param>
    /// <param name="universe">the number of the universe destination for this packet</param>
    /// <param name="slots">the number of slots of DMX data in these data</param>
    /// <param name="priority">the priority</param>
    /// <param name="syncUniverse">which universe to synch on</param>
    /// <param name="blind">whether to force this packet to be ignored by a receiver</param>
    /// <returns>a new buffer that has the data</returns>
    public static byte[] CreateDataBuffer(Guid guid, string source, byte sequence, ushort universe, int slots, int priority, ushort syncUniverse, bool blind)
    {
        var dmp = new E131DeviceManagementProtocol(slots);
        // Each layer's length covers everything after it. For a DMP length d, framing is 77 + d,
        // root is 99 + d, and the buffer is 115 + d bytes.
        var framing = new E131Framing((ushort)(E131Framing.PhybufferSize + dmp.Length), source, sequence, universe, priority,
            syncUniverse, blind);
        // The root length is 22 root bytes plus the framing layer, which is everything from offset
        // 16 to the end.
        var root = new E131Root((ushort)(E131Root.PduSize + framing.Length), guid, false);
        var phyBuffer = new byte[FramingOffset + framing.Length];
        root.ToBuffer(phyBuffer, RootOffset);
        framing.ToBuffer(phyBuffer, FramingOffset);
        dmp.ToBfr(phyBuffer, DmpOffset);

        return phyBuffer;
    }

    /// <summary>
    ///     This method creates a sync buffer, fills and returns it.  This is
    ///     the primary way sync packets are provided to the calling object.
    /// </summary>
    /// <param name="guid">unique id of the sender</param>
    /// <param name="sequence">the sequence of the packet</param>
    /// <param name="syncUniverse">the synch universe</param>
    /// <returns>a new buffer full of the data</returns>
    public static byte[] CreateSyncBuffer(Guid guid, byte sequence, ushort syncUniverse)
    {
        var framing = new E131FramingSync(sequence, syncUniverse);
        // Sync example: framing 11, root 33, buffer 38 + 11 = 49 bytes.
        var root = new E131Root((ushort)(E131Root.PduSize + framing.Length), guid, true);
        var phyBuffer = new byte[FramingOffset + framing.Length];
        root.ToBuffer(phyBuffer, RootOffset);
        framing.ToBuffer(phyBuffer, FramingOffset);
        return phyBuffer;
    }

    /// <summary>
    ///     This method copies a sequence number to the DATA buffer and copies the DMX
    ///     slots into the buffer used to send
    /// </summary>
    /// <param name="phyBuffer">Physical packet buffer</param>
    /// <param name="values">byte array of slot data</param>
    /// <param name="offset">What count of DMX values to to start at</param>
    /// <param name="slots">the number of slots in the data</param>
    /// <param name="seqNum">the sequence number to use in the packer</param>
    public static void CopySeqNumSlots(byte[] phyBuffer, byte[] values, int offset, int slots, byte seqNum)
    {
        // An empty array returns without writing, so the sequence number in the buffer also stays
        // unchanged.
        if (values.Length == 0)
        {
            return;
        }

        // Slot data starts 11 bytes past DmpOffset (115 + 11 = 126). Array.Copy throws if offset +
        // slots runs past values or the buffer.
        Array.Copy(values, offset, phyBuffer, 126, slots);
        // 111 is FramingOffset 38 plus E131Framing.SequencenumberOffset 73, so the sequence number
        // is updated in place without rebuilding the layers.
        phyBuffer[111] = seqNum;
    }
}
