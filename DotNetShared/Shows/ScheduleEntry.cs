namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// When a show runs: on the days of the week in <see cref="Days"/> (every day when empty) from
/// <see cref="StartDate"/> to <see cref="EndDate"/> (open where missing), from <see cref="Start"/> to
/// <see cref="End"/>; an end at or before the start falls on the next day (past midnight).
/// </summary>
public sealed class ScheduleEntry
{
    /// <summary>
    /// Stable across reloads: the scheduler remembers by it which entries already played today.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public ScheduleType Type { get; init; } = ScheduleType.Scheduled;
    public DateOnly? StartDate { get; init; }
    public DateOnly? EndDate { get; init; }
    public DayOfWeek[] Days { get; init; } = [];
    public required ScheduleTime Start { get; init; }
    public required ScheduleTime End { get; init; }

    /// <summary>
    /// How many days the date range covers (unbounded without both dates): among overlapping entries
    /// the one with the shortest span wins.
    /// </summary>
    public TimeSpan DaySpan => StartDate is { } first && EndDate is { } last ? TimeSpan.FromDays(last.DayNumber - first.DayNumber + 1) : TimeSpan.MaxValue;

    /// <summary>
    /// The run that starts on <paramref name="date"/>, or null when the entry does not run that day
    /// (or its sun-relative time is unknown there: no location, or no sunrise or sunset that day).
    /// </summary>
    public TimeRange? RunsAt(DateOnly date, decimal? latitude, decimal? longitude)
    {
        if (date < StartDate || date > EndDate || (Days.Length > 0 && !Days.Contains(date.DayOfWeek)))
        {
            return null;
        }

        var start = Start.On(date, latitude, longitude);
        var end = End.On(date, latitude, longitude);
        if (end <= start)
        {
            end = End.On(date.AddDays(1), latitude, longitude);
        }

        return start is null || end is null ? null : new TimeRange(start.Value, end.Value);
    }
}

/// <summary>
/// What a schedule time counts from.
/// </summary>
public enum ScheduleTimeBase
{
    Clock = 0,
    Sunrise,
    Sunset,
}

/// <summary>
/// A start or end of a schedule entry: a time of day (<see cref="ScheduleTimeBase.Clock"/>), or an
/// offset, negative for before, from sunrise or sunset at the location.
/// </summary>
public sealed class ScheduleTime
{
    public ScheduleTimeBase From { get; init; }
    public TimeSpan Time { get; init; }

    /// <summary>
    /// In local time, as the scheduler's clock (a show's start time is read back as local time).
    /// </summary>
    internal DateTime? On(DateOnly date, decimal? latitude, decimal? longitude)
    {
        if (From == ScheduleTimeBase.Clock)
        {
            return date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local) + Time;
        }

        var sun = latitude is null || longitude is null ? null : SolarTimes.On(date, (double)latitude, (double)longitude);
        return sun is null ? null : (From == ScheduleTimeBase.Sunrise ? sun.Value.Sunrise : sun.Value.Sunset) + Time;
    }
}
