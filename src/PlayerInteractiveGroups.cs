/*
 * Turns a show's interactive groups into player items and plays them when a matching trigger
 * arrives. When licensed, Initialize asks the factory for one set of items per triggered sequence
 * and wraps them in PlayerTriggeredSeqs and PlayerGroup, which own and dispose those items.
 * HandleInteractiveTrigger compares an incoming trigger with every stored trigger by physical
 * address and queues copies of the stored items on the background or main queue. Before
 * Initialize, HandleInteractiveTrigger, Remove, Dispose, PlaybackFileCount and
 * GetInteractiveTriggers do nothing, return zero or yield nothing. When unlicensed, Initialize
 * leaves the list empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
    internal class PlayerInteractiveGroups
    {
        private readonly bool                    isLicensed;
        private readonly List<InteractiveGroup>  interactiveGroups;
        /// <summary>
        /// Null until Initialize runs; the members below treat null as "not built yet".
        /// </summary>
        private List<PlayerGroup>                interactivePlayInfo;

        public PlayerInteractiveGroups(List<InteractiveGroup> interactiveGroups, bool isLicensed)
        {
            this.interactiveGroups = interactiveGroups;
            this.isLicensed        = isLicensed;
        }


        public bool InteractiveTriggersRegistered { get; set; }

        /// <summary>
        /// Counts the sequences the groups declare. PlaybackFileCount differs: it counts the player
        /// items actually built, and Remove lowers it.
        /// </summary>
        public int FilenameCount => isLicensed ? 
                                        interactiveGroups.Sum(ig => ig.TotalSequenceCount) : 
                                        0;

        public int PlaybackFileCount {
            get
            {
                var count = 0;
                if (interactivePlayInfo != null)
                {
                    foreach (var group in interactivePlayInfo)
                    {
                        foreach (var trigSeq in group.Triggers)
                        {
                            count += trigSeq.PlayInfos.Count;
                        }
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Yields every file path of every triggered sequence of every group, in group order, and
        /// nothing when unlicensed. It reads the configured groups, so it works before Initialize.
        /// </summary>
        public IEnumerable<string> GetSequenceFilepaths()
        {
            if (isLicensed)
            {
                foreach (var interactiveGroup in interactiveGroups)
                {
                    foreach(var triggeredSeqs in interactiveGroup.TriggeredSequences)
                    {
                        foreach (var triggerSeqFilepath in triggeredSeqs.Sequences)
                        {
                            yield return triggerSeqFilepath;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each triggered sequence gets PlayOptions from its own file paths, with source
        /// ShowInteractive and repeat and run counts of 1, so PlayerItem computes TotalTimesToPlay
        /// as 1 * 1 = 1.
        /// </summary>
        public void Initialize(ISequencePlayInfoFactory sequencePlayInfoFactory, ICollection<PlaybackFileCreateResult> createdPlaybackFiles, Guid showId)
        {
            interactivePlayInfo = new List<PlayerGroup>();

            if (isLicensed)
            {
                foreach (var interactive in interactiveGroups)
                {
                    // The capacity is only a size hint; the list ends up with one entry per
                    // triggered sequence.
                    var playerTriggeredSeqs = new List<PlayerTriggeredSeqs>(interactive.TotalSequenceCount);
                    foreach (var triggered in interactive.TriggeredSequences)
                    {
                        var trigOptions = PlayOptions
                            .Create(
                                triggered
                                    .Sequences
                                    .Select(
                                        sequence => new FilenameTimecode(sequence)
                                    ),
                                PlaySource.ShowInteractive,
                                interactive.LightsOffAtEnd,
                                repeat: 1,
                                runTimes: 1);
                        var trigInfo = sequencePlayInfoFactory.Create(trigOptions, createdPlaybackFiles, showId, interactive);

                        playerTriggeredSeqs.Add(new PlayerTriggeredSeqs(triggered, trigInfo));
                    }
                    interactivePlayInfo.Add(new PlayerGroup(interactive, playerTriggeredSeqs));
                }
            }
        }

        /// <summary>
        /// Removes and disposes the player items with this ItemId from every trigger of every
        /// group.
        /// </summary>
        public void Remove(Guid itemId)
        {
            if (interactivePlayInfo == null)
            {
                return;
            }

            //interactive items
            foreach (var group in interactivePlayInfo)
            {
                foreach (var s in group.Triggers)
                {
                    s.Remove(itemId);
                }
            }
        }

        public void Dispose()
        {
            if (interactivePlayInfo != null)
            {
                foreach (var group in interactivePlayInfo)
                {
                    group.Dispose();
                }
            }
        }


        public void HandleInteractiveTrigger(PlayerQueues queues, Trigger trigger)
        {
            if (interactivePlayInfo == null)
            {
                return;
            }

            foreach (var group in interactivePlayInfo)
            {
                // A match is an item that the queue reports as playing from ShowInteractive and
                // whose ItemId belongs to this group. ToList takes a snapshot before any queue is
                // changed below, and every trigger of the group uses that same snapshot.
                var bgMatches   = group.GetMatches(queues.BackgroundQueue.PlayingFromSource(PlaySource.ShowInteractive)).ToList();
                var mainMatches = group.GetMatches(queues.MainQueue.PlayingFromSource(PlaySource.ShowInteractive)).ToList();
                

                foreach (var trigSeqs in group.Triggers)
                {
                    // Only the physical address is compared, so one incoming trigger can match
                    // several stored triggers, and each match is handled.
                    if (trigger.HasSamePhysicalAddress(trigSeqs.TriggeredSequences.Trigger))
                    {
                        // An independent group restarts on its own. Its matched background items
                        // are removed, and copies of all of this trigger's items go to the bottom
                        // of the background queue, with no round robin and no check for
                        // interruptibility.
                        if (group.Interactive.Independent)
                        {
                            //note this group doesn't appear in the main list - always goes in background
                            queues.BackgroundQueue.Remove(bgMatches.Select(x => x.Id));
                            queues.BackgroundQueue.Queue(trigSeqs.PlayInfos.Select(x => x.Copy()), QueueLocation.Bottom);
                        }
                        else
                        {
                            // If any item of the group was matched in either queue, a
                            // non-interruptible group ignores the trigger, and an interruptible
                            // group removes those items first.
                            if (bgMatches.Count > 0 || mainMatches.Count > 0)
                            {
                                if (!group.Interactive.Interruptible)
                                {
                                    //can't interrupt so nothing else to do here
                                    continue;
                                }
                                queues.BackgroundQueue.Remove(bgMatches.Select(x => x.Id));
                                queues.MainQueue      .Remove(mainMatches.Select(x => x.Id));                       
                            }

                            //Round robin next-to-be-played item
                            var triggered = trigSeqs.TriggeredSequences;
                            // ElementAtOrDefault gives null when RoundRobinIndex is past the end,
                            // for example index 3 after Remove has left two items. In that case
                            // nothing is queued and the index is not bumped.
                            var infoToAdd = trigSeqs.PlayInfos.ElementAtOrDefault(triggered.RoundRobinIndex);
                            if (infoToAdd != null)
                            {
                                triggered.BumpRoundRobinIndex();
                                // Only items with a media file go to the main queue, placed on top
                                // and followed by Next; items without one go to the top of the
                                // background queue instead.
                                if (infoToAdd.HasMediaFile)
                                {
                                    queues.MainQueue.Queue(new[] { infoToAdd.Copy() }, QueueLocation.Top);
                                    queues.MainQueue.Next();
                                }
                                else
                                {
                                    queues.BackgroundQueue.Queue(new[] { infoToAdd.Copy() }, QueueLocation.Top);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields one trigger per triggered sequence, so a trigger shared by two sequences appears
        /// twice. Yields nothing when unlicensed or before Initialize.
        /// </summary>
        public IEnumerable<Trigger> GetInteractiveTriggers()
        {
            if (isLicensed && interactivePlayInfo != null)
            {
                foreach (var group in interactivePlayInfo)
                {
                    foreach (var triggeredSeq in group.Triggers)
                    {
                        yield return triggeredSeq.TriggeredSequences.Trigger;
                    }
                }
            }
        }


        /// <summary>
        /// Pairs one TriggeredSequences entry with the player items built from it. It owns those
        /// items and disposes them when they are removed or when it is disposed.
        /// </summary>
        private class PlayerTriggeredSeqs : IDisposable
        {
            private readonly List<PlayerSequence> playInfos;

            public PlayerTriggeredSeqs(TriggeredSequences trigSeqs
                , IEnumerable<PlayerSequence> playItems)
            {
                TriggeredSequences = trigSeqs;
                playInfos = new List<PlayerSequence>(playItems);
            }

            public TriggeredSequences TriggeredSequences { get; }

            public IReadOnlyList<PlayerSequence> PlayInfos => playInfos;

            public void Remove(Guid itemId)
            {
                // FindAll builds a separate list, so items can be removed from playInfos while
                // this loop runs.
                foreach (var info in playInfos.FindAll(i => i.ItemId == itemId))
                {
                    playInfos.Remove(info);
                    info.Dispose();
                }
            }

            public void Dispose()
            {
                foreach (var item in playInfos)
                {
                    item.Dispose();
                }
                playInfos.Clear();
            }
        }


        /// <summary>
        /// Holds one interactive group and its triggers, and records at construction the ItemId of
        /// every item they hold. GetMatches uses that set to pick this group's items out of a
        /// queue.
        /// </summary>
        private class PlayerGroup : IDisposable
        {
            private readonly List<PlayerTriggeredSeqs> triggers;
            private readonly HashSet<Guid>             itemIds;
            
            public PlayerGroup(InteractiveGroup ig, IEnumerable<PlayerTriggeredSeqs> triggers)
            {
                Interactive   = ig;
                this.triggers = new List<PlayerTriggeredSeqs>(triggers);
                itemIds       = new HashSet<Guid>();

                foreach (var t in this.triggers)
                {
                    foreach (var info in t.PlayInfos)
                    {
                        itemIds.Add(info.ItemId);
                    }
                }
            }

            public InteractiveGroup Interactive { get; }

            public IReadOnlyList<PlayerTriggeredSeqs> Triggers => triggers;

            /// <summary>
            /// Filters lazily, so the result must be materialized before the queue it reads from is
            /// changed, as HandleInteractiveTrigger does with ToList.
            /// </summary>
            public IEnumerable<PlayerItem> GetMatches(IEnumerable<PlayerItem> playItems)
            {
                return playItems.Where(pi => itemIds.Contains(pi.ItemId));
            }
            
            /// <summary>
            /// Disposes the items of every trigger and then empties the list, so PlaybackFileCount
            /// counts zero for this group afterwards.
            /// </summary>
            public void Dispose()
            {
                foreach (var trigger in triggers)
                {
                    trigger.Dispose();
                }
                triggers.Clear();
            }
        }
    }
}
