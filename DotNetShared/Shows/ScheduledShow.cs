namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// A show file with the schedule entries that say when it runs; an inactive show never runs.
/// </summary>
public sealed class ScheduledShow
{
    public string Filepath { get; init; } = string.Empty;
    public bool IsActive { get; init; } = true;
    public List<ScheduleEntry> ScheduleEntries { get; init; } = [];

    /// <summary>
    /// The runs of this show's entries that start on the date of <paramref name="referenceDate"/>, and
    /// those of the day before that are still on at <paramref name="referenceDate"/> (past midnight).
    /// </summary>
    public IEnumerable<ScheduledShowTimeEntry> ToScheduledShowTimes(DateTime referenceDate, decimal? latitude, decimal? longitude)
    {
        var date = DateOnly.FromDateTime(referenceDate);
        foreach (var entry in ScheduleEntries)
        {
            foreach (var day in new[] { date.AddDays(-1), date })
            {
                var range = entry.RunsAt(day, latitude, longitude);
                if (range != null && (day == date || range.EndTime > referenceDate))
                {
                    yield return new ScheduledShowTimeEntry(this, entry, range.StartTime, range.EndTime);
                }
            }
        }
    }
}

/// <summary>
/// One run of a scheduled show: the entry it comes from and its start and end times.
/// </summary>
public sealed class ScheduledShowTimeEntry(ScheduledShow show, ScheduleEntry scheduleEntry, DateTime referenceStart, DateTime referenceEnd)
{
    public ScheduledShow Show { get; } = show;
    public ScheduleEntry ScheduleEntry { get; } = scheduleEntry;
    public DateTime ReferenceStart { get; } = referenceStart;
    public DateTime ReferenceEnd { get; } = referenceEnd;
}
