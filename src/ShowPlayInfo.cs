/*
 * Tracks one run of a show: it builds a playlist player for each show section (background,
 * startup, main animation, musical, interactive groups, shutdown) and feeds their sequences into a
 * background queue and a main queue. InitializeAsync must finish before Startup or Start do
 * anything. After that, the host calls Run repeatedly to move the shared _showSection state from
 * background through startup into the animation and musical flow, or through shutdown. Stop,
 * Pause, Interrupt, Shutdown and End set flags that Run and HandleTrigger check. HandleTrigger
 * reacts to the startup trigger and to interactive group triggers once they are registered.
 */
using System.Diagnostics;
using ZenriVel.DotNetShared.Activation;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

[DebuggerDisplay("{Name}-{Filepath}")]
internal sealed class ShowPlayInfo : IShowPlayInfo, IDisposable
{
    /// <summary>
    /// Supplies the feature switches that decide which optional sections load and whether the
    /// startup and interactive triggers are used.
    /// </summary>
    private readonly ILORActivation _rallerexActivation;

    private readonly ShowPlaylistPlayInfo _backgroundPlay;
    private readonly ShowPlaylistPlayInfo _mainPlay;
    private readonly ShowMusicalPlaylistPlayInfo _musicalPlay;
    private readonly ShowPlaylistPlayInfo _shutdownPlay;
    private readonly ShowPlaylistPlayInfo _startupPlay;
    private readonly ShowInteractiveGroupsPlayInfo _interactiveGroupsPlay;

    /// <summary>
    /// Run state for the queues. ProcessRun moves it from NotRunning to Background and then
    /// Animation; Run and ProcessRunShutdown set ShuttingDown and ShutDown.
    /// </summary>
    private ShowSection _showSection = ShowSection.NotRunning;
    /// <summary>
    /// A fresh id per instance, passed to every section player, so queue queries such as
    /// AnyShowSectionsQueued only match entries from this run of the show.
    /// </summary>
    private readonly Guid _playbackId = Guid.NewGuid();

    private readonly IShow _show;

    /// <summary>
    /// Set once by RegisterTriggers; UnregisterTriggers does not clear it.
    /// </summary>
    private bool _isTriggerRegistered;

    public ShowPlayInfo(IShow show, ILORActivation rallerexActivation, ISequencePlayInfoFactory sequencePlayInfoFactory)
    {
        _show = show;
        _rallerexActivation = rallerexActivation;

        // Each optional section is built with its activation flag. The main animation always gets
        // true, and the musical player takes no flag.
        _backgroundPlay = new ShowPlaylistPlayInfo(sequencePlayInfoFactory, show.Background,
            PlaySource.ShowBackground, PlaybackId, _rallerexActivation.SupportsShowBackgroundSequences);
        _startupPlay = new ShowPlaylistPlayInfo(sequencePlayInfoFactory,
            show.Startup, PlaySource.ShowStartup, PlaybackId, _rallerexActivation.SupportsShowStartSequences);
        _mainPlay = new ShowPlaylistPlayInfo(sequencePlayInfoFactory, show.Main,
            PlaySource.ShowAnimation, PlaybackId, true);
        _musicalPlay = new ShowMusicalPlaylistPlayInfo(sequencePlayInfoFactory, show.Musical, PlaybackId);
        _interactiveGroupsPlay = new ShowInteractiveGroupsPlayInfo(sequencePlayInfoFactory, show.InteractiveGroups,
            PlaybackId, _rallerexActivation.SupportsShowInteractiveGroups);
        _shutdownPlay = new ShowPlaylistPlayInfo(sequencePlayInfoFactory, show.Shutdown,
            PlaySource.ShowShutdown, PlaybackId, _rallerexActivation.SupportsShowEndSequences);

        // Must run after _rallerexActivation is assigned, because it reads it.
        DetermineStartupAbility(show);

        // Progress<T> raises ProgressChanged on the synchronization context captured when the
        // property was created, here during construction, or on the thread pool if there was none.
        InitializeProgress.ProgressChanged += (_, f) => InitializePercentComplete = f;
    }

