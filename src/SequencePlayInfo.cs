/*
 * Represents one sequence item in a play list. It sends lighting commands from a playback file
 * and, when media playback is allowed, starts a matching media file and keeps the lights in step
 * with it. The constructor takes a given playback file, loads one that already exists, or builds
 * one in the background. InitializePlaybackFile then sets the mark-in and mark-out range and marks
 * the item initialized. OnPlay opens the media, OnRun starts it once it is open and sends lighting
 * frames with a delay correction, and the media player's sync event updates that correction. The
 * extension class walks, shuffles and disposes lists of items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{

    [DebuggerDisplay("{Name}-{PlaybackId}")]
    internal sealed class SequencePlayInfo : PlayItemInfo, ISequencePlayInfo
    {
        #region Field

        /// <summary>
        /// Offset added to the next lighting time in OnRun and then cleared. OnPlay sets it from
        /// the negated lighting timer, and the sync handler sets it from media drift.
        /// </summary>
        private TimeSpan _mediaDelayTime;
        private readonly IRallerexMediaPlayer _mediaPlayer;
        private readonly ILightingTimer _lightingTimer;
        /// <summary>
        /// Copy passes this path to the new item, so a copy of an initialized item loads the same
        /// file without another pre-check.
        /// </summary>
        private string? _playbackFilepath;
        private SequencePlayback? _sequencePlayback;
        private readonly Progress<int> _percentCompleteProgress;
        /// <summary>
        /// Cancelled in Dispose so that a background build started by the constructor stops and
        /// does not initialize a disposed item.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly string _logText;

        internal SequencePlayInfo(IRallerexMediaPlayer mediaPlayer, ILightingTimer lightingTimer, PlayOptions playOptions, Guid showId, InteractiveGroup group, string playbackFilepath)
            : base(playOptions, showId, group)
        {
            _mediaDelayTime = TimeSpan.Zero;

            _percentCompleteProgress = new Progress<int>();
            _cancellationTokenSource = new CancellationTokenSource();

            _playbackFilepath = playbackFilepath;

            _mediaPlayer = mediaPlayer;
            _lightingTimer = lightingTimer;

            // Computed once here; Source and Filepath both read from PlayOptions.Sequence, which
            // the item does not change.
            _logText = $"{Source.ToUIString()}:{Filepath}";

            // The player can raise these events for any file it has open, so both handlers ignore
            // events whose MediaFilepath is not this item's. Dispose removes both subscriptions.
            _mediaPlayer.SyncMediaPlayer += ThreadSafeSyncMediaPlayer;
            _mediaPlayer.MediaFailed += ThreadSafeMediaFailed;

            // There are three cases. An explicit playback path loads directly, an empty path with
            // a sequence file goes through the pre-check, and an item with neither stays
            // uninitialized.
            if (string.IsNullOrEmpty(playbackFilepath))
            {
                if (!string.IsNullOrEmpty(Filepath))
                {
                    var preCheckResult = PlaybackFileFactory.PreCheckShowPlaybackFile(Filepath);
                    if (preCheckResult.CreatePlaybackRequired)
                    {
                        // The build runs in the background and calls InitializePlaybackFile when
                        // done. Until then the item is not initialized and has no playback; a
                        // failed build sets ErrorText.
                        _ = CreatePlaybackFileAsync(preCheckResult);
                    }
                    else
                    {
                        // The pre-check found a playback file that can be used as is, so it loads
                        // at once without a build.
                        playbackFilepath = preCheckResult.PlaybackFilepath;
                        InitializePlaybackFile(playbackFilepath);
                    }
                }
            }
            else
            {
                InitializePlaybackFile(playbackFilepath);
            }

            // create the pre check result, all we need is the filepath, if it doesn't exist, run the sequence containing conversion in a task to create the destination file, then call the initialize.      
            _percentCompleteProgress.ProgressChanged += ThreadSafePercentCompleteProgress;
        }

        /// <summary>
        /// Receives percent reports from the background build so callers can show build progress
        /// before IsInitialized is set.
        /// </summary>
        void ThreadSafePercentCompleteProgress(object? sender, int percent) => InitializePercentComplete = percent;

        #endregion

        #region Properties

        public override string Name => PlayOptions.Sequence.Name;

        public override PlaySource Source => PlayOptions.Sequence.Source;

        public override string Filepath => PlayOptions.Sequence.Filepath;

        /// <summary>
        /// Empty until a playback file has loaded, which makes the file-path checks in the media
        /// handlers fail for an unloaded item.
        /// </summary>
        public override string MediaFilepath => _sequencePlayback?.MediaFilename ?? string.Empty;

        public override string LogText => _logText;

        #region Attribute - Duration
        public override TimeSpan Duration => _sequenceDuration;
        public override TimeSpan PlaybackDuration => _playbackTotalDuration;
        private TimeSpan _sequenceDuration;
        private TimeSpan _playbackTotalDuration;
        #endregion

        #region Attribute - PlaybackTime
        public override TimeSpan PlaybackPosition => _sequencePlayback?.MasterClock ?? TimeSpan.Zero;
        public override TimeSpan PlaybackStart => _playBackStart;
        public override TimeSpan PlaybackEnd => _playBackEnd;
        private TimeSpan _playBackStart;
        private TimeSpan _playBackEnd;
        #endregion

        #region Attribute - NeedsToStartMediaFile
        /// <summary>
        /// Set when OnPlay opens the media and cleared by the first OnRun that sees the media
        /// opened. While it is set, lighting output is held back.
        /// </summary>
        private bool NeedsToStartMediaFile { get; set; }
        #endregion

        #endregion

        #region Method - OnPlay
        /// <summary>
        /// The playback starts at the mark-in point. The lighting timer value is negated so that
        /// the first OnRun frame is shifted back by that amount.
        /// </summary>
        protected override void OnPlay()
        {
            _sequencePlayback?.ExecuteShellCommand();
            _sequencePlayback?.StartPlay(PlaybackStart);

            _mediaDelayTime = TimeSpan.Zero;

            if (_lightingTimer.TryGetTimer(out var mediaFileTimer))
            {
                _mediaDelayTime = -mediaFileTimer;
            }

            // Opening is asynchronous. The actual PlayAsync call waits in OnRun until the player
            // reports the file opened, so media and lights start together.
            if (AllowsMediaPlayback)
            {
                NeedsToStartMediaFile = true;
                _mediaPlayer.OpenMediaFile(MediaFilepath);
            }
        }
        #endregion

        #region Method - OnStop
        protected override void OnStop()
        {
            // Acts only while the shared player holds this item's file, so stopping this item does
            // not stop media that another item has opened.
            if (AllowsMediaPlayback && _mediaPlayer.MediaFilepath == MediaFilepath)
            {
                _ = _mediaPlayer.StopAsync();
            }

            if (PlayOptions.EndOptions.LightsOffAtEnd)
            {
                _sequencePlayback?.SendLightsOff();
            }
        }
        #endregion

        #region Method - OnPause
        protected override void OnPause()
        {
            if (AllowsMediaPlayback && _mediaPlayer.MediaFilepath == MediaFilepath)
            {
                _ = _mediaPlayer.PauseAsync();
            }
        }
        #endregion

        #region Method - OnResume
        protected override void OnResume()
        {
            if (AllowsMediaPlayback && _mediaPlayer.MediaFilepath == MediaFilepath)
            {
                _ = _mediaPlayer.ResumeAsync();
            }
        }
        #endregion

        #region Method - OnRun
        /// <summary>
        /// Frames are sent only when a playback is loaded. While media is still opening, the whole
        /// frame is skipped rather than sent early.
        /// </summary>
        protected override void OnRun(TimeSpan elapsedTime)
        {
            if (_sequencePlayback != null)
            {
                var runAnimation = true;
                if (NeedsToStartMediaFile)
                {
                    if (_mediaPlayer.IsMediaOpened)
                    {
                        NeedsToStartMediaFile = false;
                        _ = _mediaPlayer.PlayAsync(new MediaPlayArgs
                        {
                            StartTime = PlaybackStart,
                            SpeedRatio = 1.0,
                            IsVisible = _sequencePlayback.IsVideoMedia
                        });
                    }
                    else
                    {
                        // No lighting is sent on this tick, and the next tick checks the player
                        // again.
                        runAnimation = false;
                    }
                }

                if (runAnimation)
                {
                    // Example: elapsed 10.0s with a delay of +0.3s from the sync handler sends the
                    // frame for 10.3s. The offset is cleared so it applies once per correction.
                    _sequencePlayback.SendLightingCommands(elapsedTime + _mediaDelayTime);
                    _mediaDelayTime = TimeSpan.Zero;
                }
            }
        }
        #endregion

        #region Method - BufferLightingData
        public override void BufferLightingData()
        {
            _sequencePlayback?.BufferLightingData();
        }

        #endregion

        public override PlayItemInfo Copy()
        {
            return new SequencePlayInfo(_mediaPlayer, _lightingTimer, PlayOptions, ShowId, InteractiveGroup, _playbackFilepath!);
        }

        public override bool IsPlaybackAtEnd()
        {
            // The && binds tighter than the ||. An item with no playback counts as finished at
            // once; otherwise looping must be done and the clock must have reached PlaybackEnd.
            return _sequencePlayback == null || _sequencePlayback.IsDoneLooping && PlaybackPosition >= PlaybackEnd;
        }

        private void ThreadSafeSyncMediaPlayer(object? sender, MediaSyncEventArgs e)
        {
            // Drift is measured only against this item's own media while it is actually playing.
            if (e.MediaState != RallerexMediaState.Playing
                || !e.IsMediaOpened
                || e.MediaFilepath != MediaFilepath
                || _sequencePlayback == null)
            {
                return;
            }

            // if the mediaPlayer hasn't started, or the mediaPlayer started and jumped back to zero (looping mp3 in the background), do nothing
            if (e.PlayerTime <= TimeSpan.Zero)
            {
                return;
            }

            // Example: the player reports 12.5s and the lighting timestamp plus MasterClock is
            // 12.2s, so the delay becomes +0.3s and the next frame jumps ahead by that amount.
            if (_lightingTimer.TryGetTimer(out var lightingTimeStamp))
            {
                var sequenceTime = lightingTimeStamp + _sequencePlayback.MasterClock;
                _mediaDelayTime = e.PlayerTime - sequenceTime;
            }
        }

        private void ThreadSafeMediaFailed(object? sender, MediaFailedEventArgs e)
        {
            if (e.MediaFilepath == MediaFilepath)
            {
                // Stored on the item rather than thrown, because this runs on the player's event.
                ErrorText = "Media: " + e.ErrorException.Message;
            }
        }

        /// <summary>
        /// Loads the playback, copies its error text and sets the durations. It marks the item
        /// initialized even when the playback reports an error.
        /// </summary>
        private void InitializePlaybackFile(string? playbackFilepath)
        {
            _playbackFilepath = playbackFilepath;

            if (!string.IsNullOrEmpty(_playbackFilepath))
            {
                _sequencePlayback = new SequencePlayback(_playbackFilepath);
                ErrorText = _sequencePlayback.ErrorText;
                _sequenceDuration = TimeSpan.FromMilliseconds(_sequencePlayback.Length);

                var markIn = PlayOptions.RunOptions.MarkIn;
                // A mark-in that is missing or not positive starts at zero.
                _playBackStart = markIn != null && markIn > TimeSpan.Zero ? markIn.Value : TimeSpan.Zero;

                var markOut = PlayOptions.RunOptions.MarkOut;
                // Example: a 60s sequence with MarkIn 5s and MarkOut 75s gives a start of 5s and
                // an end of 60s, because the mark-out is clamped to Duration. PlaybackDuration is
                // then 55s.
                _playBackEnd = markOut != null && markOut < Duration ? markOut.Value : Duration;

                _playbackTotalDuration = PlaybackEnd - PlaybackStart;

                InitializePercentComplete = 100;

                IsInitialized = true;

                // Checked after initialization, so the item still counts as initialized but
                // carries this error.
                if (AllowsMediaPlayback && !File.Exists(MediaFilepath))
                {
                    ErrorText = "The Media File can't be found.";
                }
            }
        }

        private async Task CreatePlaybackFileAsync(CreatePlaybackPreCheckResult preCheckResult)
        {
            try
            {
                var playbackFilepath = await Task.Run(
                    () => PlaybackFileFactory.CreateShowPlaybackFile(preCheckResult, _percentCompleteProgress, _cancellationTokenSource.Token),
                _cancellationTokenSource.Token);
                // A build that finishes after Dispose makes no playback on the disposed item.
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                InitializePlaybackFile(playbackFilepath);
            }
            catch (Exception ex)
            {
                // The constructor discards this task, so a failed build is kept on the item as its
                // error, and callers skip it rather than wait for it.
                ErrorText = ex.Message;
                // Marked initialized even on failure, so code waiting for initialization moves on
                // and sees ErrorText.
                IsInitialized = true;
            }
        }

        /// <summary>
        /// Unsubscribes first so no media event reaches a disposed playback, then cancels any build
        /// before releasing the playback.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _mediaPlayer.SyncMediaPlayer -= ThreadSafeSyncMediaPlayer;
            _mediaPlayer.MediaFailed -= ThreadSafeMediaFailed;

            // Stops a playback file build that is still running for this item.
            _cancellationTokenSource.Cancel();
            _sequencePlayback?.Dispose();
            _sequencePlayback = null;

            base.Dispose(disposing);
        }

    }

    internal static class SequencePlayInfoExtensions
    {
        /// <summary>
        /// An index past the end wraps to zero. Example: with 3 items and index 3, item 0 is
        /// returned and the index becomes 1. Without removal the index advances.
        /// </summary>
        public static PlayItemInfo? GetNextSequence(this IList<PlayItemInfo> sequences, ref int index, bool remove = false)
        {
            if (index >= sequences.Count)
            {
                index = 0;
            }

            var playInfo = sequences.ElementAtOrDefault(index);
            if (playInfo != null)
            {
                // When removing, the next item moves into this index, so the index stays.
                if (remove)
                {
                    sequences.Remove(playInfo);
                }
                else
                {
                    index++;
                }
                return playInfo;
            }
            return null;
        }

        /// <summary>
        /// Fills a list of the same length as the source with copies. Without replacement, each
        /// pick is removed from keepList so every item appears once. When back-to-back repeats are
        /// not allowed, the random pick is retried while it equals the previous reference.
        /// </summary>
        public static List<PlayItemInfo> CreateRandomizedList(this IList<PlayItemInfo> sequences, Random random, bool withReplacement, bool allowBackToBack)
        {
            var randomList = new List<PlayItemInfo>();

            var keepList = new List<PlayItemInfo>(sequences);
            PlayItemInfo? sequence = null;
            var index = 0;
            while (randomList.Count < sequences.Count)
            {
                var selected = false;
                while (!selected)
                {
                    var newIndex = random.Next(keepList.Count);
                    var newInfo = keepList[newIndex];
                    // A single-item list must be allowed to repeat itself, or the retry loop could
                    // never end when picking with replacement.
                    if (allowBackToBack || sequences.Count == 1 || newInfo != sequence)
                    {
                        index = newIndex;
                        selected = true;
                    }
                }

                // Removing without replacement shrinks keepList, so random.Next only picks from
                // items not yet used.
                var remove = !withReplacement;
                sequence = GetNextSequence(keepList, ref index, remove);
                randomList.Add(sequence!.Copy());
            }
            return randomList;
        }

        /// <summary>
        /// Disposes every item before clearing, so the list no longer holds references to disposed
        /// items.
        /// </summary>
        public static void DisposeSequencePlayInfo(this IList<PlayItemInfo> sequences)
        {
            foreach (var sequence in sequences)
            {
                sequence.Dispose();
            }
            sequences.Clear();
        }
    }
}
