using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs.Activation;
using ZenriVel.DotNetShared;
using ZenriVel.PlayerLib.Comm;
using Ftdi = ZenriVel.FTDI.FTDI;

namespace ZenriVel.PlayerLib.Tests.Comm;

/// <summary>
/// DMX universes driven through Outputs as the program joins them: settings loaded into NetworkPreferences,
/// the DMX thread started by CreateOutputThreads, and what arrives on loopback receivers or the FTDI stand-in.
/// </summary>
public class DmxOutputTests
{
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Anonymous objects shaped as entries of the dmxNetworks setting.
    /// </summary>
    private static object E131(int universe, int port, string ip = "127.0.0.1") =>
        new { universe, transport = "E131", ipAddress = ip, port };

    private static object ArtNet(int universe, int port) =>
        new { universe, transport = "ArtNet", ipAddress = "127.0.0.1", port, adjustArtNetUniv = true };

    private static object Adapter(int universe, string protocol, string serial) =>
        new { universe, transport = "Serial", adapterProtocol = protocol, adapter = serial };

    private static Outputs Start(params object[] dmxNetworks)
    {
        TestSetup.LoadSettings(new { dmxNetworks });
        var outputs = new Outputs(new Log(NullLogger.Instance), TestSetup.Licensed());
        outputs.CreateOutputThreads();
        return outputs;
    }

    private static UdpClient Receiver(int port) => new(new IPEndPoint(IPAddress.Loopback, port));

    /// <summary>
    /// Percent levels become slot values on the wire, as the tests check: 50 arrives as 128 and 100
    /// as 255.
    /// </summary>
    private static void SetLevel(Outputs outputs, int universe, int address, byte percent)
    {
        outputs.SetIntensity(new ChannelStruct { DeviceType = RALLEREXDeviceType.DMX, NetworkNumber = universe, Circuit = address }, percent);
        outputs.SendFrame();
    }

