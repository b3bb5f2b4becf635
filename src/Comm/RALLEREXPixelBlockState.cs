namespace ZenriVel.PlayerLib.Comm;

/// <summary>
/// Pixel block for RALLEREX output with 512, 60 and 30 passed to the base block state.
/// </summary>
[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
public class RALLEREXPixelBlockState(ushort numAddresses) : PixelBlockState(numAddresses, 512, 60, 30)
{
    protected override void EncodeIntensity(ref byte intensity)
    {
        // Shifts intensities up by one and caps at 254, e.g. 0 becomes 1 and 254 or 255 stay 254,
        // so 0 and 255 are never sent as intensity.
        intensity = intensity < 254 ? (byte)(intensity + 1) : (byte)254;
    }
}
