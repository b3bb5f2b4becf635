namespace ZenriVel.DotNetShared.OS.Interfaces;

/// <summary>
/// A timer finer than the system timers, for the player's send tick.
/// </summary>
public interface IHighResTimer
{
    event EventHandler Elapsed;
    void Start();
    void Stop();
}

/// <summary>
/// A playing item's request to run a shell command, named by its key.
/// </summary>
public interface IShellCommandInfo
{
    string? CommandKey { get; }
}

/// <summary>
/// The state of a media player or of a playing item.
/// </summary>
public enum RallerexMediaState
{
    Stopped = 0,
    Playing,
    Paused,
}
