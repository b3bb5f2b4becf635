/*
 * Follower-mode settings; the toolkit generates a change-notifying public property from each
 * [ObservableProperty] field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenriVel.MusicPlayer.Xaml;

public sealed partial class FollowerUIConfigData : ObservableObject
{
    [ObservableProperty]
    private int followerFrameRate;

    [ObservableProperty]
    private bool followerArtNetEnabled;

    [ObservableProperty]
    private string followerArtNetIpAddress = "127.0.0.1";

    [ObservableProperty]
    private bool followerLtcEnabled;

    /// <summary>
    /// Starts null despite its non-nullable type; null! only silences the compiler warning.
    /// </summary>
    [ObservableProperty]
    private string followerLtcDevice = null!;

    [ObservableProperty]
    private int followerTimeOut;
}
