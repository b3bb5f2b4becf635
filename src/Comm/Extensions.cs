using System.Buffers.Binary;
using System.Text;

namespace ZenriVel.PlayerLib.Comm;

/// <summary>
/// Writes packet fields into a buffer in network (big-endian) order.
/// </summary>
internal static class Extensions
{
    internal static void UInt16ToBfrSwapped(ushort value, byte[] buffer, int offset) =>
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(offset), value);

    internal static void UInt32ToBfrSwapped(uint value, byte[] buffer, int offset) =>
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset), value);

    /// <summary>
    /// ASCII, cut to <paramref name="size"/> bytes, the rest of the field zero.
    /// </summary>
    internal static void StringToBfr(string value, byte[] buffer, int offset, int size)
    {
        Array.Clear(buffer, offset, size);
        Encoding.ASCII.GetBytes(value, 0, Math.Min(value.Length, size), buffer, offset);
    }

    /// <summary>
    /// The 16 bytes of a UUID in network order.
    /// </summary>
    internal static void GuidToBfr(Guid value, byte[] buffer, int offset) =>
        value.ToByteArray(bigEndian: true).CopyTo(buffer, offset);
}
