/*
 * Builds and hands out the play order for a musical show playlist. InitializeAsync must run first:
 * off the calling thread, it turns the playlist's filenames and optional cleanup file into play
 * items. Each GetNextSequences call then goes through SetNextSequences, which puts copies of the
 * cleanup items after every playlist item. Random playlists are reshuffled on every call, while
 * other types build their order once and keep returning it.
 */
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
	internal sealed class ShowMusicalPlaylistPlayInfo : IDisposable
	{
		private readonly ISequencePlayInfoFactory sequencePlayInfoFactory;
		private readonly IPlaylist playlist;
		private readonly Guid showId;
		private readonly Random random;

		private List<PlayItemInfo>? sequences;
		private List<PlayItemInfo>? cleanupSequences;
		/// <summary>
		/// Playlist items with cleanup copies interleaved; stays null until a rebuild runs after
		/// initialization.
		/// </summary>
		private List<PlayItemInfo>? sequencesLeft;

		public ShowMusicalPlaylistPlayInfo(ISequencePlayInfoFactory sequencePlayInfoFactory, IPlaylist playlist, Guid showId)
		{
			random = new Random();
			this.playlist = playlist;
			this.sequencePlayInfoFactory = sequencePlayInfoFactory;
			this.showId = showId;
		}

		public bool HasStarted { get; private set; }
		public int FilenameCount => playlist.Count;
		public int PlaybackFileCount => sequences?.Count ?? 0;

		public async Task InitializeAsync(IProgress<int>? progress, CancellationToken cancellationToken)
		{
			await Task.Run(() =>
			{
				const int startCount = 1;
				const int loopCount = 1;

				InteractiveGroup? interactiveGroup = null;
				sequences = sequencePlayInfoFactory
					.Create(playlist.Filenames, PlaySource.ShowMusical, playlist.LightsOffAtEnd, startCount,
						loopCount, showId, interactiveGroup, progress, cancellationToken)
					.ToList();

				// A cleanup file becomes a one-element list; a null or empty name gives no cleanup
				// items, so nothing is interleaved later.
				var cleanupFilenames = string.IsNullOrEmpty(playlist.Cleanup)
					? Enumerable.Empty<string>()
					: new[] { playlist.Cleanup! };

				cleanupSequences = sequencePlayInfoFactory
					.Create(cleanupFilenames, PlaySource.ShowMusicalCleanup, playlist.LightsOffAtEnd, startCount,
						loopCount, showId, interactiveGroup, null, cancellationToken)
					.ToList();

				// if a delay is specified, add that after the last cleanup file!
				if (playlist.Delay.TotalSeconds > 0)
				{
					// The delay goes last, so it plays after the cleanup file that follows each
					// playlist item.
					cleanupSequences.Add(new TimeDelayPlayInfo(GetPlayOptions(startCount, loopCount), showId, interactiveGroup, playlist.Delay));
				}
			}, cancellationToken);
		}

		public void ResetToStart()
		{
			SetNextSequences();
		}

		public void ReportSequenceError(PlayItemInfo seqInfo)
		{
			// Before InitializeAsync has finished there is nothing to rebuild.
			if(sequences == null || cleanupSequences == null)
			{
				return;
			}
			if (sequences.Contains(seqInfo) || cleanupSequences.Contains(seqInfo))
			{
				SetNextSequences();
			}
		}

		public IEnumerable<PlayItemInfo> GetNextSequences()
		{
			HasStarted = true;
			SetNextSequences();

			return sequencesLeft ?? Enumerable.Empty<PlayItemInfo>();
		}

		private void SetNextSequences()
		{
			if (sequences == null || cleanupSequences == null)
			{
				return;
			}

			if(playlist.MusicalType == Playlist.MUSICAL_TYPE.Random)
			{
				// Random types draw a fresh order on every call, so each pass can differ.
				sequencesLeft = sequences.CreateRandomizedList(random, playlist.ShuffleWithReplacement,
					playlist.ShuffleAllowsBackToBack);
				InsertCleanupSequences(sequencesLeft, cleanupSequences);
			}
			else if(sequencesLeft == null)
			{
				// Other types copy the list once; later calls, including ResetToStart, keep this
				// same list.
				sequencesLeft = new List<PlayItemInfo>(sequences);
				InsertCleanupSequences(sequencesLeft, cleanupSequences);
			}
		}

		private static void InsertCleanupSequences(List<PlayItemInfo> list, List<PlayItemInfo> cleanup)
		{
			// we want to insert based on a certain interval, where the interval will be the size of
			// the number of cleanup + 1
			// ex: if we have a list of 3 items, and a cleanup of 2 items, we would end up with:
			// 0, c0, c1, 1, c0, c1, 2, c0, c1

			var interval = cleanup.Count + 1;

			// With 3 items and 2 cleanup items, it inserts at 1, 4 and 7, the count grows to 5, 7
			// and 9, and i reaches 10, which ends the loop. An empty list gets nothing; with no
			// cleanup, i steps by 1 and nothing is added.
			var i = 1; // (insert after first value)
			while (i <= list.Count)
			{
				// make a copy of the list items and insert
				list.InsertRange(i, cleanup.Select(s => s.Copy()));
				i += interval;
			}
		}

		public void Dispose()
		{
			sequences?.DisposeSequencePlayInfo();
			cleanupSequences?.DisposeSequencePlayInfo();
			sequencesLeft?.Clear();
		}

		private static PlayOptions GetPlayOptions(int startCount, int loops)
		{
			// Options for the delay item: no pause at start or end, tagged with the
			// ShowMusicalDelay source.
			var seq = new SequenceOptions(string.Empty, string.Empty, PlaySource.ShowMusicalDelay, null);
			var start = new PlayStartOptions(PlayPauseMode.None);
			var run = new PlayRunOptions(startCount, loops, null, null);
			var end = new PlayEndOptions(PlayPauseMode.None, true);

			return new PlayOptions(seq, start, run, end);
		}
	}
}
