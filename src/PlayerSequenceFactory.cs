/*
 * Builds PlayerSequence items that share the media player, lighting timer, playback service,
 * outputs and activation handed to the factory once. One overload pairs play options with playback
 * files that were already created, one takes an explicit playback path, and one builds items with
 * no show, group or path.
 */
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib;

internal sealed class PlayerSequenceFactory : ISequencePlayInfoFactory
{
    private readonly IOutputs outputs;
    private readonly IRallerexMediaPlayer mediaPlayer;
    private readonly ILightingTimer lightingTimer;
    private readonly IPlaybackFileService playbackFileService;
    private readonly ILORActivation activation;

    public PlayerSequenceFactory(IRallerexMediaPlayer mediaPlayer,
                                 ILightingTimer lightingTimer,
                                 IPlaybackFileService playbackFileService,
                                 IOutputs outputs,
                                 ILORActivation activation)
    {
        this.mediaPlayer = mediaPlayer;
        this.lightingTimer = lightingTimer;
        this.playbackFileService = playbackFileService;
        this.outputs = outputs;
        this.activation = activation;
    }

    /// <summary>
    /// Lazy: each enumeration builds new items. An option whose sequence path matches no result, or
    /// whose result failed or lacks a path, is dropped, so the output can be shorter than the
    /// input. With duplicate matches, only the first result is used.
    /// </summary>
    public IEnumerable<PlayerSequence> Create(IEnumerable<PlayOptions> playSequenceOptions,
                                               ICollection<PlaybackFileCreateResult> createdPlaybackFiles,
                                               Guid showId,
                                               InteractiveGroup interactiveGroup)
    {
        foreach (PlayOptions playOption in playSequenceOptions)
        {
            PlaybackFileCreateResult result = createdPlaybackFiles.FirstOrDefault(f => f.PlaybackFileOptions.SequenceFilepath == playOption.Sequence.Filepath);
            if (result != null)
            {
                if (!string.IsNullOrEmpty(result.PlaybackFilepath) && result.Success)
                {
                    yield return Create(playOption, result.PlaybackFilepath, showId, interactiveGroup);
                }
            }
        }
    }

    public PlayerSequence Create(PlayOptions playOption,
                                 string playbackFilepath,
                                 Guid showId,
                                 InteractiveGroup group)
    {
        return new PlayerSequence(mediaPlayer, lightingTimer, activation, playOption, showId, group, playbackFilepath, playbackFileService, outputs);
    }

    public IEnumerable<PlayerSequence> Create(IEnumerable<PlayOptions> playSequenceOptions)
    {
        foreach (PlayOptions playOption in playSequenceOptions)
        {
            // A null playback path makes each item start its own create job when its sequence has
            // a path, and enumerating again builds fresh items.
            yield return new PlayerSequence(mediaPlayer, lightingTimer, activation, playOption, Guid.Empty, null, null, playbackFileService, outputs);
        }
    }
}
