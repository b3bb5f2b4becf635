using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

/// <summary>
/// Internal player show interface for user commands, and implemented as a base class.
/// <para />
/// Threading:<br />
/// All public methods including events are expected to be called on the main/UI thread.
/// Playback threads are created internally.
/// </summary>
public interface IPlayerShow
{
    Guid PlaybackId { get; }

    IShow? Show { get; }
    
    /// <summary>
    /// The scheduled event that this show is running for.
    /// </summary>
    MonitoredShowEvent Monitoring { get;  }

    string Filepath { get; }

    string Name { get; }

    DateTime? StartTime { get; }

    DateTime? EndTime { get; }

    string ErrorText { get; }
    
    string WarningText { get; }

    bool HasError { get; }

    bool IsInitialized { get; }

    /// <summary>
    /// A double, unlike the int percentage that IPlayerItem reports.
    /// </summary>
    double InitializePercentComplete { get; }

    bool IsStartingUp { get; }

    bool HasStarted { get; }

    bool IsWaitingForStartTrigger { get; }
    
    bool IsPaused { get; }

    bool IsInterrupted { get; }

    bool IsStopped { get; }
    
    bool IsShuttingDown { get; }

    bool HasEnded { get; }

    bool HasVideoMedia { get; }

    /// <summary>
    /// Only the musical sequences, not the background, startup or other items.
    /// </summary>
    IEnumerable<PlayerItem> MusicalSequences { get; }
}
