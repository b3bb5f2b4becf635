/*
 * Channel-info kinds packed into bits 4–6 of a byte (0x10–0x70); None and Number share the value
 * 0.
 */
namespace ZenriVel.PlayerLib.Comm;

internal enum CtlChannelInfoType
{
    cChanInfoNone = 0, cChanInfoNumber = 0, cChanInfoMap0Map1 = 1 << 4, cChanInfoMap1 = 1 << 5,
    cChanInfoMap0 = 3 << 4, cChanInfoNoMap = 1 << 6, cChanInfoMultiMap = 5 << 4,
    //Version 1.6
    cChanInfoByteOffValPair = 6 << 4, // with byte parameters
    cChanInfoWordOffValPair = 7 << 4 // with word parameters
}
