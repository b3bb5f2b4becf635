using System.Text.Json;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.Preview;

namespace ZenriVel.Sequence;

/// <summary>
/// A sequence file, UTF-8 JSON, both generations (<see cref="FileUtils.SequenceExtension"/>,
/// <see cref="FileUtils.LegacySequenceExtension"/>):
/// <c>{ "previewId": guid (current generation), "length": ms, "media": file name, relative to the sequence's
/// folder (optional), "commandKey": text (optional), "loops": [ { "startCSec", "endCSec", "speedRatio",
/// "isEndMarker" } ], "channels": [ { "name": a prop channel of the preview (current generation) |
/// "address": { "deviceType", "networkNumber", "unitNumber", "circuit" } (legacy; for DMX the network number
/// is the universe and the circuit the channel), "effects": [ { "startMs", "endMs", "effect": "On"|"Off"|
/// "Shimmer"|"Twinkle", "startIntensity", "endIntensity" } ] } ] }</c>. Intensities are in percent, but
/// raw 0-255 for "Off" (see <see cref="ChannelEffectEnum"/>); an effect that starts and ends differently fades.
/// </summary>
internal sealed class SequenceFile
{
    public Guid? PreviewId { get; init; }
    public int Length { get; init; }
    public string? Media { get; init; }
    public string? CommandKey { get; init; }
    public List<LoopBackPoint> Loops { get; init; } = [];
    public List<SequenceChannel> Channels { get; init; } = [];
}

internal sealed class SequenceChannel
{
    public string? Name { get; init; }
    public ChannelStruct? Address { get; init; }
    public List<SequenceEffect> Effects { get; init; } = [];
}

internal sealed record SequenceEffect(int StartMs, int EndMs, ChannelEffectEnum Effect, byte StartIntensity, byte EndIntensity);

/// <summary>
/// Turns a sequence into the commands of a playback file, per second with send times inside the second:
/// circuit commands for standard RALLEREX networks; for enhanced ones (per the flags) intensities commands
/// that step through fades every <see cref="FadeStepMSec"/> (circuit commands for shimmer and twinkle, which
/// levels cannot give); DMX channel commands for universes. A channel goes off where its effect ends unless
/// another begins. Lights-off: an off circuit command per standard circuit, zero intensities over each
/// enhanced unit's and each universe's circuits.
/// </summary>
public sealed class PlaybackWriter
{
    private const int FadeStepMSec = 50;

    private readonly List<List<ILightCommand>> seconds = [];
    private readonly List<ILightCommand> lightsOff = [];
    private readonly Flags32 enhancedRallerexFlags;
    private readonly SequenceFile sequence;
    private readonly DateTime sequenceWriteTimeUtc;
    private Guid previewId;
    private int previewRevision;

    private PlaybackWriter(string filepath, DateTime sequenceWriteTimeUtc, SequenceFile sequence, Flags32 enhancedRallerexFlags, ILORActivation activation)
    {
        Filepath = filepath;
        this.sequenceWriteTimeUtc = sequenceWriteTimeUtc;
        this.sequence = sequence;
        this.enhancedRallerexFlags = enhancedRallerexFlags;
        RALLEREXActivation = activation;
    }

    /// <summary>
    /// Handed on with the commands; the exports check it, the writer does not.
    /// </summary>
    public ILORActivation RALLEREXActivation { get; }

    /// <summary>The sequence file's full path.</summary>
    public string? Filepath { get; }

    /// <summary>Milliseconds: the sequence's length, or the end of its last effect when it gives none.</summary>
    public int Length { get; private set; }

