using System.Text.Json;

namespace ZenriVel.DotNetShared.PlaybackFile;

/// <summary>
/// A playback file (.lorplay), UTF-8:
/// line 1, the header, one JSON object: <c>{"version":1, "sequenceFilepath", "sequenceWriteTimeUtc",
/// "enhancedRallerexFlags":{"value":N}, "previewId", "previewRevision", "length" (ms), "mediaFilename"
/// (full path or ""), "commandKey", "loops":[loop], "lightsOff":[command], "secondOffsets":[N+1 offsets]}</c>;
/// then one line per second: a JSON array of its commands (<see cref="ILightCommand"/>, "type" names the
/// class). Second i is the bytes secondOffsets[i] to secondOffsets[i+1], counted from the end of the header
/// line, so a second is read without reading the others.
/// </summary>
internal sealed class PlaybackHeader
{
    public const int CurrentVersion = 1;

    public int Version { get; init; }
    public string SequenceFilepath { get; init; } = "";
    public DateTime SequenceWriteTimeUtc { get; init; }
    public Flags32 EnhancedRallerexFlags { get; init; }
    public Guid PreviewId { get; init; }
    public int PreviewRevision { get; init; }
    public int Length { get; init; }
    public string MediaFilename { get; init; } = "";
    public string? CommandKey { get; init; }
    public List<LoopBackPoint> Loops { get; init; } = [];
    public List<ILightCommand> LightsOff { get; init; } = [];
    public List<long> SecondOffsets { get; init; } = [];
}

/// <summary>
/// Reads a playback file: the header at once (throws when it is not a playback file of this version), the
/// seconds when loaded. The file stays open until <see cref="Dispose"/>. Its <see cref="CommandKey"/> names the
/// shell command that playing it asks for.
/// </summary>
public class PlaybackReader : IDisposable, OS.Interfaces.IShellCommandInfo
{
    private readonly FileStream stream;
    private readonly PlaybackHeader header;
    private readonly long bodyStart;
    private readonly object gate = new();

    public PlaybackReader(string filepath)
    {
        stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        try
        {
            using var line = new MemoryStream();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                {
                    throw new InvalidDataException("The playback file has no header");
                }

                line.WriteByte((byte)b);
            }

            bodyStart = stream.Position;
            header = JsonSerializer.Deserialize<PlaybackHeader>(line.ToArray(), NetworkPreferences.JsonOptions)
                     ?? throw new InvalidDataException("The playback file has no header");
            if (header.Version != PlaybackHeader.CurrentVersion || header.SecondOffsets.Count == 0)
            {
                throw new InvalidDataException($"Not a playback file of version {PlaybackHeader.CurrentVersion}");
            }
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        Seconds = [.. new OneSecond?[header.SecondOffsets.Count - 1]];
        LightsOff = new OneSecond(header.LightsOff);
    }

    public string SequenceFilepath => header.SequenceFilepath;
    public DateTime SequenceWriteTimeUtc => header.SequenceWriteTimeUtc;
    public Flags32 EnhancedRallerexFlags => header.EnhancedRallerexFlags;
    public Guid PreviewId => header.PreviewId;
    public int PreviewRevision => header.PreviewRevision;
    /// <summary>Milliseconds.</summary>
    public int Length => header.Length;
    public string MediaFilename => header.MediaFilename;
    public string? CommandKey => header.CommandKey;
    public List<LoopBackPoint> LoopList => header.Loops;
    public bool HasAnimationLoops => LoopList.Count > 0;
    public OneSecond LightsOff { get; }

    /// <summary>
    /// One entry per second of the file; null until the second is loaded (and after it is cleared).
    /// </summary>
    public List<OneSecond?> Seconds { get; }

    public void LoadSecond(int second) => LoadSeconds(second, 1);

    /// <summary>
    /// Loads the seconds of the range that exist and are not loaded yet.
    /// </summary>
    public void LoadSeconds(int firstSecond, int count)
    {
        lock (gate)
        {
            for (int second = Math.Max(0, firstSecond); second < Math.Min(Seconds.Count, firstSecond + count); second++)
            {
                if (Seconds[second] is null)
                {
                    var data = new byte[header.SecondOffsets[second + 1] - header.SecondOffsets[second]];
                    stream.Position = bodyStart + header.SecondOffsets[second];
                    stream.ReadExactly(data);
                    Seconds[second] = new OneSecond(JsonSerializer.Deserialize<List<ILightCommand>>(data, NetworkPreferences.JsonOptions) ?? []);
                }
            }
        }
    }

    public void LoadAllSeconds() => LoadSeconds(0, Seconds.Count);

    public void ClearSeconds(int firstSecond, int count)
    {
        lock (gate)
        {
            for (int second = Math.Max(0, firstSecond); second < Math.Min(Seconds.Count, firstSecond + count); second++)
            {
                Seconds[second] = null;
            }
        }
    }

    public virtual void Dispose()
    {
        stream.Dispose();
        GC.SuppressFinalize(this);
    }
}
