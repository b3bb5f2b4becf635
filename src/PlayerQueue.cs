/*
 * Keeps two ordered lists of PlayerItem instances, one for items now playing and one for items
 * waiting (index 0 starts next), and moves items between them. Commands such as Stop, Previous,
 * Interrupt, Queue, Remove, Move and Copy reorder the lists or end items. Run is the only method
 * that adds to the playing list: it retires failed or finished items, requeues those with plays
 * left, starts queued items up to the limit and advances what plays. Ended or removed items are
 * disposed, while stopped ones go back to the queue head for reuse. One optional queued item can
 * carry a pause marker that halts playback once it starts.
 */
using ZenriVel.DotNetShared.Shows;
using ZenriVel.DotNetShared.OS.Interfaces;

namespace ZenriVel.PlayerLib
{
    internal sealed class PlayerQueue : IDisposable
    {
        /// <summary>
        /// Upper bound on playing.Count, checked only in Run's start loop.
        /// </summary>
        private readonly int maxPlayingItems;
        private readonly IPlayerEvents playerEvents;
        private readonly PlayerLog playerLog;

        private PlayerItem? playItemToPauseQueue = null;
        /// <summary>
        /// Setting this clears the temporary start-pause flag on the item marked before, then sets
        /// it on the new one, so at most one item carries the flag; assigning null only clears it.
        /// </summary>
        private PlayerItem? PlayItemToPauseQueue
        {
            get => playItemToPauseQueue;
            set
            {
                playItemToPauseQueue?.SetTempStartPauseMode(false);
                playItemToPauseQueue = value;
                playItemToPauseQueue?.SetTempStartPauseMode(true);
            }
        }

        private readonly List<PlayerItem> playing = new();
        private readonly List<PlayerItem> queued = new();

        public PlayerQueue(PlayerLog playerLog, int maxPlayItems, IPlayerEvents playerEvents)
        {
            this.playerLog = playerLog;
            this.maxPlayingItems = maxPlayItems;
            this.playerEvents = playerEvents;
        }

        /// <summary>
        /// Collection expressions build new lists, so callers can enumerate these while the queue
        /// changes.
        /// </summary>
        public IReadOnlyList<PlayerItem> PlayingCopy => [.. playing];
        public IReadOnlyList<PlayerItem> QueuedCopy => [.. queued];

        public IReadOnlyList<PlayerItem> PlayingFromSource(PlaySource source)
            => [.. playing.Where(x => x.Source == source)];

        public void Dispose()
        {
            // Playing and queued items are both disposed; DisposePlayItems also drops the pause
            // marker if it hits the marked item.
            DisposePlayItems(playing.Concat(queued));
            playing.Clear();
            queued.Clear();
            PlayItemToPauseQueue = null;
        }

        /// <summary>
        /// Playing items are stopped, removed and disposed, then queued ones are removed and
        /// disposed; a showId limits both steps to that show's items, and null affects every item.
        /// </summary>
        public void Blank(Guid? showId = null)
        {
            PlayItemToPauseQueue = null;
            EndPlayItems(playing, showId);
            Clear(showId);
        }

        public void Clear(Guid? showId = null)
        {
            PlayItemToPauseQueue = null;
            // A copy is passed because RemovePlayItems removes from queued while it loops.
            RemovePlayItems([.. queued], showId);
        }

        /// <summary>
        /// Immediate pauses what plays now; any other option marks the current queue head so Run
        /// pauses once that item starts, and an empty queue marks nothing.
        /// </summary>
        public void Pause(StopOption stopOption)
        {
            if (stopOption == StopOption.Immediate)
            {
                PlayItemToPauseQueue = null;
                PausePlayItems(playing);
            }
            else
            {
                PlayItemToPauseQueue = queued.FirstOrDefault();
            }
        }

        public void Resume()
        {
            PlayItemToPauseQueue = null;
            ResumePlayItems(playing);
        }