    /// <summary>
    /// Loads a current-generation sequence, whose channels are props of its preview (found in the data
    /// folder). Channels the preview lacks are left out with a warning. The two flags are passed unnamed by
    /// the caller and choose nothing here.
    /// </summary>
    public static PlaybackWriter? LoadRallerexEdit(string sequenceFilepath, Flags32 enhancedRallerexFlags, PreviewLoadPermission previewLoadPermission,
                                                   bool reserved1, bool reserved2, ILORActivation activation, RALLEREXResult result,
                                                   IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var writer = Read(sequenceFilepath, enhancedRallerexFlags, activation, result);
        if (writer is null)
        {
            return null;
        }

        var preview = writer.sequence.PreviewId is Guid id ? PreviewCollections.Previews.FindById(id) : null;
        if (preview is null)
        {
            result.AddError($"The preview {writer.sequence.PreviewId} of the sequence was not found");
            return null;
        }

        writer.previewId = preview.Id;
        writer.previewRevision = preview.Revision;
        writer.Build(writer.AddressedChannels(channel => channel.Name is not null && preview.Channels.TryGetValue(channel.Name, out var address) ? address : null,
                                              "is not in the preview", result), progress, cancellationToken);
        return writer;
    }

    /// <summary>
    /// Loads a legacy sequence, whose channels give their addresses. Channels without one are left out with
    /// a warning.
    /// </summary>
    public static PlaybackWriter? LoadLegacySequence(string sequenceFilepath, Flags32 enhancedRallerexFlags, ILORActivation activation, RALLEREXResult result,
                                                     IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var writer = Read(sequenceFilepath, enhancedRallerexFlags, activation, result);
        if (writer is null)
        {
            return null;
        }

        writer.Build(writer.AddressedChannels(channel => channel.Address, "has no address", result), progress, cancellationToken);
        return writer;
    }

    private static PlaybackWriter? Read(string sequenceFilepath, Flags32 enhancedRallerexFlags, ILORActivation activation, RALLEREXResult result)
    {
        var filepath = Path.GetFullPath(sequenceFilepath);
        if (!File.Exists(filepath))
        {
            result.AddError("Sequence file does not exist: " + filepath);
            return null;
        }

        // The time is taken first: a change while the file is read leaves an older time, so it is rebuilt.
        var writeTimeUtc = File.GetLastWriteTimeUtc(filepath);
        try
        {
            var sequence = JsonSerializer.Deserialize<SequenceFile>(File.ReadAllText(filepath), NetworkPreferences.JsonOptions)
                           ?? throw new JsonException("The file is empty");
            return new PlaybackWriter(filepath, writeTimeUtc, sequence, enhancedRallerexFlags, activation);
        }
        catch (JsonException ex)
        {
            result.AddError(TextUtils.GetExceptionMessage("Not a valid sequence file:", ex));
            return null;
        }
    }

    /// <summary>The channels with an address; each of the others is left out with a warning.</summary>
    private List<(ChannelStruct, List<SequenceEffect>)> AddressedChannels(Func<SequenceChannel, ChannelStruct?> addressOf, string leftOutWhy, RALLEREXResult result)
    {
        List<(ChannelStruct, List<SequenceEffect>)> channels = [];
        foreach (var channel in sequence.Channels)
        {
            if (addressOf(channel) is ChannelStruct address)
            {
                channels.Add((address, channel.Effects));
            }
            else
            {
                result.AddWarning($"Channel '{channel.Name}' {leftOutWhy}; its effects are left out");
            }
        }

        return channels;
    }

    private bool IsEnhanced(ChannelStruct address) => address.DeviceType == RALLEREXDeviceType.RALLEREX && enhancedRallerexFlags[address.NetworkNumber];

