#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ZenriVel.DotNetShared.Activation;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
    #region Event Classes
    public sealed class ShowEndedEventArgs : EventArgs
    {
        private readonly IShowPlayInfo _show;
        public ShowEndedEventArgs(IShowPlayInfo show) { _show = show; }
        public IShowPlayInfo Show => _show;
    }
    public sealed class ShowStartedEventArgs : EventArgs
    {
        private readonly IShowPlayInfo _show;
        public ShowStartedEventArgs(IShowPlayInfo show) { _show = show; }
        public IShowPlayInfo Show => _show;
    }
    #endregion

    #region Scheduler classes
    /// <summary>
    /// This class needs the common interface for the player, but is designed to be completely atomic
    /// and require no references or future calls into the player.  By providing a snapshot of all of
    /// the player information, this class should be able to definitively determine the current show,
    /// next show, and future shows.  This class also supports explicit request for the show based
    /// on a provided time.
    /// </summary>
    internal sealed class LegacyAtomicShedule
    {
        private readonly ILORActivation _rallerexActivation;
        private readonly bool _isScheduledEnabled;
        private readonly IMonitoredShowEvent? _currentOnDemandEvent;
        private readonly Schedule _weekSchedule;
        private readonly YearSchedule _yearSchedule;
        private readonly IList<ScheduleException> _scheduleExceptions;

        /// <summary>
        /// Stores the passed references as given, with no checks or copies made here.
        /// </summary>
        public LegacyAtomicShedule(ILORActivation rallerexActivation, bool isScheduledEnabled, IMonitoredShowEvent? currentOnDemandEvent, Schedule weekSchedule, YearSchedule yearSchedule, IList<ScheduleException> scheduleExceptions)
        {
            _rallerexActivation = rallerexActivation;
            _isScheduledEnabled = isScheduledEnabled;
            _weekSchedule = weekSchedule;
            _yearSchedule = yearSchedule;
            _currentOnDemandEvent = currentOnDemandEvent;
            _scheduleExceptions = scheduleExceptions;
        }

        /// <summary>
        /// Returns only an event covering dtTime. It never looks ahead.
        /// </summary>
        public IMonitoredShowEvent? EventFromTime(DateTime dtTime) { return EventFromTime(dtTime, false); }
        public IMonitoredShowEvent? DetermineNextEvent(DateTime dtReference, IMonitoredShowEvent? currentEvent, IMonitoredShowEvent? scheduledEvent)
        {
            // If there is no current event or it is shutting down, return the scheduled event
            if (currentEvent is null || currentEvent.ShuttingDown) { return scheduledEvent; }
            // While the current event runs, the next event is the one after it.
            return EventAfter(currentEvent, dtReference);
        }
        public IMonitoredShowEvent? EventAfter(IMonitoredShowEvent? precedingEvent, DateTime dtReference)
        {
            // If preceding event is null, retrieve next scheduled event.
            if (precedingEvent is null) { return EventFromTime(dtReference, true); }

            // Provide fail safe by always verifying the preceding event is within range.
            if (!precedingEvent.Range.Includes(dtReference, true, false)) { return EventFromTime(dtReference, true); }

            // Check for one-shot event
            if (precedingEvent.ScheduleType == MSEScheduleType.OneShot)
            {
                // A one-shot event with no end has no successor.
                if (!precedingEvent.Range.HasEnd) { return null; }
                return EventFromTime(precedingEvent.Range.EndTime, true);
            }

            // Get both events scheduled after reference time
            TimeRange postRange = new TimeRange { StartTime = dtReference };
            if (precedingEvent.Range.HasEnd) { postRange.EndTime = precedingEvent.Range.EndTime; } 
            else { postRange.ClearEnd(); }
            IMonitoredShowEvent? onDemandEvent = OnDemandEventForRange(postRange);
            // On-demand entries with a blank filename can never be chosen as the next event.
            if (onDemandEvent is not null && string.IsNullOrEmpty(onDemandEvent.Filename)) { onDemandEvent = null; } // Ignore an on-demand event with no filename

            // Determine the next week schedule event space
            IMonitoredShowEvent? weekScheduledEvent = null;
            // The weekly schedule is only checked after an Annual event. After a Scheduled event,
            // only on-demand can follow early.
            if (precedingEvent.ScheduleType == MSEScheduleType.Annual)
            {
                weekScheduledEvent = WeekScheduleEventForRange(postRange);
                if (weekScheduledEvent is not null && string.IsNullOrEmpty(weekScheduledEvent.Filename)) { weekScheduledEvent = null; } // ignore a week event with a blank filename
            }

            // We're only interested in events starting after reference time, so determine our next event!
            IMonitoredShowEvent? nextEvent;
            if (onDemandEvent is not null)
            {
                if (weekScheduledEvent is not null)
                {
                    // Ties go to on-demand. If both start at 20:00, the on-demand event wins. An
                    // on-demand event with no start wins outright.
                    if (!onDemandEvent.Range.HasStart) { nextEvent = onDemandEvent; } 
                    else if (!weekScheduledEvent.Range.HasStart) { nextEvent = onDemandEvent.Range.StartTime <= dtReference ? onDemandEvent : weekScheduledEvent; } 
                    else { nextEvent = onDemandEvent.Range.StartTime <= weekScheduledEvent.Range.StartTime ? onDemandEvent : weekScheduledEvent; }
                } else { nextEvent = onDemandEvent; }
            } else { nextEvent = weekScheduledEvent; }

            // If we have a next event, return it
            if (nextEvent is not null) { return nextEvent; }

            // If the preceding event has no ending time, only look further when it has no file
            if (!precedingEvent.Range.HasEnd)
            {
                // An open-ended show with a file never hands over, so null is returned. A blank
                // placeholder triggers a new lookup from the reference time.
                return (string.IsNullOrEmpty(precedingEvent.Filename)) ? EventFromTime(dtReference, true) : null;
            }

            // Get the next event that occurs after time
            return EventFromTime(precedingEvent.Range.EndTime, true);
        }

        private IMonitoredShowEvent? EventFromTime(DateTime dtTime, bool retrieveFuture)
        {
            IMonitoredShowEvent? onDemandEvent = OnDemandEventFromTime(dtTime);
            if (onDemandEvent is not null) { return onDemandEvent; }
            // On-demand is checked before the enabled flag, so it still plays while scheduling is
            // disabled.
            if (!_isScheduledEnabled) { return null; }
            // Determine the week scheduled event
            IMonitoredShowEvent? weekShowEvent = WeekScheduleEventFromTime(dtTime, retrieveFuture);
            // Determine the year scheduled event
            IMonitoredShowEvent? yearShowEvent = YearScheduleEventFromTime(dtTime, retrieveFuture);
            // If both events were specified, return either based on the current event, or the next timed event
            if (weekShowEvent is not null && yearShowEvent is not null)
            {
                // if one of them has a file but not the other, then return the one with the file
                if (!string.IsNullOrEmpty(weekShowEvent.Filename)) { return weekShowEvent; }
                if (!string.IsNullOrEmpty(yearShowEvent.Filename)) { return yearShowEvent; }
                // Return the one that ends sooner
                DateTime weekEnd = weekShowEvent.Range.HasEnd ? weekShowEvent.Range.EndTime : DateTime.MaxValue;
                DateTime yearEnd = yearShowEvent.Range.HasEnd ? yearShowEvent.Range.EndTime : DateTime.MaxValue;
                // The comparison is strict, so equal ends go to the year event. When both are
                // open-ended, both ends are MaxValue and the year event is returned.
                return (weekEnd < yearEnd) ? weekShowEvent : yearShowEvent;
            }
            // See if one of them is set, that's the one to return
            if (yearShowEvent is not null) { return yearShowEvent; }
            if (weekShowEvent is not null) { return weekShowEvent; }
            return null;
        }

        private IMonitoredShowEvent? WeekScheduleEventFromTime(DateTime eventTime, bool retrieveFuture)
        {
            // Looks up the date's Schedule in _yearSchedule. A null result means nothing is
            // scheduled for that date.
            Schedule? schedule = _yearSchedule.GetSchedule(new Date(eventTime));
            if (schedule is null) { return null; }
            WeekTime currentTime = new WeekTime(eventTime);
            ShowEvent? showEvent = schedule.GetNodeByTime(currentTime)?.Value;
            if (showEvent is null) { return null; }
            IMonitoredShowEvent monitoredEvent = MSEFromShowEvent(showEvent, MSEScheduleType.Scheduled, eventTime);
            // Keep the range as it was before exceptions. If an exception moves the event away
            // from eventTime, the search resumes from this original end, not the adjusted one.
            TimeRange eventRange = TimeRange.CopyFrom(monitoredEvent.Range);
            ApplyExceptionsToMSE(monitoredEvent);
            if (monitoredEvent.Range.Includes(eventTime, true, false)) { return monitoredEvent; }
            // Walks forward one slot at a time. It stops only at an event whose adjusted range
            // covers the time passed in, or when no schedule or show is found.
            if (retrieveFuture) { return WeekScheduleEventFromTime(eventRange.EndTime, retrieveFuture); }
            return null;
        }

        private IMonitoredShowEvent? YearScheduleEventFromTime(DateTime eventTime, bool retrieveFuture)
        {
            WeekTime currentTime = new WeekTime(eventTime);
            LinkedListNode<ShowEvent>? showNode = _weekSchedule.GetNodeByTime(currentTime);
            ShowEvent? showEvent = _weekSchedule.AmalgamatedShowEvent(showNode?.Value);
            if (showEvent is null) { return null; }
            IMonitoredShowEvent monitoredEvent = MSEFromShowEvent(showEvent, MSEScheduleType.Annual, eventTime);
            TimeRange eventRange = TimeRange.CopyFrom(monitoredEvent.Range);
            ApplyExceptionsToMSE(monitoredEvent);
            if (monitoredEvent.Range.Includes(eventTime, true, false)) { return monitoredEvent; }
            if (retrieveFuture) { return YearScheduleEventFromTime(eventRange.EndTime, retrieveFuture); }
            return null;
        }

        private IMonitoredShowEvent? OnDemandEventForRange(TimeRange? rangeTest)
        {
            if (!_rallerexActivation.SupportsShowOnDemand) { return null; }
            // A null range is replaced with a default TimeRange before the overlap test.
            rangeTest ??= new TimeRange();
            if (_currentOnDemandEvent is null) { return null; }
            // No exceptions are applied here. The stored range is used as it currently stands.
            return rangeTest.Overlaps(_currentOnDemandEvent.Range, true, false, true, false) ? _currentOnDemandEvent : null;
        }

        private IMonitoredShowEvent? OnDemandEventFromTime(DateTime eventTime)
        {
            if (!_rallerexActivation.SupportsShowOnDemand) { return null; }
            if (_currentOnDemandEvent is null) { return null; }
            // This overwrites the Range of the stored on-demand event itself, so the
            // exception-adjusted range stays in place for every later call on this instance,
            // including OnDemandEventForRange.
            ApplyExceptionsToMSE(_currentOnDemandEvent);
            return _currentOnDemandEvent.Range.Includes(eventTime, true, false) ? _currentOnDemandEvent : null;
        }

        private IMonitoredShowEvent? WeekScheduleEventForRange(TimeRange rangeTest)
        {
            ShowEvent? nextWeekEvent = _yearSchedule.FirstShowWithinRange(rangeTest, out DateTime occursAt);
            if (nextWeekEvent is null) { return null; }
            IMonitoredShowEvent monitoredEvent = MSEFromShowEvent(nextWeekEvent, MSEScheduleType.Scheduled, occursAt);
            TimeRange monitoredEventRange = TimeRange.CopyFrom(monitoredEvent.Range);
            ApplyExceptionsToMSE(monitoredEvent);
            // There is no forward retry. If an exception moves the event off occursAt, the result
            // is null.
            return monitoredEvent.Range.Includes(occursAt, true, false) ? monitoredEvent : null;
        }

        private void ApplyExceptionsToMSE(IMonitoredShowEvent monitoredEvent)
        {
            // Only the first exception with the same schedule type, the same file path (ignoring
            // case) and an overlapping range is used. Any others that match are ignored.
            ScheduleException? useException = _scheduleExceptions.Where(e => e.ScheduleType == monitoredEvent.ScheduleType && string.Equals(e.ShowFilepath, monitoredEvent.Filename, StringComparison.OrdinalIgnoreCase) && e.NewTimeRange.Overlaps(monitoredEvent.Range, true, false, true, false)).FirstOrDefault();
            if (useException != default(ScheduleException)) { monitoredEvent.Range = TimeRange.CopyFrom(useException.NewTimeRange); }
        }

        private static IMonitoredShowEvent MSEFromShowEvent(ShowEvent sourceShowEvent, MSEScheduleType scheduleType, DateTime occursAt)
        {
            // The range is built relative to occursAt, so the same ShowEvent gives different
            // ranges at different times.
            return new MonitoredShowEvent(sourceShowEvent.Filename) { ScheduleType = scheduleType, Range = sourceShowEvent.Range(occursAt) };
        }
    }
    #endregion
}
