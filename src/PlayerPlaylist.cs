/*
 * Builds player items for one playlist of a given play source and decides which of them to hand
 * out. When unlicensed it reports no file names, so Initialize passes an empty file list to the
 * factory. GetSequences returns nothing until Initialize has run. After that, a sequential
 * animation yields one item per call and steps nextIndex, which ResetToStart sets back to 0, while
 * every other source gets the whole stored list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
	internal sealed class PlayerPlaylist : IDisposable
	{
		private readonly IPlaylist        playlist;
		private readonly PlaySource       sequenceSource;
		private readonly bool             isLicensed;
		/// <summary>
		/// The position of the next item for sequential animations; it is passed by reference to
		/// GetNextSequence.
		/// </summary>
		private int                       nextIndex;
        private bool                      initialized;
		private readonly List<PlayerItem> sequences              = new List<PlayerItem>();

		public PlayerPlaylist(IPlaylist playlist, PlaySource sequenceSource, bool isLicensed)
		{
			this.playlist       = playlist;
			this.sequenceSource = sequenceSource;
			this.isLicensed     = isLicensed;
            Sequences = sequences.AsReadOnly();
		}

		public bool HasStarted { get; private set; }

		public int  FilenameCount => isLicensed ? playlist.Count : 0;

		public IReadOnlyList<PlayerItem> Sequences { get; }

		public bool HasVideoMedia => sequences.Any(s => FileUtils.IsVideoFile(s.MediaFilepath));

		public bool IsAnimationSequential => sequenceSource == PlaySource.ShowAnimation && playlist.AnimationType == Playlist.ANIMATION_TYPE.Sequential;

		public bool IsAnimationConcurrent => sequenceSource == PlaySource.ShowAnimation && playlist.AnimationType == Playlist.ANIMATION_TYPE.Concurrent;

		public int  PlaybackFileCount => sequences.Count;

		public IEnumerable<string> GetSequenceFilepaths()
		{
			return isLicensed ? 
				playlist.Filenames.Select(filenameTimecode => filenameTimecode.Filename) : 
				Enumerable.Empty<string>();
		}


		public IEnumerable<FilenameTimecode> GetFilepathTimecodes()
		{
			return isLicensed ?
				playlist.Filenames :
				Enumerable.Empty<FilenameTimecode>();
		}


		public void Initialize(ISequencePlayInfoFactory sequencePlayInfoFactory, ICollection<PlaybackFileCreateResult> createdPlaybackFiles, Guid showId)
		{
			InteractiveGroup ig = null;

            var repeat = 1;
			// Background items and concurrent animation items repeat int.MaxValue times, which
			// PlayerItem treats as endless; all other items play once.
			if (sequenceSource == PlaySource.ShowBackground || IsAnimationConcurrent)
			{
				repeat = int.MaxValue;
			}

			var playOptions = PlayOptions.Create(GetFilepathTimecodes(), sequenceSource, playlist.LightsOffAtEnd, repeat: repeat, runTimes:1);
			sequences.AddRange(sequencePlayInfoFactory.Create(playOptions, createdPlaybackFiles, showId, ig));
            initialized = true;
        }

		public void ResetToStart()
		{
			nextIndex = 0;
		}

		internal IEnumerable<PlayerItem> GetSequences()
		{
            if (!initialized)
            {
                return Enumerable.Empty<PlayerItem>();
            }

			HasStarted = true;
			if (sequenceSource == PlaySource.ShowAnimation)
			{
				if (playlist.AnimationType == Playlist.ANIMATION_TYPE.Sequential)
				{
					var info = sequences.GetNextSequence(ref nextIndex, remove: false);
                    return info == null ? 
                        Enumerable.Empty<PlayerItem>() :
                        new[] { info };
				}
				// Concurrent animations, like every non-animation source below, get the stored
				// items themselves rather than copies.
				return sequences;
			}
			return sequences;
		}

		/// <summary>
		/// Removes and disposes every item with this ItemId, and PlaybackFileCount drops by the
		/// number removed.
		/// </summary>
		public void Remove(Guid itemId)
		{
			foreach (var info in sequences.FindAll(i => i.ItemId == itemId))
			{
				sequences.Remove(info);
				info.Dispose();
			}
		}

		public void Dispose()
		{
			sequences.DisposeSequencePlayInfo();
		}

	}
}
