using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.DotNetShared.Threading;
using ZenriVel.PlayerLib.Comm;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib;

/// <summary>
/// Drives playback from a repeating send tick: each tick runs the active show and the main and
/// background queues, sends one frame, raises a timecode event and then a status update. Almost
/// every public member takes playerLock, so commands from callers and the timer tick never
/// interleave.
/// </summary>
public sealed class Player : IPlayer, ILightingTimer, IDisposable
{
    private readonly IRallerexMediaPlayer mediaPlayer;
    private readonly PlayerSequenceFactory sequencePlayInfoFactory;
    private readonly IPlayerEvents playerEvents;
    private readonly ILORActivation rallerexActivation;
    private readonly IPlaybackFileService playbackFileService;
    private readonly IBackgroundTaskManager backgroundTaskManager;
    private readonly ILogger logger;
    private readonly Stopwatch lightingCommandsStopwatch = new();
    private readonly IOutputs outputs;
    private readonly LockObject playerLock = new("playerLock");
    private readonly PlayerQueues playerQueues;
    /// <summary>
    /// Reentrancy flag for OnSendLightingCommands, holding 0 when idle and 1 while a tick runs. It
    /// is read and written only through Interlocked.
    /// </summary>
    private int processingLightingCommands;
    /// <summary>
    /// Only the send tick moves a show in or out of activeShow. nextShow waits here until the
    /// active show has shut down.
    /// </summary>
    private PlayerShow activeShow;
    private PlayerShow nextShow;
    private PlaybackState playbackState = PlaybackState.Stopped;

    /// <summary>
    /// The constructor for play L5 sequences through RALLEREX networks.
    /// </summary>
    public Player(PlayerLog playerLog, ILORActivation rallerexActivation, IPlayerEvents playerEvents, IRallerexMediaPlayer mediaPlayer, IPlaybackFileService playbackFileService, IBackgroundTaskManager backgroundTaskManager, IOutputs outputs)
    {
        this.PlayerLog = playerLog;
        this.mediaPlayer = mediaPlayer;
        this.rallerexActivation = rallerexActivation;
        this.playerEvents = playerEvents;
        this.playbackFileService = playbackFileService;
        this.backgroundTaskManager = backgroundTaskManager;
        this.outputs = outputs;
        logger = Global.LogFactory.CreateLogger<Player>();
        logger.LogInformation("Creating: Player");
        sequencePlayInfoFactory = new PlayerSequenceFactory(mediaPlayer, this, playbackFileService, outputs, rallerexActivation);

        playerQueues = new PlayerQueues(playerLog, playerEvents);

        // Subscriptions made here are removed in Dispose. Any handler added here must also be
        // unhooked there, or the events object keeps this player alive.
        this.playerEvents.BufferLightingCommands += OnBufferLightingCommands;
        this.playerEvents.SendLightingCommands += OnSendLightingCommands;
        this.playerEvents.InputTrigger += OnInputTrigger;
        this.mediaPlayer.SyncMediaPlayer += MediaPlayer_OnSync;
        this.mediaPlayer.MediaFailed += MediaPlayer_OnMediaFailed;
    }

    public PlayerLog PlayerLog { get; }

