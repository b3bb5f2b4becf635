using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenriVel.DotNetShared;

/// <summary>
/// The lighting networks and the control listener's port, loaded from the settings file (JSON):
/// <code>
/// { "commListenerPort": 49100,
///   "dmxNetworks": [ { "universe": 1, "transport": "E131", "ipAddress": "127.0.0.1", "port": 5568 },
///                    { "universe": 2, "transport": "ArtNet", "ipAddress": "127.0.0.1", "port": 6454, "adjustArtNetUniv": true },
///                    { "universe": 3, "transport": "Serial", "adapterProtocol": "EnttecPro", "adapter": "EN123456" } ],
///   "rallerexNetworks": [ { "network": 0, "name": "Regular", "port": "/dev/ttyUSB0", "speed": "Speed115200", "enhanced": false, "oldMCP": false } ] }
/// </code>
/// Other members of the file (location, timecode) are read by the start.
/// </summary>
public class NetworkPreferences
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private volatile Data data = new();

    public static NetworkPreferences Instance { get; } = new();

    public event EventHandler? Updated;

    public int CommListenerPort => data.CommListenerPort;

    public int MaxDefinedRallerexNetowrk => data.RallerexNetworks.Count == 0 ? -1 : data.RallerexNetworks.Max(n => n.Network);

    /// <summary>
    /// Replaces the networks with those of the settings file and raises <see cref="Updated"/>.
    /// Throws when the file is missing or is not valid settings.
    /// </summary>
    public void Load(string filepath)
    {
        var loaded = JsonSerializer.Deserialize<Data>(File.ReadAllText(filepath), JsonOptions)
                     ?? throw new JsonException("The settings file is empty");
        data = loaded;
        Updated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Which RALLEREX network numbers are enhanced (bit N for network N).
    /// </summary>
    public Flags32 EnhancedRallerexFlags => Flags32.FromBits(data.RallerexNetworks.Where(n => n.Enhanced).Select(n => n.Network));

    public bool IsEnhanced(int networkNumber) => GetRallerexNetworkInfo(networkNumber)?.Enhanced ?? false;

    public RallerexNetworkInfo? GetRallerexNetworkInfo(int networkNumber) => data.RallerexNetworks.FirstOrDefault(n => n.Network == networkNumber);

    public string GetRallerexNetName(int networkNumber) => GetRallerexNetworkInfo(networkNumber)?.Name ?? $"Network {networkNumber}";

    public DmxNetworkInfo? GetDmxNetworkInfo(int universe) => data.DmxNetworks.FirstOrDefault(n => n.Universe == universe);

    public IEnumerable<DmxNetworkInfo> GetDefinedDmxNetworks() => data.DmxNetworks.ToArray();

    public static int GetBaudRate(RALLEREXNetworkSpeed speedCode) => speedCode switch
    {
        RALLEREXNetworkSpeed.Speed19200 => 19200,
        RALLEREXNetworkSpeed.Speed57600 => 57600,
        RALLEREXNetworkSpeed.Speed115200 => 115200,
        RALLEREXNetworkSpeed.Speed500K => 500000,
        _ => throw new ArgumentOutOfRangeException(nameof(speedCode), speedCode, null)
    };

    public static string ToSpeedDesc(RALLEREXNetworkSpeed speedCode) => speedCode switch
    {
        RALLEREXNetworkSpeed.Speed19200 => "19.2K",
        RALLEREXNetworkSpeed.Speed57600 => "57.6K",
        RALLEREXNetworkSpeed.Speed115200 => "115.2K",
        RALLEREXNetworkSpeed.Speed500K => "500K",
        _ => speedCode.ToString()
    };

    private sealed class Data
    {
        public int CommListenerPort { get; init; }
        public List<DmxNetworkInfo> DmxNetworks { get; init; } = [];
        public List<RallerexNetworkInfo> RallerexNetworks { get; init; } = [];
    }
}

/// <summary>
/// One DMX universe: on a USB adapter (Serial, with its serial number) or on the network (E1.31, Art-Net).
/// </summary>
public class DmxNetworkInfo
{
    public int Universe { get; init; }
    public DmxTransport Transport { get; init; }
    public DmxAdapterProtocol AdapterProtocol { get; init; }
    public string? Adapter { get; init; }
    public string? IPAddress { get; init; }
    public int Port { get; init; }
    public bool AdjustArtNetUniv { get; init; }

    [JsonIgnore]
    public bool IsRunning { get; set; }
}

/// <summary>
/// One RALLEREX network on a serial port.
/// </summary>
public class RallerexNetworkInfo
{
    public int Network { get; init; }
    public string? Name { get; init; }
    public string? Port { get; init; }
    [JsonPropertyName("speed")]
    public RALLEREXNetworkSpeed SpeedCode { get; init; } = RALLEREXNetworkSpeed.Speed115200;
    public bool Enhanced { get; init; }
    public bool OldMCP { get; init; }

    [JsonIgnore]
    public ComPortId? PortId => Port is null ? null : new ComPortId(Port);
    [JsonIgnore]
    public bool IsRunning { get; set; }
    [JsonIgnore]
    public string? InUseMessage { get; set; }
}