    public Guid PlaybackId => _playbackId;

    public IShow Show => _show;

    public IMonitoredShowEvent Monitoring => Show.Monitoring;

    /// <summary>
    /// Null when StartupType is NotSpecified. Such a trigger is then never registered or matched in
    /// HandleTrigger, even though DetermineStartupAbility still lets the show start fully.
    /// </summary>
    private Trigger? StartupTrigger => Show.StartupType == ShowStartupType.NotSpecified ? null : Show.StartupTrigger;

    public string Filepath => Monitoring.Filename;

    public string? Name => Monitoring.Name;

    public DateTime? StartTime =>
        Monitoring.Range.HasStart ? Monitoring.Range.StartTime.ToLocalTime() : default(DateTime?);

    public DateTime? EndTime => Monitoring.Range.HasEnd ? Monitoring.Range.EndTime.ToLocalTime() : default(DateTime?);

    public bool IsInitialized { get; private set; }

    public bool IsStartingUp { get; private set; }

    public bool HasStarted { get; private set; }

    public bool IsPaused { get; private set; }

    public bool IsInterrupted { get; private set; }

    public bool IsStopped { get; private set; }

    public bool IsShuttingDown { get; private set; }

    public bool IsShutDown { get; private set; }

    public bool HasEnded { get; private set; }

    public bool CanStartBackground { get; private set; }

    public bool CanStartNonBackground { get; private set; }

    public string? ErrorText { get; private set; }
    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public int InitializePercentComplete { get; private set; }
    public CancellationTokenSource InitializeCancelTokenSource { get; } = new();
    public Progress<int> InitializeProgress { get; } = new();

