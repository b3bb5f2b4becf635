/*
 * Records that bundle the settings for playing one sequence file: how it starts, how many times
 * the queue runs and repeats (with optional mark-in and mark-out times), and how it ends. Create
 * builds one PlayOptions per file from a set of shared settings.
 */
namespace ZenriVel.PlayerLib
{
    public record PlayRunOptions(int QueueRunTimes = 1, int RepeatTimes = 1, TimeSpan? MarkIn = null, TimeSpan? MarkOut = null);
    public record PlayEndOptions(PlayPauseMode PauseMode = PlayPauseMode.None, bool LightsOffAtEnd = true);
    public record PlayOptions(SequenceOptions Sequence, PlayStartOptions StartOptions, PlayRunOptions RunOptions, PlayEndOptions EndOptions)
    {
        /// <summary>
        /// Each entry's display name is its file name without the extension, and its timecode is
        /// passed through unchanged. There is no pause at start or end. Select is deferred, so the
        /// records are only built when the result is enumerated.
        /// </summary>
        public static IEnumerable<PlayOptions> Create(IEnumerable<DotNetShared.Shows.FilenameTimecode> filepaths, PlaySource sequenceSource, bool lightsOffAtEnd, int runTimes, int repeat)
        {
            return filepaths.Select(filepathTimecode =>
            {
                return new PlayOptions(new SequenceOptions(
                    filepathTimecode.Filename,
                    Path.GetFileNameWithoutExtension(filepathTimecode.Filename),
                    sequenceSource,
                    filepathTimecode.Timecode,
                    null,
                    true),
                    new PlayStartOptions(PlayPauseMode.None),
                    new PlayRunOptions(runTimes, repeat),
                    new PlayEndOptions(PlayPauseMode.None, lightsOffAtEnd));
            });
        }
    }
}
