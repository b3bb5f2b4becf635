using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

/// <summary>
/// Internal player event interface for internal use, and implemented as a base class.
/// This is responsible for the OS tasks/timers that need to raise events in the player.
/// <para />
/// Threading:<br />
/// All public methods including events are expected to be called on the player thread.
/// </summary>
public interface IPlayerEvents
{
    void Enable();
    void Disable();

    /// <summary>
    /// Adds triggers to the list of ones being monitored
    /// </summary>
    /// <param name="triggers">Input which will contain the set of triggers to handle</param>
    void AddTriggers(IEnumerable<Trigger> triggers);

    /// <summary>
    /// Clears all currently monitored triggers.
    /// </summary>
    void ClearTriggers();

    /// <summary>
    /// Removes the set of triggers from the monitored list
    /// </summary>
    /// <param name="triggers">Input which will contain the set of triggers to remove</param>
    void RemoveTriggers(IEnumerable<Trigger> triggers);

    /// <summary>
    /// Raised for triggers that match the monitored set changed by Add, Remove and ClearTriggers.
    /// </summary>
    event EventHandler<Trigger> InputTrigger;

    /// <summary>
    /// Prepares lighting commands; SendLightingCommands then sends them, which separates building a
    /// frame from sending it.
    /// </summary>
    event EventHandler<EventArgs> BufferLightingCommands;

    event EventHandler SendLightingCommands;

    event EventHandler<IShellCommandInfo> RunShellCommand;

    /// <summary>
    /// Carries the status passed to RaiseSendTimecodeEvent.
    /// </summary>
    event EventHandler<TimecodeStatus> SendTimecode;

    /// <summary>
    /// The Raise methods let other components raise events on the player thread through this
    /// interface.
    /// </summary>
    void RaiseShellCommandEvent(object sender, IShellCommandInfo commandInfo);

    void RaiseTriggerEvent(Trigger trigger);

    void RaiseSendTimecodeEvent(TimecodeStatus queueStatus);
}
