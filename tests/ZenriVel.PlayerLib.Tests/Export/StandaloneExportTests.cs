using System.Text;
using System.Text.Json;
using Stubs.Activation;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.Sequence;
using static ZenriVel.PlayerLib.Tests.TestSetup;

namespace ZenriVel.PlayerLib.Tests.Export;

/// <summary>
/// Standalone controller files from a loaded sequence: settings as the start loads them (network 0 standard,
/// network 1 enhanced, universe 1), a legacy sequence read by the playback writer, each export read back.
/// </summary>
public sealed class StandaloneExportTests : IDisposable
{
    // Standard network 0: unit 1 on then off, unit 1 fading up, unit 2 at a raw level. Enhanced network 1:
    // unit 3 at half, then a fade. Universe 1: on, fade up, raw level to the end.
    private static readonly object[] Show =
    [
        Channel("RALLEREX", 0, 1, 1, Effect(0, 1000, "On", 100, 100)),
        Channel("RALLEREX", 0, 1, 2, Effect(500, 1500, "On", 0, 100)),
        Channel("RALLEREX", 0, 2, 1, Effect(2000, 2500, "Off", 128, 128)),
        Channel("RALLEREX", 1, 3, 1, Effect(0, 1000, "On", 50, 50)),
        Channel("RALLEREX", 1, 3, 2, Effect(1000, 2000, "On", 0, 100)),
        Channel("DMX", 1, 0, 1, Effect(0, 1000, "On", 100, 100)),
        Channel("DMX", 1, 0, 2, Effect(1000, 2000, "On", 0, 100)),
        Channel("DMX", 1, 0, 3, Effect(500, 3000, "Off", 128, 128)),
    ];

    private const string Filler = "FF FF FF FF 00";

    private readonly string dataFolder = TestSetup.LoadSettings(new
    {
        dmxNetworks = new[] { new { universe = 1, transport = "E131", ipAddress = "127.0.0.1", port = 5568 } },
        rallerexNetworks = new[] { new { network = 0, enhanced = false }, new { network = 1, enhanced = true } },
    });

    public void Dispose() => Directory.Delete(dataFolder, true);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DMXFileHasAHeaderBlockThenAFrameEvery40MsToTheEnd(bool lightsOff)
    {
        var writer = Load(Show);
        var path = Path.Combine(dataFolder, "show.dmx");

        await new StandaloneLoader(writer).ExportAsDMX(path, 1, lightsOff);

        var bytes = File.ReadAllBytes(path);
        var name = Encoding.Unicode.GetBytes(writer.Filepath!);
        Assert.Equal(512, BitConverter.ToInt32(bytes, 0));
        byte[] header = [1, 0, 2, 0, 0, 0, 1, 0, 2, 0, .. BitConverter.GetBytes(name.Length), .. name, 0, 0, 0, 0, 0, 0];
        Assert.Equal(header, bytes[4..(24 + name.Length)]);
        Assert.Equal(3000 / 40 + (lightsOff ? 1 : 0), (bytes.Length - 512) / 512);
        byte[] Slots(int ms) => bytes[(512 + ms / 40 * 512)..(512 + ms / 40 * 512 + 3)];
        Assert.Equal([255, 0, 0], Slots(0));
        Assert.Equal([255, 0, 128], Slots(960));
        Assert.Equal([0, 0, 128], Slots(1000));
        Assert.Equal([0, 51, 128], Slots(1200)); // 200 ms into a 1 s fade to 255
        Assert.Equal([0, 153, 128], Slots(1600));
        Assert.Equal([0, 0, 128], Slots(2960));
        Assert.Equal(lightsOff ? 0 : 128, bytes[^512..].Max());
    }