        public void Stop()
        {
            PlayItemToPauseQueue = null;
            // Stopped items go back to the queue front in their playing order and are not
            // disposed, e.g. playing [A, B] and queued [C] become queued [A, B, C].
            StopPlayItems(playing);
            var location = 0;
            foreach (var p in playing)
            {
                queued.Insert(location, p);
                ++location;
            }

            playing.Clear();
        }

        public void Next()
        {
            // Ends and disposes every playing item; the next Run starts the queue head.
            EndPlayItems(playing, null);
        }

        /// <summary>
        /// Moves the last queued item to the head, then the playing items after it; they are
        /// stopped, not disposed, so the same instances play again.
        /// </summary>
        public void Previous()
        {
            var location = 0;
            // Example: queued [Q1, Q2, Q3] and playing [P] become queued [Q3, P, Q1, Q2].
            var lastItem = queued.LastOrDefault();
            if (lastItem != null)
            {
                queued.RemoveAt(queued.Count - 1);
                queued.Insert(location++, lastItem);
            }

            foreach (var item in playing)
            {
                queued.Insert(location++, item);
            }

            StopPlayItems(playing);
            playing.Clear();
        }

        /// <summary>
        /// With playingStartsNext the current items are stopped, not ended, and queued right after
        /// the interrupting items, e.g. [I1, I2] then [P], ahead of the old queue.
        /// </summary>
        public void Interrupt(IReadOnlyCollection<PlayerItem> playItems, bool playingStartsNext)
        {
            var itemsToQueue = playItems;
            if (playingStartsNext)
            {
                // Materialized before playing is cleared, because the lazy Concat would otherwise
                // read the emptied list.
                itemsToQueue = [.. playItems.Concat(playing)];
                StopPlayItems(playing);
                playing.Clear();
            }
            else
            {
                // Without playingStartsNext the current items are ended and disposed.
                EndPlayItems(playing, null);
            }

            Queue(itemsToQueue, QueueLocation.Top);
        }

        public void Queue(IEnumerable<PlayerItem> playItems, QueueLocation location = QueueLocation.Bottom)
        {
            // For Top the position grows with each item, so a batch keeps its order: [A, B] onto
            // [C] gives [A, B, C], not [B, A, C].
            var position = 0;
            foreach (var item in playItems)
            {
                if (location == QueueLocation.Bottom)
                {
                    queued.Add(item);
                }
                else
                {
                    queued.Insert(position++, item);
                }
            }
        }

        public void QueueOrRestart(IEnumerable<PlayerItem> playItems)
        {
            var playItemsToQueue = new List<PlayerItem>();
            var playItemsToRestart = new List<PlayerItem>();
            foreach (var item in playItems)
            {
                // Items already playing are played again in place through RestartPlayItems rather
                // than queued a second time; the rest go to the queue top.
                if (playing.Contains(item))
                {
                    playItemsToRestart.Add(item);
                }
                else
                {
                    playItemsToQueue.Add(item);
                }
            }

            RestartPlayItems(playItemsToRestart);
            Queue(playItemsToQueue, QueueLocation.Top);
        }

        public void Restart()
        {
            RestartPlayItems(playing);
        }

        public void Remove(PlaySource source)
        {
            // The lazy source query is turned into an id list before the lists change, then both
            // lists are searched by id.
            Remove([.. GetItemsFromSource(source).Select(i => i.Id)]);
        }

        public void Remove(IEnumerable<Guid> playbackIds)
        {
            // Read before removal because DisposePlayItems clears the marker when it disposes the
            // marked item.
            var originalPlayItemToPauseQueue = PlayItemToPauseQueue;
            var queuedItemsToRemove = queued.Where(queuedItem => playbackIds.Any(id => id == queuedItem.Id)).ToList();
            RemovePlayItems(queuedItemsToRemove, null);
            var playItemsToEnd = playing.Where(p => playbackIds.Contains(p.Id)).ToList();
            EndPlayItems(playItemsToEnd, null);
            // If the marked item was removed, the mark passes to the new queue head, so a pending
            // pause is kept.
            if ((originalPlayItemToPauseQueue != null) && queuedItemsToRemove.Contains(originalPlayItemToPauseQueue))
            {
                PlayItemToPauseQueue = queued.FirstOrDefault(); 
            }
        }

