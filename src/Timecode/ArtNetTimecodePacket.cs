/*
 * Models an Art-Net TimeCode packet on the library's packet base class: the parameterless
 * constructor sets the TimeCode opcode for sending, and the other constructor wraps received data.
 * ReadData and WriteData handle the body after the base fields in the same order: two spare bytes,
 * frames, seconds, minutes, hours, then the frame-rate type.
 */
using Haukcode.ArtNet.IO;
using Haukcode.ArtNet.Packets;
using System;

namespace ZenriVel.PlayerLib.Timecode
{
    // https://art-net.org.uk/downloads/art-net.pdf
    // Namespace is odd in the external ArtNet library, when TimeCodePacket exists in the external Artnet library

    internal class ArtNetTimecodePacket : ArtNetPacket
    {
        public ArtNetTimecodePacket()
            : base(Haukcode.ArtNet.ArtNetOpCodes.TimeCode)
        {
        }

        public ArtNetTimecodePacket(ArtNetReceiveData data)
            : base(data)
        {
        }

        public byte Frames { get; set; }

        public byte Seconds { get; set; }

        public byte Minutes { get; set; }

        public byte Hours { get; set; }

        public FrameRates FrameRate { get; set; }

        public override void ReadData(ArtNetBinaryReader data)
        {
            base.ReadData(data);

            // Spare bytes, per spec, should be 0
            _ = data.ReadUInt16();

            Frames = data.ReadByte();
            Seconds = data.ReadByte();
            Minutes = data.ReadByte();
            Hours = data.ReadByte();
            FrameRate = (FrameRates)data.ReadByte();
        }

        public override void WriteData(ArtNetBinaryWriter data)
        {
            base.WriteData(data);

            // Spare bytes, per spec, should be 0
            data.Write((Int16)0);
            data.Write(Frames);
            data.Write(Seconds);
            data.Write(Minutes);
            data.Write(Hours);
            data.Write((byte)FrameRate);
        }

        /// <summary>
        /// The values match the byte on the wire; ReadData casts any byte, so values outside 0–3
        /// arrive as unnamed enum values.
        /// </summary>
        public enum FrameRates
        {
            Fps24 = 0,
            Fps25 = 1,
            Fps2997 = 2,
            Fps30 = 3
        }
    }
}
