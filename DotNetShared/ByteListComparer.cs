/*
 * Byte lists compare equal when they hold the same bytes in the same order, and the hash folds in
 * every byte in order, so equal lists hash alike.
 */
namespace ZenriVel.DotNetShared;

/// <summary>
/// Compares byte lists by their contents.
/// </summary>
public class ByteListComparer : IEqualityComparer<List<byte>>
{
    public bool Equals(List<byte>? x, List<byte>? y) => ReferenceEquals(x, y) || (x is not null && y is not null && x.SequenceEqual(y));

    public int GetHashCode(List<byte> obj)
    {
        var hash = new HashCode();
        foreach (var b in obj)
        {
            hash.Add(b);
        }
        return hash.ToHashCode();
    }
}
