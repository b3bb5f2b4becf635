namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// One run of a show file: which file, why it runs and when, and the schedule entries it came from.
/// </summary>
public class MonitoredShowEvent(string filepath, ScheduleType scheduleType, TimeRange range, Guid[] scheduleEntryIds)
{
    public MonitoredShowEvent(ScheduledShowTimeEntry entry) : this(entry, [entry.ScheduleEntry.Id])
    {
    }

    public MonitoredShowEvent(ScheduledShowTimeEntry entry, Guid[] scheduleEntryIds)
        : this(entry.Show.Filepath, entry.ScheduleEntry.Type, new TimeRange(entry.ReferenceStart, entry.ReferenceEnd), scheduleEntryIds)
    {
    }

    public string Filepath { get; } = filepath;
    public string Name => Path.GetFileNameWithoutExtension(Filepath);
    public ScheduleType ScheduleType { get; } = scheduleType;
    public TimeRange Range { get; } = range;
    public IReadOnlyList<Guid> ScheduleEntryIds { get; } = scheduleEntryIds;
}
