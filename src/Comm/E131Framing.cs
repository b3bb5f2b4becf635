/*
 * Builds the framing layer of E1.31 (sACN) packets: E131Framing for DATA packets and
 * E131FramingSync for synchronization packets. Each one takes its field values at construction,
 * and ToBuffer writes them at fixed offsets from a start the caller gives. E131Packet places both
 * at offset 38, after the root layer.
 */
using System.Reflection;

namespace ZenriVel.PlayerLib.Comm;

/// <summary>
///     Obfuscation is disabled for this class due to a hard coded binary string that could inadvertently
///     change. Packet sizes start offset of various E1.31 fields are based on E1.31 specified binary structures.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = false)]
internal class E131Framing
{
    /// <summary>
    /// The framing fields fill bytes 0 to 76. E131Packet adds this size to the DMP length for the
    /// flags/length field, and starts the DMP layer at 38 + 77 = 115.
    /// </summary>
    internal const int PhybufferSize = 77;
    /// <summary>
    /// This must stay in step with E131Packet.CopySeqNumSlots, which writes the sequence straight
    /// to buffer byte 38 + 73 = 111.
    /// </summary>
    internal const int SequencenumberOffset = 73;
    private const int FlagslengthOffset = 0;
    private const int OptionsOffset = 74;
    private const int PriorityOffset = 70;
    private const int SourcenameOffset = 6;
    private const int SourcenameSize = 64;
    private const int SyncAddressOffset = 71;
    private const int UniverseOffset = 75;
    private const int VectorOffset = 2;
    private const int VectorE131DataPacket = 0x00000002;

    internal E131Framing(ushort length, string source, byte sequence, ushort univ, int priority, ushort syncUniverse, bool blind)
    {
        // Flags take the top four bits and the length the low twelve, so length must stay below
        // 4096; a larger value would spill into the flags.
        FlagsLength = (ushort)(0x7000 | length);
        Vector = VectorE131DataPacket;
        SourceName = source;
        // The cast keeps only the low eight bits, so a priority of 300 is stored as 44.
        Priority = (byte)priority;
        SyncUniverse = syncUniverse;
        SequenceNumber = sequence;
        Options = blind ? (byte)0x80 : (byte)0;
        Universe = univ;
    }

    internal ushort Length
    {
        get { return (ushort)(FlagsLength & 0xFFF); }
    }

    private uint Vector { get; }

    private ushort FlagsLength { get; }

    private byte Options { get; }

    private byte Priority { get; }

    private ushort SyncUniverse { get; }

    private byte SequenceNumber { get; }

    private string SourceName { get; }

    private ushort Universe { get; }

    internal void ToBuffer(byte[] bfr, int offset)
    {
        Extensions.UInt16ToBfrSwapped(FlagsLength, bfr, offset + FlagslengthOffset);
        Extensions.UInt32ToBfrSwapped(Vector, bfr, offset + VectorOffset);
        // The name has a 64-byte slot from byte 6 to 69, and priority follows at 70.
        Extensions.StringToBfr(SourceName, bfr, offset + SourcenameOffset, SourcenameSize);
        bfr[offset + PriorityOffset] = Priority;
        Extensions.UInt16ToBfrSwapped(SyncUniverse, bfr, offset + SyncAddressOffset);
        bfr[offset + SequencenumberOffset] = SequenceNumber;
        bfr[offset + OptionsOffset] = Options;
        Extensions.UInt16ToBfrSwapped(Universe, bfr, offset + UniverseOffset);
    }
}

/// <summary>
///     Obfuscation is disabled for this class due to a hard coded binary string that could inadvertently
///     change. Packet sizes start offset of various E1.31 fields are based on E1.31 specified binary structures.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = false)]
public class E131FramingSync
{
    /// <summary>
    /// ToBuffer writes only bytes 0 to 8; bytes 9 and 10 keep what the buffer held, which is zero
    /// in the new array from CreateSyncBuffer.
    /// </summary>
    public const int PhybufferSize = 11;
    public const int SequencenumberOffset = 6;
    private const int FlagslengthOffset = 0;
    private const int SyncAddressOffset = 7;
    private const int VectorOffset = 2;
    private const int VectorE131ExtendedSynchronization = 0x00000001;

    public E131FramingSync(byte sequence, ushort syncUniverse)
    {
        // The low twelve bits give 0x00B = 11, equal to PhybufferSize, so Length returns 11.
        FlagsLength = 0x700B;
        Vector = VectorE131ExtendedSynchronization;
        SyncUniverse = syncUniverse;
        SequenceNumber = sequence;
    }

    public ushort Length
    {
        get { return (ushort)(FlagsLength & 0xFFF); }
    }

    private uint Vector { get; }

    private ushort FlagsLength { get; }

    private ushort SyncUniverse { get; }

    private byte SequenceNumber { get; }

    public void ToBuffer(byte[] bfr, int offset)
    {
        Extensions.UInt16ToBfrSwapped(FlagsLength, bfr, offset + FlagslengthOffset);
        Extensions.UInt32ToBfrSwapped(Vector, bfr, offset + VectorOffset);
        Extensions.UInt16ToBfrSwapped(SyncUniverse, bfr, offset + SyncAddressOffset);
        bfr[offset + SequencenumberOffset] = SequenceNumber;
    }
}
