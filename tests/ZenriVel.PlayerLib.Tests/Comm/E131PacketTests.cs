/*
 * Builds one E1.31 data packet for universe 7 with priority 100 and sequence number 42, and checks
 * each field at its byte offset.
 */
using System.Buffers.Binary;
using System.Text;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib.Tests.Comm;

public class E131PacketTests
{
    [Fact]
    public void DataPacketCarriesLayersUniverseSequenceAndSlots()
    {
        var cid = Guid.Parse("00112233-4455-6677-8899-aabbccddeeff");
        var packet = E131Packet.CreateDataBuffer(cid, "Player", 0, 7, 512, 100, 0, false);
        var slots = Enumerable.Range(0, 512).Select(i => (byte)i).ToArray();

        E131Packet.CopySeqNumSlots(packet, slots, 0, 512, 42);

        Assert.Equal(638, packet.Length);
        Assert.Equal("ASC-E1.17\0\0\0", Encoding.ASCII.GetString(packet, 4, 12));
        // Each layer length runs from its own start to the packet end: root 638-16=622, framing
        // 638-38=600, DMP 638-115=523.
        Assert.Equal(0x7000 | 622, BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(16)));
        Assert.Equal(4u, BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(18)));
        Assert.Equal(Convert.FromHexString("00112233445566778899AABBCCDDEEFF"), packet[22..38]);
        Assert.Equal(0x7000 | 600, BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(38)));
        Assert.Equal("Player", Encoding.ASCII.GetString(packet, 44, 64).TrimEnd('\0'));
        Assert.Equal(100, packet[108]);
        Assert.Equal(42, packet[111]);
        Assert.Equal(7, BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(113)));
        Assert.Equal(0x7000 | 523, BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(115)));
        // DMP vector 0x02, address type 0xA1, first address 0, increment 1, count 0x0201=513
        // (start code plus 512 slots), then start code 0.
        Assert.Equal(new byte[] { 0x02, 0xA1, 0, 0, 0, 1, 0x02, 0x01, 0 }, packet[117..126]);
        Assert.Equal(slots, packet[126..]);
    }
}
