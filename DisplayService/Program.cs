// The start of the display service: loads the data folder's settings, runs the outputs, the control
// listener, the player, the timecode leader and the show scheduler until Ctrl+C, then stops them in
// reverse order.
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DisplayService;
using Stubs.Activation;
using Stubs.MediaPlayer;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.DotNetShared.Threading;
using ZenriVel.PlayerLib;
using ZenriVel.PlayerLib.Comm;
using ZenriVel.PlayerLib.Timecode;

// Top-level start code: the single argument is the data folder, which holds both settings.json and
// the schedule file. Exit codes are 2 for wrong usage, 1 for an unreadable settings file and 0
// after a stop. Global logging and the data folder are set before any service is built. Outputs
// are made first because the listener, player events, player and timecode leader are all handed
// them, and the scheduler drives the player. The one Ctrl+C token ends both the listener and the
// wait below.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: DisplayService <data folder>");
    return 2;
}

const string SettingsFilename = "settings.json";
var settingsPath = Path.Combine(args[0], SettingsFilename);

using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options =>
{
    options.SingleLine = true;
    options.TimestampFormat = "HH:mm:ss.fff ";
}));
Global.LogFactory = loggerFactory;
Global.RALLEREXPath.DataFolder = args[0];
var logger = loggerFactory.CreateLogger("DisplayService");

ILatLon location;
TimecodeSettings? timecode;
try
{
    NetworkPreferences.Instance.Load(settingsPath);
    // The display's place, for schedule times relative to sunrise and sunset:
    // "location": { "latitude": 51.5074, "longitude": -0.1278 } (decimal degrees, north and east positive).
    var settings = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(settingsPath), NetworkPreferences.JsonOptions);
    // A missing "location", or one that is JSON null, gives a LatLon with both coordinates null
    // rather than a null reference.
    location = (settings.TryGetProperty("location", out var place) ? place.Deserialize<LatLon>(NetworkPreferences.JsonOptions) : null) ?? new LatLon(null, null);
    // The timecode leader: "timecode": { ... } (the properties of TimecodeSettings).
    timecode = settings.TryGetProperty("timecode", out var part) ? part.Deserialize<TimecodeSettings>(NetworkPreferences.JsonOptions) : null;
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
{
    Console.Error.WriteLine($"Cannot read the settings file {settingsPath}: {ex.Message}");
    return 1;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the key press keeps the process alive, so the stop sequence below still runs.
    e.Cancel = true;
    stop.Cancel();
};

var activation = new ActivationStandIn();
var commLog = new Log(loggerFactory.CreateLogger("Comm"));
var outputs = new Outputs(commLog, activation);
outputs.CreateOutputThreads();

var listenerEnded = new TaskCompletionSource();
var listener = new Listener(outputs, 10, stop.Token);
// TrySetResult lets the event fire more than once without throwing.
listener.ConnectionEnded += (_, _) => listenerEnded.TrySetResult();

var playerLog = new PlayerLog();
PlayerItem.PlayerLog = playerLog;
var playbackFiles = new PlaybackFileService(playerLog, activation);
var sendTimer = new HighResTimer(TimeSpan.FromMilliseconds(25));
var playerEvents = new PlayerEvents(outputs.OutputRALLEREX, sendTimer);
var mediaPlayer = new MediaPlayerStandIn();
var player = new Player(playerLog, activation, playerEvents, mediaPlayer, playbackFiles,
    new BackgroundTaskLog(loggerFactory.CreateLogger("BackgroundTasks")), outputs);
player.Enable();
var timecodeLeader = TimecodeLeader.Start(timecode, outputs, playerEvents, loggerFactory);

var schedule = new ScheduleFileRepository(Path.Combine(args[0], ScheduleFileRepository.DefaultFilename));
var scheduler = new ShowScheduler(activation, player, schedule, location);
scheduler.EnableSchedule();

logger.LogInformation("Running; Ctrl+C stops");
// The continuation swallows the cancellation, so Ctrl+C resumes here instead of throwing.
await Task.Delay(Timeout.Infinite, stop.Token).ContinueWith(_ => { });

logger.LogInformation("Stopping");
timecodeLeader?.Dispose();
scheduler.Dispose(); // disposes the player too
mediaPlayer.Dispose();
playerEvents.Dispose();
sendTimer.Dispose();
playbackFiles.Dispose();
// The listener was given the stop token; it gets up to 2 s for its connection to end before the
// outputs it sends through are disposed.
await Task.WhenAny(listenerEnded.Task, Task.Delay(2000));
outputs.Dispose();
logger.LogInformation("Stopped");
return 0;
