using System.Net;
using Microsoft.Extensions.Logging;
using ZenriVel.PlayerLib;
using ZenriVel.PlayerLib.Comm;
using ZenriVel.PlayerLib.Timecode;

namespace DisplayService;

/// <summary>
/// The player as timecode leader: when the settings enable the leader's LTC and/or Art-Net, one timecode state
/// feeds LTC on the named output device and/or Art-Net timecode to the given address, and each send tick that
/// has something playing sets the state's next timecode to the show time of what plays.
/// </summary>
public sealed class TimecodeLeader : IDisposable
{
    /// <summary>
    /// No auto-increment: what goes out is the player's time only, so a frame counted ahead between two send
    /// ticks is never followed by a step back.
    /// </summary>
    private readonly TimecodeState state = new() { CurrentMode = TimecodeMode.Transmit, AutoIncrement = false };
    private readonly IPlayerEvents playerEvents;
    private readonly FrameRate frameRate;
    private readonly LtcAudio? ltc;
    private readonly ArtNetTransmitter? artNet;

    private TimecodeLeader(ITimecodeSettings settings, IOutputs outputs, IPlayerEvents playerEvents, ILoggerFactory loggerFactory)
    {
        this.playerEvents = playerEvents;
        frameRate = settings.LeaderFrameRate;
        state.NextTransmitTimecode = Timecode.FromFrames(0, frameRate);
        var logger = loggerFactory.CreateLogger<TimecodeLeader>();
        if (settings.LeaderLtcEnabled)
        {
            ltc = new LtcAudio(state, loggerFactory.CreateLogger<LtcAudio>());
            ltc.InitTransmitMode(ltc.GetOutputDeviceIndex(settings.LeaderLtcDevice), Timecode.FromFrames(0, frameRate));
            ltc.Start();
        }

        if (settings.LeaderArtNetEnabled)
        {
            if (!IPAddress.TryParse(settings.LeaderArtNetIpAddress, out var address))
            {
                logger.LogError("Art-Net timecode: invalid address {Address}", settings.LeaderArtNetIpAddress);
            }
            else if (outputs.OutputDMX is null)
            {
                logger.LogError("Art-Net timecode: no DMX output (the licence does not allow non-RALLEREX networks)");
            }
            else
            {
                outputs.OutputDMX.SetTimecodeMode(TimecodeMode.Transmit, address);
                artNet = new ArtNetTransmitter(outputs, state, loggerFactory.CreateLogger<ArtNetTransmitter>());
                artNet.Start(frameRate);
            }
        }

        playerEvents.SendTimecode += OnSendTimecode;
    }

    /// <summary>
    /// Starts the leader when the settings' "timecode" part enables LTC or Art-Net; null when it enables neither.
    /// </summary>
    public static TimecodeLeader? Start(TimecodeSettings? settings, IOutputs outputs, IPlayerEvents playerEvents, ILoggerFactory loggerFactory)
    {
        return settings is { LeaderLtcEnabled: true } or { LeaderArtNetEnabled: true }
                   ? new TimecodeLeader(settings, outputs, playerEvents, loggerFactory)
                   : null;
    }

    private void OnSendTimecode(object? sender, TimecodeStatus status)
    {
        if (status.PlayCount > 0)
        {
            state.NextTransmitTimecode = Timecode.FromFrames((int)(status.MaxTimecode.TotalSeconds * frameRate.ToDouble()), frameRate);
        }
    }

    public void Dispose()
    {
        playerEvents.SendTimecode -= OnSendTimecode;
        artNet?.Dispose();
        ltc?.Dispose();
    }
}
