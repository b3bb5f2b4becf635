/*
 * Timecode settings for two roles, leader and follower, each with a frame rate and enable flags
 * for Art-Net and LTC, plus an IP address or device for each. Only the follower has a timeout.
 * Property-change events notify listeners when a setting changes.
 */
using System.ComponentModel;

namespace ZenriVel.PlayerLib.Timecode;

public interface ITimecodeSettings
{
    FrameRate LeaderFrameRate { get; }
    bool LeaderArtNetEnabled { get; }
    string LeaderArtNetIpAddress { get; }
    bool LeaderLtcEnabled { get; }
    string LeaderLtcDevice { get; }

    FrameRate FollowerFrameRate { get; }
    bool FollowerArtNetEnabled { get; }
    string FollowerArtNetIpAddress { get; }
    bool FollowerLtcEnabled { get; }
    string FollowerLtcDevice { get; }
    decimal FollowerTimeOut { get; }

    event PropertyChangedEventHandler PropertyChanged;
    event PropertyChangingEventHandler PropertyChanging;
}
