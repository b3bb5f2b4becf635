namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// A span of time whose start and end are each optional (open-ended when missing).
/// </summary>
public class TimeRange
{
    private DateTime? start;
    private DateTime? end;

    public TimeRange()
    {
    }

    public TimeRange(DateTime startTime) => start = startTime;

    public TimeRange(DateTime? startTime, DateTime? endTime)
    {
        start = startTime;
        end = endTime;
    }

    public DateTime StartTime => start ?? DateTime.MinValue;
    public DateTime EndTime { get => end ?? DateTime.MaxValue; set => end = value; }
    public bool HasStart => start.HasValue;
    public bool HasEnd => end.HasValue;

    /// <summary>
    /// The times for logs: both ends, the one given, or none.
    /// </summary>
    public string TimingCaption => (HasStart, HasEnd) switch
    {
        (true, true) => $"{StartTime:g} - {EndTime:g}",
        (true, false) => $"from {StartTime:g}",
        (false, true) => $"until {EndTime:g}",
        _ => "no start or end time",
    };

    public void ClearEnd() => end = null;

    public bool Includes(DateTime time, bool inclusiveStart = true, bool inclusiveEnd = false) =>
        (start is null || time > start || (inclusiveStart && time == start)) && (end is null || time < end || (inclusiveEnd && time == end));

    /// <summary>
    /// True when the two ranges share a moment; each flag says whether that bound belongs to its range.
    /// </summary>
    public bool Overlaps(TimeRange other, bool inclusiveStart, bool inclusiveEnd, bool otherInclusiveStart, bool otherInclusiveEnd) =>
        StartsBefore(start, other.end, inclusiveStart && otherInclusiveEnd) && StartsBefore(other.start, end, otherInclusiveStart && inclusiveEnd);

    private static bool StartsBefore(DateTime? from, DateTime? until, bool touching) => from is null || until is null || from < until || (touching && from == until);
}
