/*
 * Immutable options for starting playback, with no pause mode by default.
 */
namespace ZenriVel.PlayerLib
{
    public record PlayStartOptions(PlayPauseMode PauseMode = PlayPauseMode.None)
    {
    }
}
