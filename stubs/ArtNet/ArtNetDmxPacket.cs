// Small working replacement for ArtNetDmxPacket of Haukcode.ArtNet (not served here).
// ArtDmx after the header: Sequence, Physical, Universe (15-bit port address, little-endian),
// Length (big-endian), then Length bytes of DMX data.
using Haukcode.ArtNet.IO;

namespace Haukcode.ArtNet.Packets;

public class ArtNetDmxPacket : ArtNetPacket
{
    public ArtNetDmxPacket()
        : base(ArtNetOpCodes.Dmx)
    {
    }

    public byte Sequence { get; set; }

    public byte Physical { get; set; }

    public short Universe { get; set; }

    public byte[] DmxData { get; set; } = [];

    public override void WriteData(ArtNetBinaryWriter data)
    {
        data.Write(Sequence);
        data.Write(Physical);
        data.Write(Universe);
        data.WriteNetwork((ushort)DmxData.Length);
        data.Write(DmxData);
    }
}