    [Theory]
    // Director: delays in 10 ms; the cue filler ends the file.
    [InlineData(true, false, false, false, 4, "255 24 01 03 01 80|50 27 01 04 F0 01 01 FE 81|50 24 01 08 01 80|50 24 01 08 01 81|50 24 02 08 80 80|50 24 02 08 01 80|" + Filler)]
    // Unit: delays in 100 ms; lights off at the sequence's end, unit 1's two circuits in one bitmap command.
    [InlineData(false, false, false, true, 6, "255 24 01 03 01 80|5 27 01 04 F0 01 01 FE 81|5 24 01 08 01 80|5 24 01 08 01 81|5 24 02 08 80 80|5 24 02 08 01 80|5 24 01 38 01 03|255 24 02 08 01 80")]
    // Local unit only: unit 2 is left out and each delay spans the time since the last written block.
    [InlineData(false, true, false, true, 6, "255 14 01 03 01 80|5 17 01 04 F0 01 01 FE 81|5 14 01 08 01 80|5 14 01 08 01 81|15 14 01 38 01 03")]
    // Lockstep: each block goes out at once, then its delay and two network syncs.
    [InlineData(true, false, true, false, 4, "255 24 01 03 01 80|255 23 FF 85 AA|255 23 FF 85 AA|255 27 01 04 F0 01 01 FE 81|50 23 FF 85 AA|255 23 FF 85 AA|255 24 01 08 01 80|50 23 FF 85 AA|255 23 FF 85 AA|255 24 01 08 01 81|50 23 FF 85 AA|255 23 FF 85 AA|255 24 02 08 80 80|50 23 FF 85 AA|255 23 FF 85 AA|255 24 02 08 01 80|50 23 FF 85 AA|255 23 FF 85 AA|" + Filler)]
    public async Task RALLEREXFileHasADelayAndCommandRecordPerCommandRun(bool director, bool localOnly, bool lockStep, bool lightsOff, int localCommands, string records)
    {
        var loader = new StandaloneLoader(Load(Show)) { ForDirector = director, LocalUnitOnly = localOnly, LockStep = lockStep, LocalUnit = 1 };
        using var file = new MemoryStream();

        Assert.Equal(localCommands, await loader.ExportAsRALLEREX(file, 0, lightsOff));

        Assert.Equal(records.Split('|'), Records(file.ToArray()));
    }

    [Theory]
    // Director: a record at each 50 ms step of the fade; a heartbeat leads the records more than 250 ms apart.
    [InlineData(true, false, 22, "0:11|100:12|105:7|110:7")]
    // Unit: 100 ms steps; lights off at the sequence's end.
    [InlineData(false, true, 13, "0:11|100:12|110:7|120:7")]
    public async Task EnhancedFilesHaveTimedRecordsOfTheUnitsIntensities(bool director, bool lightsOff, int recordCount, string firstRecords)
    {
        var enh = Path.Combine(dataFolder, "show.enh");
        var exh = Path.Combine(dataFolder, "show.exh");

        await new StandaloneLoader(Load(Show)) { ForDirector = director }.ExportAsRALLEREXEnhanced(enh, exh, 1, lightsOff);

        var enhRecords = EnhRecords(File.ReadAllBytes(enh), out var enhTail);
        var exhRecords = ExhRecords(File.ReadAllBytes(exh), out var exhTail);
        Assert.Equal("FF FF FF FF FF FF", enhTail);
        Assert.Equal("FF FF FF FF", exhTail);
        Assert.Equal(exhRecords.Select(r => (r.TimeCSec, Hex(r.Data))), enhRecords.Select(r => (r.TimeCSec, Hex(r.Data))));
        Assert.Equal(recordCount, exhRecords.Count);
        Assert.Equal(firstRecords.Split('|'), exhRecords.Take(4).Select(r => $"{r.TimeCSec}:{r.Data.Length}"));
        // Heartbeat, then unit 3 at 50 % (128, sent as 129).
        Assert.Equal("00 FF 81 56 00 00 03 8E 01 81 00", Hex(exhRecords[0].Data));
        // Both circuits sent at 0 on the unit's forced full refreshes (every 1 s) and, with lights off, at 3 s.
        Assert.Equal(lightsOff ? [100, 200, 300] : [100, 200], exhRecords.Where(r => r.Data.AsSpan().EndsWith<byte>([0x03, 0x8E, 0x02, 0x01, 0x01, 0x00])).Select(r => r.TimeCSec));
    }

