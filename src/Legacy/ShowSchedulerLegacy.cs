using System;
using System.IO;
using System.Threading;
using System.Timers;
using System.ComponentModel;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Activation;
using ZenriVel.DotNetShared.Shows;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace ZenriVel.PlayerLib.Legacy
{
    [LicenseProvider(typeof(ipH1KWLWmCn6tpSJsw.pe0XvdwNDnqlff5bFa))]
    internal sealed class ShowSchedulerLegacy : IDisposable, IShowSchedulerLegacy
    {
        private readonly ILogger? _logger;
        private readonly Timer _processTimer;
        private readonly string _dayScheduleFile;
        private readonly string _yrScheduleFile;
        /// <summary>
        /// False until the first status report, which forces that report.
        /// </summary>
        private bool _eventReported;
        private IMonitoredShowEvent? _nextOnDemandShow;
        private readonly IRallerexMediaPlayer _mediaPlayer;
        private IShow? _nextShow;
        private bool _disposed;
        /// <summary>
        /// The last filename logged by the NextShow setter. It starts empty, so the first show is
        /// always logged.
        /// </summary>
        private string _currentShowFile;
        private bool _scheduleEnabled;
        private readonly object _processLock = new object();

        static ShowSchedulerLegacy()
        {
            // LicenseManager.Validate throws when the provider grants no license. Because this
            // runs in the static constructor, the first use of the type then fails with
            // TypeInitializationException.
            LicenseManager.Validate(typeof(ShowSchedulerLegacy));
        }

        public ShowSchedulerLegacy(IRallerexMediaPlayer mediaPlayer)
        {
            _logger = LogUtils.Instance.LogFactory?.CreateLogger<ShowSchedulerLegacy>();
            _currentShowFile = string.Empty;
            _mediaPlayer = mediaPlayer;

            var basePath = RALLEREXPath.Instance.GetDirectory(PathIds.SchedulesDir);
            if (!string.IsNullOrEmpty(basePath))
            {
                _dayScheduleFile = Path.Combine(basePath, "schedule.sch");
                _yrScheduleFile = Path.Combine(basePath, "yearSchedule.sch");
            }

            // Schedules are loaded before the timer starts, so the first tick already sees them.
            LoadSchedules();

            // Elapsed fires about once a second on a thread-pool thread. StatusUpdated can
            // therefore be raised from that thread.
            _processTimer = new Timer
            {
                AutoReset = true,
                Interval = 1000
            };
            _processTimer.Elapsed += ProcessTimerElapsed;
            _processTimer.Enabled = true;
        }

        public event EventHandler? StatusUpdated;
        public event EventHandler? NowPlayingUpdated;
        public IShowPlayer? Current { get; private set; }
        public IMonitoredShowEvent? CurrentEvent { get; private set; }
        public IMonitoredShowEvent? NextEvent { get; private set; }
        public IShow? NextShow
        {
            get => _nextShow;
            set
            {
                // A fresh Show is loaded from file on every tick, so identity means nothing here.
                // The running show is kept only when the new one is the same file and schedule
                // type, its range starts before the running range ends, and its contents match.
                if (Current != null && !Current.IsStopping && value != null
                    && value.Monitoring.Range.StartsBeforeOtherEnds(Current.Show.Monitoring.Range)
                    && value.Monitoring.Filename == Current.Show.Monitoring.Filename
                    && value.Monitoring.ScheduleType == Current.Show.Monitoring.ScheduleType)
                {
                    if (value.HasSameContents(Current.Show))
                    {
                        if (!Current.Show.Monitoring.Range.Equals(value.Monitoring.Range))
                        {
                            // The running show takes over the new range, for example a later end,
                            // without being restarted.
                            Current.Show.Monitoring.Range = TimeRange.CopyFrom(value.Monitoring.Range);
                            PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(unchecked(897892584 - 92194097) ^ 805696787), pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-662184160 ^ -662189820));
                        }

                        // Returns before the code below, so the running show is not stopped and
                        // NextShow is left as it was.
                        return;
                    }

                    // Same file and slot but different contents: falls through, which replaces the
                    // queued show and stops the running one gracefully.
                    PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(unchecked(-753105858 + -1684102112) ^ 1857758970), pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-608137315 ^ -608134673));
                }

                // Skips the work when there is nothing to clear or stop. Otherwise an idle tick
                // would log and call StopGracefully every second.
                if (_nextShow != null || value != null || Current != null)
                {
                    _nextShow = value;
                    var fileName = value == null ? pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(999564604 ^ 999569358) : value.Monitoring.Filename;

                    // Logs only when the filename changes, because this setter runs once per tick.
                    if (!_currentShowFile.Equals(fileName, StringComparison.Ordinal))
                    {
                        _logger?.LogInformation(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-344389601 ^ -344384739) + fileName);
                        _currentShowFile = fileName;
                    }

                    // Any other assignment ends the running show. Current stays set with
                    // IsStopping true until ShowEnded runs StopCurrentShow, and UpdateNextShow
                    // waits until then.
                    Current?.StopGracefully();
                }
            }
        }
        public YearSchedule? ScheduleCal { get; private set; }
        /// <summary>
        /// Starts false, so nothing from the weekly or yearly schedule plays until this is set. It
        /// is read on every tick.
        /// </summary>
        public bool ScheduleEnabled { get => _scheduleEnabled; set => _scheduleEnabled = value; }
        public Schedule? ScheduleWeekly { get; private set; }

        /// <summary>
        /// Dispose resources that are being used by the class
        /// </summary>
        public void Dispose()
        {
            try
            {
                //continuing to call should be considered a bug
                if (!_disposed)
                {
                    // Set before the timer stops, because a tick already queued still runs and
                    // checks this flag.
                    _disposed = true;
                    _processTimer.Stop();
                    _processTimer.Dispose();
                    // The scheduler owns the show player, so it is stopped and disposed with it.
                    StopCurrentShow();
                }

                //make sure handlers are detached
                StatusUpdated = null;
                NowPlayingUpdated = null;
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <inheritdoc />
        public void ShutdownGracefully()
        {
            PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-1395546296 ^ -1395545620), pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-988157294 ^ -988152788));
            // Clearing NextShow stops the running show gracefully. Disabling the schedule keeps
            // the weekly and yearly lookups from queuing another; on-demand lookups do not read
            // this flag.
            NextShow = null;
            ScheduleEnabled = false;

            ProcessRunning(false);
        }

        /// <inheritdoc />
        public void ShutdownImmediately()
        {
            PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(146987422 ^ 146986810), pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(1243163813 ^ 1243167325));
            NextShow = null;
            ScheduleEnabled = false;

            // Disposes the player at once instead of waiting for it to end.
            StopCurrentShow();
        }

        /// <summary>
        /// If the current show player is stopped, and the NextShow isn't null, then start it.
        /// </summary>
        private void ProcessForPlay()
        {
            // A timer tick and an on-demand request can both get here, so the check and the
            // start are made under one lock and only one player is created.
            lock (_processLock)
            {
                if ((Current != null) || (NextShow == null))
                {
                    return;
                }

                Current = new ShowPlayer(NextShow, _mediaPlayer);
                Current.ShowEnded += Current_Ended;
                // Cleared through the field, not the NextShow setter: with Current now set, the
                // setter would call StopGracefully on the show that was just started.
                _nextShow = null;
            }
        }

        /// <summary>
        /// Stops the current show player object without clearing the resource.
        /// </summary>
        private void StopCurrentShow()
        {
            if (Current != null)
            {
                var scheduleType = Current.Show.Monitoring.ScheduleType;
                string type;

                if (scheduleType == MSEScheduleType.ShowOnDemand)
                {
                    type = "OD";
                    // An on-demand request is dropped once its show stops, so it plays only once.
                    _nextOnDemandShow = null;
                } //if
                else
                {
                    type = "weekday.year";
                } //else

                // Detached before Dispose, so a ShowEnded raised later does not call back into
                // this method.
                Current.ShowEnded -= Current_Ended;
                _logger?.LogInformation("Stopping show from " + type + " schedule: " + Current.Show.Monitoring.Filename);
                Current.Dispose();
            } //if

            // Cleared even when nothing was playing, so the status check below sees no current
            // show.
            Current = null;
            ProcessRunning(false);
        } //StopCurrentShow

        /// <summary>
        /// Handle the Ended event of the Current show player object.
        /// </summary>
        private void Current_Ended(object? sender, EventArgs e)
        {
            StopCurrentShow();
        }

        /// <inheritdoc />
        /// <summary>Sets the Show on Demand time range, which becomes
        /// the NextOnDemand show.</summary>
        /// <param name="newOnDemanEvent"></param>
        public void SetOnDemandShow(IMonitoredShowEvent newOnDemanEvent)
        {
            // An empty filename is treated as a request to clear on-demand.
            if (string.IsNullOrEmpty(newOnDemanEvent.Filename))
            {
                ClearOnDemandShow();
                return;
            }

            // The caller's event object is changed here and kept as the pending request.
            newOnDemanEvent.ScheduleType = MSEScheduleType.ShowOnDemand;

            PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(unchecked(-2004244473 - 1857746350) ^ 432979197), pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(1024946024 >> 1 ^ 512467072) + newOnDemanEvent.Filename);
            _nextOnDemandShow = newOnDemanEvent;
            // Evaluates at once instead of waiting up to a second for the next tick.
            UpdateNextShow();
        }

        /// <summary>Clears the Show on Demand event, so there's no NextOnDemand show</summary>
        public void ClearOnDemandShow()
        {
            PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(2060766243 ^ 2060763783), pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(892225905 >> 1 ^ 446116666));
            _nextOnDemandShow = null;
            UpdateNextShow();
        }

        /// <summary>Fires the StatusUpdated event if status has indeed changed.</summary>
        private void ProcessRunning(bool forceStatusEvent)
        {
            var now = DateTime.Now;
            var newCurr = NextMSE(now);
            var curShow = Current?.Show;
            // While a show plays, its own event counts as current, even if the schedule now points
            // elsewhere.
            var currentEvent = curShow != null ? curShow.Monitoring : newCurr;
            
            var newNext = NextMSE(currentEvent, newCurr, now);

            var statusChanged = false;

            // _eventReported is false until the first report, so the first call always raises
            // StatusUpdated.
            if (forceStatusEvent || !_eventReported
                || CurrentEvent == null || !CurrentEvent.MemberwiseEquals(currentEvent))
            {
                statusChanged = true;
            }
            else if (NextEvent == null)
            {
                if (newNext != null)
                {
                    statusChanged = true;
                }
            }
            else if (newNext == null)
            {
                statusChanged = true;
            }
            else if (!NextEvent.MemberwiseEquals(newNext))
            {
                statusChanged = true;
            }

            if (statusChanged)
            {
                // Stored only on a change, so later calls compare against the last reported state.
                CurrentEvent = currentEvent;
                NextEvent = newNext;
                _eventReported = true;
                StatusUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Convert a show event to a monitored show event
        /// </summary>
        /// <param name="showEv">the show event to convert</param>
        /// <param name="scheduleType">the schedule type indicator</param>
        /// <param name="time">the time to use for the show event</param>
        /// <returns>the monitored show event created from the parameters</returns>
        private static IMonitoredShowEvent MonitoredEvent(ShowEvent? showEv, MSEScheduleType scheduleType, DateTime time)
        {
            // Null becomes an empty event, so callers see "nothing scheduled" as an empty
            // Filename.
            if (showEv == null)
            {
                return new MonitoredShowEvent();
            }
            
            return new MonitoredShowEvent(showEv.Filename)
            {
                ScheduleType = scheduleType,
                Range = showEv.Range(time)
            };
        }

        /// <summary>
        /// Given a time, return the show that should play from the YearSchedule
        /// </summary>
        /// <param name="time">the time to evaluate</param>
        /// <param name="yearSchedule">the year schedule to use</param>
        /// <returns>the monitored show event that should run at the time given</returns>
        private static IMonitoredShowEvent? MSEFromYearSchedule(DateTime time, YearSchedule? yearSchedule)
        {
            //no schedule, nothing to return
            if (yearSchedule == null)
            {
                return null;
            }

            // The date selects the day's schedule, and the week time selects the entry within it.
            var week = new WeekTime(time);
            var todaySchedule = yearSchedule.GetSchedule(new Date(time));

            //no schedule for this date, return
            if (todaySchedule == null)
            {
                return null;
            }

            //get the event at the time given from the schedule object
            var showEv = todaySchedule.GetNodeByTime(week)?.Value;

            //create a monitored event object from the showEv object and return
            return MonitoredEvent(showEv, MSEScheduleType.YearSchedule, time);
        }

        /// <summary>
        /// Fully evaluate what show (if any) should be played at the current
        /// time based on all of the information (on-demand, times,
        /// weekly schedule, calendar schedule, etc) and queue up the
        /// show that is next to be played.
        ///
        /// This is the method that executes on the timer and will ultimately
        /// pull the show from the schedule (if needed) queue it up, or just set
        /// to the next schedule defined show.
        /// </summary>
        private void UpdateNextShow()
        {
            //if the Current is null (can happen when the timer runs again
            //before ShowEnded event gets handled), or it's IsStopping, then
            //return all other conditions should be false at this point and 
            //this will have to wait for next timer cycle
            if (Current != null && Current.IsStopping)
            {
                return;
            }

            //guard with try/catch/finally to ensure always re-enable timer
            try
            {
                // Stops new ticks while this pass runs. The finally block turns them back on even
                // after an exception.
                _processTimer.Enabled = false;

                var thisMSE = NextMSE(DateTime.Now);

                //not going to keep track of NextSchedule since everything just gets
                //added to NextShow property; ShowPlayer will handle playing
                if (string.IsNullOrEmpty(thisMSE.Filename))
                {
                    // With nothing scheduled now, clearing NextShow gracefully stops whatever is
                    // playing.
                    NextShow = null;
                }
                else
                {
                    //we're now maintaining the queue of shows to run here
                    //we'll create show objects from file names and MSE objects
                    //assign the MSE to the Monitor property of the Show object
                    //and add it to the queue for next play
                    var step = pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-1458677956 ^ -1458682154);
                    
                    try
                    {
                        var show = Show.FromFile(thisMSE.Filename);
                        show.Monitoring = MonitoredShowEvent.CopyFrom(thisMSE);

                        step = pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-165252163 ^ -165256799);
                        NextShow = show;
                        step = pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(1005180274 ^ 1005175460);
                        ProcessForPlay();
                    }
                    catch (Exception ex)
                    {
                        PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-1302169820 ^ -1302169216), step + thisMSE.Filename, global::ZenriVel.DotNetShared.Log.Level.Error, ex);
                        // Clearing NextShow after a failed load also stops any running show
                        // gracefully through the setter.
                        NextShow = null;
                    }
                }

                //self-monitor until shut down; may generate StatusUpdated event
                ProcessRunning(false);
            }
            catch (Exception ex)
            {
                PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(~-123689609 ^ 123687980), pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(unchecked(-1274481614 - -776609753) ^ -497875385) + ex.Message, global::ZenriVel.DotNetShared.Log.Level.Error, ex);
            }
            finally
            {
                //always resume timer
                _processTimer.Enabled = true;
            }
        }

        private void ProcessTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            //this timer is destroyed before GC on shutdown, so elapsed event can fire after
            //the object was disposed; need to make sure not to go here then
            if (_disposed)
            {
                return;
            }

            UpdateNextShow();
            // Runs even when UpdateNextShow returned early because the show is stopping.
            Current?.UpdateCache();
        }

        /// <summary>
        /// Given a timestamp, identify the year schedule show event (if applicable) for that
        /// timestamp.
        /// </summary>
        /// <param name="timeStamp">the timestamp to use for the show event</param>
        /// <returns>the monitored show event identified with the parameters</returns>
        private IMonitoredShowEvent? NextMSEFromYearSchedule(DateTime timeStamp)
        {
            if (!_scheduleEnabled)
            {
                // An empty event, not null, so NextMSE(DateTime) falls through to the weekly
                // event, which is also empty when scheduling is off.
                return new MonitoredShowEvent();
            }

            return MSEFromYearSchedule(timeStamp, ScheduleCal);
        }

        /// <summary>
        /// All of the determination of what ShowEvent should be next, taking into
        /// account all of the "special" situations like yrSchedule, on-demand,
        /// set-time, etc. Some repeated logic associated with this object (much
        /// of which could be split out to a better method).
        /// </summary>
        /// <param name="currentEvent">the current show event (if any, null is valid)</param>
        /// <param name="scheduledEvent">the scheduled show event (if any, null is valid)</param>
        /// <param name="time">the time to use for the next show event</param>
        private IMonitoredShowEvent? NextMSE(IMonitoredShowEvent? currentEvent, IMonitoredShowEvent? scheduledEvent, DateTime time)
        {
            // With no show playing, or one shutting down, the next event is whatever the schedule
            // gives now.
            if (currentEvent == null)
            {
                return scheduledEvent;
            }

            if (currentEvent.ShuttingDown)
            {
                return scheduledEvent;
            }

            return NextMSE(scheduledEvent, time);
        }

        /// <summary>
        /// Another overload for identifying the next show event taking into account
        /// the special situations.
        /// </summary>
        /// <param name="currentEvent">the current show occurring</param>
        /// <param name="time">the time to use</param>
        /// <returns>the next show event details, or null</returns>
        private IMonitoredShowEvent? NextMSE(IMonitoredShowEvent? currentEvent, DateTime time)
        {
            if (currentEvent == null)
            {
                return NextMSE(time);
            }

            //if we're currently in the middle of the scheduled time that's happening
            //then we should manufacture a range from a min of the scheduled start to 
            //the current schedule show end, which would be the same range, but we need
            //to be sure we find other schedules that start earlier; or other schedules
            //that might start after the scheduled show booked is already over
            if (!currentEvent.Range.Includes(time, true, false))
            {
                // Outside the current event's range, the next event is simply whatever applies at
                // the given time.
                return NextMSE(time);
            }

            if (currentEvent.ScheduleType == MSEScheduleType.ShowOnDemand)
            {
                // An open-ended on-demand show has no end to look past, so no next event can be
                // named.
                if (!currentEvent.Range.HasEnd)
                {
                    return null;
                }

                return NextMSE(currentEvent.Range.EndTime);
            }

            // Window from now to the current show's end, open-ended if the show has none. Other
            // events starting inside this window may take over before the current show ends.
            var scheduledRange = new TimeRange
            {
                StartTime = time
            };

            if (currentEvent.Range.HasEnd)
            {
                scheduledRange.EndTime = currentEvent.Range.EndTime;
            }
            else
            {
                scheduledRange.ClearEnd();
            }

            var onDemand = MSEFromOnDemand(scheduledRange);

            if (onDemand != null && string.IsNullOrEmpty(onDemand.Filename))
            {
                onDemand = null;
            }

            IMonitoredShowEvent? intraDay = null;

            // Calendar shows can interrupt only a weekly-schedule show. A running yearly show is
            // not checked against the calendar again.
            if (currentEvent.ScheduleType == MSEScheduleType.WeekDaySchedule)
            {
                intraDay = CalScheduledShow(scheduledRange);

                if (intraDay != null && string.IsNullOrEmpty(intraDay.Filename))
                {
                    intraDay = null;
                }
            }

            IMonitoredShowEvent? nextEvent;

            // The earlier start wins, and a tie goes to on-demand. Example: a weekly show runs
            // 18:00–22:00 and it is now 19:30, so the window is 19:30–22:00. On-demand from 20:00
            // and a calendar show at 21:00 give on-demand as next.
            if (onDemand != null)
            {
                //onDemand times must be given
                if (intraDay != null)
                {
                    if (!onDemand.Range.HasStart)
                    {
                        //should never be the case
                        nextEvent = onDemand;
                    }
                    else if (!intraDay.Range.HasStart)
                    {
                        //should never be the case
                        nextEvent = (onDemand.Range.StartTime <= time) ? onDemand : intraDay;
                    }
                    else if (onDemand.Range.StartTime <= intraDay.Range.StartTime)
                    {
                        nextEvent = onDemand;
                    }
                    else
                    {
                        nextEvent = intraDay;
                    }
                }
                else
                {
                    nextEvent = onDemand;
                }
            }
            else
            {
                nextEvent = intraDay;
            }

            if (nextEvent != null)
            {
                return nextEvent;
            }

            if (!currentEvent.Range.HasEnd)
            {
                return null;
            }

            // Nothing interrupts the current show, so the next event is whatever applies at its
            // end.
            return NextMSE(currentEvent.Range.EndTime);
        }

        /// <summary>
        /// Get the next MSE based on the time given and taking all the other
        /// mechanisms for visiting into account.
        /// </summary>
        /// <param name="time">the timestamp to examine</param>
        /// <returns>the next event</returns>
        private IMonitoredShowEvent? NextMSE(DateTime time)
        {
            // Priority is on-demand, then yearly calendar, then weekly schedule. This never
            // returns null, because the weekly lookup always yields an event, empty when nothing
            // is scheduled. Callers therefore test Filename rather than null.
            var yearScheduledEvent = NextMSEFromYearSchedule(time);
            var weekScheduledEvent = WeekScheduledShow(time);
            var onDemand = OnDemandShow(time);

            if (onDemand != null && !string.IsNullOrEmpty(onDemand.Filename))
            {
                return onDemand;
            }

            if (yearScheduledEvent != null && !string.IsNullOrEmpty(yearScheduledEvent.Filename))
            {
                return yearScheduledEvent;
            }

            return weekScheduledEvent;
        }

        /// <summary>
        /// Given a time range; identify the best show event that matches the time range
        /// from the yearSchedule (if any).
        /// </summary>
        /// <param name="eventWindow">the time window to use</param>
        /// <returns>the calc scheduled show (if there is one)</returns>
        private IMonitoredShowEvent? CalScheduledShow(TimeRange? eventWindow)
        {
            if (ScheduleCal == null)
            {
                return null;
            }

            var showEvent = ScheduleCal.FirstShowWithinRange(eventWindow, out var showTime);

            if (showEvent == null)
            {
                return null;
            }

            // The range is built from the time the calendar reports for the show, not from the
            // window start.
            return MonitoredEvent(showEvent, MSEScheduleType.YearSchedule, showTime);
        }

        /// <summary>
        /// The actual loading process for schedules if loading one.
        /// </summary>
        private void LoadSchedules()
        {
            ScheduleWeekly = Schedule.Load(_dayScheduleFile);
            ScheduleCal = YearSchedule.Load(_yrScheduleFile);

            PlayerLog.Instance.Add(pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(-1273723939 ^ -1273721479), pRX2r9p7wQ0K4WPhEW.vIRtpD5vF7kQ7qvOEa.zLr1vgYN9(unchecked(897892584 - 92194097) ^ 805692335));
        }

        /// <summary>
        /// Given a time range, check the on-demand event for any show
        /// event that occurs at all during the time range.
        /// </summary>
        /// <param name="eventWindow">the time range to examine</param>
        /// <returns>a show event or null</returns>
        private IMonitoredShowEvent? MSEFromOnDemand(TimeRange? eventWindow)
        {
            // Without on-demand support in the activation, requests are stored but never returned.
            if (!RALLEREXActivation.Instance.SupportsShowOnDemand)
            {
                return null;
            }

            if (eventWindow == null)
            {
                eventWindow = new TimeRange();
            }

            if (_nextOnDemandShow == null)
            {
                return null;
            }

            //need these monitored events to be convertable to show objects
            //and vice versa
            if (eventWindow.Overlaps(_nextOnDemandShow.Range, true, false, true, false))
            {
                return _nextOnDemandShow;
            }

            return null;
        }

        /// <summary>
        /// Given a timestamp, identify any show event that might be defined as
        /// on-demand at that time.
        /// </summary>
        /// <param name="timeStamp">the timestamp to evaluate</param>
        /// <returns>a show event or null</returns>
        private IMonitoredShowEvent? OnDemandShow(DateTime timeStamp)
        {
            if (!RALLEREXActivation.Instance.SupportsShowOnDemand)
            {
                return null;
            }

            if (_nextOnDemandShow == null)
            {
                return null;
            }

            //need these monitored events to be convertable to show objects
            //and vice versa
            if (_nextOnDemandShow.Range.Includes(timeStamp, true, false))
            {
                return _nextOnDemandShow;
            }

            return null;
        }

        /// <summary>
        /// Given a timestamp, identify the weekly schedule show event (if applicable)
        /// for that timestamp.
        /// </summary>
        /// <param name="timeStamp">the timestamp to evaluate</param>
        /// <returns>the monitored show event from the weekly schedule</returns>
        private IMonitoredShowEvent WeekScheduledShow(DateTime timeStamp)
        {
            if (!ScheduleEnabled)
            {
                // With scheduling off, only an on-demand request can produce a show.
                return new MonitoredShowEvent();
            }

            var week = new WeekTime(timeStamp);
            var node = ScheduleWeekly?.GetNodeByTime(week);

            return MonitoredEvent(ScheduleWeekly?.AmalgamatedShowEvent(node?.Value), MSEScheduleType.WeekDaySchedule, timeStamp);
        }
    }
}
