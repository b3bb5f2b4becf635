namespace ZenriVel.DotNetShared;

public static class MathUtils
{
    /// <summary>
    /// Divides by ten, rounding to the nearest whole number (halves away from zero).
    /// </summary>
    public static int Div10(this int value) => (int)Math.Round(value / 10.0, MidpointRounding.AwayFromZero);

    public static byte[] GetBigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
