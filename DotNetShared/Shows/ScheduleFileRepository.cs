using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// The schedule kept in a file (the start uses the data folder's schedule.json). Each
/// <see cref="GetScheduledShows"/> checks the file's write time and reads it again when it changed;
/// a missing file is an empty schedule, an unreadable one is logged and the shows read before stay.
/// </summary>
public sealed class ScheduleFileRepository(string filepath) : IScheduleRepository
{
    public const string DefaultFilename = "schedule.json";

    private readonly object gate = new();
    private readonly ILogger logger = Global.LogFactory.CreateLogger<ScheduleFileRepository>();
    private DateTime readWriteTime;
    private List<ScheduledShow> shows = [];

    public event EventHandler<ScheduledShowChangeEventArgs>? ShowsAdded;
    public event EventHandler<ScheduledShowChangeEventArgs>? ShowsRemoved;
    public event EventHandler<ScheduledShowChangeEventArgs>? ShowsUpdated;

    /// <summary>
    /// The file is JSON, a list of shows (enums by name, dates yyyy-MM-dd, times [-]hh:mm:ss):
    /// <code>
    /// [ { "filepath": "/data/shows/evening.zvlshow", "isActive": true,
    ///     "scheduleEntries": [ { "id": "0b7f6a4e-2f0c-4a51-9d3e-6c1f0e8b9a21", "type": "Scheduled" | "Override",
    ///         "startDate": "2026-12-01", "endDate": "2026-12-31", "days": [ "Friday", "Saturday" ],
    ///         "start": { "from": "Clock", "time": "18:00:00" },
    ///         "end": { "from": "Clock" | "Sunrise" | "Sunset", "time": "-00:30:00" } } ] } ]
    /// </code>
    /// Every member but the entries' start and end is optional (no dates: always; no days: every day);
    /// give each entry a fixed id. Show paths are used as written.
    /// </summary>
    public IList<ScheduledShow> GetScheduledShows()
    {
        List<ScheduledShow> before, after;
        lock (gate)
        {
            var writeTime = File.Exists(filepath) ? File.GetLastWriteTimeUtc(filepath) : default;
            if (writeTime == readWriteTime)
            {
                return shows;
            }

            readWriteTime = writeTime;
            before = shows;
            try
            {
                shows = writeTime == default ? [] : JsonSerializer.Deserialize<List<ScheduledShow>>(File.ReadAllText(filepath), NetworkPreferences.JsonOptions) ?? [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                logger.LogError("Cannot read the schedule file {path}: {message}", filepath, ex.Message);
            }
            after = shows;
        }

        Raise(ShowsAdded, after.Any(s => !before.Exists(b => b.Filepath == s.Filepath)));
        Raise(ShowsRemoved, before.Any(b => !after.Exists(s => s.Filepath == b.Filepath)));
        Raise(ShowsUpdated, after.Any(s => before.Exists(b => b.Filepath == s.Filepath)));
        return after;
    }

    private void Raise(EventHandler<ScheduledShowChangeEventArgs>? handler, bool changed)
    {
        if (changed)
        {
            handler?.Invoke(this, new ScheduledShowChangeEventArgs());
        }
    }
}
