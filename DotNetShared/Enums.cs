namespace ZenriVel.DotNetShared;

/// <summary>
/// What a channel does. Two naming sets are in use for the same four values: the pixel-block outputs
/// (DMX, enhanced networks) treat <see cref="Off"/> as a level given as a raw 0-255 value and the other
/// effects as levels in percent; the RALLEREX serial output treats <see cref="EffectOn"/> as a 0-255 level
/// and <see cref="EffectNormal"/> as a level in percent. Each pair below is one value, so a command gives
/// the same light whichever output it is routed to. The value is also the effect byte of the TCP protocol.
/// </summary>
public enum ChannelEffectEnum : byte
{
    Off = 0,
    On = 1,
    Shimmer = 2,
    Twinkle = 3,

    EffectOn = Off,
    EffectNormal = On,
    EffectShimmer = Shimmer,
    EffectTwinkle = Twinkle,
}

/// <summary>
/// The kind of device a channel is on. RALLEREX, Rallerex and StandardRALLEREX all name a channel on a
/// RALLEREX network (standard or enhanced, as the network preferences say).
/// </summary>
public enum RALLEREXDeviceType
{
    RALLEREX = 0,
    DMX = 1,

    Rallerex = RALLEREX,
    StandardRALLEREX = RALLEREX,
}

/// <summary>
/// Serial speed of a RALLEREX network; <see cref="NetworkPreferences.GetBaudRate"/> gives the baud rate.
/// </summary>
public enum RALLEREXNetworkSpeed
{
    Speed19200 = 0,
    Speed57600 = 1,
    Speed115200 = 2,
    Speed500K = 3,
}

public enum DmxTransport
{
    Serial = 0,
    E131 = 1,
    ArtNet = 2,
}

public enum DmxAdapterProtocol
{
    Open = 0,
    EnttecPro = 1,
    EnttecProLegacy = 2,
}
