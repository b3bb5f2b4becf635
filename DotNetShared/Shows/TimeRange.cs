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

    public DateTime StartTime { get => start ?? DateTime.MinValue; set => start = value; }
    public DateTime EndTime { get => end ?? DateTime.MaxValue; set => end = value; }
    public bool HasStart => start.HasValue;
    public bool HasEnd => end.HasValue;
}
