namespace ZenriVel.PlayerLib;

/// <summary>
/// A queue entry that only waits, such as the delay between musical sequences.
/// </summary>
public interface IPlayerTimeDelay
{
}
