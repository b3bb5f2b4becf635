using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
    /// <summary>
    /// Internal scheduler interface for the DisplayService implementation
    /// <para />
    /// Threading:<br />
    /// All public methods including events are expected to be called on the main/UI thread.
    /// </summary>
    public interface IShowScheduler
    {
        event EventHandler<ScheduleChangedEventArgs> ScheduleChanged;
        bool IsScheduleEnabled { get; }

        IPlayer Player { get; }

        /// <summary>
        /// Settable, so the host can block or allow show starts independently of EnableSchedule.
        /// </summary>
        bool CanStart { get; set; }

        IEnumerable<MonitoredShowEvent> GetUpcomingShows(DateTime dateTime, DateTime maxTime);

        void EnableSchedule();

        void DisableSchedule();

        /// <summary>
        /// Null start or end times leave that bound open.
        /// </summary>
        void SetOnDemandShow(string showFilepath, DateTime? start, DateTime? end);

        void StopCurrentShow(StopOption stopOption);

        void SetCurrentShowEndTime(DateTime? time);
    }
}