    /// <summary>Reads datagrams until one matches; null when none does within the time.</summary>
    private static byte[]? ReceiveUntil(UdpClient client, Func<byte[], bool> match, TimeSpan? within = null)
    {
        // The token cancels the pending ReceiveAsync; that is the only way the loop ends without a
        // match.
        using var cts = new CancellationTokenSource(within ?? Deadline);
        try
        {
            while (true)
            {
                var packet = client.ReceiveAsync(cts.Token).AsTask().GetAwaiter().GetResult().Buffer;
                if (match(packet)) return packet;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Drops what is queued, then returns the first datagram within 300 ms (null when none comes).</summary>
    private static byte[]? Quiet(UdpClient client)
    {
        IPEndPoint? from = null;
        while (client.Available > 0) client.Receive(ref from);
        return ReceiveUntil(client, _ => true, TimeSpan.FromMilliseconds(300));
    }

    /// <summary>The 512 slots of the last frame written to an adapter whose last write matches.</summary>
    private static byte[] LastSlots(ZenriVel.FTDI.FtdiDevice device, Func<byte[], bool> match)
    {
        var end = DateTime.UtcNow + Deadline;
        while (DateTime.UtcNow < end)
        {
            // Only the newest 512-byte write is tested each time, polled every 10 ms until the
            // deadline, so an older matching frame does not count.
            var slots = device.Writes.LastOrDefault(w => w.Length == 512);
            if (slots is not null && match(slots)) return slots;
            Thread.Sleep(10);
        }

        throw new TimeoutException("no matching frame");
    }

    /// <summary>
    /// An E1.31 data packet is 126 header bytes plus 512 slots (638); an Art-Net ArtDmx packet is
    /// 18 header bytes plus 512 (530).
    /// </summary>
    private static byte[] E131Slots(byte[] packet) => packet[126..];

    private static byte[] ArtNetSlots(byte[] packet) => packet[18..];

    [Fact]
    public void NetworkUniversesCarryLevelsFadeAndAllOff()
    {
        using var e131 = Receiver(55681);
        using var artNet = Receiver(55682);
        using var outputs = Start(E131(5, 55681), ArtNet(6, 55682));
        SetLevel(outputs, 5, 1, 50);
        SetLevel(outputs, 6, 3, 50);

        var packet = ReceiveUntil(e131, p => E131Slots(p)[0] == 128);
        Assert.NotNull(packet);
        Assert.Equal(638, packet.Length);
        // Offsets 113, 108 and 111 are the E1.31 universe, priority and sequence number.
        Assert.Equal(5, BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(113)));
        Assert.Equal(100, packet[108]);
        var next = ReceiveUntil(e131, _ => true)!;
        // The sequence number rises by one per packet, and after 255 the next one is expected to
        // be 1.
        Assert.Equal(packet[111] == 255 ? 1 : packet[111] + 1, next[111]);

        var art = ReceiveUntil(artNet, p => ArtNetSlots(p)[2] == 128);
        Assert.NotNull(art);
        Assert.Equal(530, art.Length);
        Assert.Equal("Art-Net\0"u8.ToArray(), art[..8]);
        Assert.Equal(0x5000, BinaryPrimitives.ReadUInt16LittleEndian(art.AsSpan(8)));
        // The Art-Net universe goes out one lower here, so universe 6 with adjustArtNetUniv is
        // sent as 5. The opcode and universe are little-endian, the length big-endian.
        Assert.Equal(5, BinaryPrimitives.ReadInt16LittleEndian(art.AsSpan(14)));
        Assert.Equal(512, BinaryPrimitives.ReadUInt16BigEndian(art.AsSpan(16)));

        // A fade from 0 to 100% over 600 ms passes through levels in between, then holds full.
        outputs.OutputDMX.UpdateAddress(5, 2, ChannelEffectEnum.On, 0, 100, 600);
        outputs.SendFrame();
        // A value strictly between 20 and 230 shows a frame caught mid-fade rather than at either
        // end.
        Assert.NotNull(ReceiveUntil(e131, p => E131Slots(p)[1] is > 20 and < 230));
        Assert.NotNull(ReceiveUntil(e131, p => E131Slots(p)[1] == 255));

        // Universes made on another thread while all go off.
        var adds = Task.Run(() => { for (var u = 7; u <= 999; u++) outputs.OutputDMX.UpdateUniverse(u, [1], 0, 1, 1); });
        while (!adds.IsCompleted) outputs.LightsOff();
        adds.Wait();
        outputs.LightsOff();
        outputs.SendFrame();
        Assert.NotNull(ReceiveUntil(e131, p => E131Slots(p).All(b => b == 0)));
        Assert.NotNull(ReceiveUntil(artNet, p => ArtNetSlots(p).All(b => b == 0)));
    }

    [Fact]
    public void AdapterUniversesGetTheirFramesAndFollowLightsControl()
    {
        var enttec = Ftdi.AddDevice("EN000001", 7);
        var openDmx = Ftdi.AddDevice("OD000002", 8);
        var outputs = Start(Adapter(3, "EnttecPro", "EN000001"), Adapter(4, "Open", "OD000002"));
        try
        {
            SetLevel(outputs, 3, 1, 50);
            outputs.OutputDMX.UpdateUniverse(4, [10, 20, 30], 0, 1, 3);
            outputs.SendFrame();

            LastSlots(enttec, s => s[0] == 128);
            var writes = enttec.Writes.ToList();
            // An Enttec Pro frame is three writes. First the header: 0x7E, label 6, length 513 as
            // little-endian bytes 1 and 2 (start code plus 512 slots), and start code 0. Then the
            // 512 slots, then the end byte 0xE7.
            var end = writes.FindLastIndex(w => w.Length == 1);
            Assert.Equal(new byte[] { 0xE7 }, writes[end]);
            Assert.Equal(512, writes[end - 1].Length);
            Assert.Equal(new byte[] { 0x7E, 6, 1, 2, 0 }, writes[end - 2]);

            LastSlots(openDmx, s => s[..3].SequenceEqual(new byte[] { 10, 20, 30 }));
            var events = openDmx.Events;
            var frame = events.ToList().LastIndexOf("write 512");
            // An Open DMX frame is a break, then the start code 0 as a one-byte write, then the
            // 512 slots.
            Assert.Equal(new[] { "break on", "break off", "write 1" }, events.Skip(frame - 3).Take(3));
            Assert.Equal(0, openDmx.Writes.Last(w => w.Length == 1)[0]);

            // Without control the frames go dark; regaining it blanks what was set before.
            outputs.HandlePhysicalLightsControl(false);
            LastSlots(enttec, s => s[0] == 0);
            // Address 1 was 128 before control was lost; after regaining control only address 2 is
            // set again, and address 1 must read 0.
            outputs.HandlePhysicalLightsControl(true);
            SetLevel(outputs, 3, 2, 100);
            Assert.Equal(0, LastSlots(enttec, s => s[1] == 255)[0]);
        }
        finally
        {
            outputs.Dispose();
            Ftdi.ClearDevices();
        }

        // Checked after ClearDevices: disposing the outputs must have closed both adapters.
        Assert.False(enttec.IsOpen);
        Assert.False(openDmx.IsOpen);
    }

    [Fact]
    public void UpdatedSettingsMovePacketsToTheNewPortsAndDisposeStopsThem()
    {
        using var oldE131 = Receiver(55683);
        using var oldArtNet = Receiver(55684);
        using var newE131 = Receiver(55685);
        using var newArtNet = Receiver(55686);
        var outputs = Start(E131(1, 55683), ArtNet(2, 55684));
        try
        {
            SetLevel(outputs, 1, 1, 100);
            SetLevel(outputs, 2, 1, 100);
            Assert.NotNull(ReceiveUntil(oldE131, p => E131Slots(p)[0] == 255));
            Assert.NotNull(ReceiveUntil(oldArtNet, p => ArtNetSlots(p)[0] == 255));

            // Reloading the settings while the outputs run, without building a new Outputs, must
            // move both universes to the new ports.
            TestSetup.LoadSettings(new { dmxNetworks = new[] { E131(1, 55685), ArtNet(2, 55686) } });
            Assert.NotNull(ReceiveUntil(newE131, p => E131Slots(p)[0] == 255));
            Assert.NotNull(ReceiveUntil(newArtNet, p => ArtNetSlots(p)[0] == 255));
            Assert.Null(Quiet(oldE131));
            Assert.Null(Quiet(oldArtNet));
        }
        finally
        {
            outputs.Dispose();
        }

        // After Dispose, nothing reaches the new ports either.
        Assert.Null(Quiet(newE131));
        Assert.Null(Quiet(newArtNet));
    }

    [Theory]
    [InlineData(999, 512, true)]
    [InlineData(1000, 1, false)]
    [InlineData(0, 1, false)]
    [InlineData(1, 0, false)]
    [InlineData(1, 513, false)]
    public void OnlyUniverses1To999AndAddresses1To512AreSent(int universe, int address, bool sent)
    {
        using var e131 = Receiver(55687);
        using var outputs = Start(E131(universe, 55687));
        SetLevel(outputs, universe, address, 100);
        // Cases expected to send nothing wait only 400 ms, since a lit packet never comes for
        // them.
        var lit = ReceiveUntil(e131, p => E131Slots(p).Any(b => b != 0), sent ? Deadline : TimeSpan.FromMilliseconds(400));
        Assert.Equal(sent, lit is not null);
        if (sent) Assert.Equal(255, E131Slots(lit!)[address - 1]);
    }

    [Theory]
    [InlineData(400, 102)]
    [InlineData(1500, 255)]
    public void FadeRisesLinearlyOverItsDuration(int elapsedMs, byte expected)
    {
        // A 0 to 100% fade over 1000 ms gives 40% of 255, which is 102, at 400 ms; at 1500 ms it
        // is past its end and holds 255. Address 7 is slot index 6.
        var state = new PixelBlockState(512);
        var start = DateTime.UtcNow;
        var slots = new byte[512];
        state.SetAddressState(7, ChannelEffectEnum.On, 0, 100, 1000, start);

        state.UpdateIntensitiesAndStates(start.AddMilliseconds(elapsedMs), false, false, slots, out _);

        Assert.Equal(expected, slots[6]);
    }

    [Fact]
    public async Task NetworkIsMarkedDownAfterFourFailedPings()
    {
        // Pinging 0.0.0.0 fails before anything is sent; its universe gets no writes, so no DMX goes there.
        using var e131 = Receiver(55688);
        using var outputs = Start(E131(1, 55688), E131(2, 55689, "0.0.0.0"));
        SetLevel(outputs, 1, 1, 100);
        Assert.NotNull(ReceiveUntil(e131, p => E131Slots(p)[0] == 255));
        var up = NetworkPreferences.Instance.GetDmxNetworkInfo(1)!;
        var down = NetworkPreferences.Instance.GetDmxNetworkInfo(2)!;

        // The first three failed pings leave the network running; the fourth marks it down, while
        // the network that answers stays up.
        for (var failures = 1; failures <= 3; failures++)
        {
            await outputs.UpdateNetworkStatusAsync();
            Assert.True(down.IsRunning);
        }

        await outputs.UpdateNetworkStatusAsync();
        Assert.False(down.IsRunning);
        Assert.True(up.IsRunning);
    }

    [Fact]
    public void UnlicensedActivationStartsNoDmxThread()
    {
        TestSetup.LoadSettings(new { dmxNetworks = new[] { E131(1, 55690) } });
        // ActivationStandIn without TestSetup.Licensed gives no DMX output at all, so OutputDMX
        // stays null.
        using var outputs = new Outputs(new Log(NullLogger.Instance), new ActivationStandIn());
        outputs.CreateOutputThreads();

        Assert.Null(outputs.OutputDMX);
    }
}
