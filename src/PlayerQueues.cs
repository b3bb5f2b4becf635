/*
 * Pairs a main queue that plays one item at a time with a background queue that can run up to 1024
 * items together, both using the same log and event sink. Most commands go to the main queue
 * first, then to the background one. Id-based Remove, Move and Copy are sent to both, and each
 * queue acts only on ids it holds. The combined views join copied lists, main items before
 * background ones.
 */
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
    /// <summary>
    /// PlayCount is the number of items counted and MaxTimecode the largest timecode among them, as
    /// built by PlayerQueue.Run and GetTimecodeStatus.
    /// </summary>
    public readonly record struct TimecodeStatus(int PlayCount, TimeSpan MaxTimecode);

    internal class PlayerQueues
    {
        private const int MaxBackgroundSequences = 1024;

        internal PlayerQueues(PlayerLog playerLog, IPlayerEvents playerEvents)
        {
            this.BackgroundQueue = new PlayerQueue(playerLog, MaxBackgroundSequences, playerEvents);
            // A limit of 1 means the main queue starts its next item only after the current one
            // leaves playing.
            this.MainQueue = new PlayerQueue(playerLog, 1, playerEvents);
        }

        internal PlayerQueue BackgroundQueue { get; }
        internal PlayerQueue MainQueue { get; }

        public bool IsEmpty => MainQueue.IsEmpty && BackgroundQueue.IsEmpty;

        public void Blank()
        {
            MainQueue.Blank();
            BackgroundQueue.Blank();
        }

        public void Clear()
        {
            MainQueue.Clear();
            BackgroundQueue.Clear();
        }

        public void Pause(StopOption stopOption)
        {
            MainQueue.Pause(stopOption);
            BackgroundQueue.Pause(stopOption);
        }

        public void Resume()
        {
            MainQueue.Resume();
            BackgroundQueue.Resume();
        }

        public void Restart()
        {
            MainQueue.Restart();
            BackgroundQueue.Restart();
        }

        public void Remove(IReadOnlyCollection<Guid> playbackIds)
        {
            MainQueue.Remove(playbackIds);
            BackgroundQueue.Remove(playbackIds);
        }

        public void Move(IReadOnlyCollection<Guid> playbackIds, QueueLocation location)
        {
            MainQueue.Move(playbackIds, location);
            BackgroundQueue.Move(playbackIds, location);
        }

        public void Copy(IReadOnlyCollection<Guid> playbackIds, QueueLocation location)
        {
            MainQueue.Copy(playbackIds, location);
            BackgroundQueue.Copy(playbackIds, location);
        }

        public IEnumerable<PlayerItem> AllPlaying => MainQueue.PlayingCopy.Concat(BackgroundQueue.PlayingCopy);
        public IEnumerable<PlayerItem> AllQueued => MainQueue.QueuedCopy.Concat(BackgroundQueue.QueuedCopy);
        /// <summary>
        /// Playing items of both queues come first, then queued items of both.
        /// </summary>
        public IEnumerable<PlayerItem> AllPlayingOrQueued => AllPlaying.Concat(AllQueued);

        /// <summary>
        /// Works over copied lists and skips items that have ended, like PlayerQueue's own check.
        /// </summary>
        public bool AnyShowSectionsPlayingOrQueued(Guid showId, IEnumerable<PlaySource> playItemSources)
            => AllPlayingOrQueued.Any(s => s.ShowId == showId && !s.HasEnded && playItemSources.Contains(s.Source));
        /// <summary>
        /// Same test for a single source, without building a source collection.
        /// </summary>
        public bool AnyShowSectionsPlayingOrQueued(Guid showId, PlaySource playItemSource)
            => AllPlayingOrQueued.Any(s => s.ShowId == showId && !s.HasEnded && playItemSource == s.Source);

        public void Dispose()
        {
            MainQueue.Dispose();
            BackgroundQueue.Dispose();
        }
    }
}
