namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// How playback winds down on a stop, pause or shutdown. The player, the show and the queue name the
/// at-once way three ways (<see cref="None"/>, <see cref="Immediate"/>, <see cref="ImmediateShutdown"/>);
/// they are one value. <see cref="Normal"/> lets what plays finish (and a show play its shutdown section).
/// </summary>
public enum StopOption
{
    None = 0,
    Normal = 1,

    Immediate = None,
    ImmediateShutdown = None,
}
