using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

/// <summary>
/// A copy of the schedule state which can be modified from any thread, for checking the schedule on the timer thread
/// without altering any actual state.
/// </summary>
/// <remarks>
/// Constructed from other collections.
/// </remarks>
/// <param name="isScheduledEnabled">Whether the schedule is currently enabled</param>
/// <param name="currentOnDemandEvent">The timing for the active on-demand show</param>
/// <param name="scheduledShows">All shows from the schedule</param>
/// <param name="lastStartTimes">All schedule entry IDs to the last time each schedule entry was checked</param>
/// <param name="latitude"></param>
/// <param name="longitude"></param>
internal sealed class AtomicSchedule(bool isScheduledEnabled, MonitoredShowEvent? currentOnDemandEvent, IList<ScheduledShow> scheduledShows,
    Dictionary<Guid, DateTime> lastStartTimes, decimal? latitude, decimal? longitude)
{
    private readonly MonitoredShowEvent? onDemandEvent = currentOnDemandEvent;
    private readonly bool isScheduleEnabled = isScheduledEnabled;
    private readonly IList<ScheduledShow> scheduledShows = scheduledShows;

    /// <summary>
    /// Checks that the next event passed in starts <em>after</em> the preceding event ends, and if not, determines which event actually starts first
    /// </summary>
    /// <param name="dateTime">Effective start datetime. Any portion of the passed in events that comes before this will be ignored</param>
    /// <param name="currentEvent">The currently-known scheduled shows on this thread only</param>
    /// <param name="scheduledEvent">The next potential show to play</param>
    public MonitoredShowEvent? DetermineNextEvent(DateTime dateTime, MonitoredShowEvent? currentEvent, MonitoredShowEvent? scheduledEvent)
    {
        // With no current event the scheduled candidate wins outright; otherwise the next event is
        // the one after the current event, so it cannot overlap.
        return currentEvent == null ? scheduledEvent : EventAfter(currentEvent, dateTime);
    }

    /// <summary>
    /// Note that the returned event might start at a different time than <paramref name="precedingEvent"/>.<see cref="TimeRange.EndTime"/> if another event (on-demand or scheduled) is scheduled to play just after <paramref name="precedingEvent"/> ends.
    /// </summary>
    /// <param name="precedingEvent">The event occurring before the one we're looking for, including an end time</param>
    /// <param name="dateTime">Effective start datetime. Any portion of the passed in events that comes before this will be ignored</param>
    public MonitoredShowEvent? EventAfter(MonitoredShowEvent? precedingEvent, DateTime dateTime)
    {
        if (precedingEvent == null || !precedingEvent.Range.Includes(dateTime, inclusiveStart: true))
        {
            // A preceding event that is missing or not running at dateTime says nothing about what
            // follows, so the search starts fresh from dateTime.
            return EventFromTimeOrNext(dateTime);
        }

        // An override owns its whole range: nothing is looked for before it ends, and an
        // open-ended override blocks everything after it.
        if (precedingEvent.ScheduleType == ScheduleType.Override)
        {
            return precedingEvent.Range.HasEnd ? EventFromTimeOrNext(precedingEvent.Range.EndTime) : null;
        }

        var range = precedingEvent.Range.HasEnd ? new TimeRange(dateTime, precedingEvent.Range.EndTime) : new TimeRange(dateTime);

        // A queued on-demand show that overlaps the rest of the preceding event takes priority
        // over waiting for that event to end.
        var queuedOnDemandEvent = FirstOnDemandEventWithinRange(range);

        if (queuedOnDemandEvent != null)
        {
            return queuedOnDemandEvent;
        }

        // An open-ended event with a file keeps playing indefinitely, so there is no next event;
        // without a file it yields to whatever is due at dateTime.
        if (!precedingEvent.Range.HasEnd)
        {
            if (!String.IsNullOrWhiteSpace(precedingEvent.Filepath))
            {
                return null;
            }

            return EventFromTimeOrNext(dateTime);
        }

        return EventFromTimeOrNext(precedingEvent.Range.EndTime);
    }

    /// <summary>
    /// For purposes of displaying on the schedule window. Run checks on-thread to verify this is correct.
    /// </summary>
    /// <param name="startDateTime"></param>
    /// <param name="maxStartDateTime"></param>
    /// <returns></returns>
    internal IEnumerable<MonitoredShowEvent> GetUpcomingShows(DateTime startDateTime, DateTime maxStartDateTime)
    {
        // Starts from whatever is already running at startDateTime, so a show in progress is not
        // listed itself, only what follows it.
        var prev = EventFromTime(startDateTime);
        var nextShowEvent = EventAfter(prev, startDateTime);

        while (nextShowEvent != null)
        {
            // Stops at the first event starting past maxStartDateTime; events are produced in
            // start order, so none later can qualify.
            if (nextShowEvent.Range.HasStart && nextShowEvent.Range.StartTime > maxStartDateTime)
            {
                nextShowEvent = null;
            }
            else
            {
                yield return nextShowEvent;

                // An event with no end is the last one listed, which also keeps this loop from
                // running forever.
                nextShowEvent = nextShowEvent.Range.HasEnd ? EventAfter(nextShowEvent, nextShowEvent.Range.EndTime) : null;
            }
        }
    }

    /// <summary>
    /// Returns the on-demand event if it overlaps the given range
    /// </summary>
    /// <param name="trRange"></param>
    private MonitoredShowEvent? FirstOnDemandEventWithinRange(TimeRange? trRange)
    {
        trRange ??= new TimeRange();

        if (onDemandEvent == null)
        {
            return null;
        }

        // Only the on-demand event's own range is tested, with inclusive starts and exclusive
        // ends, so a show ending exactly when the range starts does not count.
        return trRange.Overlaps(onDemandEvent.Range, true, false, true, false) ? onDemandEvent : null;
    }

    /// <summary>
    /// Does not remove any events
    /// </summary>
    private MonitoredShowEvent? GetOnDemandEventFromTime(DateTime dateTime)
    {
        if (onDemandEvent == null)
        {
            return null;
        }

        if (onDemandEvent.Range.Includes(dateTime, inclusiveStart: true))
        {
            return onDemandEvent;
        }

        return null;
    }

    public MonitoredShowEvent? EventFromTime(DateTime dateTime)
    {
        var onDemandEvent = GetOnDemandEventFromTime(dateTime);

        if (onDemandEvent != null)
        {
            return onDemandEvent;
        }

        if (!isScheduleEnabled)
        {
            return null;
        }

        //events are considered started if they were supposed to have started, and have not ended
        var scheduledEvent = GetScheduledEvent(dateTime, false);
        // The scheduled event must actually include dateTime; a null event or one not yet started
        // gives null.
        return scheduledEvent?.Range.Includes(dateTime, inclusiveStart: true) == true ? scheduledEvent : null;
    }

    /// <summary>
    /// Assumes an event has NOT started, and looks for any event occurring after TimeNow
    /// </summary>
    private MonitoredShowEvent? EventFromTimeOrNext(DateTime dateTime)
    {
        // With the schedule disabled only the on-demand show can be returned.
        var scheduledEvent = isScheduleEnabled ? GetScheduledEvent(dateTime, true) : null;

        //if no on-demand show is queued
        if (onDemandEvent == null)
        {
            return scheduledEvent;
        }

        //if it's started, return it
        if (onDemandEvent.Range.Includes(dateTime, inclusiveStart: true))
        {
            return onDemandEvent;
        }

        //didn't start yet... if the on-demand one starts later than the scheduled one, do the scheduled one
        if (scheduledEvent != null && onDemandEvent.Range.HasStart && onDemandEvent.Range.StartTime > scheduledEvent.Range.StartTime)
        {
            return scheduledEvent;
        }

        //if the on-demand one has an end and has expired, don't do it
        if (onDemandEvent.Range.HasEnd && onDemandEvent.Range.EndTime <= dateTime)
        {
            return scheduledEvent;
        }

        //otherwise do the on-demand one
        return onDemandEvent;
    }

    private MonitoredShowEvent? GetScheduledEvent(DateTime dateTime, bool getNext)
    {
        // Entries already started on the day their run starts are dropped so a show runs at most
        // once per day per entry (a run past midnight counts on its first day); ordering by start
        // makes Last() the latest started.
        var activeOrderedScheduleEntries = ShowsOnDate(dateTime).Where(s => !HasPlayedSince(s, s.ReferenceStart.Date)).OrderBy(s => s.ReferenceStart).ToList();

        var events = AtTime(activeOrderedScheduleEntries, dateTime).ToList();

        // When several entries overlap dateTime, the one with the shortest day span wins, and
        // every overlapping ID travels with the event.
        var spanningEvent = events.MinBy(x => x.ScheduleEntry.DaySpan); //shortest time span

        if (spanningEvent != null)
        {
            return new MonitoredShowEvent(spanningEvent, events.Select(s => s.ScheduleEntry.Id).ToArray());
        }

        if (events.Any())
        {
            return new MonitoredShowEvent(events.Last(), events.Select(s => s.ScheduleEntry.Id).ToArray());
        }

        if (!getNext)
        {
            return null;
        }

        var next = StartAfterTime(activeOrderedScheduleEntries, dateTime).FirstOrDefault();
        if (next != null)
        {
            return new MonitoredShowEvent(next);
        }

        //check up to a week ahead
        var maxCal = DateTime.MaxValue.Subtract(TimeSpan.FromDays(1));
        // Looks at most 7 days ahead and stops short of DateTime.MaxValue so AddDays cannot
        // overflow.
        for (var i = 0; dateTime < maxCal && i < 7; i++)
        {
            // Each later day is searched from midnight, so all of that day's entries count.
            dateTime = dateTime.AddDays(1).Date;
            next = ShowsOnOrAfterDate(dateTime).MinBy(s => s.ReferenceStart);
            if (next != null)
            {
                return new MonitoredShowEvent(next);
            }
        }

        return null;
    }

    private bool HasPlayedSince(ScheduledShowTimeEntry entry, DateTime dateTime)
    {
        if (!lastStartTimes.TryGetValue(entry.ScheduleEntry.Id, out var lastStart))
        {
            return false;
        }

        // An entry never recorded in lastStartTimes counts as not played.
        return lastStart >= dateTime;
    }

    private IEnumerable<ScheduledShowTimeEntry> ShowsOnOrAfterDate(DateTime reference)
    {
        var refDate = DateOnly.FromDateTime(reference);

        foreach (var show in scheduledShows)
        {
            if (!show.IsActive)
            {
                continue;
            }

            foreach (var entry in show.ScheduleEntries)
            {
                var range = entry.RunsAt(refDate, latitude, longitude);
                // Entries that do not run on this date, or have already ended by the reference
                // time, are skipped.
                if (range == null || range.EndTime <= reference)
                {
                    continue;
                }

                yield return new ScheduledShowTimeEntry(show, entry, range.StartTime, range.EndTime);
            }
        }
    }

    private IEnumerable<ScheduledShowTimeEntry> ShowsOnDate(DateTime referenceDate)
    {
        foreach (var show in scheduledShows)
        {
            if (!show.IsActive)
            {
                continue;
            }

            foreach (var entry in show.ToScheduledShowTimes(referenceDate, latitude, longitude))
            {
                yield return entry;
            }
        }
    }

    private static IEnumerable<ScheduledShowTimeEntry> AtTime(IEnumerable<ScheduledShowTimeEntry> showEntries, DateTime reference)
    {
        foreach (var entry in showEntries)
        {
            // Start is inclusive and end exclusive, so a show ending exactly at reference is not
            // active.
            if (entry.ReferenceStart <= reference && reference < entry.ReferenceEnd)
            {
                yield return entry;
            }
        }
    }

    private static IEnumerable<ScheduledShowTimeEntry> StartAfterTime(IEnumerable<ScheduledShowTimeEntry> showEntries, DateTime reference)
    {
        foreach (var entry in showEntries)
        {
            // Strictly after: a show starting exactly at reference is picked up by AtTime instead.
            if (entry.ReferenceStart > reference)
            {
                yield return entry;
            }
        }
    }
}
