namespace ZenriVel.DotNetShared;

/// <summary>
/// 32 on/off flags in one value, compared by value; bit N stands for item N (e.g. RALLEREX network N is
/// enhanced). Items outside 0-31 are never set.
/// </summary>
public readonly record struct Flags32(uint Value)
{
    public bool this[int bit] => bit is >= 0 and < 32 && (Value & (1u << bit)) != 0;

    public static Flags32 FromBits(IEnumerable<int> bits) =>
        new(bits.Where(b => b is >= 0 and < 32).Aggregate(0u, (value, b) => value | (1u << b)));
}
