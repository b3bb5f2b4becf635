// Small working replacement for ArtNetPacket of Haukcode.ArtNet (not served here).
// Header: ID "Art-Net\0" (8 bytes), op code (UInt16 little-endian), protocol version 14 (UInt16
// big-endian). ReadData/WriteData carry what follows the header; the base class adds nothing.
using Haukcode.ArtNet.IO;

namespace Haukcode.ArtNet.Packets;

public class ArtNetPacket
{
    public const ushort ProtocolVersion = 14;

    public ArtNetPacket(ArtNetOpCodes opCode)
    {
        OpCode = opCode;
    }

    /// <summary>Parses the header, then calls ReadData for the rest.</summary>
    public ArtNetPacket(ArtNetReceiveData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (!data.Valid)
        {
            throw new InvalidDataException("Not an Art-Net packet.");
        }

        using var reader = new ArtNetBinaryReader(new MemoryStream(data.Buffer, 0, data.DataLength, writable: false));
        reader.ReadBytes(ArtNetReceiveData.Id.Length);
        OpCode = (ArtNetOpCodes)reader.ReadUInt16();
        _ = reader.ReadNetworkUInt16(); // protocol version
        ReadData(reader);
    }

    public ArtNetOpCodes OpCode { get; }

    public byte[] ToArray()
    {
        using var stream = new MemoryStream();
        using (var writer = new ArtNetBinaryWriter(stream))
        {
            writer.Write(ArtNetReceiveData.Id);
            writer.Write((ushort)OpCode);
            writer.WriteNetwork(ProtocolVersion);
            WriteData(writer);
        }

        return stream.ToArray();
    }

    public virtual void ReadData(ArtNetBinaryReader data)
    {
    }

    public virtual void WriteData(ArtNetBinaryWriter data)
    {
    }
}
