namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// How a show with a startup trigger begins: LowerCurtain starts paused until resumed, BlackOut holds
/// everything until the trigger, NoLeadIn plays only the background until the trigger.
/// </summary>
public enum ShowStartupType
{
    NotSpecified = 0,
    LowerCurtain,
    BlackOut,
    NoLeadIn,
}

/// <summary>
/// Where a playing show is: not started, starting (background and startup sequences), animation
/// (main, musical and interactive sequences), ending (shutdown sequences), or none once shut down.
/// </summary>
public enum ShowSection
{
    None = 0,
    NotStarted,
    Starting,
    Animation,
    Ending,
}

/// <summary>
/// Why a show runs: by its schedule, on demand, or as an override of the schedule.
/// </summary>
public enum ScheduleType
{
    Scheduled = 0,
    OnDemand,
    Override,
}
