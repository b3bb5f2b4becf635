/*
 * Each test gets a fresh data folder from TestSetup.LoadSettings with network 1 enhanced and
 * points RALLEREXPath at it. It then writes a preview and the same four channels twice: a
 * new-generation .zvseq naming channels that the preview maps to addresses, and a legacy .zvlseq
 * with addresses inline. CreateAsync goes through the service's job cache. Describe turns commands
 * into text stamped with absolute milliseconds, so a whole file compares with ExpectedCommands.
 * NetworkPreferences, RALLEREXPath and SequencePlayback.MasterBrightness are static.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.PlayerLib.Comm;
using ZenriVel.Sequence;
using static ZenriVel.PlayerLib.Tests.TestSetup;

namespace ZenriVel.PlayerLib.Tests.Playback;

/// <summary>
/// Playback files as the player gets them: settings and data folder as the start sets them, sequences of
/// both generations (one with its preview), the service's create job, then the file read back.
/// </summary>
public sealed class PlaybackFileServiceTests : IDisposable
{
    private static readonly Guid PreviewId = Guid.Parse("7d0c2f4e-3a43-4a53-9a55-0d1f8a1e2b10");

    // Standard network 0, enhanced network 1, DMX universe 1; the same channels in both generations.
    private static readonly (string Name, object Address)[] Channels =
    [
        ("Arch", new { deviceType = "RALLEREX", networkNumber = 0, unitNumber = 1, circuit = 2 }),
        ("Star A", new { deviceType = "RALLEREX", networkNumber = 1, unitNumber = 2, circuit = 3 }),
        ("Star B", new { deviceType = "RALLEREX", networkNumber = 1, unitNumber = 2, circuit = 4 }),
        ("Flood", new { deviceType = "DMX", networkNumber = 1, unitNumber = 0, circuit = 5 }),
    ];

    /// <summary>
    /// One effect list per entry of Channels, in the same order. Star A fades 0 to 100% over 200
    /// ms, so its raw level steps 0, 64, 128, 191 (a quarter, half and three quarters of 255) while
    /// Star B holds 255.
    /// </summary>
    private static readonly object[][] Effects =
    [
        [Effect(1500, 2500, "On", 100, 100)],
        [Effect(0, 200, "On", 0, 100)],
        [Effect(0, 200, "On", 100, 100)],
        [Effect(2000, 3000, "Off", 128, 128)],
    ];

    // Absolute ms, then the command: the enhanced fade steps every 50 ms in raw levels, both enhanced
    // circuits in one command where they change together; every channel goes off where its effect ends.
    private static readonly string[] ExpectedCommands =
    [
        "0 intensities 1/2/3 0,255", "50 intensities 1/2/3 64", "100 intensities 1/2/3 128", "150 intensities 1/2/3 191",
        "200 intensities 1/2/3 0,0", "1500 circuit 0/1/2 1 100-100 1000", "2000 dmx 1/5 0 128-128 1000",
        "2500 circuit 0/1/2 0 0-0 0", "3000 dmx 1/5 0 0-0 0",
    ];

    private readonly string dataFolder;
    private readonly PlaybackFileService service;
    /// <summary>
    /// The job returned last; CreateAsync compares against it so it does not reuse a finished job
    /// the cache has not yet dropped.
    /// </summary>
    private PlaybackFileCreateJob? lastJob;

    public PlaybackFileServiceTests()
    {
        // The folder that LoadSettings returns becomes the data folder for the whole test.
        dataFolder = LoadSettings(enhanced: true);
        RALLEREXPath.Instance.DataFolder = dataFolder;
        Directory.CreateDirectory(Path.Combine(dataFolder, "Previews"));
        WritePreview(revision: 1);
        WriteJson("show.zvseq", new
        {
            previewId = PreviewId, length = 4000, media = "song.wav",
            loops = new[] { new { startCSec = 100, endCSec = 300, speedRatio = 2.0 } },
            channels = Channels.Select((c, i) => new { name = c.Name, effects = Effects[i] }),
        });
        WriteJson("legacy.zvlseq", new { length = 4000, channels = Channels.Select((c, i) => new { address = c.Address, effects = Effects[i] }) });
        service = new PlaybackFileService(new PlayerLog(), TestSetup.Licensed());
    }

    public void Dispose()
    {
        service.Dispose();
        RALLEREXPath.Instance.DataFolder = null;
        Directory.Delete(dataFolder, true);
    }

    [Theory]
    [InlineData("show.zvseq", "song.wav", 1)]
    [InlineData("legacy.zvlseq", null, 0)]
    public async Task JobBuildsThePlaybackFileOfASequence(string sequence, string? media, int previewRevision)
    {
        var result = await CreateAsync(sequence);

        Assert.True(result.Success, result.AllErrors);
        // The playback file goes to Output/Playback under the data folder, named after the
        // sequence plus .lorplay.
        Assert.Equal(Path.Combine(dataFolder, "Output", "Playback", sequence + ".lorplay"), result.PlaybackFilepath);
        using var reader = new PlaybackReader(result.PlaybackFilepath!);
        Assert.Equal(4000, reader.Length);
        // Media is resolved against the data folder; the legacy sequence has none and reads back
        // as an empty name.
        Assert.Equal(media is null ? "" : Path.Combine(dataFolder, media), reader.MediaFilename);
        Assert.Equal(previewRevision, reader.PreviewRevision);
        Assert.Equal(media is not null, reader.HasAnimationLoops);
        // A fresh reader holds no seconds: they load on demand, one at a time or all at once.
        Assert.All(reader.Seconds, Assert.Null);
        reader.LoadSecond(2);
        // Second 2 covers 2000 to 2999 ms, so it holds the Flood start and the Arch off; second 1
        // stays unloaded.
        Assert.Equal(["2000 dmx 1/5 0 128-128 1000", "2500 circuit 0/1/2 0 0-0 0"], Describe(reader.Seconds[2]!, 2));
        Assert.Null(reader.Seconds[1]);
        reader.LoadAllSeconds();
        Assert.Equal(ExpectedCommands, reader.Seconds.SelectMany((s, i) => Describe(s!, i)));
        // The lights-off list has one command per kind of output: standard circuit, enhanced
        // intensities and DMX intensities.
        Assert.Equal(["0 circuit 0/1/2 0 0-0 0", "0 intensities 1/2/3 0,0", "0 dmxIntensities 1/5 0"], Describe(reader.LightsOff, 0));
        // Right after a successful create, the pre-check asks for no rebuild.
        Assert.False(service.PreCheckPlaybackFile(PlaybackFileOptions.ForShow(Path.Combine(dataFolder, sequence))).IsCreateRequired);
    }

    /// <summary>
    /// Played twice at half brightness: the enhanced levels read from the file stay as the file gives them.
    /// </summary>
    [Fact]
    public async Task PlaybackAtHalfBrightnessLeavesTheLevelsReadFromTheFile()
    {
        var created = await CreateAsync("legacy.zvlseq");
        using var outputs = new Outputs(new Log(NullLogger.Instance), TestSetup.Licensed());
        using var playback = new SequencePlayback(created.PlaybackFilepath!, outputs, new PlayerLog());

        // Two plays at 50% must leave the loaded seconds equal to ExpectedCommands, so nothing
        // scaled is stored back into them.
        SequencePlayback.MasterBrightness = 50;
        for (var play = 0; play < 2; play++)
        {
            playback.StartPlay(TimeSpan.Zero);
            playback.SendLightingCommands(TimeSpan.FromSeconds(4));
        }
        SequencePlayback.MasterBrightness = 100;

        Assert.Equal(ExpectedCommands, playback.Seconds.SelectMany((s, i) => Describe(s!, i)));
    }

    [Theory]
    [InlineData("show.zvseq", "touched", "sequence has changed")]
    [InlineData("show.zvseq", "preview", "preview was updated from 1 to 2")]
    [InlineData("legacy.zvlseq", "enhanced", "enhanced networks have changed")]
    [InlineData("legacy.zvlseq", "unreadable", "not readable")]
    public async Task PreCheckGivesACreateReasonAndTheJobRebuilds(string sequence, string change, string reason)
    {
        var created = await CreateAsync(sequence);
        var sequencePath = Path.Combine(dataFolder, sequence);
        // Each change makes the stored file stale: a newer sequence time, a higher preview
        // revision, different enhanced flags from reloaded settings, or a playback file that
        // cannot be read.
        switch (change)
        {
            case "touched": File.SetLastWriteTimeUtc(sequencePath, DateTime.UtcNow.AddMinutes(1)); break;
            case "preview": WritePreview(revision: 2); break;
            // Loading settings with network 1 standard changes the enhanced flags; the folder this
            // call creates is deleted at once, while its settings stay loaded.
            case "enhanced": Directory.Delete(LoadSettings(enhanced: false), true); break;
            case "unreadable": File.WriteAllText(created.PlaybackFilepath!, "not a playback file"); break;
        }

        var preCheck = service.PreCheckPlaybackFile(PlaybackFileOptions.ForShow(sequencePath));
        Assert.True(preCheck.Success, preCheck.AllErrors);
        Assert.Contains(reason, preCheck.CreateReason);

        var rebuilt = await CreateAsync(sequence);
        Assert.True(rebuilt.Success, rebuilt.AllErrors);
        Assert.False(service.PreCheckPlaybackFile(PlaybackFileOptions.ForShow(sequencePath)).IsCreateRequired);
        using var reader = new PlaybackReader(rebuilt.PlaybackFilepath!);
        // The rebuilt file records the enhanced flags now in effect.
        Assert.Equal(NetworkPreferences.Instance.EnhancedRallerexFlags, reader.EnhancedRallerexFlags);
    }

    [Theory]
    [InlineData("", "No filename provided")]
    [InlineData("notes.txt", "Not a valid sequence file")]
    [InlineData("missing.zvseq", "Sequence file does not exist")]
    public async Task HarmlessMistakesGiveTheirErrorAndNoFile(string sequence, string error)
    {
        // The text file exists so the wrong-extension case fails on its extension, not on a
        // missing file.
        File.WriteAllText(Path.Combine(dataFolder, "notes.txt"), "{}");

        var result = await CreateAsync(sequence);

        Assert.False(result.Success);
        Assert.Contains(error, result.AllErrors);
        // No Output folder means the service wrote nothing for any of these cases.
        Assert.False(Directory.Exists(Path.Combine(dataFolder, "Output")));
    }

    [Fact]
    public void WriterCutsEffectsShortAndRoutesShimmerOnEnhancedNetworksAsCircuitCommands()
    {
        var path = WriteJson("cuts.zvlseq", new
        {
            channels = new object[]
            {
                new { address = Channels[0].Address, effects = new[] { Effect(0, 1000, "On", 50, 50), Effect(800, 1500, "On", 100, 0), Effect(1500, 1600, "Twinkle", 100, 100) } },
                new { address = Channels[1].Address, effects = new[] { Effect(0, 500, "Shimmer", 100, 100) } },
            },
        });

        var writer = PlaybackWriter.LoadLegacySequence(path, NetworkPreferences.Instance.EnhancedRallerexFlags, TestSetup.Licensed(), new RALLEREXResult(), null, CancellationToken.None)!;

        // No length is given, so the sequence ends with its last effect, at 1600 ms.
        Assert.Equal(1600, writer.Length);
        // Arch's first effect keeps its 1000 ms duration, and the 800 ms command takes over from
        // it. Codes 1, 2 and 3 are the On, Shimmer and Twinkle effects given, and each channel
        // gets an off command where its last effect ends.
        Assert.Equal(["0 circuit 0/1/2 1 50-50 1000", "800 circuit 0/1/2 1 100-0 700", "1500 circuit 0/1/2 3 100-100 100", "1600 circuit 0/1/2 0 0-0 0"],
                     writer.GetLightCommandsRALLEREX(0).Select(c => Describe(c.SendTimeMSec, c.Command)));
        // Star A is on enhanced network 1, yet its shimmer is written as a circuit command, not as
        // intensities.
        Assert.Equal(["0 circuit 1/2/3 2 100-100 500", "500 circuit 1/2/3 0 0-0 0"], writer.GetLightCommandsRALLEREX(1).Select(c => Describe(c.SendTimeMSec, c.Command)));
        // Lights-off on network 1 sets only circuit 3, the one circuit this sequence uses there.
        Assert.Equal(["0 intensities 1/2/3 0"], writer.GetLightOffRALLEREX(1).Select(c => Describe(0, c)));
        Assert.Empty(writer.GetLightCommandsDMX(1));
    }

    private async Task<PlaybackFileCreateResult> CreateAsync(string sequence)
    {
        // An empty sequence name stays empty instead of becoming the data folder path.
        var options = PlaybackFileOptions.ForShow(sequence == "" ? "" : Path.Combine(dataFolder, sequence));
        var job = service.GetOrAddPlaybackFileCreateJob(options);
        // A finished job leaves the service's cache just after it ends (a continuation): wait for a new one.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); ReferenceEquals(job, lastJob) && DateTime.UtcNow < deadline;)
        {
            await Task.Delay(10);
            job = service.GetOrAddPlaybackFileCreateJob(options);
        }

        lastJob = job;
        // Both the wait for a new job and the job itself give up after 10 s.
        return await job.CreateTask.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Network 0 is always standard; network 1 is enhanced as asked, which is what the "enhanced"
    /// change case flips.
    /// </summary>
    private static string LoadSettings(bool enhanced) => TestSetup.LoadSettings(new
    {
        dmxNetworks = new[] { new { universe = 1, transport = "E131", ipAddress = "127.0.0.1", port = 5568 } },
        rallerexNetworks = new[] { new { network = 0, enhanced = false }, new { network = 1, enhanced } },
    });

    private void WritePreview(int revision) =>
        WriteJson(Path.Combine("Previews", "yard.zvpreview"), new { id = PreviewId, revision, channels = Channels.ToDictionary(c => c.Name, c => c.Address) });

    private string WriteJson(string name, object value)
    {
        var path = Path.Combine(dataFolder, name);
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return path;
    }

    /// <summary>
    /// Commands in a second carry times within that second; index * 1000 makes them absolute, so
    /// 500 in second 2 reads 2500.
    /// </summary>
    private static IEnumerable<string> Describe(OneSecond second, int index) => second.LightCommands.Select(c => Describe(index * 1000 + c.SendTime, c));

    /// <summary>
    /// Effects print as their numeric value; any other command prints just its type name.
    /// </summary>
    private static string Describe(int time, ILightCommand command) => $"{time} " + command switch
    {
        RALLEREXCircuitCommand c => $"circuit {c.NetworkNumber}/{c.UnitId}/{c.Circuit} {c.Effect:D} {c.StartIntensity}-{c.EndIntensity} {c.Duration}",
        RALLEREXIntensitiesCommand c => $"intensities {c.NetworkNumber}/{c.UnitId}/{c.FirstCircuit} {string.Join(",", c.IntensityData)}",
        DMXChannelCommand c => $"dmx {c.Universe}/{c.Channel} {c.Effect:D} {c.StartIntensity}-{c.EndIntensity} {c.Duration}",
        DMXIntensitiesCommand c => $"dmxIntensities {c.Universe}/{c.FirstChannel} {string.Join(",", c.IntensityData)}",
        _ => command.GetType().Name,
    };
}
