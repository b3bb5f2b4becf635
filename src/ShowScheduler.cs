using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;
using System.IO;

namespace ZenriVel.PlayerLib
{
    public sealed class ShowScheduler: IShowScheduler
    {
        private readonly ILORActivation rallerexActivation;
        private readonly IScheduleRepository scheduleRepository;
        private readonly ILatLon geoLocation;
        private readonly IShowSchedulerEvents showSchedulerEvents;
        private readonly ILogger logger = Global.LogFactory.CreateLogger<ShowScheduler>();
        private readonly Func<DateTime> getDateTimeNow;

        private const string LogSource = "Scheduler";

        private readonly object schedulerLock = new object();
        private MonitoredShowEvent queuedOnDemandEvent;
        private readonly Dictionary<Guid, DateTime> lastStartTimes = new Dictionary<Guid, DateTime>();
        private bool isDisposed;

        /// <summary>
        /// Occurs when any schedule change occurs, such as an on demand show is set.
        /// The caller should then get the current state from the Scheduler by calling GetUpcomingShows.
        /// </summary>
        public event EventHandler<ScheduleChangedEventArgs> ScheduleChanged;

        public ShowScheduler(ILORActivation rallerexActivation, IPlayer sequencePlayer,
            IScheduleRepository scheduleRepository, ILatLon geoLocation)
            : this(rallerexActivation, sequencePlayer, scheduleRepository, geoLocation,
                new ShowSchedulerEvents(), () => DateTime.Now)
        {
        }

        // This is the internal constructor that supports unit testing.
        // It's wrapped by the public constructor above.
        internal ShowScheduler(ILORActivation rallerexActivation, IPlayer sequencePlayer,
            IScheduleRepository scheduleRepository, ILatLon geoLocation,
            IShowSchedulerEvents showSchedulerEvents, Func<DateTime> getDateTimeNow)
        {
            this.rallerexActivation = rallerexActivation;
            this.Player = sequencePlayer;
            this.scheduleRepository = scheduleRepository;
            this.showSchedulerEvents = showSchedulerEvents;
            this.getDateTimeNow = getDateTimeNow;
            this.geoLocation = geoLocation;

            // Subscribe to the timer and other events.
            this.showSchedulerEvents.CheckSchedule += CheckScheduleTimer_Elapsed;
            // Handlers stay attached until Dispose, which detaches the same set.
            this.Player.ShowEnded += SequencePlayer_ShowEnded;
            this.scheduleRepository.ShowsAdded += ScheduleRepository_ShowsAddedUpdatedRemoved;
            this.scheduleRepository.ShowsRemoved += ScheduleRepository_ShowsAddedUpdatedRemoved;
            this.scheduleRepository.ShowsUpdated += ScheduleRepository_ShowsAddedUpdatedRemoved;
        }

        public bool CanStart { get; set; } = true;

        /// <summary>
        /// Gets the player that this schedule is associated with. The scheduler
        /// calls methods on the player to request that it start or stop shows.
        /// </summary>
        public IPlayer Player { get; }

