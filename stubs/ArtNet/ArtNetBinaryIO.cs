// Small working replacement for ArtNetBinaryReader/ArtNetBinaryWriter of Haukcode.ArtNet (not served here).
// Plain BinaryReader/BinaryWriter (little-endian, as the Art-Net op code and universe are) plus
// network-order (big-endian) helpers for the fields Art-Net sends high byte first.
using System.Buffers.Binary;

namespace Haukcode.ArtNet.IO;

public class ArtNetBinaryReader : BinaryReader
{
    public ArtNetBinaryReader(Stream input)
        : base(input)
    {
    }

    public ushort ReadNetworkUInt16() => BinaryPrimitives.ReadUInt16BigEndian(ReadBytesExactly(2));

    private byte[] ReadBytesExactly(int count)
    {
        var bytes = ReadBytes(count);
        if (bytes.Length != count)
        {
            throw new EndOfStreamException();
        }

        return bytes;
    }
}

public class ArtNetBinaryWriter : BinaryWriter
{
    public ArtNetBinaryWriter(Stream output)
        : base(output)
    {
    }

    public void WriteNetwork(ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        Write(bytes);
    }
}
