/*
 * Wraps one sequence for playback. It gets a playback file either from a path it is given or by
 * awaiting a create job, then derives the duration and the mark-in/mark-out window from that file.
 * The base class drives it through OnPlay, OnRun, OnPause, OnResume and OnStop: OnPlay opens the
 * media, and OnRun holds the lights until the media player reports the file open, then sends
 * lighting commands for the elapsed time. SyncTo and OnPlay steer the lights through syncAdjust,
 * which the next OnRun uses once. A small extension class walks and disposes lists of player
 * items.
 */
using System.Diagnostics;

using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.PlayerLib.Comm;

using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib;

[DebuggerDisplay("{Name}-{Id}")]
internal sealed class PlayerSequence : PlayerItem, IPlayerSequence
{
    private readonly ILogger logger = Global.LogFactory.CreateLogger<PlayerSequence>();
    private readonly IOutputs outputs;
    private readonly IRallerexMediaPlayer mediaPlayer;
    private readonly ILightingTimer lightingTimer;
    private readonly ILORActivation activation;
    private readonly IPlaybackFileService playbackFileService;
    /// <summary>
    /// Filled by SetPlaybackFile and passed on by Copy; a copy made while it is still empty asks
    /// the service for the create job again.
    /// </summary>
    private string playbackFilepath;
    private SequencePlayback playbackFile;
    private TimeSpan duration;
    private TimeSpan playbackDuration;
    private TimeSpan playbackStart;
    private TimeSpan playbackEnd;
    /// <summary>
    /// A correction added to the elapsed time on the next OnRun only; OnPlay seeds it from the
    /// lighting timer and SyncTo sets it to a small drift.
    /// </summary>
    private TimeSpan syncAdjust = TimeSpan.Zero;



    internal PlayerSequence(IRallerexMediaPlayer mediaPlayer,
                            ILightingTimer lightingTimer,
                            ILORActivation activation,
                            PlayOptions playOptions,
                            Guid showId,
                            InteractiveGroup group,
                            string playbackFilepath,
                            IPlaybackFileService playbackFileService,
                            IOutputs outputs) : base(playOptions, showId, group)
    {
        this.playbackFilepath = playbackFilepath;
        this.mediaPlayer = mediaPlayer;
        this.lightingTimer = lightingTimer;
        this.activation = activation;
        this.playbackFileService = playbackFileService;
        this.outputs = outputs;
        // Built from the source and the sequence path, not the playback path, and fixed for the
        // item's lifetime.
        LogText = Source.ToUIString() + ": " + Filepath;

        if (string.IsNullOrEmpty(playbackFilepath))
        {
            if (!string.IsNullOrEmpty(Filepath))
            {
                // This is not awaited, so the constructor returns at once. SetPlaybackFile runs
                // later, when the job completes, and a failed or throwing job leaves playbackFile
                // null with its error.
                CreatePlaybackFileAsync();
            }
        }
        else
        {
            // A given playback path is opened synchronously, so the item is initialized before the
            // constructor returns.
            SetPlaybackFile(playbackFilepath);
        }

        logger.LogDebug($"PlayerSequence ctor: {LogText} {Id}");
    }

    public override string Name => PlayOptions.Sequence.Name;
    public override PlaySource Source => PlayOptions.Sequence.Source;

    public override string Filepath => PlayOptions.Sequence.Filepath;

    public override string MediaFilepath => playbackFile?.MediaFilename ?? string.Empty;

    public override string LogText { get; }

    public override TimeSpan Duration => duration;

    public override TimeSpan PlaybackDuration => playbackDuration;

    public override TimeSpan PlaybackPosition => playbackFile?.MasterClock ?? TimeSpan.Zero;

    public override TimeSpan PlaybackStart => playbackStart;

    public override TimeSpan PlaybackEnd => playbackEnd;

    /// <summary>
    /// While set, OnRun sends no lighting and reports zero.
    /// </summary>
    private bool WaitingForMediaToLoad { get; set; }

