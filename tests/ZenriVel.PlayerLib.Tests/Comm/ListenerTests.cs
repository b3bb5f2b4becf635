using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZenriVel.DotNetShared;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib.Tests.Comm;

/// <summary>
/// The control listener as the start runs it: settings with an E1.31 universe on 127.0.0.1, a standard and an
/// enhanced RALLEREX network on pseudo-terminals (the test plays the controllers), licensed outputs, the
/// listener, and a TCP client.
/// </summary>
public sealed class ListenerTests : IDisposable
{
    private readonly PseudoTerminal standard = new();
    private readonly PseudoTerminal enhanced = new();
    private readonly UdpClient universe = new(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 250 } };
    private readonly CancellationTokenSource stop = new();
    private readonly Outputs outputs;
    private readonly Listener listener;
    private readonly TcpClient client = new();

    public ListenerTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var listenerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        TestSetup.LoadSettings(new
        {
            commListenerPort = listenerPort,
            dmxNetworks = new[] { new { universe = 1, transport = "E131", ipAddress = "127.0.0.1", port = ((IPEndPoint)universe.Client.LocalEndPoint!).Port } },
            rallerexNetworks = new[]
            {
                new { network = 0, name = "Regular", port = standard.SlavePath, enhanced = false },
                new { network = 1, name = "Aux", port = enhanced.SlavePath, enhanced = true },
            },
        });
        outputs = new Outputs(new Log(NullLogger.Instance), TestSetup.Licensed());
        outputs.CreateOutputThreads();
        listener = new Listener(outputs, 10, stop.Token);
        client.Connect(IPAddress.Loopback, listenerPort);
        client.ReceiveTimeout = 3000;
    }

    public void Dispose()
    {
        client.Dispose();
        stop.Cancel();
        var deadline = DateTime.UtcNow.AddSeconds(2);
        while (listener.Active && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }
        outputs.Dispose();
        universe.Dispose();
        standard.Dispose();
        enhanced.Dispose();
        stop.Dispose();
    }

    [Fact]
    public async Task ClientRequestsReachTheOutputs()
    {
        Assert.Equal("1", Request(RALLEREXMessageTypes.IdentificationCommand, Encoding.ASCII.GetBytes("Show Controller")));
        Assert.Equal("1", Request(RALLEREXMessageTypes.AllOffOnDisconnectCommand));
        Assert.Equal("1", Request(RALLEREXMessageTypes.LightingCommand,
            [.. DmxChannel(1, 5, 200), .. DmxBlock(1, 10, 11, 22, 33)]));
        Assert.True(UniverseShows(p => p[5] == 200 && p[10] == 11 && p[11] == 22 && p[12] == 33), "DMX writes not sent");

        // A RALLEREX channel at 100% (unit 1, circuit 1) and an enhanced block (unit 1, circuits 1-3) reach
        // their controllers as the serial outputs build them, once the networks are open (heartbeats).
        Assert.True(standard.Arrives("00FF815600") && enhanced.Arrives("00FF815600"), "networks not open");
        Assert.Equal("1", Request(RALLEREXMessageTypes.LightingCommand, [.. RallerexChannel(0, 1, 1, 100), .. EnhancedBlock(1, 1, 1, 10, 20, 30)]));
        Assert.True(standard.Arrives("00010301800000"), "RALLEREX channel write not sent");
        Assert.True(enhanced.Arrives("00018E030B151F00"), "enhanced block not sent");

        // The client takes the serial port: the network shows it in use by the client's name until released.
        Assert.True(await InUseMessageBecomes("In use by Show Controller", take: true));
        Assert.True(await InUseMessageBecomes(null, take: false));

        client.Close();
        Assert.True(UniverseShows(p => p[5] == 0 && p[10] == 0 && p[12] == 0), "lights not off after disconnect");
    }

    [Theory]
    [InlineData(0x09, "", "0")]                 // unknown command
    [InlineData(0x04, "0101", "0")]             // physical lights: one byte, no more
    [InlineData(0x04, "00", "1")]
    [InlineData(0x05, "39", "0")]               // port control: port and release byte
    [InlineData(0x03, "0400", "0")]             // lighting: sub-command header cut short
    [InlineData(0x03, "020008000100", "0")]     // lighting: data runs past the payload
    [InlineData(0x03, "0100000006000000", "0")] // lighting: all off, then an unknown sub-command
    [InlineData(0x03, "04000c00000105000064640000000000", "1")] // RALLEREX channel
    [InlineData(0x03, "050007000001010001006400", "1")] // enhanced channel block, padded
    public void RepliesAndConnectionStaysOpen(byte command, string payloadHex, string reply)
    {
        Assert.Equal(reply, Request((RALLEREXMessageTypes)command, Convert.FromHexString(payloadHex)));
        Assert.Equal("1", Request(RALLEREXMessageTypes.IdentificationCommand, Encoding.ASCII.GetBytes("next")));
    }

    [Fact]
    public void LightingRangesPaddingAndBadLength()
    {
        // Block of three at 510 (padded to the next sub-command), then writes out of range, then an
        // unknown sub-command: the error comes after the good writes took effect.
        byte[] payload =
        [
            .. DmxBlock(1, 510, 7, 8, 9), .. DmxChannel(1, 1, 50),
            .. DmxBlock(1, 511, 1, 1, 1), .. DmxChannel(1, 513, 1), .. DmxChannel(0, 2, 1), .. DmxChannel(1, 0, 1),
            .. SubCommand((LightingSubCommandTypes)99, []),
        ];
        Assert.Equal("0", Request(RALLEREXMessageTypes.LightingCommand, payload));
        Assert.True(UniverseShows(p => p[1] == 50 && p[510] == 7 && p[511] == 8 && p[512] == 9), "good writes not sent");

        // A length that is not five digits closes the connection.
        var stream = client.GetStream();
        stream.Write([0x03, 0x7E, .. "00a12"u8]);
        Assert.Equal(0, stream.Read(new byte[7]));
    }

    /// <summary>
    /// Sends one request and returns the reply's first byte ('1' ACK, '0' error); checks the rest of the reply.
    /// </summary>
    private string Request(RALLEREXMessageTypes command, byte[]? payload = null)
    {
        payload ??= [];
        var stream = client.GetStream();
        stream.Write([(byte)command, 0x7E, .. Encoding.ASCII.GetBytes(payload.Length.ToString("D5")), .. payload]);
        var reply = new byte[7];
        stream.ReadExactly(reply);
        Assert.Equal([0x7E, .. "00000"u8], reply[1..]);
        return ((char)reply[0]).ToString();
    }

    private async Task<bool> InUseMessageBecomes(string? message, bool take)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            // Repeated, because the output thread creates the network after the outputs start.
            Assert.Equal("1", Request(RALLEREXMessageTypes.PortControlCommand, [(byte)standard.PortNumber, (byte)(take ? 0 : 1)]));
            await outputs.UpdateNetworkStatusAsync();
            if (NetworkPreferences.Instance.GetRallerexNetworkInfo(0)!.InUseMessage == message)
            {
                return true;
            }
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>
    /// Waits for an E1.31 packet of universe 1 whose slots (indexed by DMX address) match.
    /// </summary>
    private bool UniverseShows(Func<byte[], bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var endPoint = new IPEndPoint(IPAddress.Any, 0);
                var packet = universe.Receive(ref endPoint);
                if (packet.Length == 638 && match(packet[125..]))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
            }
        }
        return false;
    }

    private static byte[] RallerexChannel(byte network, byte unit, ushort circuit, byte level) =>
        SubCommand(LightingSubCommandTypes.IndividualChannelUpdate, [network, unit, .. BitConverter.GetBytes(circuit), (byte)ChannelEffectEnum.On, level, level, 0, 0, 0, 0, 0]);

    private static byte[] EnhancedBlock(byte network, byte unit, ushort firstCircuit, params byte[] levels) =>
        SubCommand(LightingSubCommandTypes.MultipleChannelUpdate, [network, unit, .. BitConverter.GetBytes(firstCircuit), .. BitConverter.GetBytes((ushort)levels.Length), .. levels]);

    private static byte[] DmxChannel(ushort universe, ushort address, byte level) =>
        SubCommand(LightingSubCommandTypes.IndividualDMXChannelUpdate, [.. BitConverter.GetBytes(universe), .. BitConverter.GetBytes(address), 0, level, level, 0, 0, 0, 0, 0]);

    private static byte[] DmxBlock(ushort universe, ushort start, params byte[] levels) =>
        SubCommand(LightingSubCommandTypes.DMXUniverseUpdate, [.. BitConverter.GetBytes(universe), .. BitConverter.GetBytes(start), .. BitConverter.GetBytes((ushort)levels.Length), .. levels]);

    private static byte[] SubCommand(LightingSubCommandTypes type, byte[] data) =>
        [.. BitConverter.GetBytes((ushort)type), .. BitConverter.GetBytes((ushort)data.Length), .. data, .. new byte[(4 - data.Length % 4) % 4]];
}