    public async Task InitializeAsync()
    {
        var cancelToken = InitializeCancelTokenSource.Token;

        LogInfo($"Initializing {Filepath}");

        // TotalCount is the number of file names each section declares. It is the denominator for
        // progress and is compared below against the files the sections actually loaded.
        var init = new
        {
            TotalCount = _backgroundPlay.FilenameCount + _mainPlay.FilenameCount +
                         _musicalPlay.FilenameCount + _shutdownPlay.FilenameCount + _startupPlay.FilenameCount +
                         _interactiveGroupsPlay.FilenameCount,
            ReportProgress = InitializeProgress
        };
        var progressSoFar = 0;

        var backgroundSoFar = 0;
        // Each section reports through its own Progress wrapper that adds an offset equal to 100
        // times the file names of the sections before it, then divides by TotalCount with integer
        // division. For example, with 2 background files and 4 in total, main gets an offset of
        // 200, and a p of 50 reports 250 / 4 = 62. When TotalCount is 0 no wrapper is made, which
        // also avoids dividing by zero.
        var backgroundProgress = init.ReportProgress == null || init.TotalCount == 0
            ? null
            : new Progress<int>(p => init.ReportProgress.Report((backgroundSoFar + p) / init.TotalCount));
        // Sections initialize one at a time in this order, and each offset depends on that order.
        // If any call throws, for example on cancellation, IsInitialized stays false.
        await _backgroundPlay.InitializeAsync(backgroundProgress, cancelToken);

        progressSoFar += _backgroundPlay.FilenameCount;
        var mainSoFar = progressSoFar * 100;
        var mainProgress = init.ReportProgress == null || init.TotalCount == 0
            ? null
            : new Progress<int>(p => init.ReportProgress.Report((mainSoFar + p) / init.TotalCount));
        await _mainPlay.InitializeAsync(mainProgress, cancelToken);


        progressSoFar += _mainPlay.FilenameCount;
        var musicalSoFar = progressSoFar * 100;
        var musicalProgress = init.ReportProgress == null || init.TotalCount == 0
            ? null
            : new Progress<int>(p => init.ReportProgress.Report((musicalSoFar + p) / init.TotalCount));
        await _musicalPlay.InitializeAsync(musicalProgress, cancelToken);


        progressSoFar += _musicalPlay.FilenameCount;
        var shutdownSoFar = progressSoFar * 100;
        var shutdownProgress = init.ReportProgress == null || init.TotalCount == 0
            ? null
            : new Progress<int>(p => init.ReportProgress.Report((shutdownSoFar + p) / init.TotalCount));
        await _shutdownPlay.InitializeAsync(shutdownProgress, cancelToken);


        progressSoFar += _shutdownPlay.FilenameCount;
        var startupSoFar = progressSoFar * 100;
        var startupProgress = init.ReportProgress == null || init.TotalCount == 0
            ? null
            : new Progress<int>(p => init.ReportProgress.Report((startupSoFar + p) / init.TotalCount));
        await _startupPlay.InitializeAsync(startupProgress, cancelToken);

        progressSoFar += _startupPlay.FilenameCount;
        var interactiveGroupsSoFar = progressSoFar * 100;
        var interactiveGroupsProgress = init.ReportProgress == null || init.TotalCount == 0
            ? null
            : new Progress<int>(p => init.ReportProgress.Report((interactiveGroupsSoFar + p) / init.TotalCount));
        await _interactiveGroupsPlay.InitializeAsync(interactiveGroupsProgress, cancelToken);

        var realFilesCount = _backgroundPlay.PlaybackFileCount + _mainPlay.PlaybackFileCount +
                             _musicalPlay.PlaybackFileCount + _shutdownPlay.PlaybackFileCount +
                             _startupPlay.PlaybackFileCount + _interactiveGroupsPlay.PlaybackFileCount;

        // An empty show and a show with some unloaded files both still count as initialized. Only
        // ErrorText, and through it HasError, tells them apart.
        if (init.TotalCount == 0)
            ErrorText = MessageStrings.PlayErrorNotFoundShow;
        else if (init.TotalCount != realFilesCount)
            ErrorText = MessageStrings.PlayErrorNotFoundSome;

        IsInitialized = true;
    }

    public IEnumerable<InteractiveTriggerInfo> GetInteractiveTriggerSequences(Trigger trigger)
    {
        return _interactiveGroupsPlay.GetInteractiveTriggerSequences(trigger);
    }

    public void Dispose()
    {
        _backgroundPlay.Dispose();
        _mainPlay.Dispose();
        _musicalPlay.Dispose();
        _shutdownPlay.Dispose();
        _startupPlay.Dispose();
        _interactiveGroupsPlay.Dispose();
    }

    /// <summary>
    /// These static sets filter queue queries by section for this show's PlaybackId.
    /// </summary>
    private static IEnumerable<PlaySource> StartupSections
    {
        get { yield return PlaySource.ShowStartup; }
    }

    private static IEnumerable<PlaySource> ShutdownSections
    {
        get { yield return PlaySource.ShowShutdown; }
    }

    private static IEnumerable<PlaySource> MainSections
    {
        get { yield return PlaySource.ShowAnimation; }
    }

    private static IEnumerable<PlaySource> MusicalSections
    {
        get
        {
            yield return PlaySource.ShowMusical;
            yield return PlaySource.ShowMusicalCleanup;
            yield return PlaySource.ShowMusicalDelay;
        }
    }

    /// <summary>
    /// Used by ProcessRunShutdown to decide whether musical items still hold the main queue.
    /// </summary>
    private static IEnumerable<PlaySource> OtherSections
    {
        get
        {
            yield return PlaySource.ShowMusical;
            yield return PlaySource.ShowMusicalCleanup;
            yield return PlaySource.ShowMusicalDelay;
        }
    }

    private static void LogInfo(string message)
    {
        PlayerLog.Instance.LogInfo(message);
    }

