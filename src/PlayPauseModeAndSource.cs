/*
 * PlayPauseMode says whether a pause applies; PlaySource tags where a queued item came from and
 * defaults to Unspecified (0).
 */
namespace ZenriVel.PlayerLib;

public enum PlayPauseMode
{
    None = 0,
    Pause = 1,
}

public enum PlaySource
{
    Unspecified = 0,
    ShowBackground,
    ShowStartup,
    ShowAnimation,
    ShowMusical,
    ShowMusicalCleanup,
    ShowMusicalDelay,
    ShowInteractive,
    ShowShutdown,
    ShowOverride
}
