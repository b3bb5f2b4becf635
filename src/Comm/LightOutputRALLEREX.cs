/*
 * Drives standard-protocol RALLEREX serial networks from one long-running loop, and gives other
 * threads methods to queue effects, triggers and control changes on them. Start runs until the
 * cancellation token fires. On each pass it rebuilds the network dictionary if CheckPorts is set,
 * checks one network's port state, waits for a SendFrame signal or a timeout, then sends
 * heartbeats and buffered commands on every network. The reader-writer lock guards the shared
 * dictionary: the send pass, CreateNetworks and ClearNetworks take it for writing, while the
 * public methods that reach into networks take it for reading, so they may overlap each other but
 * never a send or a rebuild.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using ZenriVel.DotNetShared;
using Microsoft.Extensions.Logging;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.DotNetShared.OS.Interfaces;
using System.Diagnostics.CodeAnalysis;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib.Comm;

[Obfuscation(Exclude = false, Feature = "preset(maximum)")]
public class LightOutputRALLEREX
{
    private readonly ILogger logger = Global.LogFactory.CreateLogger<LightOutputRALLEREX>();
    private readonly CancellationTokenSource cancellationToken;
    private readonly ILORActivation activation;
    private readonly ReaderWriterLockSlim bufferLock = new();
    private readonly Log commLog;
    /// <summary>
    /// Keyed by network number; filled only by CreateNetworks and emptied only by ClearNetworks,
    /// both under the write lock.
    /// </summary>
    private readonly Dictionary<byte, RALLEREXNetworkStd> networks = [];
    /// <summary>
    /// Set by SendFrame and consumed by the wait in Start; because it resets itself, several
    /// SendFrame calls made between two waits wake the loop only once.
    /// </summary>
    private readonly AutoResetEvent autoReset = new(false);

    /// <summary>
    /// Milliseconds spent in send passes, added by Start and read-and-reset by GetProcessingTime,
    /// both through Interlocked so that updates from the two threads are not lost.
    /// </summary>
    private long processingTotalTime;

    public event EventHandler<Trigger>? InputTrigger;

    /// <summary>
    /// Starts true so the first pass of Start builds the networks; setting it true again closes and
    /// rebuilds all of them on the next pass.
    /// </summary>
    public bool CheckPorts { get; set; } = true;
    public event EventHandler? NetworksUpdated;

    public LightOutputRALLEREX(Log commLog, ILORActivation activation, CancellationTokenSource cancellationToken)
    {
        this.commLog = commLog;
        this.activation = activation;
        this.cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Blocks the calling thread until cancellation; any exception ends the loop and is logged, and
    /// the finally block then closes every port and empties the dictionary.
    /// </summary>
    public void Start()
    {
        logger.LogInformation("Starting RALLEREX light output");
        try
        {
            var continuousNoSend = 0;
            var stopwatch = new Stopwatch();
            var portChecker = new Queue<RALLEREXNetworkStd>();
            var networkSnapshot = Array.Empty<RALLEREXNetworkStd>();
            while (!cancellationToken.IsCancellationRequested)
            {
                if (CheckPorts)
                {
                    ClearNetworks();
                    CreateNetworks();
                    // The send pass iterates this array, which is refreshed only after a rebuild.
                    networkSnapshot = networks.Values.ToArray();
                    CheckPorts = false;
                }
                // At most one network is checked per pass; when the queue is empty the pass
                // refills it instead, so with networks A, B and C the passes go refill, A, B, C,
                // refill, and so on.
                if (portChecker.TryDequeue(out var network))
                {
                    network.AttemptToEnsureCorrectPortState();
                }
                else
                {
                    foreach (var portCheckerNetwork in networks.Values)
                    {
                        portChecker.Enqueue(portCheckerNetwork);
                    }
                }
                // Trace: each 200 ms wait that times out adds one to continuousNoSend; after ten
                // in a row, about 2 s with no SendFrame, doPoll is false and passes wait at most
                // 20 ms without counting further, until a signal resets the count to 0 and 200 ms
                // waits resume.
                var doPoll = continuousNoSend < 10;
                var loopTimeMilliseconds = doPoll ? 200 : 20;
                if (autoReset.WaitOne(loopTimeMilliseconds))
                {
                    continuousNoSend = 0;
                }
                else if (doPoll)
                {
                    continuousNoSend++;
                }
                stopwatch.Restart();
                // Heartbeats and command commits run under the write lock, so no caller holding
                // the read lock can reach a network during the send.
                bufferLock.EnterWriteLock();
                var now = DateTime.UtcNow;
                foreach (var networkStd in networkSnapshot)
                {
                    // Each network sends only when more than 500 ms have passed since its last
                    // heartbeat, so calling it on every pass does not send on every pass.
                    networkStd.SendHeartBeat(now);
                }
                try
                {
                    foreach (var networkStd in networkSnapshot)
                    {
                        networkStd.SendCommands();
                    }
                }
                finally
                {
                    bufferLock.ExitWriteLock();
                }
                stopwatch.Stop();
                Interlocked.Add(ref processingTotalTime, stopwatch.ElapsedMilliseconds);
            }
        }
        catch (Exception exc)
        {
            logger.LogError(exc, nameof(LightOutputRALLEREX));
        }
        finally
        {
            ClearNetworks();
        }
        logger.LogInformation("Ended RALLEREX light output");
    }

    /// <summary>
    /// Returns at once; it only signals the event so Start sends without waiting for its timeout.
    /// </summary>
    public void SendFrame()
    {
        autoReset.Set();
    }

    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    public long GetProcessingTime()
    {
        return Interlocked.Exchange(ref processingTotalTime, 0);
    }

    /// <summary>
    /// Copies each network's open state and in-use message into its preferences entry; networks
    /// without an entry are skipped.
    /// </summary>
    internal void CheckNetworks()
    {
        bufferLock.EnterReadLock();
        try
        {
            foreach (var kvp in networks)
            {
                var netInfo = NetworkPreferences.Instance.GetRallerexNetworkInfo(kvp.Key);
                if (netInfo is not null)
                {
                    netInfo.IsRunning = kvp.Value.IsOpen;
                    netInfo.InUseMessage = kvp.Value.InUseMessage;
                }
            }
        }
        finally { bufferLock.ExitReadLock(); }
    }

    public void ClearTriggers()
    {
        bufferLock.EnterReadLock();
        try
        {
            foreach (var network in networks.Values)
            {
                network.ClearTriggers();
            }
        }
        finally
        { bufferLock.ExitReadLock(); }
    }
    /// <summary>
    /// Triggers whose network number has no entry in the dictionary are ignored.
    /// </summary>
    public  void ClearTriggers(IEnumerable<Trigger> triggers)
    {
        bufferLock.EnterReadLock();
        try
        {
            foreach (var trigger in triggers)
            {
                if (networks.TryGetValue(trigger.Network, out var network))
                {
                    network.ClearTrigger(trigger.UnitId, trigger.InputNumber);
                }
            }
        }
        finally
        { bufferLock.ExitReadLock(); }
    }
    public void RegisterTrigger(Trigger trigger)
    {
        // A null trigger is ignored before any lock is taken.
        if (trigger == null)
        {
            return;
        }

        bufferLock.EnterReadLock();
        try
        {
            if (networks.TryGetValue(trigger.Network, out var network))
            {
                network.RegisterTrigger(trigger.UnitId, trigger.InputNumber, trigger.Name);
            }
        }
        finally
        { bufferLock.ExitReadLock(); }
    }

    /// <summary>
    /// Drops event subscribers, closes the frame event and every port, then disposes the lock;
    /// ClearNetworks takes the lock, so the lock must be disposed last.
    /// </summary>
    public void Dispose()
    {
        logger.LogDebug(nameof(LightOutputRALLEREX) + ".Dispose");
        InputTrigger = null;
        NetworksUpdated = null;
        autoReset.Close();
        ClearNetworks();
        bufferLock.Dispose();
    }

    /// <summary>
    /// Channels outside the activation's feature level are dropped before the lock is taken;
    /// effects for a network number with no network are dropped too.
    /// </summary>
    public void UpdateAddress(byte network, byte unit, int circuit, ChannelEffectEnum effectType, byte startIntensity, byte endIntensity, uint durationMillisec)
    {
        if (!activation.FeatureLevelSupportsChannel(RALLEREXDeviceType.RALLEREX, network, unit))
        {
            return;
        }

        bufferLock.EnterReadLock();
        try
        {
            if (networks.TryGetValue(network, out var rallerexNetwork))
            {
                rallerexNetwork.HandleEffectForAddress(unit, circuit, effectType, startIntensity, endIntensity, durationMillisec);
            }
        }
        finally
        { bufferLock.ExitReadLock(); }
    }

    public void ResetCachedIntensity(IEnumerable<RALLEREXCircuitCommand> commands)
    {
        bufferLock.EnterReadLock();
        try
        {
            foreach (var command in commands)
            {
                if (networks.TryGetValue(command.NetworkNumber, out var network))
                {
                    network.ResetCachedIntensity(command.UnitId, command.Circuit);
                }
            }
        }
        finally
        { bufferLock.ExitReadLock(); }
    }

    internal void AllOff()
    { 
        bufferLock.EnterReadLock();
        try
        {
            foreach (var network in networks.Values)
            {
                network.HandleAllOff();
            }
        }
        finally
        { bufferLock.ExitReadLock(); }
    }

    /// <summary>
    /// Only the first network using the given port number is changed; if none uses it, nothing
    /// happens.
    /// </summary>
    internal void HandleCommPortControl(byte commPort, bool enableControl, string? inUseMessage)
    {
        bufferLock.EnterReadLock();
        try
        {
            var network = networks.Values.FirstOrDefault(n => n.Port.PortNumber == commPort);
            network?.HandleCommPortControl(enableControl, inUseMessage);
        }
        finally
        { bufferLock.ExitReadLock(); }
    }

    internal void HandlePhysicalLightsControl(bool enableControl)
    {
        bufferLock.EnterReadLock();
        try
        {
            foreach (var network in networks.Values)
            {
                network.HandlePhysicalLightsControl(enableControl);
            }
        }
        finally
        { bufferLock.ExitReadLock(); }
    }

    /// <summary>
    /// Relays trigger events from every network to this class's subscribers, keeping the original
    /// sender.
    /// </summary>
    private void SerialPort_InputTrigger(object? sender, Trigger e)
    {
        InputTrigger?.Invoke(sender, e);
    }

    private void CreateNetworks()
    {
        logger.LogDebug(nameof(LightOutputRALLEREX) + ".CreateNetworks");
        bufferLock.EnterWriteLock();
        try
        {
            // Example: with 5 networks defined in preferences and an activation limit of 3, ids 0
            // through 3 are tried, since the bound is inclusive.
            var maxRallerexNetwork = Math.Min(NetworkPreferences.Instance.MaxDefinedRallerexNetowrk, activation.MaxRallerexNetwork);
            for (byte id = 0; id <= maxRallerexNetwork; id++)
            {
                var netInfo = NetworkPreferences.Instance.GetRallerexNetworkInfo(id);
                // Enhanced networks are skipped here; only networks with a port and the standard
                // protocol get a RALLEREXNetworkStd.
                if (netInfo is { PortId: not null, Enhanced: false })
                {
                    var network = new RALLEREXNetworkStd(commLog, id, netInfo.PortId, netInfo.SpeedCode, netInfo.OldMCP);
                    networks[id] = network;
                    network.InputTrigger += SerialPort_InputTrigger;
                }
            }
        }
        finally
        { 
            bufferLock.ExitWriteLock();
        }
        // Raised after the write lock is released, so handlers can call the methods here that take
        // the read lock.
        NetworksUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void ClearNetworks()
    {
        logger.LogDebug(nameof(LightOutputRALLEREX) + ".ClearNetworks");
        bufferLock.EnterWriteLock();
        try
        {
            foreach (var network in networks.Values)
            {
                network.ClosePort();
                network.InputTrigger -= SerialPort_InputTrigger;
            }
        }
        finally
        {
            // Clearing in finally empties the dictionary and releases the lock even if closing or
            // unsubscribing throws.
            networks.Clear();
            bufferLock.ExitWriteLock();
        }
    }
}
