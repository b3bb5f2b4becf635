// Small working replacement for the Art-Net op codes of Haukcode.ArtNet (not served here).
// Only the op codes the player uses; values are the Art-Net OpCode numbers.
namespace Haukcode.ArtNet;

public enum ArtNetOpCodes : ushort
{
    Dmx = 0x5000,
    TimeCode = 0x9700,
}