    protected override void OnPlay(IPlayerEvents playerEvents)
    {
        if (playbackFile != null && !string.IsNullOrEmpty(playbackFile.CommandKey) && playerEvents != null)
        {
            playerEvents.RaiseShellCommandEvent(this, playbackFile);
        }

        playbackFile?.StartPlay(PlaybackStart);
        syncAdjust = TimeSpan.Zero;

        // Example: the timer reports 0.3 s and the first OnRun gets 0.5 s elapsed, so lights are
        // sent for 0.2 s.
        if (lightingTimer.TryGetTimer(out TimeSpan timer))
        {
            syncAdjust = -timer;
        }

        if (AllowsMediaPlayback)
        {
            WaitingForMediaToLoad = true;

            mediaPlayer.OpenMediaFile(MediaFilepath);
        }

    }

    protected override void OnStop()
    {
        // The path check keeps this item from stopping media that another item has since opened in
        // the shared player.
        if (AllowsMediaPlayback && mediaPlayer.MediaFilepath == MediaFilepath)
        {
            mediaPlayer.StopAsync();
        }

        // The return skips the cache reset, so lights-off replaces it rather than adding to it.
        if (PlayOptions.EndOptions.LightsOffAtEnd)
        {
            playbackFile?.SendLightsOff();
            return;
        }

        playbackFile?.ResetCachedRALLEREXIntensity();
    }

    protected override void OnPause()
    {
        if (AllowsMediaPlayback && mediaPlayer.MediaFilepath == MediaFilepath)
        {
            mediaPlayer.PauseAsync();
        }
    }

    protected override void OnResume()
    {
        if (AllowsMediaPlayback && mediaPlayer.MediaFilepath == MediaFilepath)
        {
            mediaPlayer.ResumeAsync();
        }
    }

    protected override TimeSpan OnRun(TimeSpan elapsedTime)
    {
        // Until a file exists, because a job is pending or a build failed, nothing is sent.
        if (playbackFile is null)
        {
            return TimeSpan.Zero;
        }

        bool isRunning = true;

        if (WaitingForMediaToLoad)
        {
            if (mediaPlayer.IsMediaOpened)
            {
                WaitingForMediaToLoad = false;

                // Media starts at the mark-in point at normal speed, in the same tick that
                // lighting starts.
                mediaPlayer.PlayAsync(new MediaPlayArgs { StartTime = PlaybackStart, SpeedRatio = 1 });
            }
            else
            {
                isRunning = false;
            }
        }
        if (isRunning)
        {
            // Clearing after the send means an adjustment shifts only this one call.
            playbackFile.SendLightingCommands(elapsedTime + syncAdjust);
            syncAdjust = TimeSpan.Zero;

            // Show time is the sequence's timecode offset plus the playback clock.
            return PlayOptions.Sequence.Timecode + playbackFile.MasterClock;
        }

        return TimeSpan.Zero;
    }

    public override void BufferLightingData()
    {
        playbackFile?.BufferLightingData();
    }

    public override PlayerItem Copy()
    {
        return new PlayerSequence(mediaPlayer, lightingTimer, activation, PlayOptions, ShowId, InteractiveGroup, playbackFilepath, playbackFileService, outputs);
    }

    public override bool IsPlaybackAtEnd()
    {
        // A failed build sets IsInitialized without a file, so the null check below ends that item
        // at once.
        if (!IsInitialized)
            return false;

        // A looping file ends only once looping is done and the position has reached mark-out.
        return playbackFile == null || (playbackFile.IsDoneLooping && PlaybackPosition >= PlaybackEnd);
    }

    /// <summary>
    /// Compares an outside time with where the lights are, which is the timer plus the master
    /// clock. Example: time 10.05 s, timer 0, clock 10.0 gives a diff of 0.05 s, which is inside
    /// the open window from -0.1 to 0.2 s and becomes syncAdjust; a diff of 0.5 s or -0.2 s
    /// restarts the file at the given time.
    /// </summary>
    public void SyncTo(TimeSpan time)
    {
        if (playbackFile != null && lightingTimer.TryGetTimer(out TimeSpan timer))
        {
            TimeSpan lightsPosition = timer + playbackFile.MasterClock;

            TimeSpan diff = time - lightsPosition;

            double seconds = diff.TotalSeconds;

            if (seconds is > -0.1 and < 0.2)
            {
                syncAdjust = diff;
            }
            else
            {
                playbackFile.StartPlay(time);
            }
        }
    }

