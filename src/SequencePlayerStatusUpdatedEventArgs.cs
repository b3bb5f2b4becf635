using System;
using System.Collections.Generic;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

/// <summary>
/// Fires when a show might be starting
/// </summary>
public sealed class SequencePlayerStatusUpdatedEventArgs(List<IPlayerItem> nowPlaying, List<IPlayerItem> queuedToPlay) : EventArgs
{
    public bool IsLooping { get; set; }
    public PlaybackState PlaybackState { get; set; }

    /// <summary>
    /// If null, no shows are active
    /// </summary>
    public StopOption? PendingStopOption { get; set; }

    public int VolumePercentage { get; set; }

    public bool IsMuted { get; set; }

    public int DimmingPercentage { get; set; }
    public IPlayerShow? ActiveShow { get; set; }
    public List<IPlayerItem> NowPlaying { get; } = nowPlaying;
    public List<IPlayerItem> QueuedToPlay { get; } = queuedToPlay;
}
