namespace ZenriVel.PlayerLib;

public interface IPlaybackFileService
{
    /// <summary>
    /// Add a job to create a playback file, or use an existing job if the IDs match.
    /// If media is required, the preview player must be available. If it isn't available now
    /// then a job won't be created, the file completion will fail.
    /// </summary>
    /// <param name="playbackFileOptions"></param>
    /// <returns></returns>
    PlaybackFileCreateJob GetOrAddPlaybackFileCreateJob(PlaybackFileOptions playbackFileOptions);
    /// <summary>
    /// Lets a caller check a playback file's options without adding a create job.
    /// </summary>
    PlaybackFilePreCheckResult PreCheckPlaybackFile(PlaybackFileOptions playbackFileOptions);
}