    private void SetPlaybackFile(string filepath)
    {
        playbackFilepath = filepath;

        if (string.IsNullOrEmpty(playbackFilepath))
            return;

        playbackFile = new SequencePlayback(playbackFilepath, outputs, PlayerLog);
        ErrorText = playbackFile.ErrorText;
        // The file's Length is read as milliseconds.
        duration = TimeSpan.FromMilliseconds(playbackFile.Length);

        TimeSpan? start = PlayOptions.RunOptions.MarkIn;
        // Mark-in counts only when positive; null, zero or negative values start at zero.
        playbackStart = start.HasValue && start.Value > TimeSpan.Zero ? start.Value : TimeSpan.Zero;

        TimeSpan? end = PlayOptions.RunOptions.MarkOut;
        // Mark-out counts only below the full length. Example: a 60 s file with mark-in 10 s and
        // mark-out 45 s plays 35 s; with mark-out 90 s, the end stays at 60 s.
        playbackEnd = end.HasValue && end.Value < Duration ? end.Value : Duration;

        playbackDuration = PlaybackEnd - PlaybackStart;

        InitializePercentComplete = 100;

        IsInitialized = true;

        // A missing media file records an error but leaves the item initialized and its lights
        // playable.
        if (AllowsMediaPlayback && !File.Exists(MediaFilepath))
        {
            ErrorText = $"Cannot find the media file '{MediaFilepath}'";
        }
    }

    private async Task CreatePlaybackFileAsync()
    {
        if (!string.IsNullOrEmpty(Filepath))
        {
            try
            {
                PlaybackFileCreateJob job = playbackFileService.GetOrAddPlaybackFileCreateJob(PlaybackFileOptions.ForShow(Filepath));

                // Build progress drives the percentage until SetPlaybackFile sets it to 100.
                job.Progress.ProgressChanged += (_, p) => InitializePercentComplete = p;

                PlaybackFileCreateResult result = await job.CreateTask;
                // An item removed and disposed meanwhile opens no playback file.
                if (IsDisposed)
                {
                    return;
                }

                if (result.Success)
                {
                    SetPlaybackFile(result.PlaybackFilepath);
                }
                else
                {
                    // The item carries the build's error, so the queue skips it rather than wait.
                    ErrorText = result.AllErrors;
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the job or from SetPlaybackFile ends the wait with an error
                // instead of leaving the item pending.
                ErrorText = ex.Message;
                IsInitialized = true;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // With the file nulled, later OnRun calls send nothing and IsPlaybackAtEnd reports true
        // once initialized.
        playbackFile?.Dispose();
        playbackFile = null;
        logger.LogDebug($"PlayerSequence Dispose: {LogText} {Id}");
        base.Dispose(disposing);
    }
}

internal static class PlayerSequenceExtensions
{
    /// <summary>
    /// The index wraps to 0 past the end. Example: with three items and index 3, it returns the
    /// first item and leaves index at 1. Null comes back for an empty list or a negative index.
    /// </summary>
    public static PlayerItem GetNextSequence(this IList<PlayerItem> sequences, ref int index, bool remove = false)
    {
        if (index >= sequences.Count)
        {
            index = 0;
        }

        PlayerItem s = sequences.ElementAtOrDefault(index);

        if (s != null)
        {
            // When removing, the next item moves into this index, so the index stays.
            if (remove)
                sequences.Remove(s);
            else
                index++;
            return s;
        }

        return null;
    }

    public static void DisposeSequencePlayInfo(this IList<PlayerItem> sequences)
    {
        // Every item is disposed before clearing, so the list keeps no disposed items.
        foreach (var sequence in sequences)
            sequence.Dispose();
        sequences.Clear();
    }
}