    public void ReportSequenceError(PlayItemInfo seqInfo)
    {
        _musicalPlay.ReportSequenceError(seqInfo);
    }

    public void Startup(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue)
    {
        // Runs at most once while IsStartingUp is set. It passes startInteractive false so
        // interactive triggers are not registered before Start.
        if (!IsInitialized || IsStartingUp)
            return;

        IsStartingUp = true;
        ProcessRun(playerEvents, backgroundQueue, mainQueue, false);
        if (!HasStarted)
            LogInfo(MessageStrings.PlayInfoStartup + Filepath);
    }

    public void Start(IPlayerEvents playerEvents)
    {
        // Start queues nothing itself. It marks the show as started and registers the startup
        // trigger, and later Run calls do the queuing.
        if (!IsInitialized || HasStarted)
            return;

        IsStartingUp = false;
        HasStarted = true;
        RegisterTriggers(playerEvents);
        LogInfo(MessageStrings.PlayInfoStart + Filepath);
    }

    public void Run(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue)
    {
        // Any of these flags makes Run a no-op until Resume clears the pause, stop and interrupt
        // flags. HasEnded is never cleared here.
        if (IsPaused || IsStopped || IsInterrupted || HasEnded)
            return;

        // Shutdown is checked before normal running, so once Shutdown has been called, Run only
        // drives the shutdown sequence.
        if (IsShuttingDown)
        {
            _showSection = ShowSection.ShuttingDown;
            ProcessRunShutdown(backgroundQueue, mainQueue);
        }
        else if (IsInterrupted)
        {
            ProcessRunInterrupt(backgroundQueue, mainQueue);
        }
        else
        {
            ProcessRun(playerEvents, backgroundQueue, mainQueue, true);
        }
    }

    /// <summary>
    /// Stop and Interrupt share DoStop, so both reset the section players to the start. They differ
    /// only in the flag they set and the log text.
    /// </summary>
    public void Stop(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue, StopOption stopOption)
    {
        if (IsStopped)
            return;

        IsStopped = true;
        DoStop(playerEvents, backgroundQueue, mainQueue, stopOption,
            () => MessageStrings.PlayInfoStop + Filepath,
            () => MessageStrings.PlayInfoStopImmediately + Filepath);
    }

    /// <summary>
    /// Unlike Stop, Pause asks the queues to pause and does not reset the section players, so after
    /// Resume the next Run continues from where the show paused.
    /// </summary>
    public void Pause(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue, StopOption stopOption)
    {
        if (IsPaused)
            return;

        IsPaused = true;
        UnregisterTriggers(playerEvents);
        UnregisterInteractiveTriggers(playerEvents);

        backgroundQueue.Pause(stopOption);
        mainQueue.Pause(stopOption);

        LogInfo(stopOption == StopOption.Normal
            ? MessageStrings.PlayInfoPause + Filepath
            : MessageStrings.PlayInfoPauseImmediately + Filepath);
    }

    public void Interrupt(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue, StopOption stopOption)
    {
        if (IsInterrupted)
            return;

        IsInterrupted = true;

        DoStop(playerEvents, backgroundQueue, mainQueue, stopOption,
            () => MessageStrings.PlayInfoInterrupt + Filepath,
            () => MessageStrings.PlayInfoInterruptImmediately + Filepath);
    }

    /// <summary>
    /// Only clears flags and logs. Playback picks up on the next Run call, and triggers are
    /// registered again the next time ProcessRun reaches the animation section.
    /// </summary>
    public void Resume()
    {
        if (IsPaused || IsInterrupted || IsStopped)
        {
            IsPaused = false;
            IsInterrupted = false;
            IsStopped = false;

            LogInfo(MessageStrings.PlayInfoResume + Filepath);
        }

    }

