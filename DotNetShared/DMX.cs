namespace ZenriVel.DotNetShared;

public static class DMX
{
    /// <summary>Slots (channels) in one DMX universe.</summary>
    public const int MAX_CHANNELS = 512;
}
