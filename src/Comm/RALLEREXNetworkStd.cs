/*
 * Connects a standard-protocol RALLEREX network to a buffered serial writer layered over its own
 * serial port. Effects, cached-intensity resets and trigger registration are passed to the
 * buffered writer, SendCommands commits what it has buffered, and input triggers from the writer
 * are raised again from this class. The base class opens and closes the port that both objects
 * share.
 */
using System;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
internal class RALLEREXNetworkStd : RALLEREXNetworkBase
{
    private readonly ILogger logger;
    private readonly RALLEREXSerialBuffered bufferedSerial;
    private readonly RALLEREXSerialBase serialBase;

    /// <summary>
    /// Starts at construction time, so the first heartbeat goes out more than 500 ms after the
    /// network is created.
    /// </summary>
    private DateTime lastHeartBeat = DateTime.UtcNow;

    internal RALLEREXNetworkStd(Log commLog, byte networkNumber, ComPortId portId, RALLEREXNetworkSpeed speedCode, bool oldMCP) : base(commLog, networkNumber, portId, speedCode)
    {
        logger = Global.LogFactory.CreateLogger<RALLEREXNetworkStd>();
        serialBase = new RALLEREXSerialBase();
        bufferedSerial = new RALLEREXSerialBuffered(serialBase, networkNumber, oldMCP);
        bufferedSerial.InputTrigger += SerialPort_InputTrigger;
    }

    public event EventHandler<Trigger>? InputTrigger;

    public override void Dispose()
    {
        bufferedSerial.InputTrigger -= SerialPort_InputTrigger;
        InputTrigger = null;
        base.Dispose();
    }

    protected override RALLEREXSerialBase SerialPort
    {
        get
        {
            return serialBase;
        }
    }

    internal void HandleEffectForAddress(byte unit, int circuit, ChannelEffectEnum effectType, byte startIntensity, byte endIntensity, uint durationMillisec)
    {
        // Integer division: 1234 ms becomes 123 hundredths, and anything under 10 ms becomes 0.
        var durationHundredthSec = (int)(durationMillisec / 10);
        bufferedSerial.SendLightingCommand(unit, circuit, effectType, durationHundredthSec, startIntensity, endIntensity);
    }

    public void ResetCachedIntensity(byte unitId, int circuit)
    {
        bufferedSerial.ResetCachedIntensity(unitId, circuit);
    }

    internal void SendCommands()
    {
        bufferedSerial.CmdBlockCommit();
    }

    internal override void HandleAllOff()
    {
        bufferedSerial.LightsOff();
        // All off is committed at once rather than waiting for the next SendCommands.
        bufferedSerial.CmdBlockCommit();
    }

    public void SendHeartBeat(DateTime now)
    {
        // Example: with the last heartbeat at 0 ms, a call at 480 ms sends nothing and one at 520
        // ms sends; a failed send leaves lastHeartBeat unchanged, so the next call retries.
        if (now.Subtract(lastHeartBeat).TotalMilliseconds > 500)
        {
            try
            {
                bufferedSerial.SendHeartBeat();
                lastHeartBeat = now;
            }
            catch (Exception exc)
            {
                logger.LogError(exc, "Error sending heartbeat to {port}", bufferedSerial);
            }
        }
    }

    internal void ClearTriggers()
    {
        bufferedSerial.ClearTriggers();
    }

    internal void ClearTrigger(byte unitId, short inputNumber)
    {
        bufferedSerial.ClearTrigger(unitId, inputNumber);
    }

    internal void RegisterTrigger(byte unitId, short inputNumber, string? name)
    {
        bufferedSerial.RegisterTrigger(unitId, inputNumber, name);
    }

    private void SerialPort_InputTrigger(object? sender, Trigger e)
    {
        InputTrigger?.Invoke(sender, e);
    }
}