    public void Shutdown(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue, StopOption stopOption)
    {
        // A repeat call is ignored once the show has ended or when it is not a Normal stop. A
        // repeated Normal shutdown of a show that has not ended runs DoStop again.
        if (IsShuttingDown && (HasEnded || stopOption != StopOption.Normal))
            return;
        
        IsShuttingDown = true;
        Monitoring.ShuttingDown = true;

        // IsShutDown is set inside the normal message callback, so it becomes true right away only
        // for a Normal stop. For an immediate stop it is set later, in ProcessRunShutdown.
        DoStop(playerEvents, backgroundQueue, mainQueue, stopOption,
            () =>
            {
                IsShutDown = true;
                return MessageStrings.PlayInfoShutdown + Filepath;
            },
            () => MessageStrings.PlayInfoShutDownImmediately + Filepath);
    }

    public void End(IPlayerEvents playerEvents)
    {
        if (HasEnded)
            return;

        UnregisterTriggers(playerEvents);
        UnregisterInteractiveTriggers(playerEvents);
        HasEnded = true;
        LogInfo(MessageStrings.PlayInfoEnd + Filepath);
    }

    public void HandleTrigger(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue, Trigger trigger)
    {
        if (IsShuttingDown || IsPaused || IsStopped || HasEnded)
            return;

        // When StartupTrigger is null, Equals only matches a null trigger, so all other triggers
        // go to the interactive groups.
        if (Equals(trigger, StartupTrigger))
            ProcessTriggerStartup(playerEvents);
        else
            ProcessTriggerInteractiveGroups(backgroundQueue, mainQueue, trigger);
    }

    /// <summary>
    /// This reads show.StartupTrigger directly, not the StartupTrigger property. A trigger with
    /// StartupType NotSpecified therefore reaches the last branch and starts fully. AfterStartup
    /// waits for the trigger for everything, while BackgroundStartup plays only the background
    /// until it fires.
    /// </summary>
    private void DetermineStartupAbility(IShow show)
    {
        if (!_rallerexActivation.SupportsShowInteractiveGroups)
        {
            CanStartBackground = true;
            CanStartNonBackground = true;
        }
        else if (show.StartupTrigger == null)
        {
            CanStartBackground = true;
            CanStartNonBackground = true;
        }
        else if (show.StartupType == ShowStartupType.AfterStartup)
        {
            CanStartBackground = false;
            CanStartNonBackground = false;
        }
        else if (show.StartupType == ShowStartupType.BackgroundStartup)
        {
            CanStartBackground = true;
            CanStartNonBackground = false;
        }
        else
        {
            CanStartBackground = true;
            CanStartNonBackground = true;
        }
    }

    /// <summary>
    /// In the Normal case the queues are blanked and logged afterward. In the immediate case the
    /// message is logged first and the queues are cleared. The interactive groups player is not
    /// reset here, unlike the other five.
    /// </summary>
    private void DoStop(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue, StopOption stopOption,
                        Func<string> normalMessageFunc, Func<string> immediateMessageFunc)
    {
        UnregisterTriggers(playerEvents);
        UnregisterInteractiveTriggers(playerEvents);

        if (stopOption == StopOption.Normal)
        {
            backgroundQueue.Blank();
            mainQueue.Blank();
            LogInfo(normalMessageFunc());
        }
        else
        {
            LogInfo(immediateMessageFunc());
            backgroundQueue.Clear();
            mainQueue.Clear();
        }
        _backgroundPlay.ResetToStart();
        _mainPlay.ResetToStart();
        _musicalPlay.ResetToStart();
        _shutdownPlay.ResetToStart();
        _startupPlay.ResetToStart();
    }