    private void Build(List<(ChannelStruct Address, List<SequenceEffect> Effects)> channels, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        List<(int Time, ILightCommand Command)> timeline = [];
        List<(int Time, ChannelStruct Address, byte Level)> levels = [];
        for (int i = 0; i < channels.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var address = channels[i].Address;
            var effects = channels[i].Effects.Where(e => e.StartMs >= 0 && e.EndMs > e.StartMs).OrderBy(e => e.StartMs).ToList();
            for (int j = 0; j < effects.Count; j++)
            {
                var effect = effects[j];
                // A later effect cuts this one short; the channel goes off only in a gap.
                int end = j + 1 < effects.Count ? Math.Min(effect.EndMs, effects[j + 1].StartMs) : effect.EndMs;
                bool offAtEnd = j + 1 == effects.Count || effects[j + 1].StartMs > end;
                if (IsEnhanced(address) && effect.Effect is ChannelEffectEnum.On or ChannelEffectEnum.Off)
                {
                    for (int time = effect.StartMs; time < end; time += FadeStepMSec)
                    {
                        var level = SequenceUtils.MidIntensity(SequenceUtils.TimeRatio(effect.StartMs, time, effect.EndMs), effect.StartIntensity, effect.EndIntensity);
                        levels.Add((time, address, effect.Effect == ChannelEffectEnum.Off ? (byte)level : Convert.ToByte(255 * Math.Min(level, 100) / 100.0)));
                        if (effect.StartIntensity == effect.EndIntensity)
                        {
                            break;
                        }
                    }

                    if (offAtEnd)
                    {
                        levels.Add((end, address, 0));
                    }
                }
                else
                {
                    timeline.Add((effect.StartMs, ChannelCommand(address, effect.StartMs, effect.Effect, effect.StartIntensity, effect.EndIntensity, effect.EndMs - effect.StartMs)));
                    if (offAtEnd)
                    {
                        timeline.Add((end, ChannelCommand(address, end, ChannelEffectEnum.Off, 0, 0, 0)));
                    }
                }
            }

            progress?.Report((i + 1) * 99 / channels.Count);
        }

        // Levels set at one time on one unit go out together, one command per run of consecutive circuits.
        foreach (var unit in levels.GroupBy(l => (l.Time, l.Address.NetworkNumber, l.Address.UnitNumber)))
        {
            var byCircuit = new SortedDictionary<int, byte>();
            foreach (var level in unit)
            {
                byCircuit[level.Address.Circuit] = level.Level;
            }

            foreach (var run in Runs(byCircuit.Keys))
            {
                var data = run.Select(c => byCircuit[c]).ToArray();
                timeline.Add((unit.Key.Time, new RALLEREXIntensitiesCommand(unit.Key.Time % 1000, (byte)unit.Key.NetworkNumber, unit.Key.UnitNumber, run[0], data, true)));
            }
        }

        foreach (var group in channels.Select(c => c.Address).Distinct()
                     .GroupBy(a => (a.DeviceType, a.NetworkNumber, Unit: a.DeviceType == RALLEREXDeviceType.DMX ? (byte)0 : a.UnitNumber)))
        {
            int first = group.Min(a => a.Circuit);
            var zeros = new byte[group.Max(a => a.Circuit) - first + 1];
            if (group.Key.DeviceType == RALLEREXDeviceType.DMX)
            {
                lightsOff.Add(new DMXIntensitiesCommand(0, group.Key.NetworkNumber, first, zeros, true));
            }
            else if (IsEnhanced(group.First()))
            {
                lightsOff.Add(new RALLEREXIntensitiesCommand(0, (byte)group.Key.NetworkNumber, group.Key.Unit, first, zeros, true));
            }
            else
            {
                lightsOff.AddRange(group.OrderBy(a => a.Circuit).Select(a => ChannelCommand(a, 0, ChannelEffectEnum.Off, 0, 0, 0)));
            }
        }

        int lastEnd = channels.SelectMany(c => c.Effects).Select(e => e.EndMs).DefaultIfEmpty(0).Max();
        Length = sequence.Length > 0 ? sequence.Length : lastEnd;
        int secondCount = Math.Max((Length + 999) / 1000, timeline.Count == 0 ? 0 : timeline.Max(t => t.Time) / 1000 + 1);
        for (int second = 0; second < secondCount; second++)
        {
            seconds.Add([]);
        }

        foreach (var (time, command) in timeline.OrderBy(t => t.Time))
        {
            seconds[time / 1000].Add(command);
        }
    }

