// Stand-in for the audio/video player (a renderer), which is not here. It plays nothing: opening an
// existing file succeeds, a missing one raises MediaFailed; play, pause and stop keep their state and a
// clock, and while playing it reports that clock through SyncMediaPlayer every SyncInterval, as the
// player does, so media sequences follow it.
using System.Diagnostics;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;

namespace Stubs.MediaPlayer;

public sealed class MediaPlayerStandIn : IRallerexMediaPlayer, IDisposable
{
    private readonly object gate = new();
    private readonly Stopwatch clock = new();
    private readonly Timer syncTimer;
    private TimeSpan startTime;

    public MediaPlayerStandIn(TimeSpan? syncInterval = null)
    {
        var interval = syncInterval ?? TimeSpan.FromMilliseconds(250);
        syncTimer = new Timer(_ => RaiseSync(), null, interval, interval);
    }

    public event EventHandler<MediaSyncEventArgs>? SyncMediaPlayer;
    public event EventHandler<MediaFailedEventArgs>? MediaFailed;

    public bool IsMediaPlayerPresent => true;
    public bool IsMediaOpened { get; private set; }
    public string MediaFilepath { get; private set; } = string.Empty;
    public RallerexMediaState State { get; private set; }
    public bool IsMuted { get; set; }
    public int Volume { get; set; } = 100;
    public TimeSpan Position { get { lock (gate) { return startTime + clock.Elapsed; } } }

    public void OpenMediaFile(string mediaFilepath)
    {
        lock (gate)
        {
            clock.Reset();
            State = RallerexMediaState.Stopped;
            MediaFilepath = mediaFilepath;
            IsMediaOpened = File.Exists(mediaFilepath);
        }
        if (!IsMediaOpened)
        {
            MediaFailed?.Invoke(this, new MediaFailedEventArgs(mediaFilepath));
        }
    }

    public Task PlayAsync(MediaPlayArgs args) => Set(RallerexMediaState.Playing, () => { startTime = args.StartTime; clock.Restart(); });

    public Task PauseAsync() => Set(RallerexMediaState.Paused, clock.Stop);

    public Task ResumeAsync() => Set(RallerexMediaState.Playing, clock.Start);

    public Task StopAsync() => Set(RallerexMediaState.Stopped, () => { startTime = TimeSpan.Zero; clock.Reset(); });

    public void Dispose() => syncTimer.Dispose();

    private Task Set(RallerexMediaState state, Action clockChange)
    {
        lock (gate)
        {
            if (IsMediaOpened)
            {
                State = state;
                clockChange();
            }
        }
        return Task.CompletedTask;
    }

    private void RaiseSync()
    {
        if (State == RallerexMediaState.Playing)
        {
            SyncMediaPlayer?.Invoke(this, new MediaSyncEventArgs(State, IsMediaOpened, MediaFilepath, Position));
        }
    }
}
