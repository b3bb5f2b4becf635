/*
 * Runs one scheduled show: it builds playlists for the show's background, startup, animation,
 * musical, interactive and shutdown sections, creates their playback files, then feeds those
 * sections into the player's queues over repeated Run calls. The expected order is
 * InitializeAsync, then Start, then Run as often as needed, with Pause, Stop, Interrupt, Resume,
 * Shutdown and End changing flags that Run and HandleTrigger check first. A small section state
 * machine and the two CanStart flags decide what may be queued. Startup and interactive triggers
 * are registered with and removed from the player events as the show starts, pauses, stops or
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.DotNetShared.Threading;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib
{
    [DebuggerDisplay("{Name}-{Filepath}")]
    internal sealed class PlayerShow : IPlayerShow, IDisposable
    {
        /// <summary>
        /// Number of failures in a row that removes an item; ReportSequenceError compares the count
        /// with greater-or-equal, so removal happens when the count reaches 5.
        /// </summary>
        private const int MaxSequenceErrorCount = 5;
        private readonly ILORActivation rallerexActivation;

        private readonly PlayerPlaylist background;
        private readonly PlayerPlaylist animation;
        private readonly PlayerPlaylist startup;
        private readonly PlayerPlaylist shutdown;
        private readonly PlayerInteractiveGroups interactivePlayInfo;
        private readonly ISequencePlayInfoFactory sequencePlayInfoFactory;
        private readonly IPlaybackFileService playbackFileService;
        private readonly ILogger logger;
        private readonly PlayerLog playerLog;

        /// <summary>
        /// Failure count per item id since its last success; ReportSequenceSuccess resets an entry
        /// to 0 instead of removing it.
        /// </summary>
        private readonly Dictionary<Guid, int> consecutiveErrorCount = [];

        /// <summary>
        /// Moves from NotInitialized to InProgress to Done, and IsInitialized is true only at Done.
        /// </summary>
        private InitStatus initStatus = InitStatus.NotInitialized;
        private bool startupTriggerRegistered;
        /// <summary>
        /// Progress of RunNormal and RunShutdown through the show: NotStarted, then Starting, then
        /// Animation, then Ending, and None once shutdown has finished.
        /// </summary>
        private ShowSection currentSection = ShowSection.NotStarted;

        /// <summary>
        /// Cancelled by Dispose, so that playback file creation stops after its current job and
        /// InitializeAsync leaves the playlists without items.
        /// </summary>
        public CancellationTokenSource InitializeCancelTokenSource { get; } = new();

        /// <summary>
        /// Each instance gets a new PlaybackId, which tags its queued items so queue checks only
        /// count this show's items. Every section except animation is enabled only if the
        /// activation supports that feature.
        /// </summary>
        public PlayerShow(MonitoredShowEvent showEvent, IShow show, PlayerLog playerLog, ILORActivation rallerexActivation, ISequencePlayInfoFactory sequencePlayInfoFactory, IPlaybackFileService playbackFileService)
        {
            Monitoring = showEvent;
            logger = Global.LogFactory.CreateLogger<Player>();
            Show = show;
            this.playerLog = playerLog;
            this.rallerexActivation = rallerexActivation;
            this.sequencePlayInfoFactory = sequencePlayInfoFactory;
            this.playbackFileService = playbackFileService;
            PlaybackId = Guid.NewGuid();


            background = new PlayerPlaylist(show.Background, PlaySource.ShowBackground, rallerexActivation.SupportsShowBackgroundSequences);
            startup = new PlayerPlaylist(show.Startup, PlaySource.ShowStartup, rallerexActivation.SupportsShowStartSequences);
            animation = new PlayerPlaylist(show.Main, PlaySource.ShowAnimation, true);
            Musical = new PlayerMusicalPlaylist(show.Musical);
            interactivePlayInfo = new PlayerInteractiveGroups(show.InteractiveGroups, rallerexActivation.SupportsShowInteractiveGroups);
            shutdown = new PlayerPlaylist(show.Shutdown, PlaySource.ShowShutdown, rallerexActivation.SupportsShowEndSequences);

            InitPlaybackFlags(show);

            // A LowerCurtain show starts out paused, so Run does nothing until Resume is called.
            IsPaused = show.StartupType == ShowStartupType.LowerCurtain;
        }

        /// <summary>
        /// Decides whether the show must wait for a startup trigger. Without interactive support or
        /// without a trigger, both flags are true. BlackOut waits before any playback. NoLeadIn
        /// lets the background play but holds the other sections. Any other startup type starts
        /// everything.
        /// </summary>
        private void InitPlaybackFlags(IShow show)
        {
            if (!rallerexActivation.SupportsShowInteractiveGroups)
            {
                CanStartBackground = true;
                CanStartNonBackground = true;
            }
            else if (show.StartupTrigger == null)
            {
                CanStartBackground = true;
                CanStartNonBackground = true;
            }
            else if (show.StartupType == ShowStartupType.BlackOut)
            {
                CanStartBackground = false;
                CanStartNonBackground = false;
            }
            else if (show.StartupType == ShowStartupType.NoLeadIn)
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

        public Guid PlaybackId { get; }
        public IShow Show { get; }
        public MonitoredShowEvent Monitoring { get; }

        /// <summary>
        /// Only BlackOut and NoLeadIn use the configured trigger as a startup trigger; for any
        /// other startup type this is null, so nothing waits for it.
        /// </summary>
        private Trigger? StartupTrigger => Show.StartupType switch
        {
            ShowStartupType.BlackOut => Show.StartupTrigger,
            ShowStartupType.NoLeadIn => Show.StartupTrigger,
            _ => null,
        };


        /// <summary>
        /// Runs at most once. A second call made while the first is still awaiting returns at once
        /// without waiting for it. If the show is disposed during creation, the status stays
        /// InProgress, so IsInitialized stays false and Start never takes effect.
        /// </summary>
        public async Task InitializeAsync(IBackgroundTaskManager backgroundTaskManager)
        {
            if (initStatus != InitStatus.NotInitialized)
            {
                return;
            }

            initStatus = InitStatus.InProgress;

            playerLog.LogInfo(Filepath + " - Playback File Initialization");

            var backgroundSequenceFilepaths = background.GetSequenceFilepaths();
            var animationSequenceFilepaths = animation.GetSequenceFilepaths();
            var musicalSequenceFilepaths = Musical.GetSequenceFilepaths();
            var shutdownSequenceFilepaths = shutdown.GetSequenceFilepaths();
            var startupSequenceFilepaths = startup.GetSequenceFilepaths();
            var interactiveSequenceFilepaths = interactivePlayInfo.GetSequenceFilepaths();

            // A sequence used in several sections, or several times in one, is listed once, so it
            // gets a single playback file.
            var distinctShowSequences = backgroundSequenceFilepaths
                .Concat(animationSequenceFilepaths)
                .Concat(musicalSequenceFilepaths)
                .Concat(shutdownSequenceFilepaths)
                .Concat(startupSequenceFilepaths)
                .Concat(interactiveSequenceFilepaths)
                .Distinct().ToList();

            var progress = new Progress<BackgroundTaskProgress>();
            var createPlaybackFilesTask = CreatePlaybackFilesAsync(distinctShowSequences, progress);

            // The task is handed to the background task manager before it is awaited, so its
            // progress can be reported while it runs.
            backgroundTaskManager.Add(new BackgroundTask($"Initialize {Name}", $"Initializes {Name} and creates playback files for sequences within the show", createPlaybackFilesTask, progress, null));

            var createdPlaybackFiles = await createPlaybackFilesTask;

            // A show disposed meanwhile (replaced before it started) makes no items.
            if (InitializeCancelTokenSource.IsCancellationRequested)
            {
                return;
            }

            // Each section builds its items from the shared list of created files and tags them
            // with this show's PlaybackId.
            background.Initialize(sequencePlayInfoFactory, createdPlaybackFiles, PlaybackId);
            animation.Initialize(sequencePlayInfoFactory, createdPlaybackFiles, PlaybackId);
            Musical.Initialize(sequencePlayInfoFactory, createdPlaybackFiles, PlaybackId);
            shutdown.Initialize(sequencePlayInfoFactory, createdPlaybackFiles, PlaybackId);
            startup.Initialize(sequencePlayInfoFactory, createdPlaybackFiles, PlaybackId);
            interactivePlayInfo.Initialize(sequencePlayInfoFactory, createdPlaybackFiles, PlaybackId);

            // Compares the files named by the show with the files that became playable. For
            // example, 6 names and 0 files gives an error, and 6 names and 4 files gives only a
            // warning. An error takes precedence over a warning.
            var showSequenceCount = background.FilenameCount + animation.FilenameCount + Musical.FilenameCount + shutdown.FilenameCount + startup.FilenameCount + interactivePlayInfo.FilenameCount;
            var playbackFileCount = background.PlaybackFileCount + animation.PlaybackFileCount + Musical.PlaybackFileCount + shutdown.PlaybackFileCount + startup.PlaybackFileCount + interactivePlayInfo.PlaybackFileCount;

            if (showSequenceCount == 0)
            {
                ErrorText = "No sequences within show.";
            }
            else if (playbackFileCount == 0)
            {
                ErrorText = "No playable sequences within show. Check player log for errors.";
            }
            else if (showSequenceCount != playbackFileCount)
            {
                WarningText = "One or more sequences are not playable. Check player log for errors.";
            }

            initStatus = InitStatus.Done;
            logger.LogInformation($"{Filepath} - Playback File Initialization Completed");

            if (!string.IsNullOrEmpty(ErrorText))
            {
                logger.LogInformation($"Errors: {ErrorText}");
            }
        }

        /// <summary>
        /// Recomputed from the sections on each read, so after ReportSequenceError removes items
        /// these totals can differ from the counts taken during initialization.
        /// </summary>
        public int TotalSequenceCount => background.FilenameCount + animation.FilenameCount + Musical.FilenameCount + shutdown.FilenameCount + startup.FilenameCount + interactivePlayInfo.FilenameCount;

        public int TotalPlaybackCount => background.PlaybackFileCount + animation.PlaybackFileCount + Musical.PlaybackFileCount + shutdown.PlaybackFileCount + startup.PlaybackFileCount + interactivePlayInfo.PlaybackFileCount;

        internal PlayerMusicalPlaylist Musical { get; }

        public IEnumerable<PlayerItem> MusicalSequences => Musical.Sequences;

        [JsonIgnore]
        public string Filepath => Monitoring.Filepath;

        public string Name => Monitoring.Name;

        /// <summary>
        /// The monitored range times are converted to local time; either one is null when the range
        /// has no such bound.
        /// </summary>
        public DateTime? StartTime => Monitoring.Range.HasStart ? Monitoring.Range.StartTime.ToLocalTime() : null;

        public DateTime? EndTime => Monitoring.Range.HasEnd ? Monitoring.Range.EndTime.ToLocalTime() : null;

        public bool IsInitialized => initStatus == InitStatus.Done;

        public bool IsStartingUp { get; private set; }

        public bool HasStarted { get; private set; }

        public bool IsWaitingForStartTrigger { get; private set; }

        public bool IsPaused { get; private set; }

        public bool IsInterrupted { get; private set; }

        public bool IsStopped { get; private set; }

        public bool IsShuttingDown { get; private set; }

        public bool IsShutDown { get; private set; }

        public bool HasEnded { get; private set; }

        public bool CanStartBackground { get; private set; }

        public bool CanStartNonBackground { get; private set; }

        public string? ErrorText { get; private set; }

        public string? WarningText { get; private set; }
        public bool HasError => !string.IsNullOrEmpty(ErrorText);

        /// <summary>
        /// Only the startup, musical and shutdown sections are checked for video media.
        /// </summary>
        public bool HasVideoMedia => startup.HasVideoMedia || Musical.HasVideoMedia || shutdown.HasVideoMedia;

        /// <summary>
        /// Progress across all distinct sequences on a 0 to 100 scale, updated by the job progress
        /// handlers in CreatePlaybackFilesAsync.
        /// </summary>
        public double InitializePercentComplete { get; private set; }

        /// <summary>
        /// Awaits one creation job at a time, in order, and collects each job's result. If
        /// cancellation is requested, the job in progress still finishes and only the results
        /// gathered so far are returned.
        /// </summary>
        private async Task<List<PlaybackFileCreateResult>> CreatePlaybackFilesAsync(IReadOnlyCollection<string> distinctShowSequences, IProgress<BackgroundTaskProgress> progress)
        {
            var totalDistinctSequences = distinctShowSequences.Count;
            double basePercent = 0;
            var opts = PlaybackFileOptions.ForShow(distinctShowSequences);
            var createdPlaybackFiles = new List<PlaybackFileCreateResult>();

            foreach (var opt in opts)
            {

                var description = $"Creating playback for {Path.GetFileName(opt.SequenceFilepath)}";
                var job = playbackFileService.GetOrAddPlaybackFileCreateJob(opt);
                // Each job's progress is offset by 100 for every job already finished. The current
                // base is copied into a local so the handler keeps this job's offset after
                // basePercent moves on.
                var percent = basePercent;

                job.Progress.ProgressChanged += (_, p) =>
                {
                    // For example, with 4 sequences and the third job reporting 50, the result is
                    // (200 + 50) / 4 = 62.5, provided each job reports on a 0 to 100 scale.
                    InitializePercentComplete = (percent + p) / totalDistinctSequences;
                    progress.Report(new BackgroundTaskProgress(InitializePercentComplete, description));
                };

                createdPlaybackFiles.Add(await job.CreateTask);
                basePercent += 100.0;

                if (InitializeCancelTokenSource.IsCancellationRequested)
                {
                    break;
                }
            }

            return createdPlaybackFiles;
        }

        /// <summary>
        /// Cancels initialization first, so a pending InitializeAsync stops before it fills the
        /// playlists that are disposed here.
        /// </summary>
        public void Dispose()
        {
            logger.LogDebug($"{nameof(PlayerShow)}.{nameof(Dispose)}");

            InitializeCancelTokenSource.Cancel();
            background.Dispose();
            animation.Dispose();
            Musical.Dispose();
            shutdown.Dispose();
            startup.Dispose();
            interactivePlayInfo.Dispose();
        }

        /// <summary>
        /// Error counts start at 1. On the fifth failure in a row the item is removed from the
        /// musical, animation, background and interactive sections, but not from startup or
        /// shutdown.
        /// </summary>
        internal void ReportSequenceError(PlayerItem seqInfo)
        {
            // The first failure stores 1. Later failures add 1 to the stored count, including a
            // count that a success reset to 0.
            if (consecutiveErrorCount.TryGetValue(seqInfo.ItemId, out var sequenceErrors))
            {
                sequenceErrors++;

                if (sequenceErrors >= MaxSequenceErrorCount)
                {
                    playerLog.LogError($"{seqInfo.Name} had an error {MaxSequenceErrorCount} times in a row. It has been removed from the show.");
                    Musical.Remove(seqInfo.ItemId);
                    animation.Remove(seqInfo.ItemId);
                    background.Remove(seqInfo.ItemId);
                    interactivePlayInfo.Remove(seqInfo.ItemId);
                }
            }
            else
            {
                sequenceErrors = 1;
            }

            // The updated count is written back even after removal, so the entry is kept rather
            // than deleted.
            consecutiveErrorCount[seqInfo.ItemId] = sequenceErrors;
        }

        internal void ReportSequenceSuccess(PlayerItem seqInfo)
        {
            consecutiveErrorCount[seqInfo.ItemId] = 0;
        }

        /// <summary>
        /// Has no effect before initialization completes or after the show has started, so the
        /// startup trigger is registered at most once per start.
        /// </summary>
        public void Start(IPlayerEvents playerEvents)
        {
            logger.LogDebug($"ShowPlayInfo.{nameof(Start)}: IsInitialized={IsInitialized}, HasStarted={HasStarted}");

            if (IsInitialized && !HasStarted)
            {
                IsStartingUp = false;
                HasStarted = true;

                TryAddStartupTrigger(playerEvents);
                playerLog.LogInfo("Started show: " + Filepath);
            }
        }

        /// <summary>
        /// Paused, stopped, interrupted and ended shows queue nothing. Otherwise, shutting down
        /// takes priority over normal running.
        /// </summary>
        public void Run(IPlayerEvents playerEvents, PlayerQueues queues)
        {
            if (IsPaused || IsStopped || IsInterrupted || HasEnded)
            {
                return;
            }
            else if (IsShuttingDown)
            {
                // The section is marked Ending before RunShutdown decides whether to play shutdown
                // sequences or finish.
                currentSection = ShowSection.Ending;
                RunShutdown(queues);
            }
            else if (IsInterrupted)
            {
                RunInterrupting(queues);
            }
            else
            {
                RunNormal(playerEvents, queues, true);
            }
        }

        /// <summary>
        /// Shared by Stop, Interrupt and Shutdown. The message delegates run only on their own
        /// branch, which lets Shutdown set IsShutDown only for an immediate stop. The interactive
        /// groups are not reset here.
        /// </summary>
        private void Stop(IPlayerEvents playerEvents, PlayerQueues queues, StopOption stopOption, Func<string> immediateMsg, Func<string> gracefulMsg)
        {
            logger.LogDebug($"{nameof(PlayerShow)}.{nameof(Stop)}");

            // Triggers are removed first, so no trigger is handled for this show while its queues
            // are being emptied.
            TryRemoveStartupTrigger(playerEvents);
            TryRemoveInteractiveTriggers(playerEvents);

            // Immediate blanks the queues; any other option only clears them.
            if (stopOption == StopOption.Immediate)
            {
                queues.Blank();
                playerLog.LogInfo(immediateMsg());
            }
            else
            {
                playerLog.LogInfo(gracefulMsg());
                queues.Clear();
            }

            // Rewinds the playlists to their start so the show plays from the beginning, and the
            // section state is left unchanged.
            logger.LogDebug($"{nameof(PlayerShow)}.{nameof(Stop)} - {nameof(PlayerPlaylist.ResetToStart)}");
            background.ResetToStart();
            animation.ResetToStart();
            Musical.ResetToStart();
            shutdown.ResetToStart();
            startup.ResetToStart();
        }

        /// <summary>
        /// Only the first Stop takes effect until Resume clears IsStopped.
        /// </summary>
        public void Stop(IPlayerEvents playerEvents, PlayerQueues queues, StopOption stopOption)
        {
            if (!IsStopped)
            {
                IsStopped = true;
                Stop(playerEvents, queues, stopOption, () => "Stopped show: " + Filepath, () => "Request to stop show gracefully: " + Filepath);
            }
        }

        /// <summary>
        /// Unlike Stop, Pause passes the option to the queues and keeps the playlists' positions,
        /// so Resume continues where the show left off.
        /// </summary>
        public void Pause(IPlayerEvents playerEvents, PlayerQueues queues, StopOption stopOption)
        {
            if (!IsPaused)
            {
                IsPaused = true;
                TryRemoveStartupTrigger(playerEvents);
                TryRemoveInteractiveTriggers(playerEvents);

                queues.Pause(stopOption);
                var logMsg = stopOption == StopOption.Immediate ? "Paused show: " + Filepath : "Request to pause show gracefully: " + Filepath;
                playerLog.LogInfo(logMsg);
            }
        }

        /// <summary>
        /// Sets IsInterrupted before stopping, so later Run calls return without queueing anything.
        /// </summary>
        public void Interrupt(IPlayerEvents playerEvents, PlayerQueues queues, StopOption stopOption)
        {
            if (!IsInterrupted)
            {
                IsInterrupted = true;
                Stop(playerEvents, queues, stopOption, () => "Interrupted show: " + Filepath, () => "Request to interrupt show gracefully: " + Filepath);
            }
        }

        /// <summary>
        /// Clears all three flags together. Triggers come back in later Run calls, because removal
        /// marked them as unregistered.
        /// </summary>
        public void Resume()
        {
            if (IsPaused || IsInterrupted || IsStopped)
            {
                IsPaused = false;
                IsInterrupted = false;
                IsStopped = false;

                playerLog.LogInfo("Resumed show: " + Filepath);
            }
        }

        /// <summary>
        /// The first shutdown request always runs. A later one runs only if it is immediate and the
        /// show has not ended, so an immediate request can follow a graceful one.
        /// </summary>
        public void Shutdown(IPlayerEvents playerEvents, PlayerQueues queues, StopOption stopOption)
        {

            if (!IsShuttingDown || !HasEnded && stopOption == StopOption.Immediate)
            {
                IsShuttingDown = true;

                // IsShutDown is set here only on the immediate path. A graceful shutdown reaches
                // it in RunShutdown once its sequences have played.
                Stop(playerEvents, queues, stopOption, () =>
                {
                    IsShutDown = true;
                    return "Shutting down show: " + Filepath;
                }, () => "Shutting down show gracefully: " + Filepath);
            }
        }

        /// <summary>
        /// After this, Run and HandleTrigger return at once for this show.
        /// </summary>
        public void End(IPlayerEvents playerEvents)
        {
            if (!HasEnded)
            {
                TryRemoveStartupTrigger(playerEvents);
                TryRemoveInteractiveTriggers(playerEvents);

                HasEnded = true;

                playerLog.LogInfo("Finished show: " + Filepath);
            }
        }

        /// <summary>
        /// A trigger matching the startup trigger's physical address starts the show; any other
        /// trigger is passed to the interactive groups.
        /// </summary>
        public void HandleTrigger(IPlayerEvents playerEvents, PlayerQueues queues, Trigger trigger)
        {
            if (IsShuttingDown || IsPaused || IsStopped || HasEnded)
            {
                return;
            }

            if (trigger.HasSamePhysicalAddress(StartupTrigger))
            {
                HandleStartupTrigger(playerEvents);
            }
            else
            {
                HandleInteractiveTrigger(queues, trigger);
            }
        }

        /// <summary>
        /// Background items are queued once, as soon as they are allowed. Startup items then play
        /// on the main queue, and the show enters the animation section only when none of this
        /// show's startup items are still playing or queued.
        /// </summary>
        private void RunNormal(IPlayerEvents playerEvents, PlayerQueues queues, bool addTriggers)
        {
            // Leaving NotStarted here makes this the only time the background is queued.
            if (CanStartBackground && currentSection == ShowSection.NotStarted)
            {
                currentSection = ShowSection.Starting;
                queues.BackgroundQueue.Queue(background.GetSequences(), QueueLocation.Bottom);
            }

            // While non-background sections are held back, only the background can play, and
            // nothing below runs.
            if (!CanStartNonBackground)
            {
                // A pause or stop took the startup trigger away; it is registered again while the
                // show still waits for it.
                TryAddStartupTrigger(playerEvents);
                return;
            }

            if (currentSection == ShowSection.Starting)
            {
                if (!startup.HasStarted)
                {
                    queues.MainQueue.Queue(startup.GetSequences(), QueueLocation.Bottom);
                }

                // This check also runs in the same call that queued startup, so a show whose
                // startup queues nothing moves straight to animation.
                if (!queues.MainQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, StartupSectionSources))
                {
                    currentSection = ShowSection.Animation;
                    // Concurrent animation is queued once, at the change of section, on the
                    // background queue.
                    if (animation.IsAnimationConcurrent)
                    {
                        queues.BackgroundQueue.Queue(animation.GetSequences(), QueueLocation.Bottom);
                    }
                }
            }

            if (currentSection == ShowSection.Animation)
            {
                // The musical section counts items while the other sections count playback files.
                // With nothing playable in any of them, the show moves to shutdown on the next
                // Run.
                if (Musical.Sequences.Count == 0 && animation.PlaybackFileCount == 0 && background.PlaybackFileCount == 0 && interactivePlayInfo.PlaybackFileCount == 0)
                {
                    IsShuttingDown = true;
                    playerLog.LogInfo("Shutting down show because there are no sequences to play");
                }
                else
                {
                    // TryAddInteractiveTriggers registers the triggers once and is a no-op
                    // afterwards until they are removed.
                    if (addTriggers)
                    {
                        TryAddInteractiveTriggers(playerEvents);
                    }

                    QueueAnimationSequential(queues.BackgroundQueue);

                    // Only queued items are checked, not playing ones, so the next musical items
                    // are queued as soon as none is waiting, even while one still plays.
                    if (!queues.MainQueue.AnyShowSectionsQueued(PlaybackId, MusicalSectionSources))
                    {
                        queues.MainQueue.Queue(Musical.GetNextSequences(), QueueLocation.Bottom);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps sequential animation running while this show's musical items are still playing or
        /// queued, then blanks the queues.
        /// </summary>
        private void RunInterrupting(PlayerQueues queues)
        {
            if (queues.MainQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, MusicalSectionSources))
            {
                QueueAnimationSequential(queues.BackgroundQueue);
            }
            else
            {
                queues.Blank();
                playerLog.LogInfo("Interrupted show: " + Filepath);
            }
        }

        /// <summary>
        /// Shutdown waits for musical and cleanup items but not for a pending musical delay. Then
        /// it plays the shutdown section once and, when none of its items remain, blanks the queues
        /// and marks the show shut down.
        /// </summary>
        private void RunShutdown(PlayerQueues queues)
        {
            if (queues.MainQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, MusicalSectionSourcesMinusDelay))
            {
                QueueAnimationSequential(queues.BackgroundQueue);
            }
            else
            {
                // A show still waiting for its startup trigger skips its shutdown sequences and
                // finishes as soon as no shutdown items remain queued or playing.
                if (CanStartNonBackground && !shutdown.HasStarted)
                {
                    // Animation is taken off the background queue so it does not play under the
                    // shutdown sequences.
                    queues.BackgroundQueue.Remove(PlaySource.ShowAnimation);
                    queues.MainQueue.Queue(shutdown.GetSequences(), QueueLocation.Bottom);
                }
                else if (!queues.MainQueue.AnyShowSectionsPlayingOrQueued(PlaybackId, ShutdownSectionSources))
                {
                    queues.Blank();
                    currentSection = ShowSection.None;
                    IsShutDown = true;
                    logger.LogInformation("RunShutdown: IsShutDown set ({ShowName})", Name);
                }
            }
        }

        /// <summary>
        /// Requeues sequential animation once none of this show's animation items remain, so the
        /// animation loops for as long as callers keep calling this.
        /// </summary>
        private void QueueAnimationSequential(PlayerQueue queue)
        {
            if (animation.IsAnimationSequential && !queue.AnyShowSectionsPlayingOrQueued(PlaybackId, AnimationSectionSources))
            {
                // Copies of the items are queued, not the items already handed to the queue.
                var newPlayerItems = animation.GetSequences().Select(s => s.Copy());
                queue.Queue(newPlayerItems, QueueLocation.Bottom);
            }
        }

        /// <summary>
        /// Lazily yielded sets of play sources that the queue checks use to find one section's
        /// items for this show.
        /// </summary>
        private static IEnumerable<PlaySource> StartupSectionSources
        {
            get
            {
                yield return PlaySource.ShowStartup;
            }
        }

        private static IEnumerable<PlaySource> ShutdownSectionSources
        {
            get
            {
                yield return PlaySource.ShowShutdown;
            }
        }

        private static IEnumerable<PlaySource> MusicalSectionSources
        {
            get
            {
                yield return PlaySource.ShowMusical;
                yield return PlaySource.ShowMusicalCleanup;
                yield return PlaySource.ShowMusicalDelay;
            }
        }

        private static IEnumerable<PlaySource> AnimationSectionSources
        {
            get
            {
                yield return PlaySource.ShowAnimation;
            }
        }

        /// <summary>
        /// Leaves out ShowMusicalDelay, so RunShutdown does not wait on a delay between musical
        /// sequences.
        /// </summary>
        private static IEnumerable<PlaySource> MusicalSectionSourcesMinusDelay
        {
            get
            {
                yield return PlaySource.ShowMusical;
                yield return PlaySource.ShowMusicalCleanup;
            }
        }

        /// <summary>
        /// Acts only while the show is still held back. It releases both flags and stops the wait.
        /// </summary>
        private void HandleStartupTrigger(IPlayerEvents playerEvents)
        {
            var shouldStartSequences = !CanStartBackground || !CanStartNonBackground;

            if (shouldStartSequences)
            {
                playerLog.LogInfo("Startup trigger detected");
                CanStartBackground = true;
                CanStartNonBackground = true;
                IsWaitingForStartTrigger = false;

                // The startup trigger stays registered if the show has interactive triggers, and
                // is removed only when there are none.
                var hasInteractiveTriggers = interactivePlayInfo.GetInteractiveTriggers().Any();
                if (!hasInteractiveTriggers)
                {
                    TryRemoveStartupTrigger(playerEvents);
                }
            }
        }

        /// <summary>
        /// Interactive triggers are logged even while non-background sections are held back, but
        /// only handled once they may play.
        /// </summary>
        private void HandleInteractiveTrigger(PlayerQueues queues, Trigger trigger)
        {
            playerLog.LogInfo("Trigger detected: " + trigger.Description);

            if (CanStartNonBackground)
            {
                interactivePlayInfo.HandleInteractiveTrigger(queues, trigger);
            }
        }

        /// <summary>
        /// Registers the trigger only for BlackOut or NoLeadIn shows with interactive support.
        /// </summary>
        private void TryAddStartupTrigger(IPlayerEvents playerEvents)
        {
            if (!startupTriggerRegistered)
            {
                var willWaitForStartup = StartupTrigger != null && rallerexActivation.SupportsShowInteractiveGroups;
                if (willWaitForStartup)
                {
                    playerLog.LogInfo("Registering startup trigger for " + Filepath);
                    playerEvents.AddTriggers([StartupTrigger!]);

                    IsWaitingForStartTrigger = true;
                }

                // Marked as registered even when nothing was added, so later Run calls do not
                // check again until TryRemoveStartupTrigger clears the flag.
                startupTriggerRegistered = true;
            }
        }

        /// <summary>
        /// Sends the removal whenever a startup trigger exists, whether or not it was registered.
        /// </summary>
        private void TryRemoveStartupTrigger(IPlayerEvents playerEvents)
        {
            if (StartupTrigger != null)
            {
                playerLog.LogInfo("Clearing startup trigger for " + Filepath);
                playerEvents.RemoveTriggers([StartupTrigger]);
                startupTriggerRegistered = false;
            }
        }

        /// <summary>
        /// Marked as registered even when nothing was added, so the check runs once per
        /// registration cycle.
        /// </summary>
        private void TryAddInteractiveTriggers(IPlayerEvents playerEvents)
        {
            if (!interactivePlayInfo.InteractiveTriggersRegistered)
            {
                if (rallerexActivation.SupportsShowInteractiveGroups)
                {
                    var triggers = interactivePlayInfo.GetInteractiveTriggers();
                    if (triggers.Any())
                    {
                        playerLog.LogInfo("Registering interactive triggers: " + Filepath);
                        playerEvents.AddTriggers(triggers);
                    }
                }

                interactivePlayInfo.InteractiveTriggersRegistered = true;
            }
        }

        /// <summary>
        /// Clears the flag so that RunNormal registers the triggers again after Resume.
        /// </summary>
        private void TryRemoveInteractiveTriggers(IPlayerEvents playerEvents)
        {
            if (interactivePlayInfo.InteractiveTriggersRegistered)
            {
                var triggers = interactivePlayInfo.GetInteractiveTriggers();
                if (triggers.Any())
                {
                    playerLog.LogInfo("Clearing interactive triggers: " + Filepath);
                    playerEvents.RemoveTriggers(triggers);
                }

                interactivePlayInfo.InteractiveTriggersRegistered = false;
            }
        }

        /// <summary>
        /// Lifecycle of InitializeAsync, kept in initStatus.
        /// </summary>
        private enum InitStatus
        {
            NotInitialized,
            InProgress,
            Done,
        }
    }
}