        /// <summary>
        /// Unsubscribes from events so this object can be garbage collected.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!isDisposed)
                {
                    // Set first so a CheckSchedule tick racing with disposal returns without
                    // checking.
                    isDisposed = true;

                    showSchedulerEvents.CheckSchedule -= CheckScheduleTimer_Elapsed;
                    Player.ShowEnded -= SequencePlayer_ShowEnded;
                    scheduleRepository.ShowsAdded -= ScheduleRepository_ShowsAddedUpdatedRemoved;
                    scheduleRepository.ShowsRemoved -= ScheduleRepository_ShowsAddedUpdatedRemoved;
                    scheduleRepository.ShowsUpdated -= ScheduleRepository_ShowsAddedUpdatedRemoved;

                    (Player as IDisposable)?.Dispose();
                }
                // Cleared even on a repeat call so no UI handler keeps this object alive.
                ScheduleChanged = null;
            }
            catch (Exception)
            {
                // We're probably already shutting down so ignore this.
            }
        }

        /// <summary>
        /// Gets whether or not the schedule is enabled.
        /// </summary>
        public bool IsScheduleEnabled { get; private set; }

        /// <summary>
        /// Gets a snapshot of upcoming shows in the specified time range.
        /// Only shows that exist on disk are included.
        /// </summary>
        public IEnumerable<MonitoredShowEvent> GetUpcomingShows(DateTime startDateTime, DateTime maxTime)
        {
            logger.LogDebug($"ShowScheduler.GetUpcomingShows: queuedOnDemandEvent={queuedOnDemandEvent?.Name ?? "<null>"}");

            AtomicSchedule schedule;
            lock (schedulerLock)
            {
                // The copy is taken under the lock so AtomicSchedule works on a snapshot that
                // SequencePlayer_ShowEnded cannot change while upcoming shows are computed outside
                // the lock.
                var lastStart = new Dictionary<Guid, DateTime>(lastStartTimes);
                schedule = new AtomicSchedule(true, queuedOnDemandEvent,
                    scheduleRepository.GetScheduledShows(), lastStart,
                    geoLocation.Latitude, geoLocation.Longitude);
            }
            // The file check runs lazily each time the result is enumerated, so a file deleted
            // after this call drops out on the next enumeration.
            return schedule.GetUpcomingShows(startDateTime, maxTime).Where(s => File.Exists(s.Filepath));
        }

        /// <summary>
        /// The Schedule will report that it's in the enabled state to the Player.
        /// The Schedule will have no effect on the show the Player is currently
        /// running. It will wait for the current show to end and start a new show.
        /// </summary>
        public void EnableSchedule()
        {
            // Enabling is passive: nothing starts here, and the next CheckSchedule tick offers a
            // show once the player is idle.
            if (!IsScheduleEnabled)
            {
                Player.PlayerLog.LogInfo(LogSource, "Enable schedule requested");
                this.IsScheduleEnabled = true;
            }
        }

        /// <summary>
        /// The Schedule will report to the Player that it's in the disabled state while
        /// calling StopShow on the Player to cause the current show to end ASAP.
        /// Show shut down behaves the same as StopShow (no crossfade).
        /// </summary>
        public void DisableSchedule()
        {
            if (IsScheduleEnabled)
            {
                this.IsScheduleEnabled = false;
                this.Player.PlayerLog.LogInfo(LogSource, "Immediate schedule shutdown requested");
                // The current show is stopped immediately rather than waiting for its end.
                this.Player.Stop(StopOption.ImmediateShutdown);
            }
        }

        /// <summary>Starts the specified show on demand.</summary>
        /// <param name="showFilepath">The path to the show file to start.</param>
        public void SetOnDemandShow(string showFilepath, DateTime? start, DateTime? end)
        {
            if (!rallerexActivation.SupportsShowOnDemand)
            {
                Player.PlayerLog.LogError(LogSource, "Attempt to set on demand show. Not supported by license.", null);
                return;
            }

            lock (schedulerLock)
            {
                var timeRange = new TimeRange(start, end);
                Player.PlayerLog.LogInfo(LogSource, "Request received to start show on demand: " + showFilepath + ", " + timeRange.TimingCaption);
                // A new request replaces any still queued one; only the latest on demand show is
                // kept.
                queuedOnDemandEvent = new MonitoredShowEvent(showFilepath, ScheduleType.OnDemand, timeRange, Array.Empty<Guid>());
            }
            RaiseScheduleChanged();
        }

        /// <summary>
        /// Stops the current show using the specified stop option.
        /// </summary>
        public void StopCurrentShow(StopOption stopOption)
        {
            Player.PlayerLog.LogInfo(LogSource, $"Request received to stop show: {stopOption}");
            // The end time is set to now before stopping, so a tick during shutdown sees the show
            // as past its end rather than running open ended.
            SetCurrentShowEndTime(getDateTimeNow());
            Player.Stop(stopOption);
        }

        /// <summary>Sets the end time for the current show.</summary>
        /// <param name="newTime">The new end time for the show, or null to have it end when it runs out of sequences.</param>
        public void SetCurrentShowEndTime(DateTime? newTime)
        {
            var activeShow = Player.ActiveShow;
            if (activeShow == null) { return; }

            lock (schedulerLock)
            {
                var monitoring = activeShow.Monitoring;
                if (newTime != null)
                {
                    // An unchanged end time is left alone and not logged.
                    if (!monitoring.Range.HasEnd || monitoring.Range.EndTime != newTime.Value)
                    {
                        var oldString = !monitoring.Range.HasEnd ? string.Empty : monitoring.Range.EndTime.ToShortTimeString();
                        var newString = newTime.Value.ToShortTimeString();

                        monitoring.Range.EndTime = newTime.Value;

                        // Times are compared at short time resolution, so moving the end by
                        // seconds within the same minute changes it silently.
                        if (oldString != newString)
                        { Player.PlayerLog.LogInfo(LogSource, $"The end time for '{monitoring.Name}' has been changed to {newString}."); }
                    }
                }
                else if (monitoring.Range.HasEnd)
                {
                    // Null means the show runs until it runs out of sequences.
                    monitoring.Range.ClearEnd();
                    Player.PlayerLog.LogInfo(LogSource, "The end time for '" + monitoring.Name + "' has been removed.");
                }
            }
        }

        /// <summary> This method expects to be called when the player's active show has
        /// ended and logs information to the log. It also saves the start time of
        /// the event so that when it comes around in the schedule again, we won't
        /// immediately start it again.</summary>
        private void SequencePlayer_ShowEnded(object sender, ShowEventArgs e)
        {
            // Save the event's start time so that the scheduler won't immediately start it again.
            if (e.Show.StartTime.HasValue)
            {
                var startTime = e.Show.StartTime.Value;
                // Every schedule entry behind the show is marked with the same start time, so none
                // of them restarts at once when it next comes round.
                lock (schedulerLock)
                {
                    foreach (var id in e.Show.Monitoring.ScheduleEntryIds)
                    {
                        logger.LogDebug("Setting {id} to {time} in lastStartTimes", id, startTime);
                        // Written under schedulerLock, as readers copy the dictionary under it.
                        lastStartTimes[id] = startTime;
                    }
                }
            }

            // Log the event.
            var eventType = e.Show.Monitoring.ScheduleType == ScheduleType.OnDemand ? "on demand" : "scheduled";
            var started = e.Show.StartTime.HasValue ? e.Show.StartTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : "<null>";
            logger.LogInformation("Scheduler: {eventDesc} show, started at {startTime}, has ended: {filepath}",
                eventType, started, e.Show.Monitoring.Filepath);
        }

        /// <summary>
        /// Fires the ScheduleChanged event so the UI can update to reflect
        /// the current Enabled state and active show, if any.
        /// </summary>
        private void RaiseScheduleChanged()
        {
            ScheduleChanged?.Invoke(this, new ScheduleChangedEventArgs
            {
                IsScheduleEnabled = IsScheduleEnabled,
                ActiveShow = Player.ActiveShow
            });
        }

        /// <summary>Handles the CheckSchedule event. Unless this scheduler has been disposed,
        /// it checks whether there is a show the player should start or stop.</summary>
        private void CheckScheduleTimer_Elapsed(object sender, EventArgs e)
        {
            if (isDisposed) { return; }
            CheckForNextEvent();
        }

        /// <summary>Called when one or more shows are added, updated, or removed while we're
        /// waiting for a show to play. Forces us to reload a list of upcoming shows for display.</summary>
        private void ScheduleRepository_ShowsAddedUpdatedRemoved(object sender, ScheduledShowChangeEventArgs e)
        {
            ScheduleChanged?.Invoke(this, new ScheduleChangedEventArgs
            {
                IsScheduleEnabled = IsScheduleEnabled,
                ActiveShow = Player.ActiveShow
            });
        }

        /// <summary>Checks the schedule to see if there's a new show we should start. If the Player
        /// is not playing a show, it sets that show as the Player's next show. If the Player is
        /// playing a show, it stops that show when it has reached its end time or when an on demand
        /// show is requested.</summary>
        private void CheckForNextEvent()
        {
            try
            {
                AtomicSchedule schedule;
                DateTime now;
                var activeShow = Player.ActiveShow;
                var nextShow = Player.NextShow;

                lock (schedulerLock)
                {
                    now = getDateTimeNow();
                    // A show is offered only while the schedule is enabled and CanStart is true;
                    // the on demand event is passed either way.
                    schedule = new AtomicSchedule(
                        IsScheduleEnabled && this.CanStart, queuedOnDemandEvent,
                        scheduleRepository.GetScheduledShows(),
                        new Dictionary<Guid, DateTime>(lastStartTimes),
                        geoLocation.Latitude, geoLocation.Longitude);
                }

                // EventFromTime runs outside the lock on the snapshot, so a show end or on demand
                // request arriving meanwhile is only seen on the next CheckSchedule tick.
                MonitoredShowEvent nextEvent = schedule.EventFromTime(now);

                if (activeShow != null)
                {
                    // 1. A show with an end time might have just reached its end time. In this
                    // case we need to tell the show to shut down.
                    if (activeShow.Monitoring.Range.HasEnd && now >= activeShow.Monitoring.Range.EndTime && !activeShow.IsShuttingDown)
                    {
                        logger.LogInformation("{method}: show reached its scheduled end time", nameof(CheckForNextEvent));
                        StopCurrentShow(activeShow.Show.StopOption);
                    }

                    // 2. If an on demand show was requested while a show was playing, shut down the show.
                    if (nextEvent != null && nextEvent.ScheduleType == ScheduleType.OnDemand && !activeShow.IsShuttingDown)
                    {
                        logger.LogInformation("{method}: One on demand show is being overridden with another one", nameof(CheckForNextEvent));
                        StopCurrentShow(activeShow.Show.StopOption);
                    }
                    // While a show plays, no next show is set here; the queued on demand event
                    // stays queued and is picked up on a tick after the active show has cleared.
                    return;
                }

                // We found nothing.
                if (nextEvent == null) { return; }

                // The event we found is already set as the next show so there's nothing more to do.
                if (nextEvent.Filepath.Equals(nextShow?.Filepath, StringComparison.OrdinalIgnoreCase)) { return; }

                // Reference equality: only the exact object queued by SetOnDemandShow is cleared,
                // so a newer request queued since the snapshot is kept (checked and cleared under
                // schedulerLock, which SetOnDemandShow takes).
                lock (schedulerLock)
                {
                    if (nextEvent == queuedOnDemandEvent)
                    {
                        logger.LogInformation("{method}: setting queuedOnDemandEvent to null", nameof(CheckForNextEvent));
                        // Clearing it means the on demand request is handed to the player once;
                        // later ticks fall back to the regular schedule.
                        queuedOnDemandEvent = null;
                    }
                }
                logger.LogInformation("{method}: setting next show to {show}", nameof(CheckForNextEvent), nextEvent.Filepath);

                this.Player.SetNextShow(nextEvent);

                RaiseScheduleChanged();
            }
            catch (Exception ex)
            {
                // Every failure in one check is logged and swallowed, so the timer keeps firing
                // and the next tick retries from scratch.
                this.Player.PlayerLog.LogError(LogSource, "NextAction_Timer Error: " + ex.Message, ex);
            }
        }
    }
}
