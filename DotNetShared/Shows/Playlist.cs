namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// A section's playlist as a show file gives it. The animation type applies to the main (animation)
/// section; the musical type, cleanup, delay and shuffle options to the musical section.
/// </summary>
public class Playlist : IPlaylist
{
    public enum ANIMATION_TYPE
    {
        Sequential = 0,
        Concurrent,
    }

    public enum MUSICAL_TYPE
    {
        Musical = 0,
        ShuffleMusical,
    }

    public IEnumerable<FilenameTimecode> Filenames { get; init; } = [];
    public int Count => Filenames.Count();
    public ANIMATION_TYPE AnimationType { get; init; }
    public MUSICAL_TYPE MusicalType { get; init; }
    public bool LightsOffAtEnd { get; init; } = true;
    public FilenameTimecode? Cleanup { get; init; }
    public string? CleanupFile => Cleanup?.Filename;
    public TimeSpan Delay { get; init; }
    public bool ShuffleWithReplacement { get; init; }
    public bool ShuffleAllowsBackToBack { get; init; }
}

/// <summary>
/// A sequence file and the show timecode at which it starts.
/// </summary>
public class FilenameTimecode(string filename)
{
    public string Filename { get; } = filename;
    public TimeSpan Timecode { get; init; }
}
