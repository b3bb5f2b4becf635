using ZenriVel.DotNetShared.OS.Interfaces;

namespace ZenriVel.PlayerLib;

/// <summary>
/// An object that represent an entry in the playback list
/// </summary>
public interface IPlayerItem
{
    /// <summary>
    /// Id identifies this entry in the list; ItemId identifies the item it plays, so one item can
    /// appear in several entries.
    /// </summary>
    Guid Id { get; }

    Guid ItemId { get; }

    Guid ShowId { get; }

    PlayOptions PlayOptions { get; }

    string Name { get; }

    PlaySource Source { get; }

    /// <summary>
    /// This is rallerex_playbackctl_ctlfilename or rallerex_playbackctl_seqfiles
    /// </summary>
    string Filepath { get; }

    /// <summary>
    /// The media file being played, can be an empty string
    /// </summary>
    string MediaFilepath { get; }

    bool HasMediaFile { get; }

    string LogText { get; }

    string ErrorText { get; }

    bool HasError { get; }

    /// <summary>
    /// Duration is the whole item; the Playback values describe the range between PlaybackStart and
    /// PlaybackEnd that is actually played.
    /// </summary>
    TimeSpan Duration { get; }

    TimeSpan PlaybackDuration { get; }

    TimeSpan PlaybackPosition { get; }

    TimeSpan PlaybackStart { get; }

    TimeSpan PlaybackEnd { get; }

    /// <summary>
    /// In UTC, so comparisons are not affected by local time changes.
    /// </summary>
    DateTime UtcStartTime { get; }

    RallerexMediaState PlayState { get; }

    int TimesPlayed { get; }

    /// <summary>
    /// TimesPlayed counts up toward TotalTimesToPlay.
    /// </summary>
    int TotalTimesToPlay { get; }

    int RepeatTimes { get; }

    PlayPauseMode StartPauseMode { get; }

    PlayPauseMode EndPauseMode { get; }

    /// <summary>
    /// Is the sequence init process done running
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// The percentage done of initializing the sequence
    /// </summary>
    int InitializePercentComplete { get; }


    /// <summary>
    /// If the sequence is playing, will it be playing when the timecode lands here.
    /// </summary>
    /// <param name="timecode"></param>
    /// <returns></returns>
    bool IsTimecodeInRange(TimeSpan timecode);
}
