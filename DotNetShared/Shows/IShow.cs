namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// A show: its sections' playlists, its interactive groups, how it starts and how it stops.
/// </summary>
public interface IShow
{
    IPlaylist Background { get; }
    IPlaylist Startup { get; }
    IPlaylist Main { get; }
    IPlaylist Musical { get; }
    IPlaylist Shutdown { get; }
    List<InteractiveGroup> InteractiveGroups { get; }
    ShowStartupType StartupType { get; }
    Trigger? StartupTrigger { get; }
    StopOption StopOption { get; }

    /// <summary>
    /// True when <paramref name="other"/> plays the same sections, groups and options.
    /// </summary>
    bool HasSameContents(IShow? other);
}

/// <summary>
/// The sequences of one show section with the options that section reads.
/// </summary>
public interface IPlaylist
{
    int Count { get; }
    IEnumerable<FilenameTimecode> Filenames { get; }
    Playlist.ANIMATION_TYPE AnimationType { get; }
    Playlist.MUSICAL_TYPE MusicalType { get; }
    bool LightsOffAtEnd { get; }
    string? CleanupFile { get; }
    FilenameTimecode? Cleanup { get; }
    TimeSpan Delay { get; }
    bool ShuffleWithReplacement { get; }
    bool ShuffleAllowsBackToBack { get; }
}
