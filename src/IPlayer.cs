using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

/// <summary>
/// Internal player interface for user commands, and implemented as a base class.
/// <para />
/// Threading:<br />
/// All public methods including events are expected to be called on the main/UI thread.
/// Playback threads are created internally.
/// </summary>
public interface IPlayer
{
    void Enable();
    void Disable();

    void Blank();
    void Clear();

    /// <summary>
    /// Change the playback state to Playing
    /// </summary>
    IPlayerSequence Play(PlayOptions sequenceFile);

    void Play(IReadOnlyCollection<PlayOptions> sequenceFiles);
    void Interrupt(IReadOnlyCollection<PlayOptions> sequenceFiles, bool playingStartsNext);
    void Add(IReadOnlyCollection<PlayOptions> sequenceFiles, QueueLocation queueLocation);
    /// <summary>
    /// The stop option decides how the current playback winds down before it pauses.
    /// </summary>
    void Pause(StopOption stopOption);
    void Stop(StopOption stopOption);
    void Resume();
    void Next();
    void Previous();
    void Restart();
    void Remove(IReadOnlyCollection<Guid> playbackIds);
    void Move(IReadOnlyCollection<Guid> playbackIds, QueueLocation location);
    void Copy(IReadOnlyCollection<Guid> playbackIds, QueueLocation location);

    void ResetQueue(IReadOnlyCollection<Guid> sequenceFiles);
    /// <summary>
    /// A show queued with this is exposed through NextShow until it becomes the active show.
    /// </summary>
    void SetNextShow(MonitoredShowEvent showEvent);

    /// <summary>
    /// Returns arrays, so callers get the current contents, not a live view.
    /// </summary>
    IPlayerItem[] GetNowPlaying();
    IPlayerItem[] GetQueuedToPlay();
    void RepeatMusical();
    void PlayNext(Guid itemId);

    /// <summary>
    /// Mute is kept separate from VolumePercentage, so unmuting can restore the earlier level.
    /// </summary>
    bool IsMuted { get; set; }
    int VolumePercentage { get; set; }

    int DimmingPercentage { get; set; }

    PlaybackState PlaybackState { get; }

    IPlayerShow ActiveShow { get; }

    IPlayerShow? NextShow { get; }

    PlayerLog PlayerLog { get; }

    PlayerItem? MainPlaying { get; }

    event EventHandler<ShowEventArgs> ShowStarted;

    event EventHandler<ShowEventArgs> ShowEnded;

    event EventHandler<SequencePlayerStatusUpdatedEventArgs> StatusUpdated;
}
