// Small working replacement for ArtNetReceiveData of Haukcode.ArtNet (not served here):
// one received datagram (its bytes and their count).
using System.Buffers.Binary;

namespace Haukcode.ArtNet.IO;

public class ArtNetReceiveData
{
    /// <summary>"Art-Net" followed by a zero byte, the first 8 bytes of every Art-Net packet.</summary>
    public static ReadOnlySpan<byte> Id => "Art-Net\0"u8;

    /// <summary>ID (8 bytes) and op code (2 bytes).</summary>
    public const int MinimumLength = 10;

    public ArtNetReceiveData(byte[] buffer, int dataLength)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(dataLength);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(dataLength, buffer.Length);
        Buffer = buffer;
        DataLength = dataLength;
    }

    public byte[] Buffer { get; }

    public int DataLength { get; }

    /// <summary>True when the data starts with the Art-Net ID and holds an op code.</summary>
    public bool Valid => DataLength >= MinimumLength && Buffer.AsSpan(0, Id.Length).SequenceEqual(Id);

    /// <summary>The op code (little-endian on the wire); 0 when the data is not valid.</summary>
    public ushort OpCode => Valid ? BinaryPrimitives.ReadUInt16LittleEndian(Buffer.AsSpan(Id.Length, 2)) : (ushort)0;
}