        public void Move(IEnumerable<Guid> playbackIds, QueueLocation location)
        {
            // Moving items keep their queue order. With [A, B, C, D] and ids {D, B}, Top gives [B,
            // D, A, C] and Bottom gives [A, C, B, D].
            var movingItems = queued.Where(p => playbackIds.Contains(p.Id)).ToList();
            var position = 0;
            foreach (var item in movingItems)
            {
                queued.Remove(item);
                if (location == QueueLocation.Top)
                {

                    queued.Insert(position++, item);
                }
                else
                {
                    queued.Add(item);
                }
            }

            // A pending pause is moved to whatever item now heads the queue, so it stays with the
            // head position and not with the old item.
            if (PlayItemToPauseQueue != null)
            {
                PlayItemToPauseQueue = queued.FirstOrDefault(); 
            }
        }

        public void Copy(IEnumerable<Guid> playbackIds, QueueLocation location)
        {
            // Matches from queued come before matches from playing; the originals stay where they
            // are and the Copy() results are added.
            var copyingItems = queued.Concat(playing).Where(p => playbackIds.Contains(p.Id)).ToList();
            var position = 0;
            foreach (var item in copyingItems)
            {
                if (location == QueueLocation.Top)
                {
                    queued.Insert(position++, item.Copy());
                }
                else
                {
                    queued.Add(item.Copy());
                }
            }
        }

        private IEnumerable<PlayerItem> GetItemsFromSource(PlaySource source)
            => playing.Concat(queued).Where(s => s.Source == source);

        public TimecodeStatus Run(PlayerShow? activeShow, TimeSpan elapsedTime)
        {
            // Set when a finished item has end pause mode Pause, a replayed or started item has
            // start pause mode Pause, or the marked item starts; when set, every playing item is
            // paused and none is advanced, so playCount stays 0.
            var pauseQueueUntilInterruptFinishes = false;
            var endedPlayItems = new List<PlayerItem>();
            var repeatPlayItems = new List<PlayerItem>();

            // Loops over a snapshot because items are removed from playing inside the loop.
            foreach (var p in playing.ToList())
            {
                // A failed item is stopped, removed, logged and reported, then disposed with the
                // ended items.
                if (p.HasError)
                {
                    playerLog.LogError($"ERROR playing {p.Name} ({p.ErrorText})", null);
                    p.Stop();
                    playing.Remove(p);
                    endedPlayItems.Add(p);
                    activeShow?.ReportSequenceError(p);
                    continue;
                }

                if (!p.IsPlaybackAtEnd())
                {
                    continue;
                }

                // The end pause applies even when the item then repeats in place.
                pauseQueueUntilInterruptFinishes |= p.EndPauseMode == PlayPauseMode.Pause;
                // With RepeatTimes 3, TimesPlayed 1 or 2 gives a nonzero remainder and the item
                // replays at once; at 3 the remainder is 0 and it falls through. RepeatTimes 0
                // never replays here.
                if ((p.RepeatTimes > 0) && ((p.TimesPlayed % p.RepeatTimes) != 0))
                {
                    p.Play(playerEvents);
                    pauseQueueUntilInterruptFinishes |= p.StartPauseMode == PlayPauseMode.Pause;
                    continue;
                }

                p.Stop();
                playing.Remove(p);
                // Items still below TotalTimesToPlay are stopped and requeued at the bottom
                // instead of being disposed.
                if (p.TimesPlayed < p.TotalTimesToPlay)
                {
                    repeatPlayItems.Add(p);
                    continue;
                }

                activeShow?.ReportSequenceSuccess(p);
                endedPlayItems.Add(p);
            }

            DisposePlayItems(endedPlayItems);
            // Requeued before the start loop, so a repeat can start in this same call if it is the
            // only thing queued and there is room.
            Queue(repeatPlayItems, QueueLocation.Bottom);
            while ((queued.Count > 0) && playing.Count < maxPlayingItems)
            {
                var playItemToStart = queued.ElementAt(0);
                // An uninitialized head blocks the whole queue, so items behind it wait until it
                // is ready.
                if (!playItemToStart.IsInitialized)
                {
                    break;
                }

                BeginPlayItems(playItemToStart, activeShow);
                // Removed after BeginPlayItems; when BeginPlayItems returns early without adding
                // the item, it is still dropped from the queue, and disposed below.
                queued.RemoveAt(0);
                pauseQueueUntilInterruptFinishes |= playItemToStart.StartPauseMode == PlayPauseMode.Pause;
                // Reaching the marked item uses up the marker and pauses the queue.
                if (playItemToStart == PlayItemToPauseQueue)
                {
                    PlayItemToPauseQueue = null;
                    pauseQueueUntilInterruptFinishes = true;
                }

                if (!playing.Contains(playItemToStart))
                {
                    DisposePlayItems([playItemToStart]);
                }
            }

            // Holds the largest value from each item's Run; it stays zero when nothing is
            // advanced.
            var maxTimecode = TimeSpan.Zero;
            var playCount = 0;
            if (pauseQueueUntilInterruptFinishes)
            {
                PausePlayItems(playing);
            }
            else
            {
                foreach (var playItem in playing)
                {
                    var itemTimecode = playItem.Run(elapsedTime);
                    if (itemTimecode > maxTimecode)
                    {
                        maxTimecode = itemTimecode;
                    }

                    ++playCount;
                }
            }

            return new TimecodeStatus(playCount, maxTimecode);
        }

