/*
 * Leader-mode settings, like the follower ones but without a timeout; each [ObservableProperty]
 * field yields a generated notifying property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenriVel.MusicPlayer.Xaml;

public sealed partial class LeaderUIConfigData : ObservableObject
{
    [ObservableProperty]
    private int leaderFrameRate;

    [ObservableProperty]
    private bool leaderArtNetEnabled;

    /// <summary>
    /// Defaults to the IPv4 loopback address.
    /// </summary>
    [ObservableProperty]
    private string leaderArtNetIpAddress = "127.0.0.1";

    [ObservableProperty]
    private bool leaderLtcEnabled;

    [ObservableProperty]
    private string leaderLtcDevice = null!; //already guarded against null
}
