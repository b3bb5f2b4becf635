using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.Sequence;

namespace ZenriVel.DotNetShared;

/// <summary>
/// The project's file kinds, told apart by extension, and the rules about them.
/// </summary>
public static class FileUtils
{
    /// <summary>Current ("edit") generation: addresses the channels of a preview by name.</summary>
    public const string SequenceExtension = ".zvseq";
    /// <summary>Legacy generation: addresses network, unit and circuit (or universe and channel) directly.</summary>
    public const string LegacySequenceExtension = ".zvlseq";
    public const string PreviewExtension = ".zvpreview";

    private static readonly string[] VideoExtensions = [".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".mpg", ".mpeg", ".webm"];

    public static bool IsVideoFile(string filepath) => VideoExtensions.Contains(Path.GetExtension(filepath), StringComparer.OrdinalIgnoreCase);

    public static SequenceFileGeneration GetSequenceFileGeneration(string? filepath) => Path.GetExtension(filepath)?.ToLowerInvariant() switch
    {
        SequenceExtension => SequenceFileGeneration.RallerexSequence,
        LegacySequenceExtension => SequenceFileGeneration.LegacySequence,
        _ => SequenceFileGeneration.None
    };

    /// <summary>
    /// Why the playback file must be made again, from the files alone; null when it is current by these
    /// rules. A playback file whose sequence is gone stays current (it plays without its source); one that
    /// cannot be read is left to the caller's own reading of it.
    /// </summary>
    public static string? GetCreatePlaybackReason(string? sequenceFilepath, string? playbackFilepath, bool forceCreate)
    {
        if (forceCreate)
        {
            return "Creating new playback file because it was requested";
        }

        if (string.IsNullOrEmpty(playbackFilepath) || !File.Exists(playbackFilepath))
        {
            return "Creating new playback file because it does not exist";
        }

        if (string.IsNullOrEmpty(sequenceFilepath) || !File.Exists(sequenceFilepath))
        {
            return null;
        }

        PlaybackReader reader;
        try
        {
            reader = new PlaybackReader(playbackFilepath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            return null;
        }

        using (reader)
        {
            if (reader.SequenceFilepath != Path.GetFullPath(sequenceFilepath))
            {
                return "Creating new playback file because it was made from another sequence file";
            }

            return reader.SequenceWriteTimeUtc != File.GetLastWriteTimeUtc(sequenceFilepath)
                ? "Creating new playback file because the sequence has changed"
                : null;
        }
    }
}
