using System.Net;

namespace ZenriVel.DotNetShared;

/// <summary>
/// What a control client and the listener agree on: the address the listener binds and the message
/// constants of the TCP control protocol.
/// A request is a 7-byte header (message type, one byte that is echoed back, five ASCII digits of payload
/// length) and its payload; the reply is the header with '1' (ACK) or '0' (error) first and length "00000".
/// </summary>
public static class CommClient
{
    /// <summary>
    /// The listener serves programs on this machine only.
    /// </summary>
    public static IPAddress CommListenerIpAddress => IPAddress.Loopback;
}

/// <summary>
/// The first header byte of a request.
/// </summary>
public enum RALLEREXMessageTypes : byte
{
    /// <summary>Payload: the client's name in ASCII (empty clears it).</summary>
    IdentificationCommand = 0x01,
    /// <summary>No payload: all lights go off when this client disconnects.</summary>
    AllOffOnDisconnectCommand = 0x02,
    /// <summary>Payload: lighting sub-commands, see <see cref="LightingSubCommand"/>.</summary>
    LightingCommand = 0x03,
    /// <summary>Payload: one byte, non-zero to drive the physical lights.</summary>
    PhysicalLightsControlCommand = 0x04,
    /// <summary>Payload: port number, then zero when the client takes the port (it shows as in use by the client)
    /// or non-zero when the client releases it back to the player.</summary>
    PortControlCommand = 0x05,
}

/// <summary>
/// Sub-command type of a lighting request.
/// </summary>
public enum LightingSubCommandTypes : ushort
{
    AllOff = 1,
    /// <summary>Universe (u16), address (u16), effect, start, end, pad, duration ms (u32).</summary>
    IndividualDMXChannelUpdate = 2,
    /// <summary>Universe (u16), first address (u16), count (u16), then one raw 0-255 value per address.</summary>
    DMXUniverseUpdate = 3,
    /// <summary>Network, unit, circuit (u16), effect, start, end, pad, duration ms (u32).</summary>
    IndividualChannelUpdate = 4,
    /// <summary>Network, unit, first circuit (u16), count (u16), then one value per circuit (enhanced networks).</summary>
    MultipleChannelUpdate = 5,
}

/// <summary>
/// A lighting request holds sub-commands, each a header of type (u16) and data length (u16), little-endian,
/// then its data padded to a multiple of four bytes.
/// </summary>
public class LightingSubCommand
{
    public const int HeaderLength = 4;

    public class LightingDmxChannelInfo
    {
        /// <summary>
        /// Bytes of an individual DMX channel update's data.
        /// </summary>
        public const int HeaderLength = 12;
    }
}
