using System.Diagnostics.CodeAnalysis;

namespace ZenriVel.PlayerLib;

/// <summary>
/// Internal scheduler event interface to work with the shows
/// <para />
/// Threading:<br />
/// All public methods including events are expected to be called on the main/UI thread.
/// </summary>
internal interface IShowSchedulerEvents
{
    void Enable();
    void Disable();

    /// <summary>
    /// Raised when the scheduler should re-check which show should be running; only between Enable
    /// and Disable.
    /// </summary>
    event EventHandler CheckSchedule;
}
