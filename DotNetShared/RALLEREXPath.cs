namespace ZenriVel.DotNetShared;

/// <summary>
/// The folders of the data folder that the program reads and writes.
/// </summary>
public enum PathIds
{
    /// <summary>Preview files (<see cref="FileUtils.PreviewExtension"/>).</summary>
    Previews,
    /// <summary>Files made from sequences, one sub-folder per use (e.g. "Playback", "SDCard").</summary>
    PlaybackOutputs,
}

/// <summary>
/// Paths under the data folder. The start sets <see cref="DataFolder"/>; until then no path is given.
/// </summary>
public class RALLEREXPath
{
    public static RALLEREXPath Instance { get; } = new();

    public string? DataFolder { get; set; }

    public string? GetPath(PathIds pathId) => string.IsNullOrEmpty(DataFolder) ? null : Path.Combine(DataFolder, pathId switch
    {
        PathIds.Previews => "Previews",
        PathIds.PlaybackOutputs => "Output",
        _ => throw new ArgumentOutOfRangeException(nameof(pathId), pathId, null)
    });

    /// <summary>
    /// The file made from <paramref name="filepath"/> in a sub-folder of a data folder's folder: its file
    /// name (extension kept, so two generations of one sequence do not share a file) plus
    /// <paramref name="extension"/>. Null without a file name or a data folder.
    /// </summary>
    public string? CanonicalFilename(string filepath, PathIds pathId, string subFolder, string extension)
    {
        var folder = GetPath(pathId);
        var filename = Path.GetFileName(filepath);
        return folder is null || string.IsNullOrEmpty(filename) ? null : Path.Combine(folder, subFolder, filename + extension);
    }
}
