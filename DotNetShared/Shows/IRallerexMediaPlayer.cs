using ZenriVel.DotNetShared.OS.Interfaces;

namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// The audio/video player that plays a sequence's media. While it plays, it reports its position
/// through <see cref="SyncMediaPlayer"/> so the lights can follow it; a file it cannot play is
/// reported through <see cref="MediaFailed"/>. Volume is in percent.
/// </summary>
public interface IRallerexMediaPlayer
{
    event EventHandler<MediaSyncEventArgs> SyncMediaPlayer;
    event EventHandler<MediaFailedEventArgs> MediaFailed;
    bool IsMediaPlayerPresent { get; }
    bool IsMediaOpened { get; }
    string MediaFilepath { get; }
    bool IsMuted { get; set; }
    int Volume { get; set; }
    void OpenMediaFile(string mediaFilepath);
    Task PlayAsync(MediaPlayArgs args);
    Task StopAsync();
    Task PauseAsync();
    Task ResumeAsync();
}

public class MediaPlayArgs
{
    public TimeSpan StartTime { get; set; }
    public double SpeedRatio { get; set; } = 1;
}

public class MediaFailedEventArgs(string mediaFilepath) : EventArgs
{
    public string MediaFilepath { get; } = mediaFilepath;
}

public class MediaSyncEventArgs(RallerexMediaState mediaState, bool isMediaOpened, string mediaFilepath, TimeSpan playerTime) : EventArgs
{
    public RallerexMediaState MediaState { get; } = mediaState;
    public bool IsMediaOpened { get; } = isMediaOpened;
    public string MediaFilepath { get; } = mediaFilepath;
    public TimeSpan PlayerTime { get; } = playerTime;
}
