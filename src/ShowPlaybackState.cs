/*
 * Lifecycle stages of a show, in which most transitional states (Starting, Pausing, Stopping and
 * others) pair with a settled result.
 */
namespace ZenriVel.PlayerLib
{
    public enum ShowPlaybackState
    {
        Initializing,
        Initialized,
        Starting,
        Started,
        Running,
        Pausing,
        Paused,
        Interrupting,
        Interrupted,
        Stopping,
        Stopped,
        ShuttingDown,
        ShutDown
    }
}