    /// <summary>
    /// Called by Startup with startInteractive false and by Run with true. A single call can go
    /// from Background into Animation, because the second if reads the state the first one may have
    /// just set.
    /// </summary>
    private void ProcessRun(IPlayerEvents playerEvents, PlayerQueue backgroundQueue, PlayerQueue mainQueue, bool startInteractive)
    {
        // The background playlist is queued only once, on the first pass out of NotRunning.
        if (CanStartBackground && _showSection == ShowSection.NotRunning)
        {
            _showSection = ShowSection.Background;
            backgroundQueue.Queue(_backgroundPlay.GetSequences());
        }

        // Without non-background permission, for example while waiting for a BackgroundStartup
        // trigger, only the background plays.
        if (!CanStartNonBackground)
            return;

        if (_showSection == ShowSection.Background)
        {
            if (!_startupPlay.HasStarted)
                mainQueue.Queue(_startupPlay.GetSequences());

            // The animation stage starts only once none of this run's startup sequences are left
            // playing or queued in the main queue.
            if (!mainQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, StartupSections))
                _showSection = ShowSection.Animation;
        }

        if (_showSection == ShowSection.Animation)
        {
            if (startInteractive)
                RegisterInteractiveTriggers(playerEvents);

            AddContinuousShowElements(backgroundQueue);

            // The next musical batch is queued only when the main queue holds none of this run's
            // musical items, which keeps a single batch pending at a time.
            if (!mainQueue.AnyShowSectionsQueued(PlaybackId, MusicalSections))
                mainQueue.Queue(_musicalPlay.GetNextSequences());
        }
    }

    /// <summary>
    /// Lets queued musical items finish while keeping the main animation going. Once none remain,
    /// it blanks both queues.
    /// </summary>
    private void ProcessRunInterrupt(PlayerQueue backgroundQueue, PlayerQueue mainQueue)
    {
        if (mainQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, MusicalSections))
        {
            AddContinuousShowElements(backgroundQueue);
        }
        else
        {
            backgroundQueue.Blank();
            mainQueue.Blank();
            LogInfo(MessageStrings.PlayInfoInterruptEnd + Filepath);
        }
    }

    /// <summary>
    /// While musical items remain, the animation keeps going. After that, the background animation
    /// is shut down, the shutdown playlist is queued once if non-background play is allowed, and
    /// when no shutdown items remain both queues are blanked and the show is marked shut down.
    /// Without non-background permission it skips straight to blanking.
    /// </summary>
    private void ProcessRunShutdown(PlayerQueue backgroundQueue, PlayerQueue mainQueue)
    {
        if (mainQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, OtherSections))
        {
            AddContinuousShowElements(backgroundQueue);
        }
        else
        {
            backgroundQueue.Shutdown(PlaySource.ShowAnimation);
            if (CanStartNonBackground && !_shutdownPlay.HasStarted)
            {
                mainQueue.Queue(_shutdownPlay.GetSequences());
            }
            else if (!mainQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, ShutdownSections))
            {
                backgroundQueue.Blank();
                mainQueue.Blank();
                _showSection = ShowSection.ShutDown;
                IsShutDown = true;
            }
        }            
    }

    private void ProcessTriggerStartup(IPlayerEvents playerEvents)
    {
        LogInfo(MessageStrings.PlayInfoStartupTrigger);
        // The startup trigger unlocks both kinds of play, and the next Run call starts the queues
        // accordingly.
        CanStartBackground = true;
        CanStartNonBackground = true;
        // The startup trigger is removed only when the show has no interactive triggers. Otherwise
        // it stays registered.
        if (!_interactiveGroupsPlay.GetInteractiveTriggers().Any())
            UnregisterTriggers(playerEvents);
    }

    private void ProcessTriggerInteractiveGroups(PlayerQueue backgroundQueue, PlayerQueue mainQueue, Trigger trigger)
    {
        LogInfo(MessageStrings.PlayInfoInteractiveTrigger + trigger.Name);

        // Interactive triggers are ignored until non-background play is allowed.
        if (!CanStartNonBackground)
            return;

        foreach (var info in GetInteractiveTriggerSequences(trigger))
        {
            if (info.InteractiveGroup.Independent)
            {
                // Independent groups play on the background queue, where QueueOrRestart is passed
                // all of the group's sequences.
                backgroundQueue.QueueOrRestart(info.GroupSequences);
            }
            else
            {
                var triggered = info.TriggerSequences;
                // Picks the group sequence at the triggered item's RoundRobinIndex.
                // ElementAtOrDefault gives null when the index is out of range, and that group is
                // then skipped.
                var infoToAdd = info.GroupSequences.ElementAtOrDefault(triggered.RoundRobinIndex);
                if (infoToAdd == null) continue;

                // Links the chosen item back to the triggered sequence as its RoundRobinBumpee.
                infoToAdd.RoundRobinBumpee = triggered;
                if (infoToAdd.AllowsMediaPlayback)
                {
                    // Media items go to the top of the main queue. For interruptible groups, the
                    // main queue is advanced right after.
                    mainQueue.Queue(new[] { infoToAdd }, QueueLocation.Top);
                    if (info.InteractiveGroup.Interruptible)
                        mainQueue.Next();
                }
                else
                {
                    backgroundQueue.Queue(new[] { infoToAdd }, QueueLocation.Top);
                }
            }
        }
    }

    private void RegisterTriggers(IPlayerEvents playerEvents)
    {
        if (_isTriggerRegistered)
            return;

        // The flag is set even when nothing is added, such as with no startup trigger or without
        // interactive group support, so this body runs once per instance.
        if (StartupTrigger != null && _rallerexActivation.SupportsShowInteractiveGroups)
        {
            LogInfo(MessageStrings.PlayInfoRegisterTrigger + Filepath);
            playerEvents.AddTriggers(new[] { StartupTrigger });
        }

        _isTriggerRegistered = true;
    }

    private void UnregisterTriggers(IPlayerEvents playerEvents)
    {
        // Removal does not check activation support and runs on every call while a startup trigger
        // exists.
        if (StartupTrigger == null)
            return;

        LogInfo(MessageStrings.PlayInfoUnregisterTrigger + Filepath);
        playerEvents.RemoveTriggers(new[] { StartupTrigger });
    }

    private void AddContinuousShowElements(PlayerQueue backgroundQueue)
    {
        // The main animation playlist goes to the background queue. It is queued again only when
        // none of this run's main animation items are playing or queued there, which keeps it
        // looping.
        if (!backgroundQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, MainSections))
            backgroundQueue.Queue(_mainPlay.GetSequences());
    }

    private void RegisterInteractiveTriggers(IPlayerEvents playerEvents)
    {
        // The registered flag lives on the interactive groups player. It is set even without
        // support, and UnregisterInteractiveTriggers clears it, so each pause, stop or interrupt
        // allows one new registration on a later Run.
        if (_interactiveGroupsPlay.InteractiveTriggersRegistered)
            return;

        if (_rallerexActivation.SupportsShowInteractiveGroups)
        {
            var triggers = _interactiveGroupsPlay.GetInteractiveTriggers();
            if (triggers.Any())
            {
                LogInfo(MessageStrings.PlayInfoRegisterInteractiveTrigger + Filepath);
                playerEvents.AddTriggers(triggers);
            }
        }

        _interactiveGroupsPlay.InteractiveTriggersRegistered = true;
    }

    private void UnregisterInteractiveTriggers(IPlayerEvents playerEvents)
    {
        // Only triggers this pair marked as registered are removed, so repeated stop or pause
        // calls do not remove them twice.
        if (!_interactiveGroupsPlay.InteractiveTriggersRegistered)
            return;

        var triggers = _interactiveGroupsPlay.GetInteractiveTriggers();
        if (triggers.Any())
        {
            LogInfo(MessageStrings.PlayInfoUnregisterInteractiveTrigger + Filepath);
            playerEvents.RemoveTriggers(triggers);
        }

        _interactiveGroupsPlay.InteractiveTriggersRegistered = false;
    }
}
