/*
 * Player states, with transitional Stopping and Pausing beside their settled counterparts.
 */
namespace ZenriVel.PlayerLib;

public enum PlaybackState
{
    Stopping,
    Stopped,
    Pausing,
    Paused,
    Playing
}
