namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// Where the scheduled shows are kept; its events tell when shows are added, removed or changed.
/// </summary>
public interface IScheduleRepository
{
    event EventHandler<ScheduledShowChangeEventArgs> ShowsAdded;
    event EventHandler<ScheduledShowChangeEventArgs> ShowsRemoved;
    event EventHandler<ScheduledShowChangeEventArgs> ShowsUpdated;

    IList<ScheduledShow> GetScheduledShows();
}

public class ScheduledShowChangeEventArgs : EventArgs
{
}
