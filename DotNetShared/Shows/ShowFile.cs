using System.Text.Json;

namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// A show as its file gives it.
/// </summary>
public sealed class ShowFile : IShow
{
    public Playlist Background { get; init; } = new();
    public Playlist Startup { get; init; } = new();
    public Playlist Main { get; init; } = new();
    public Playlist Musical { get; init; } = new();
    public Playlist Shutdown { get; init; } = new();
    public List<InteractiveGroup> InteractiveGroups { get; init; } = [];
    public ShowStartupType StartupType { get; init; }
    public Trigger? StartupTrigger { get; init; }
    public StopOption StopOption { get; init; }

    IPlaylist IShow.Background => Background;
    IPlaylist IShow.Startup => Startup;
    IPlaylist IShow.Main => Main;
    IPlaylist IShow.Musical => Musical;
    IPlaylist IShow.Shutdown => Shutdown;

    public bool HasSameContents(IShow? other) =>
        other is not null && JsonSerializer.Serialize(this, typeof(IShow), NetworkPreferences.JsonOptions) == JsonSerializer.Serialize(other, typeof(IShow), NetworkPreferences.JsonOptions);

    /// <summary>
    /// Reads a show file: JSON read as the settings file is (camelCase names, enums by name), every part optional:
    /// <code>
    /// {
    ///   "background": { "filenames": [ { "filename": "/shows/bg.zvseq" } ], "lightsOffAtEnd": true },
    ///   "startup":    { "filenames": [ ... ] },
    ///   "main":       { "filenames": [ ... ], "animationType": "Sequential" | "Concurrent" },
    ///   "musical":    { "filenames": [ { "filename": "/shows/song.zvseq", "timecode": "00:01:00" } ],
    ///                   "musicalType": "Musical" | "ShuffleMusical", "cleanup": { "filename": "..." },
    ///                   "delay": "00:00:05", "shuffleWithReplacement": false, "shuffleAllowsBackToBack": false },
    ///   "shutdown":   { "filenames": [ ... ] },
    ///   "interactiveGroups": [ { "independent": false, "interruptible": true, "lightsOffAtEnd": true,
    ///       "triggeredSequences": [ { "trigger": { "network": 0, "unitId": 1, "inputNumber": 2, "name": "Button" },
    ///                                 "sequences": [ "/shows/a.zvseq", "/shows/b.zvlseq" ] } ] } ],
    ///   "startupType": "NotSpecified" | "LowerCurtain" | "BlackOut" | "NoLeadIn",
    ///   "startupTrigger": { "network": 0, "unitId": 1, "inputNumber": 1, "name": "Start" },
    ///   "stopOption": "Immediate" | "Normal"
    /// }
    /// </code>
    /// Sequence paths are used as written.
    /// </summary>
    public static IShow FromFile(string filepath) =>
        JsonSerializer.Deserialize<ShowFile>(File.ReadAllText(filepath), NetworkPreferences.JsonOptions) ?? throw new InvalidDataException("Empty show file: " + filepath);
}
