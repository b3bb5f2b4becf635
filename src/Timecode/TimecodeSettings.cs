/*
 * Holds the leader and follower timecode options: each side has a frame rate, Art-Net enable and
 * IP address, and LTC enable and device, and the toolkit generates a public change-notifying
 * property for each field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenriVel.PlayerLib.Timecode;

public partial class TimecodeSettings : ObservableObject, ITimecodeSettings
{
    [ObservableProperty]
    private FrameRate leaderFrameRate;

    [ObservableProperty]
    private bool leaderArtNetEnabled;

    [ObservableProperty]
    private string leaderArtNetIpAddress = string.Empty;

    [ObservableProperty]
    private bool leaderLtcEnabled = true;

    [ObservableProperty]
    private string leaderLtcDevice = string.Empty;

    [ObservableProperty]
    private FrameRate followerFrameRate;

    [ObservableProperty]
    private bool followerArtNetEnabled;

    [ObservableProperty]
    private string followerArtNetIpAddress = string.Empty;

    [ObservableProperty]
    private bool followerLtcEnabled = true;

    [ObservableProperty]
    private string followerLtcDevice = string.Empty;

    /// <summary>
    /// This has no initializer, so the follower time-out starts at zero.
    /// </summary>
    [ObservableProperty]
    private decimal followerTimeOut;
}