    [Fact]
    public async Task UnlicensedExportsRefuseDMXAndEnhancedFilesAndWriteNoRALLEREXCommand()
    {
        var loader = new StandaloneLoader(Load(Show, new ActivationStandIn())) { ForDirector = true };
        using var file = new MemoryStream();

        await Assert.ThrowsAsync<NotSupportedException>(() => loader.ExportAsDMX(Path.Combine(dataFolder, "show.dmx"), 1, true));
        await Assert.ThrowsAsync<NotSupportedException>(() => loader.ExportAsRALLEREXEnhanced("", Path.Combine(dataFolder, "show.exh"), 1, true));
        Assert.Equal(0, await loader.ExportAsRALLEREX(file, 0, true));
        Assert.Equal([Filler], Records(file.ToArray()));
    }

    [Theory]
    // 600 baud: a 7-byte block takes 117 ms, so the next fences move out to 117 and 234 ms.
    [InlineData(true, 600, "255|12|12|77")]
    [InlineData(false, 600, "255|1|19|80")]
    // 6000 baud: 12 ms, an overrun of 2 ms, is carried and moves no fence.
    [InlineData(true, 6000, "255|1|19|80")]
    public async Task RALLEREXBlocksAreThrottledToTheNetworkSpeed(bool throttle, int speed, string delays)
    {
        var writer = Load(
        [
            Channel("RALLEREX", 0, 1, 1, Effect(0, 1000, "On", 50, 50)),
            Channel("RALLEREX", 0, 1, 2, Effect(10, 1000, "On", 50, 50)),
            Channel("RALLEREX", 0, 1, 3, Effect(200, 1000, "On", 50, 50)),
        ]);
        using var file = new MemoryStream();

        await new StandaloneLoader(writer) { ForDirector = true, ThrottleEnabled = throttle, ThrottleToSpeed = speed }.ExportAsRALLEREX(file, 0, false);

        Assert.Equal(delays.Split('|'), Records(file.ToArray()).SkipLast(1).Select(r => r.Split(' ')[0]));
    }

    [Theory]
    [InlineData(false, "255 24 01 03 80 80|254 11 8F|46 24 01 08 01 80")]
    [InlineData(true, "255 24 01 03 80 80|255 23 FF 85 AA|255 23 FF 85 AA|255 24 01 08 01 80|254 11 8F|46 23 FF 85 AA|255 23 FF 85 AA")]
    public async Task RALLEREXWaitsOver254StepsAreSplitInto254StepDelayRecords(bool lockStep, string records)
    {
        var writer = Load([Channel("RALLEREX", 0, 1, 1, Effect(0, 3000, "On", 50, 50))]);
        using var file = new MemoryStream();

        await new StandaloneLoader(writer) { ForDirector = true, LockStep = lockStep }.ExportAsRALLEREX(file, 0, false);

        Assert.Equal([.. records.Split('|'), Filler], Records(file.ToArray()));
    }

    [Fact]
    public async Task EnhancedRecordsAreSplitToFitTheirSizeFieldsAnd512ByteBlocks()
    {
        // 65 units of 512 circuits, each unit's levels its own: one burst of over 32 KB at 0 s.
        var writer = Load([.. Enumerable.Range(1, 65).SelectMany(unit => Enumerable.Range(1, 512).Select(circuit =>
            Channel("RALLEREX", 1, unit, circuit, Effect(0, 1000, "On", (circuit * 7 + unit) % 100, (circuit * 7 + unit) % 100))))]);
        var enh = Path.Combine(dataFolder, "big.enh");
        var exh = Path.Combine(dataFolder, "big.exh");

        await new StandaloneLoader(writer).ExportAsRALLEREXEnhanced(enh, exh, 1, false);

        var enhRecords = EnhRecords(File.ReadAllBytes(enh), out _).Where(r => r.TimeCSec == 0).ToList();
        var exhBytes = File.ReadAllBytes(exh);
        var exhRecords = ExhRecords(exhBytes, out _).Where(r => r.TimeCSec == 0).ToList();
        Assert.Equal(2, enhRecords.Count);
        Assert.InRange(enhRecords[0].Data.Length + 4, 32000, 32766);
        Assert.Equal(enhRecords.SelectMany(r => r.Data), exhRecords.SelectMany(r => r.Data));
        Assert.All(exhRecords, r => Assert.InRange(r.Data.Length, 1, 254));
    }

