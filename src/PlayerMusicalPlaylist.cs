/*
 * Builds and hands out player items for a musical playlist: the listed sequences, plus an optional
 * cleanup sequence and an optional time delay. Initialize must run first. GetNextSequences then
 * yields copies of the main items, in order or shuffled, each followed by copies of the cleanup
 * and delay items. The stored items stay here until Remove or Dispose disposes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
	internal sealed class PlayerMusicalPlaylist : IDisposable
	{
		private readonly IPlaylist       playlist;
		private readonly Random          random                      = new Random();
		private readonly List<PlayerItem> musicalPlayInfo            = new List<PlayerItem>();
		/// <summary>
		/// Holds the cleanup items and then the delay item, which are appended after every main
		/// sequence.
		/// </summary>
		private readonly List<PlayerItem> musicalCleanupAndDelayPlayInfo = new List<PlayerItem>();


		public PlayerMusicalPlaylist(IPlaylist playlist)
		{
			this.playlist  = playlist;
            Sequences = musicalPlayInfo.AsReadOnly();
		}

		public bool HasStarted { get; private set; }

        public IReadOnlyList<PlayerItem> Sequences { get; }

		public bool HasVideoMedia => 
								musicalPlayInfo.Any(s => FileUtils.IsVideoFile(s.MediaFilepath))
							||   musicalCleanupAndDelayPlayInfo.Any(s => FileUtils.IsVideoFile(s.MediaFilepath));

		/// <summary>
		/// The number of files listed in the playlist, plus one for a non-empty cleanup file; for
		/// example, three listed files and a cleanup file give 4.
		/// </summary>
		public int FilenameCount
		{
			get
			{
				var count = playlist.Count;
				if (!string.IsNullOrEmpty(playlist.CleanupFile))
				{
					count++;
				}
				return count;
			}
		}

		/// <summary>
		/// Counts the cleanup item too, as FilenameCount counts its file.
		/// </summary>
		public int PlaybackFileCount => musicalPlayInfo.Count + musicalCleanupAndDelayPlayInfo.Count(i => i.Source == PlaySource.ShowMusicalCleanup);

		public IEnumerable<string> GetSequenceFilepaths()
		{
			foreach (var fn in playlist.Filenames)
			{				
				yield return fn.Filename;
			}
            if (!string.IsNullOrEmpty(playlist.CleanupFile))
			{
				yield return playlist.CleanupFile;
			}
		}

		public void Initialize(ISequencePlayInfoFactory sequencePlayInfoFactory, ICollection<PlaybackFileCreateResult> createdPlaybackFiles, Guid showId)
		{
			InteractiveGroup ig = null;

			var playOptions = PlayOptions.Create(playlist.Filenames, PlaySource.ShowMusical, playlist.LightsOffAtEnd, repeat:1, runTimes:1);
			musicalPlayInfo.AddRange(sequencePlayInfoFactory.Create(playOptions, createdPlaybackFiles, showId, ig));
			
			if (playlist.Cleanup != null && !string.IsNullOrEmpty(playlist.Cleanup.Filename))
			{
				playOptions = PlayOptions.Create(new []{playlist.Cleanup}, PlaySource.ShowMusicalCleanup, playlist.LightsOffAtEnd, repeat:1, runTimes:1);
				musicalCleanupAndDelayPlayInfo.AddRange(sequencePlayInfoFactory.Create(playOptions, createdPlaybackFiles, showId, ig));
			}

			// A zero or negative delay adds no delay item. The delay is built with one run and one
			// repeat, so its TotalTimesToPlay is 1.
			if (playlist.Delay.TotalSeconds > 0)
			{
				musicalCleanupAndDelayPlayInfo.Add(new PlayerTimeDelay(CreateDelayPlayOptions(runTimes:1, repeatTimes:1), showId, ig, playlist.Delay));
			}
		}

		public void ResetToStart()
		{
			//not used for musical sequences
		}
	
		public IEnumerable<PlayerItem> GetNextSequences()
		{
			HasStarted = true;
			var sequences = playlist.MusicalType == Playlist.MUSICAL_TYPE.ShuffleMusical ? 
                CreateRandomizedList(
                    musicalPlayInfo, 
                    playlist.ShuffleWithReplacement, 
                    playlist.ShuffleAllowsBackToBack) : 
			    musicalPlayInfo;
			// With main items A and B, cleanup C and delay D, the order is A, C, D, B, C, D;
			// shuffling changes only the order of the main items.
			foreach(var item in sequences)
			{
				yield return item.Copy();

                foreach (var cleanupAndDelay in musicalCleanupAndDelayPlayInfo)
                {
                    yield return cleanupAndDelay.Copy();
                }
            }
		}

		/// <summary>
		/// Yields copies in the order of the given ids, using the first main item with each id and
		/// skipping ids with no match. Cleanup and delay items are never returned here.
		/// </summary>
		public IEnumerable<PlayerItem> GetSequences(IReadOnlyCollection<Guid> itemIds)
		{
			foreach(var itemId in itemIds)
			{
				var item = musicalPlayInfo.FirstOrDefault(s => s.ItemId == itemId);
				if (item != null)
				{
					yield return item.Copy();
				}
			}
		}

		/// <summary>
		/// Fills the result until it holds as many entries as the input list, drawing random
		/// positions from the working copy.
		/// </summary>
		public List<PlayerItem> CreateRandomizedList(IList<PlayerItem> sequences, bool withReplacement, bool allowBackToBack)
		{
			var result           = new List<PlayerItem>();
			var working          = new List<PlayerItem>(sequences);

			PlayerItem lastAdded = null;
			int index = 0;
			
			while(result.Count < sequences.Count)
			{
				//get sequences to play
				var noLoop = false;
				while (!noLoop)
				{
					var randomIndex = random.Next(working.Count);

					var candidate = working[randomIndex];

					// A candidate that is the same object as the last added item is drawn again
					// unless back-to-back play is allowed. A one-item list skips this check,
					// because its only candidate is always the last one added.
					if (allowBackToBack || sequences.Count == 1 || !ReferenceEquals(candidate, lastAdded))
					{
						index = randomIndex;
						noLoop = true;
					}
				}

				// Without replacement, remove is true; that flag decides how GetNextSequence
				// advances the index or takes items from working.
				var remove = !withReplacement;
				lastAdded = working.GetNextSequence(ref index, remove);
                if (lastAdded != null)
                {
	                result.Add(lastAdded);
                }
            }

            return result;
		}


		/// <summary>
		/// Only main items are searched, so cleanup and delay items are kept.
		/// </summary>
		public void Remove(Guid itemId)
		{
			foreach (var info in musicalPlayInfo.FindAll(i => i.ItemId == itemId))
			{
				musicalPlayInfo.Remove(info);
				info.Dispose();
			}
        }

		public void Dispose()
		{
			musicalPlayInfo.DisposeSequencePlayInfo();
			musicalCleanupAndDelayPlayInfo.DisposeSequencePlayInfo();
		}

		/// <summary>
		/// Delay options have empty file names, source ShowMusicalDelay, a zero timecode and no
		/// pause at start or end.
		/// </summary>
		private static PlayOptions CreateDelayPlayOptions(int runTimes, int repeatTimes)
		{
			return new PlayOptions(
				new SequenceOptions(
					string.Empty,
					string.Empty,
					PlaySource.ShowMusicalDelay,
					TimeSpan.Zero,
					null,
					true
				),
				new PlayStartOptions(
					PlayPauseMode.None
				),
				new PlayRunOptions(
					QueueRunTimes: runTimes,
					RepeatTimes: repeatTimes,
					null,
					null
				),
				new PlayEndOptions(
					PlayPauseMode.None,
					true
				)
			);
		}

	}
}
