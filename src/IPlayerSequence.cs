namespace ZenriVel.PlayerLib;

/// <summary>
/// An object that contains a .lms file entry from the playbackctl file
/// </summary>
public interface IPlayerSequence : IPlayerItem
{
    /// <summary>
    /// Moves playback to the given time within the sequence, for example to follow incoming
    /// timecode.
    /// </summary>
    void SyncTo(TimeSpan time);
}