        /// <summary>
        /// Reports the same figures as Run without advancing anything: each item's timecode is its
        /// playback position plus its sequence's Timecode, and paused items are counted too.
        /// </summary>
        public TimecodeStatus GetTimecodeStatus()
        {
            var maxTimecode = TimeSpan.Zero;
            var playCount = 0;
            foreach (var playItem in playing)
            {
                var itemTimecode = playItem.PlaybackPosition + playItem.PlayOptions.Sequence.Timecode;
                if (itemTimecode > maxTimecode)
                {
                    maxTimecode = itemTimecode;
                }

                ++playCount;
            }

            return new TimecodeStatus(playCount, maxTimecode);
        }

        public bool AnyShowSectionsPlayingOrQueued(Guid showId, IEnumerable<PlaySource> playItemSources)
            => playing.Concat(queued).Any(s => s.ShowId == showId && !s.HasEnded && playItemSources.Contains(s.Source));

        public bool AnyShowSectionsQueued(Guid showId, IEnumerable<PlaySource> playItemSources)
            => queued.Any(s => s.ShowId == showId && playItemSources.Contains(s.Source));

        public bool AnyMusicalPlaying => playing.OfType<PlayerSequence>().Any(s =>  s.AllowsMediaPlayback);

        public bool AnyPlaying => playing.Count > 0;
        public bool AnyQueued => queued.Count > 0;

        public bool IsEmpty => !AnyPlaying && !AnyQueued;

        /// <summary>
        /// True when at least one playing item is paused, not only when all are.
        /// </summary>
        public bool IsPaused => AnyPlaying && playing.Any(s => s.PlayState == RallerexMediaState.Paused);

        public bool IsStopped => AnyPlaying && playing.Any(s => s.PlayState == RallerexMediaState.Stopped);

