/*
 * Builds PlayerSequence objects from play options, singly or in bulk, optionally linked to created
 * playback files, a show id and an interactive group.
 */
namespace ZenriVel.PlayerLib;

using ZenriVel.DotNetShared.Shows;

internal interface ISequencePlayInfoFactory
{
	IEnumerable<PlayerSequence> Create(IEnumerable<PlayOptions> playSequenceOptions,
		ICollection<PlaybackFileCreateResult> createdPlaybackFiles, Guid showId, InteractiveGroup group);
	PlayerSequence Create(PlayOptions playOption, string playbackFile, Guid showId, InteractiveGroup group);
	IEnumerable<PlayerSequence> Create(IEnumerable<PlayOptions> playSequenceOptions);
}