    private static IEnumerable<List<int>> Runs(IEnumerable<int> sortedCircuits)
    {
        List<int> run = [];
        foreach (var circuit in sortedCircuits)
        {
            if (run.Count > 0 && circuit != run[^1] + 1)
            {
                yield return run;
                run = [];
            }

            run.Add(circuit);
        }

        if (run.Count > 0)
        {
            yield return run;
        }
    }

    private static ILightCommand ChannelCommand(ChannelStruct address, int time, ChannelEffectEnum effect, byte startIntensity, byte endIntensity, int duration) =>
        address.DeviceType == RALLEREXDeviceType.DMX
            ? new DMXChannelCommand(time % 1000, address.NetworkNumber, address.Circuit, effect, startIntensity, endIntensity, duration, true)
            : new RALLEREXCircuitCommand(time % 1000, (byte)address.NetworkNumber, address.UnitNumber, address.Circuit, effect, startIntensity, endIntensity, duration, true);

    /// <summary>
    /// Writes the playback file (format: <see cref="PlaybackReader"/>) to a temporary file first, then puts
    /// it in place, so a reader of the old file keeps reading the old file.
    /// </summary>
    public void Save(string playbackFilepath)
    {
        using var body = new MemoryStream();
        List<long> offsets = [0];
        foreach (var commands in seconds)
        {
            JsonSerializer.Serialize(body, commands, NetworkPreferences.JsonOptions);
            body.WriteByte((byte)'\n');
            offsets.Add(body.Length);
        }

        var header = new PlaybackHeader
        {
            Version = PlaybackHeader.CurrentVersion,
            SequenceFilepath = Filepath ?? "",
            SequenceWriteTimeUtc = sequenceWriteTimeUtc,
            EnhancedRallerexFlags = enhancedRallerexFlags,
            PreviewId = previewId,
            PreviewRevision = previewRevision,
            Length = Length,
            MediaFilename = string.IsNullOrEmpty(sequence.Media) ? "" : Path.GetFullPath(sequence.Media, Path.GetDirectoryName(Filepath)!),
            CommandKey = sequence.CommandKey,
            Loops = sequence.Loops,
            LightsOff = lightsOff,
            SecondOffsets = offsets,
        };

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(playbackFilepath))!);
        var temporaryFilepath = playbackFilepath + ".tmp";
        using (var file = File.Create(temporaryFilepath))
        {
            JsonSerializer.Serialize(file, header, NetworkPreferences.JsonOptions);
            file.WriteByte((byte)'\n');
            body.WriteTo(file);
        }

        File.Move(temporaryFilepath, playbackFilepath, true);
    }

    public IEnumerable<(int SendTimeMSec, ILightCommandDMX Command)> GetLightCommandsDMX(int universe) => GetLightCommands<ILightCommandDMX>(c => c.Universe == universe);

    public IEnumerable<(int SendTimeMSec, ILightCommandRALLEREX Command)> GetLightCommandsRALLEREX(int networkNumber) =>
        GetLightCommands<ILightCommandRALLEREX>(c => c.NetworkNumber == networkNumber);

    public IEnumerable<ILightCommandRALLEREX> GetLightOffRALLEREX(int networkNumber) => lightsOff.OfType<ILightCommandRALLEREX>().Where(c => c.NetworkNumber == networkNumber);

    /// <summary>
    /// The commands of one kind that <paramref name="select"/> keeps, in time order, with their times from
    /// the start of the sequence (ms).
    /// </summary>
    private IEnumerable<(int, T)> GetLightCommands<T>(Func<T, bool> select) where T : ILightCommand =>
        seconds.SelectMany((commands, second) => commands.OfType<T>().Where(select).Select(c => (second * 1000 + c.SendTime, c)));
}
