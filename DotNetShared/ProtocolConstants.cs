namespace ZenriVel.DotNetShared;

public static class ProtocolConstants
{
    /// <summary>
    /// Milliseconds between two frames of a DMX file: 25 frames a second, the pace at which a USB DMX
    /// adapter takes frames.
    /// </summary>
    public const int DMXNATIVE_INTERVAL_MS = 40;
}