    /// <summary>
    /// Execute the specified show.
    /// </summary>
    /// <param name="showEvent">The show execution event to start a show.</param>
    public void SetNextShow(MonitoredShowEvent showEvent)
    {
        // With no media player present, SetNextShow, Enable and the Play, Add, Resume, Next,
        // Previous and Restart commands do nothing. Play(PlayOptions) returns null in that case.
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return;
        }
        using (MonitorLock.CreateLock(playerLock, logger, nameof(SetNextShow)))
        {
            // The show file is read while the lock is held, so commands and ticks wait until the
            // read finishes. When the load fails, nextShow keeps its previous value.
            var show = LoadShow(showEvent.Filepath);
            if (show is not null)
            {
                logger.LogInformation("{method}: {ShowName}", nameof(SetNextShow), showEvent.Name);
                // A show still waiting to start is replaced, so it is disposed here.
                this.nextShow?.Dispose();
                this.nextShow = new PlayerShow(showEvent, show, this.PlayerLog, this.rallerexActivation, sequencePlayInfoFactory, playbackFileService);
                // Initialization is only started here and is not awaited. The send tick starts the
                // show once IsInitialized becomes true.
                nextShow.InitializeAsync(backgroundTaskManager);
            }
        }
    }

    /// <summary>
    /// Gets the playing show.
    /// </summary>
    public IPlayerShow ActiveShow => activeShow;

    /// <summary>
    /// Gets the next show.
    /// </summary>
    public IPlayerShow NextShow => nextShow;

    /// <summary>
    /// Occurs when a show is started.
    /// </summary>
    public event EventHandler<ShowEventArgs> ShowStarted;

    /// <summary>
    /// Occurs when a show ends.
    /// </summary>
    public event EventHandler<ShowEventArgs> ShowEnded;

    /// <summary>
    /// Occurs when the player status is updated.
    /// </summary>
    public event EventHandler<SequencePlayerStatusUpdatedEventArgs> StatusUpdated;

    public void Dispose()
    {
        this.playerEvents.BufferLightingCommands -= OnBufferLightingCommands;
        this.playerEvents.SendLightingCommands -= OnSendLightingCommands;
        this.playerEvents.InputTrigger -= OnInputTrigger;
        this.mediaPlayer.SyncMediaPlayer -= MediaPlayer_OnSync;
        this.mediaPlayer.MediaFailed -= MediaPlayer_OnMediaFailed;

        // EndShow runs before the show is disposed, so End can still use the show and the queues
        // are cleared. activeShow may be null here, and EndShow accepts that.
        EndShow(activeShow);
        activeShow?.Dispose();
        nextShow?.Dispose();
        playerQueues.Dispose();
    }

    #region IPlayer implementation

    /// <summary>
    /// Starts sending lighting signals. First this object needs to be enabled to start playing.
    /// </summary>
    public void Enable()
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return;
        }
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Enable)))
        {
            this.PlaybackState = PlaybackState.Playing;
            // Time spent disabled is not played: the first tick after Enable measures no time.
            lightingCommandsStopwatch.Reset();
            this.playerEvents.Enable();
        }
    }

    /// <summary>
    /// If disabled it will not send any more lighting signals. This does not end the show.
    /// </summary>
    public void Disable()
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Disable)))
        {
            this.playerEvents.Disable();
            // Blank takes playerLock a second time on this thread. This works only because
            // MonitorLock is assumed to be reentrant, as Monitor is.
            Blank();
        }
    }

    /// <summary>
    /// Remove all the sequences in queue and stop.
    /// </summary>
    public void Blank()
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Blank)))
        {
            this.PlaybackState = PlaybackState.Stopped;
            this.PendingStopOption = null;
            playerQueues.Blank();
            // StopOption.None shuts the show down at once with no pending stop. The send tick then
            // ends the show and clears the queues.
            activeShow?.Shutdown(playerEvents, playerQueues, StopOption.None);
        }
    }

    /// <summary>
    /// Clears all the sequences in queue.
    /// </summary>
    public void Clear()
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Clear)))
        {
            // After a Clear the state is Playing with nothing queued. On the next tick where no
            // show is active and the queues are empty, the state becomes Stopped.
            this.PlaybackState = PlaybackState.Playing;
            this.PendingStopOption = null;
            playerQueues.Clear();
        }
    }

    /// <summary>
    /// Play all the sequences specified. If nothing is playing, it will start each sequence in the specified order. 
    /// If something is playing it will blank the current sequence and start the list provided.
    /// </summary>
    public void Play(IReadOnlyCollection<PlayOptions> sequenceFiles)
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return;
        }
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Play)))
        {
            this.PlaybackState = PlaybackState.Playing;
            this.PendingStopOption = null;
            // The main queue is emptied before the new list goes in, so the new sequences take its
            // place instead of following it.
            playerQueues.MainQueue.Blank();
            var sequencesToQueue = sequencePlayInfoFactory.Create(sequenceFiles);
            playerQueues.MainQueue.Queue(sequencesToQueue, QueueLocation.Bottom);
        }
    }

    /// <summary>
    /// Play the specified sequence.
    /// </summary>
    public IPlayerSequence Play(PlayOptions sequenceFile)
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return null;
        }
        PlayerSequence result;
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Play)))
        {
            this.PlaybackState = PlaybackState.Playing;
            this.PendingStopOption = null;
            playerQueues.MainQueue.Blank();
            // The single item is wrapped in a one-element collection for the factory. The factory
            // may produce nothing, and then the queue stays empty and null is returned.
            result = sequencePlayInfoFactory.Create([sequenceFile]).FirstOrDefault();
            if (result is not null)
            {
                playerQueues.MainQueue.Queue([result], QueueLocation.Bottom);
            }
        }
        return result;
    }

    /// <summary>
    /// Play the specified sequences and make them play next (after the current sequence).
    /// </summary>
    public void Interrupt(IReadOnlyCollection<PlayOptions> sequenceFiles, bool playingStartsNext)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Interrupt)))
        {
            this.PlaybackState = PlaybackState.Playing;
            var sequencesToQueue = sequencePlayInfoFactory.Create(sequenceFiles).ToList();
            // Unlike the other queue commands, Interrupt does not check for a media player and
            // leaves PendingStopOption unchanged.
            playerQueues.MainQueue.Interrupt(sequencesToQueue, playingStartsNext);
        }
    }

    /// <summary>
    /// Add the specified sequence to the end of the queue.
    /// </summary>
    public void Add(IReadOnlyCollection<PlayOptions> sequenceFiles, QueueLocation queueLocation)
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return;
        }
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Add)))
        {
            this.PlaybackState = PlaybackState.Playing;
            this.PendingStopOption = null;
            var sequencesToQueue = sequencePlayInfoFactory.Create(sequenceFiles);
            playerQueues.MainQueue.Queue(sequencesToQueue, queueLocation);
        }
    }

    /// <summary>
    /// Pauses the lighting signals for the queued sequences with the specified option. Note: the current 
    /// Sequence will continue to be sent to the lights, but not counted.
    /// MasterAndNotVerified, IndividualAndVerified, NonEssentialGroups: will pause communication with the 
    /// effected outputs and retain the currently playing portion of the sequence. This allows another
    /// sequence to be played and once the pause is finished, resume play from the last location.
    /// All: Is a special case and will not resume play as it blanks all lights and does not communicate with
    /// outputs. This will be used to end a show. Typically you would rather Blank at that point.
    /// </summary>
    public void Pause(StopOption stopOption)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Pause)))
        {
            PauseInternal(stopOption);
            // With no show, the queues pause themselves (a show pauses them in PauseInternal).
            if (activeShow is null)
            {
                playerQueues.Pause(stopOption);
            }
        }
    }

    /// <summary>
    /// Pauses playback.
    /// </summary>
    private void PauseInternal(StopOption stopOption)
    {
        // None pauses immediately. Any other option means Pausing, and it becomes Paused on a tick
        // where no show is active and the queues are empty.
        this.PlaybackState = stopOption == StopOption.None ? PlaybackState.Paused : PlaybackState.Pausing;
        this.PendingStopOption = stopOption;
        activeShow?.Pause(playerEvents, playerQueues, stopOption);
    }

    /// <summary>
    /// Stops the lighting signals for the queued sequences, after the specified pause time. 
    /// The first upcoming sequence will not be counted, next will not begin until after the pause.
    /// MasterAndNotVerified, IndividualAndVerified, NonEssentialGroups: will end the current sequence,
    /// remove it from the queue and start sending lighting signals.
    /// This allows a sequence to interrupt the existing sequence.
    /// All: Is a special case and will clear all sequences in the queue. This will be used 
    /// to end a show. Typically you would rather Blank at that point.
    /// </summary>
    public void Stop(StopOption stopOption)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Stop)))
        {
            // Gracefully, what a pause holds plays out first, and a paused show runs its shutdown.
            if (stopOption == StopOption.Normal)
            {
                playerQueues.Resume();
                activeShow?.Resume();
            }
            StopInternal(stopOption);
            // With no show, the queues stop as a show's shutdown stops them: at once all ends;
            // gracefully what plays finishes and nothing queued follows.
            if (activeShow is null)
            {
                if (stopOption == StopOption.Immediate)
                {
                    playerQueues.Blank();
                }
                else
                {
                    playerQueues.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Cancels or Stops play.
    /// </summary>
    private void StopInternal(StopOption stopOption)
    {
        // None stops immediately. Any other option means Stopping, and it becomes Stopped on a
        // tick where no show is active and the queues are empty.
        this.PlaybackState = stopOption == StopOption.None ? PlaybackState.Stopped : PlaybackState.Stopping;
        this.PendingStopOption = stopOption;
        activeShow?.Shutdown(playerEvents, playerQueues, stopOption);
    }

    /// <summary>
    /// Restart playback.
    /// </summary>
    public void Resume()
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return;
        }
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Resume)))
        {
            this.PlaybackState = PlaybackState.Playing;
            this.PendingStopOption = null;
            playerQueues.Resume();
            activeShow?.Resume();
        }
    }

    /// <summary>
    /// Plays next sequence.
    /// </summary>
    public void Next()
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return;
        }
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Next)))
        {
            this.PlaybackState = PlaybackState.Playing;
            this.PendingStopOption = null;
            playerQueues.MainQueue.Next();
        }
    }

    /// <summary>
    /// Plays previous sequence.
    /// </summary>
    public void Previous()
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return;
        }
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Previous)))
        {
            this.PlaybackState = PlaybackState.Playing;
            this.PendingStopOption = null;
            playerQueues.MainQueue.Previous();
        }
    }

    /// <summary>
    /// Restarts current sequence.
    /// </summary>
    public void Restart()
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return;
        }
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Restart)))
        {
            this.PlaybackState = PlaybackState.Playing;
            this.PendingStopOption = null;
            playerQueues.Restart();
        }
    }

    /// <summary>
    /// Remove specified sequence from queue.
    /// </summary>
    public void Remove(IReadOnlyCollection<Guid> playbackIds)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Remove)))
        {
            playerQueues.Remove(playbackIds);
            // The player state is updated to match the main queue: paused or stopped, or playing
            // when the paused item is gone and the next one starts.
            if (UpdatePlaybackState() && this.PlaybackState == PlaybackState.Paused && playerQueues.MainQueue.AnyQueued)
            {
                this.PlaybackState = PlaybackState.Playing;
                this.PendingStopOption = null;
            }
        }
    }

    /// <summary>
    /// Move specified show to specified position.
    /// </summary>
    public void Move(IReadOnlyCollection<Guid> playbackIds, QueueLocation location)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Move)))
        {
            playerQueues.Move(playbackIds, location);
        }
    }

    /// <summary>
    /// Copy specified show to specified position.
    /// </summary>
    public void Copy(IReadOnlyCollection<Guid> playbackIds, QueueLocation location)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(Copy)))
        {
            playerQueues.Copy(playbackIds, location);
        }
    }

    /// <summary>
    /// If the sequence currently playing is musical, it will add a copy to the top of the queue.
    /// </summary>
    public void RepeatMusical()
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(RepeatMusical)))
        {
            var playing = playerQueues.MainQueue.PlayingCopy;
            // RepeatMusical needs a show because the copy comes from the show's Musical sequences.
            // Nothing is queued when nothing is playing.
            if (activeShow != null && playing.Count > 0)
            {
                var playingItem = playing[0];
                var queued = playerQueues.MainQueue.QueuedCopy;
                // This check keeps a second press from stacking duplicates: if the item is already
                // first in the queue, no copy is added.
                if (queued.Count == 0 || queued[0].ItemId != playingItem.ItemId)
                {
                    playerQueues.MainQueue.Queue(activeShow.Musical.GetSequences([playingItem.ItemId]), QueueLocation.Top);
                }
            }
        }
    }

    /// <summary>
    /// Plays the item next or move it to the top of the queue if already in the queue.
    /// </summary>
    public void PlayNext(Guid itemId)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(PlayNext)))
        {
            if (activeShow == null)
            {
                return;
            }
            var queued = playerQueues.MainQueue.QueuedCopy;
            // Nothing is done when the item is already next in the queue.
            if (queued.Count > 0 && queued[0].ItemId == itemId)
            {
                return;
            }
            var item = queued.FirstOrDefault(i => i.ItemId == itemId);
            if (item == null)
            {
                playerQueues.MainQueue.Queue(activeShow.Musical.GetSequences([itemId]), QueueLocation.Top);
            }
            else
            {
                // Move works by queue entry Id, while the search above matched on ItemId.
                playerQueues.MainQueue.Move([item.Id], QueueLocation.Top);
            }
        }
    }

    /// <summary>
    /// Resets the queue and sorts it as per specified list.
    /// </summary>
    public void ResetQueue(IReadOnlyCollection<Guid> itemIds)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(ResetQueue)))
        {
            if (activeShow != null)
            {
                playerQueues.MainQueue.Clear();
                playerQueues.MainQueue.Queue(activeShow.Musical.GetSequences(itemIds), QueueLocation.Bottom);
            }
        }
    }

    /// <summary>
    /// Tells whether the audio is muted.
    /// </summary>
    public bool IsMuted
    {
        get => mediaPlayer.IsMuted;
        set => mediaPlayer.IsMuted = value;
    }

    /// <summary>
    /// Gets and sets the volume percentage, or -1 if not supported.
    /// </summary>
    public int VolumePercentage
    {
        get => mediaPlayer.Volume;
        set => mediaPlayer.Volume = value;
    }

    /// <summary>
    /// Gets and sets the dimming percentage (0-100). 0=OFF, 100=BRIGHT, -1=unknown
    /// </summary>
    public int DimmingPercentage
    {
        // This is a static MasterBrightness, so setting it affects all playback and not only this
        // player.
        get => SequencePlayback.MasterBrightness;
        set => SequencePlayback.MasterBrightness = value;
    }

    /// <summary>
    /// Gets the playback state.
    /// </summary>
    public PlaybackState PlaybackState
    {
        get => playbackState;
        private set
        {
            logger.LogDebug("Setting PlaybackState to {state}", value);
            playbackState = value;
        }
    }

    /// <summary>
    /// Gets the pending stop option upon shutdown or stop of playback, if any.
    /// </summary>
    public StopOption? PendingStopOption { get; private set; }

    #endregion IPlayer implementation

    /// <summary>
    /// Gets the current playing sequences.
    /// </summary>
    public IPlayerItem[] GetNowPlaying()
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(GetNowPlaying)))
        {
            return playerQueues.AllPlaying.OfType<IPlayerItem>().ToArray();
        }
    }

    /// <summary>
    /// Gets the main playing item.
    /// </summary>
    public PlayerItem MainPlaying
    {
        get
        {
            // This getter reads without taking playerLock and relies on PlayingCopy returning a
            // snapshot. The media event handlers call it.
            var playing = playerQueues.MainQueue.PlayingCopy;
            return playing.Count == 0 ? null : playing[0];
        }
    }

    /// <summary>
    /// Gets the queued sequences.
    /// </summary>
    public IPlayerItem[] GetQueuedToPlay()
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(GetQueuedToPlay)))
        {
            return playerQueues.AllQueued.OfType<IPlayerItem>().ToArray();
        }
    }

    /// <summary>
    /// Gets the last time span if available.
    /// </summary>
    public bool TryGetTimer(out TimeSpan elapsed)
    {
        var gotLock = false;
        elapsed = TimeSpan.Zero;
        if (lightingCommandsStopwatch.IsRunning)
        {
            try
            {
                Monitor.TryEnter(playerLock, ref gotLock);
                if (gotLock)
                {
                    elapsed = lightingCommandsStopwatch.Elapsed;
                }
            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(playerLock);
                }
            }
        }
        return gotLock;
    }

    /// <summary>
    /// Sends lighting commands to the outputs.
    /// </summary>
    private void OnSendLightingCommands(object sender, EventArgs e)
    {
        // Skip if already processing a show
        if (Interlocked.Exchange(ref this.processingLightingCommands, 1) != 0)
        {
            return;
        }
        try
        {
            List<IPlayerItem> allPlaying, allQueued;
            SequencePlayerStatusUpdatedEventArgs args;
            // A null logger is passed, presumably so this high-rate path does not write a lock log
            // entry on every tick.
            using (MonitorLock.CreateLock(playerLock, logger: null, nameof(OnSendLightingCommands)))
            {
                // If another lighting timer loop has not completed yet then elapsed will be invalid
                var elapsed = TimeSpan.Zero;
                if (lightingCommandsStopwatch.IsRunning)
                {
                    elapsed = lightingCommandsStopwatch.Elapsed;
                }
                // The stopwatch restarts on every tick, so elapsed is always measured against the
                // previous tick.
                lightingCommandsStopwatch.Restart();
                var timecodeStatus = default(TimecodeStatus);
                if (this.activeShow is not null)
                {
                    if (activeShow.HasStarted && !activeShow.HasEnded)
                    {
                        // A show in Pausing or Stopping keeps running so it can reach the point
                        // where it halts. When the state is Paused, only the timecode is reported.
                        if (this.PlaybackState is PlaybackState.Stopping or PlaybackState.Pausing or PlaybackState.Playing)
                        {
                            activeShow.Run(playerEvents, playerQueues);
                            timecodeStatus = playerQueues.MainQueue.Run(activeShow, elapsed);
                            // The background queue runs only when the main queue is neither paused
                            // nor stopped.
                            if (UpdatePlaybackState())
                            {
                                playerQueues.BackgroundQueue.Run(activeShow, elapsed);
                            }
                            this.outputs.SendFrame();
                        }
                        else if (this.PlaybackState == PlaybackState.Paused)
                        {
                            timecodeStatus = playerQueues.MainQueue.GetTimecodeStatus();
                        }
                    }
                }
                else
                {
                    // Sequences queued without a show still play. The queue receives a null show.
                    timecodeStatus = playerQueues.MainQueue.Run(null, elapsed);
                    UpdatePlaybackState();
                    this.outputs.SendFrame();
                }
                playerEvents.RaiseSendTimecodeEvent(timecodeStatus);
                if (playerQueues.IsEmpty && activeShow is null)
                {
                    if (this.PlaybackState == PlaybackState.Pausing)
                    {
                        this.PlaybackState = PlaybackState.Paused;
                        this.PendingStopOption = null;
                    }
                    else if (PlaybackState is PlaybackState.Playing or PlaybackState.Stopping)
                    {
                        this.PlaybackState = PlaybackState.Stopped;
                        this.PendingStopOption = null;
                    }
                }
                // The lists are copied while the lock is held so that the status event, raised
                // after the lock is released, sees one consistent snapshot.
                allPlaying = new List<IPlayerItem>(playerQueues.AllPlaying);
                allQueued = new List<IPlayerItem>(playerQueues.AllQueued);
            }

            // If done with show, end it and let listeners know
            if (activeShow is not null && activeShow.IsShutDown)
            {
                var show = activeShow;
                // The queues are cleared under playerLock, as the commands change them.
                using (MonitorLock.CreateLock(playerLock, logger: null, nameof(OnSendLightingCommands)))
                {
                    EndShow(show);
                }
                ShowEnded?.Invoke(this, new ShowEventArgs(show));
                // activeShow is cleared before Dispose, so nothing reached through this object
                // sees a disposed show.
                this.activeShow = null;
                show.Dispose();
            }

            // If need to start next show, do that and let listeners know; under playerLock, so a
            // show that SetNextShow sets meanwhile is not lost.
            using (MonitorLock.CreateLock(playerLock, logger: null, nameof(OnSendLightingCommands)))
            {
                if (this.activeShow == null && this.nextShow != null)
                {
                    logger.LogInformation("{method}: Starting next show {ShowName}", nameof(OnSendLightingCommands), nextShow.Name);
                    this.activeShow = this.nextShow;
                    this.nextShow = null;
                    // A show that was paused while it waited keeps its paused state when it becomes
                    // active.
                    this.PlaybackState = activeShow.IsPaused ? PlaybackState.Paused : PlaybackState.Playing;
                    this.PendingStopOption = null;
                }
            }

            // If show not yet started, start it and let listeners know
            if (activeShow is not null && activeShow.IsInitialized && activeShow.HasStarted == false)
            {
                logger.LogInformation("{method}: Starting initialized show {ShowName}", nameof(OnSendLightingCommands), activeShow.Name);
                activeShow.Start(playerEvents);
                ShowStarted?.Invoke(this, new ShowEventArgs(activeShow));
            }

            // IsLooping is always reported as false.
            args = new SequencePlayerStatusUpdatedEventArgs(allPlaying, allQueued)
            {
                IsLooping = false,
                PlaybackState = this.PlaybackState,
                PendingStopOption = this.PendingStopOption,
                IsMuted = this.IsMuted,
                VolumePercentage = this.VolumePercentage,
                DimmingPercentage = this.DimmingPercentage,
                ActiveShow = this.ActiveShow
            };

            // Let listeners know about status updates
            StatusUpdated?.Invoke(sender, args);
        }
        catch (Exception ex)
        {
            // An exception here is logged and the tick ends early. The finally block still clears
            // the flag, so later ticks can run.
            PlayerLog.LogError("Error sending lighting commands: " + ex.Message, ex);
        }
        finally
        {
            Interlocked.Exchange(ref this.processingLightingCommands, 0);
        }
    }

    /// <summary>
    /// Buffer lighting commands to the outputs.
    /// </summary>
    private void OnBufferLightingCommands(object sender, EventArgs e)
    {
        List<PlayerSequence> allPlaying;
        using (MonitorLock.CreateLock(playerLock, logger: null, nameof(OnBufferLightingCommands)))
        {
            // Only the list of sequences is taken inside the lock. Buffering the data can be slow,
            // so it runs outside the lock to avoid holding up commands and send ticks.
            allPlaying = [.. playerQueues.AllPlaying.OfType<PlayerSequence>()];
        }
        // do this outside the lock:
        foreach (var sequence in allPlaying)
        {
            sequence.BufferLightingData();
        }
    }

    /// <summary>
    /// Occurs when an input trigger occurs.
    /// </summary>
    private void OnInputTrigger(object sender, Trigger trigger)
    {
        using (MonitorLock.CreateLock(playerLock, logger, nameof(OnInputTrigger)))
        {
            this.activeShow?.HandleTrigger(playerEvents, playerQueues, trigger);
        }
    }

    /// <summary>
    /// Returns false after moving the player to Paused or Stopped with no stop option, and returns
    /// true when the main queue can keep running.
    /// </summary>
    private bool UpdatePlaybackState()
    {
        if (this.playerQueues.MainQueue.IsPaused)
        {
            PauseInternal(StopOption.None);
            return false;
        }
        if (this.playerQueues.MainQueue.IsStopped)
        {
            StopInternal(StopOption.None);
            return false;
        }
        return true;
    }

    private void EndShow(PlayerShow show)
    {
        // Clearing the queues here means a new show always starts with empty queues.
        this.PendingStopOption = null;
        show?.End(this.playerEvents);
        this.playerQueues.Clear();
    }

    private IShow LoadShow(string showFilepath)
    {
        if (!mediaPlayer.IsMediaPlayerPresent)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(showFilepath))
        {
            return null;
        }
        try
        {
            logger.LogInformation("LoadShow: {ShowFile}", showFilepath);
            return ShowFile.FromFile(showFilepath);
        }
        catch (Exception ex)
        {
            this.PlayerLog.LogError("Cannot read show file: " + showFilepath, ex);
            return null;
        }
    }

    private bool IsNewShowDifferent(MonitoredShowEvent newShowEvent, IShow newShow,
        IPlayerShow currentShowInfo, IPlayerShow queuedShowInfo)
    {
        // The new contents count as changed only when they match neither the current show nor the
        // queued show. A null show on either side is passed through to HasSameContents.
        var showContentsHaveChanged = !newShow.HasSameContents(currentShowInfo?.Show) && !newShow.HasSameContents(queuedShowInfo?.Show);
        if (showContentsHaveChanged)
        {
            this.PlayerLog.LogInfo(newShowEvent.Name + "'s contents have changed");
        }
        return showContentsHaveChanged;
    }

    /// <summary>
    /// Occurs when sequence state changes.
    /// </summary>
    private void MediaPlayer_OnSync(object sender, MediaSyncEventArgs e)
    {
        // Sync is applied only when the media is open and playing, the file matches the current
        // main sequence, and the player time is greater than zero.
        if (e.MediaState != RallerexMediaState.Playing || e.IsMediaOpened == false)
        {
            return;
        }
        if ((this.MainPlaying is not PlayerSequence sequence) || (e.MediaFilepath != sequence.MediaFilepath))
        {
            return;
        }

        if (e.PlayerTime > TimeSpan.Zero)
        {
            sequence.SyncTo(e.PlayerTime);
        }
    }

    /// <summary>
    /// Occurs when media fails.
    /// </summary>    
    private void MediaPlayer_OnMediaFailed(object sender, MediaFailedEventArgs e)
    {
        if (this.MainPlaying is not PlayerSequence sequence)
        {
            return;
        }

        // A failure is recorded only against the current main sequence, and only if that sequence
        // uses the failing file.
        if (e.MediaFilepath == sequence.MediaFilepath)
        {
            sequence.ErrorText = "Media Player error";
        }
    }
}
