/*
 * Turns sequence play options into SequencePlayInfo objects, each bound to the shared media player
 * and lighting timer. Most overloads first turn each sequence file into a playback file with
 * PlaybackFileFactory and skip any sequence whose returned filename is null or empty. The filename
 * overload wraps each file in PlayOptions and hands off to the collection overload.
 */
#nullable enable
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Networking;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

internal sealed class SequencePlayInfoFactory : ISequencePlayInfoFactory
{
	private readonly IRallerexMediaPlayer mediaPlayer;
	private readonly ILightingTimer lightingTimer;

	public SequencePlayInfoFactory(IRallerexMediaPlayer mediaPlayer, ILightingTimer lightingTimer)
	{
		this.mediaPlayer = mediaPlayer;
		this.lightingTimer = lightingTimer;
	}

	public IEnumerable<SequencePlayInfo> Create(IEnumerable<string> filenames, PlaySource sequenceSource, bool lightsOffAtEnd, int runTimes, int repeatTimes, Guid showId, InteractiveGroup group, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		// Every file gets no start or end pause, the same run and repeat counts, and its name
		// without extension as the sequence name.
		var playOptions = filenames.Select(f => new PlayOptions(new SequenceOptions(f, Path.GetFileNameWithoutExtension(f), sequenceSource )
									, new PlayStartOptions(PlayPauseMode.None)
									, new PlayRunOptions(runTimes, repeatTimes)
									, new PlayEndOptions(PlayPauseMode.None, lightsOffAtEnd))).ToArray();

		return Create(playOptions, showId, group, progress, cancellationToken);
	}

	public IEnumerable<SequencePlayInfo> Create(IReadOnlyCollection<PlayOptions> playSequenceOptions, Guid showId, InteractiveGroup group, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		var progressCalc = new
		{
			ProgressReport = progress,
			TotalSequencesToCalculate = playSequenceOptions.Count,
		};

		var sequencesCalculated = 0;
		foreach (var option in playSequenceOptions)
		{
			// Maps each sequence's own progress onto an overall figure with integer division; with
			// 4 sequences, the third reporting 50 gives (50+200)/4 = 62.
			var seqProgress = sequencesCalculated * 100;
			var thisSeqPrg = new Progress<int>(p => progressCalc.ProgressReport?.Report((p+seqProgress)/progressCalc.TotalSequencesToCalculate));

			// The iterator is lazy, so cancellation is checked only as the caller enumerates, and
			// it ends the sequence quietly instead of throwing.
			if (cancellationToken.IsCancellationRequested)
				break;

			var filename = PlaybackFileFactory.CreateShowPlaybackFile(option.Sequence.Filepath, thisSeqPrg, cancellationToken);
			if (!string.IsNullOrEmpty(filename))
				yield return new SequencePlayInfo(this.mediaPlayer, this.lightingTimer, option, showId, group, filename);

			// Skipped sequences still count, keeping later progress offsets aligned.
			sequencesCalculated++;
		}
	}

	/// <summary>
	/// Returns null when no playback file is produced.
	/// </summary>
	public SequencePlayInfo? Create(PlayOptions playOption, Guid showId, InteractiveGroup group, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		var file = PlaybackFileFactory.CreateShowPlaybackFile(playOption.Sequence.Filepath, progress, cancellationToken);
		if (!string.IsNullOrEmpty(file))
			return new SequencePlayInfo(this.mediaPlayer, this.lightingTimer, playOption, showId, group, file);

		return null;
	}

	/// <summary>
	/// Creates no playback file: show id is Guid.Empty and group and filename are null.
	/// </summary>
	public IEnumerable<SequencePlayInfo> Create(IEnumerable<PlayOptions> playSequenceOptions)
	{
		foreach (var option in playSequenceOptions)
		{
			yield return new SequencePlayInfo(this.mediaPlayer, this.lightingTimer, option, Guid.Empty, null, null);
		}
	}
}
