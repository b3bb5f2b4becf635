/*
 * Writes the fixed root-layer header of an E1.31 packet. The constructor fixes every value once,
 * and ToBuffer then lays them out at set offsets from the caller's start position, byte-swapping
 * the multi-byte numbers and placing the sender Guid last.
 */
using System;

namespace ZenriVel.PlayerLib.Comm
{
    internal class E131Root
    {
        internal const int PduSize = 22;
        /// <summary>
        /// 38 is the sender CID offset of 22 plus the 16 bytes of the Guid, which is the whole span
        /// ToBuffer writes.
        /// </summary>
        internal const int PhybufferSize = 38;

        private const int AcnpacketidOffset = 4;
        private const int AcnpacketidSize = 12;
        private const int FlagslengthOffset = 16;
        private const int PostamblesizeOffset = 2;
        private const int PreamblesizeOffset = 0;
        private const int SendercidOffset = 22;
        private const int VectorOffset = 18;
        private const uint VectorRootE131Data = 0x04;
        private const uint VectorRootE131Extended = 0x08;

        private readonly string acnPacketId;
        private readonly ushort flagsLength;
        private readonly ushort postambleSize;
        private readonly ushort preambleSize;
        private readonly Guid sendCid;
        private readonly uint vector;

        internal E131Root(ushort length, Guid guid, bool extended)
        {
            preambleSize = 0x10;
            postambleSize = 0x0;
            acnPacketId = "ASC-E1.17";
            // The flags sit in the top nibble and the length in the low bits, so a length of 0x26
            // gives 0x7026.
            flagsLength = (ushort)(0x7000 | length);
            vector = extended ? VectorRootE131Extended : VectorRootE131Data;
            sendCid = guid;
        }

        /// <summary>
        /// The buffer must hold at least PhybufferSize bytes from offset. The identifier string is
        /// written into a fixed 12-byte slot at offset 4.
        /// </summary>
        internal void ToBuffer(byte[] buffer, int offset)
        {
            Extensions.UInt16ToBfrSwapped(preambleSize, buffer, offset);
            Extensions.UInt16ToBfrSwapped(postambleSize, buffer, offset + PostamblesizeOffset);
            Extensions.StringToBfr(acnPacketId, buffer, offset + AcnpacketidOffset, AcnpacketidSize);
            Extensions.UInt16ToBfrSwapped(flagsLength, buffer, offset + FlagslengthOffset);
            Extensions.UInt32ToBfrSwapped(vector, buffer, offset + VectorOffset);
            Extensions.GuidToBfr(sendCid, buffer, offset + SendercidOffset);
        }
    }
}
