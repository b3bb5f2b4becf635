/*
 * Holds whether the schedule is enabled and the active show, if any.
 */
namespace ZenriVel.PlayerLib;

public sealed class ScheduleChangedEventArgs
{
    public bool IsScheduleEnabled { get; set; }
    public IPlayerShow? ActiveShow { get; set; }
}