    [Fact]
    public async Task EnhancedRecordsStartInTheNextBlockWhereNoRecordFitsBeforeABoundary()
    {
        // Eight circuits fading together: the records of 0.6 s end 2 bytes before the first boundary.
        var writer = Load([.. Enumerable.Range(1, 8).Select(circuit => Channel("RALLEREX", 1, 3, circuit, Effect(0, 3000, "On", 0, 100)))]);
        var enh = Path.Combine(dataFolder, "fade.enh");
        var exh = Path.Combine(dataFolder, "fade.exh");

        await new StandaloneLoader(writer) { ForDirector = true }.ExportAsRALLEREXEnhanced(enh, exh, 1, false);

        var exhBytes = File.ReadAllBytes(exh);
        Assert.Equal([0, 0], exhBytes[510..512]);
        Assert.Equal(EnhRecords(File.ReadAllBytes(enh), out _).SelectMany(r => r.Data), ExhRecords(exhBytes, out var tail).SelectMany(r => r.Data));
        Assert.Equal("FF FF FF FF", tail);
    }

    private PlaybackWriter Load(object[] channels, ILORActivation? activation = null)
    {
        var path = Path.Combine(dataFolder, "show.zvlseq");
        File.WriteAllText(path, JsonSerializer.Serialize(new { length = 3000, channels }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var result = new RALLEREXResult();
        var writer = PlaybackWriter.LoadLegacySequence(path, NetworkPreferences.Instance.EnhancedRallerexFlags, activation ?? TestSetup.Licensed(), result, null, CancellationToken.None);
        Assert.True(result.Success, result.AllErrors);
        return writer!;
    }

    private static object Channel(string deviceType, int networkNumber, int unitNumber, int circuit, object effect) =>
        new { address = new { deviceType, networkNumber, unitNumber, circuit }, effects = new[] { effect } };

    private static string Hex(IEnumerable<byte> bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));

    /// <summary>RALLEREX records as "delay command payload" (delay in decimal); the cue filler as it is.</summary>
    private static List<string> Records(byte[] file)
    {
        List<string> records = [];
        for (int p = 0; p < file.Length;)
        {
            if (file.Length - p == 5 && Hex(file[p..]) == Filler)
            {
                records.Add(Filler);
                break;
            }

            int size = file[p + 1] & 0x0F;
            records.Add($"{file[p]} {file[p + 1]:X2} {Hex(file[(p + 2)..(p + 2 + size)])}");
            p += 2 + size;
        }

        return records;
    }

    /// <summary>ENH records: 2-byte size (the 4-byte time and the data), 4-byte time in centiseconds, data.</summary>
    private static List<(int TimeCSec, byte[] Data)> EnhRecords(byte[] file, out string tail)
    {
        List<(int, byte[])> records = [];
        int p = 0;
        for (; file.Length - p > 6; p += 2 + (file[p] << 8 | file[p + 1]))
        {
            records.Add((file[p + 2] << 24 | file[p + 3] << 16 | file[p + 4] << 8 | file[p + 5], file[(p + 6)..(p + 2 + (file[p] << 8 | file[p + 1]))]));
        }

        tail = Hex(file[p..]);
        return records;
    }

    /// <summary>
    /// EXH records: 1-byte data length, 3-byte time in centiseconds, data; none crosses a 512-byte boundary, and
    /// the 1-4 bytes before one where no record fits are filler.
    /// </summary>
    private static List<(int TimeCSec, byte[] Data)> ExhRecords(byte[] file, out string tail)
    {
        List<(int, byte[])> records = [];
        int p = 0;
        while (file.Length - p > 4)
        {
            if (512 - p % 512 <= 4)
            {
                p += 512 - p % 512;
                continue;
            }

            Assert.True(p % 512 + 4 + file[p] <= 512, $"the record at {p} crosses a 512-byte boundary");
            records.Add((file[p + 1] << 16 | file[p + 2] << 8 | file[p + 3], file[(p + 4)..(p + 4 + file[p])]));
            p += 4 + file[p];
        }

        tail = Hex(file[p..]);
        return records;
    }
}