        /// <summary>
        /// Only Run calls this. Before adding a sequence that allows media playback, it resolves
        /// clashes with the sequences already playing.
        /// </summary>
        private void BeginPlayItems(PlayerItem playInfoToBegin, PlayerShow? activeShow)
        {
            try
            {
                if (playInfoToBegin is PlayerSequence playerSequence)
                {
                    if (playerSequence.HasError)
                    {
                        playerLog.LogError($"ERROR starting {playerSequence.Name} ({playerSequence.ErrorText})", null);
                        activeShow?.ReportSequenceError(playerSequence);
                        return;
                    }

                    if (playerSequence.AllowsMediaPlayback)
                    {
                        foreach (var p in playing.OfType<PlayerSequence>())
                        {
                            // An interactive item clashes only with playing sequences in its own
                            // interactive group: a group that is not interruptible rejects the new
                            // item, and otherwise a playing item with the same file, or any item
                            // in a group that is not independent, is stopped.
                            if (playerSequence.Source == PlaySource.ShowInteractive)
                            {
                                if ((playerSequence.InteractiveGroup != null) &&
                                    (playerSequence.InteractiveGroup == p.InteractiveGroup))
                                {
                                    if (!playerSequence.InteractiveGroup.Interruptible)
                                    {
                                        return;
                                    }

                                    if ((playerSequence.Filepath == p.Filepath) ||
                                        !playerSequence.InteractiveGroup.Independent)
                                    {
                                        p.Stop();
                                    }
                                }
                            }
                            else if (playerSequence.AllowsMediaPlayback && p.AllowsMediaPlayback)
                            {
                                // A media sequence that is not interactive stops every other
                                // playing media sequence; the stopped items stay in the playing
                                // list.
                                p.Stop();
                            }
                        }
                    }
                }

                // The item is added before Play, so if Play throws it stays in playing and the
                // exception is only logged.
                playing.Add(playInfoToBegin);
                playInfoToBegin.Play(playerEvents);
            }
            catch (Exception ex)
            {
                playerLog.LogError("ERROR STARTING SEQUENCE " + playInfoToBegin.LogText + ": " + ex.Message, null);
            }
        }

        private static void PausePlayItems(IEnumerable<PlayerItem> playItems)
        {
            foreach (var item in playItems)
            {
                item.Pause();
            }
        }

        private static void ResumePlayItems(IEnumerable<PlayerItem> playItems)
        {
            foreach (var item in playItems)
            {
                item.Resume();
            }
        }

        private void RestartPlayItems(IEnumerable<PlayerItem> playItems)
        {
            foreach (var item in playItems)
            {
                item.Play(playerEvents);
            }
        }

        private static void StopPlayItems(IEnumerable<PlayerItem> playItems)
        {
            foreach (var item in playItems)
            {
                item.Stop();
            }
        }

        private static void ShutdownPlayItems(IEnumerable<PlayerItem> playItems)
        {
            foreach (var item in playItems)
            {
                item.Stop();
            }
        }

        private void EndPlayItems(IReadOnlyCollection<PlayerItem> playItems, Guid? showId)
        {
            // When the playing list itself is passed, it is copied because the loop removes items
            // from playing.
            var itemsToEnd = (playItems == playing) 
                ? playItems.ToArray() 
                : playItems;

            if (itemsToEnd.Any())
            {
                var endedItems = new List<PlayerItem>();
                foreach (var item in itemsToEnd)
                {
                    // A showId ends only that show's items; null ends them all.
                    if ((showId != null) && (item.ShowId != showId))
                    {
                        continue;
                    }

                    item.Stop();
                    playing.Remove(item);
                    endedItems.Add(item);
                }

                DisposePlayItems(endedItems);
            }
        }

        /// <summary>
        /// Removes only from queued and disposes what it removed; callers pass a separate list
        /// because queued changes here.
        /// </summary>
        private void RemovePlayItems(IReadOnlyCollection<PlayerItem> playItems, Guid? showId)
        {
            var removedItems = new List<PlayerItem>();
            foreach (var item in playItems)
            {
                if ((showId != null) && (item.ShowId != showId))
                {
                    continue;
                }

                queued.Remove(item);
                removedItems.Add(item);
            }

            DisposePlayItems(removedItems);
        }

        private void DisposePlayItems(IEnumerable<PlayerItem> playItems)
        {
            foreach (var item in playItems)
            {
                // The marker is cleared before Dispose, so the start-pause flag is reset while the
                // item is still live.
                if (item == PlayItemToPauseQueue)
                {
                    PlayItemToPauseQueue = null;
                }

                item.Dispose();
            }
        }
    }
}
