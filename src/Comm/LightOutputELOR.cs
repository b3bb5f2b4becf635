/*
 * Drives the enhanced RALLEREX networks from one background loop. CreateNetworks builds an entry
 * for each configured enhanced network, and callers push intensities and effects into those
 * entries under the read lock. Each Start pass has every network queue its packets under the write
 * lock, then sends them interleaved. Each pass also gives one network, in round-robin order, a
 * chance to fix its port state. Setting CheckPorts makes the next pass rebuild the networks.
 */
using System.Diagnostics;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Feature = "preset(maximum)")]
public class LightOutputELOR : IDisposable
{
    private readonly CancellationTokenSource cancellationToken;
    private readonly ILogger logger;
    private readonly AutoResetEvent autoReset = new(false);
    private readonly ReaderWriterLockSlim bufferLock = new();
    /// <summary>
    /// Keyed by network number; changed only under the write lock, by CreateNetworks and
    /// ClearNetworks.
    /// </summary>
    private readonly Dictionary<byte, RALLEREXNetworkEnh> networks = [];
    private readonly ILORActivation activation;
    private readonly Log commLog;
    private long processingTotalTime;
    /// <summary>
    /// Passed to each network when it is created, so a change applies only from the next rebuild.
    /// </summary>
    public uint EnhancedForceMilliseconds { get; set; } = 1000; //not a property to bother reading in preferences
    /// <summary>
    /// Starts true so the first pass builds the networks.
    /// </summary>
    public bool CheckPorts { get; set; } = true;

    public event EventHandler? NetworksUpdated;

    public LightOutputELOR(Log commLog, ILORActivation activation, CancellationTokenSource cancellationToken)
    {
        this.commLog              = commLog;
        this.activation           = activation;
        this.logger      = Global.LogFactory.CreateLogger<LightOutputELOR>();
        this.cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Runs on the calling thread until cancellation. An exception ends the loop and is logged, and
    /// the networks are cleared on the way out.
    /// </summary>
    public void Start()
    {
        logger.LogInformation("Starting ELOR light output");

        try
        {
            uint updated = 0;
            var sw = new Stopwatch();
            // Port checks run on one network per pass and the queue is refilled once empty.
            // Example: with networks 0 and 2, the passes check 0, then 2, then refill without a
            // check, then check 0 again.
            var next = new Queue<RALLEREXNetworkEnh>();
            // Snapshot taken after each rebuild, so the send loop can go through it without
            // holding the lock.
            var localNetworks = Array.Empty<RALLEREXNetworkEnh>();

            while (!cancellationToken.IsCancellationRequested)
            {
                if (CheckPorts)
                {
                    ClearNetworks();
                    CreateNetworks();
                    localNetworks = networks.Values.ToArray();
                    CheckPorts = false;
                }

                if (next.TryDequeue(out var network))
                {
                    network.AttemptToEnsureCorrectPortState();
                }
                else
                {
                    foreach (var n in networks.Values)
                    {
                        next.Enqueue(n);
                    }
                }

                // Same pacing as DMX: 200 ms waits while frames are requested, 30 ms after 10
                // idle passes.
                var wait = updated < 10 ? 200 : 30;

                if (autoReset.WaitOne(wait))
                {
                    updated = 0;
                }
                else
                {
                    updated++;
                }

                sw.Restart();
                QueuePackets();

                //rapidly send all packets in the order they were queued up
                //this means we send in time slice sets (timeslice 1 packet 1, 2..., timeslice 2, packet 1 ...)
                var sent = true;
                // Rounds repeat until no network sends, and a network sends at most one packet per
                // round. Example: with A holding 2 packets and B holding 1, sends go A, B, A, and
                // then an empty round stops the loop.
                while (sent)
                {
                    sent = false;
                    foreach (var uart in localNetworks)
                    {
                        sent |= uart.SendPacket();
                    }
                }

                sw.Stop();
                Interlocked.Add(ref processingTotalTime, sw.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, nameof(LightOutputELOR));
        }
        finally
        {
            ClearNetworks();
        }

        logger.LogInformation("Ended ELOR light output");
    }

    /// <summary>
    /// Copies each network's open flag and in-use message into its preferences entry; networks
    /// without an entry are skipped.
    /// </summary>
    internal void CheckNetworks()
    {
        bufferLock.EnterReadLock();
        try
        {
            foreach (var (network, rallerexNetwork) in networks)
            {
                var rallerexNetworkInfo = NetworkPreferences.Instance.GetRallerexNetworkInfo(network);
                if (rallerexNetworkInfo is not null)
                {
                    rallerexNetworkInfo.IsRunning     = rallerexNetwork.IsOpen;
                    rallerexNetworkInfo.InUseMessage  = rallerexNetwork.InUseMessage;
                }
            }
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    public void SendFrame()
    {
        autoReset.Set();
    }

    public long GetProcessingTime()
    {
        return Interlocked.Exchange(ref processingTotalTime, 0);
    }

    public void Dispose()
    {
        NetworksUpdated = null;
        ClearNetworks();
        bufferLock.Dispose();
    }

    /// <summary>
    /// Ignored unless intensity files are supported; data for a network number with no entry is
    /// dropped. The unit and slice arguments go to that network's HandleIntensities.
    /// </summary>
    public void UpdateIntensities(byte network, byte unit, byte[] sourceData, int sourceStart, int destStart, int length)
    {
        if (!activation.SupportsIntensityFiles)
        {
            return;
        }

        bufferLock.EnterReadLock();
        try
        {
            if (networks.TryGetValue(network, out var n))
            {
                n.HandleIntensities(unit, sourceData, sourceStart, destStart, length);
            }
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Same checks as UpdateIntensities. Any exception from the network is swallowed, so a bad unit
    /// or circuit gives the caller no error.
    /// </summary>
    public void UpdateAddress(byte network, byte unit, int circuit, ChannelEffectEnum effectType, byte startIntensity, byte endIntensity,
                              uint durationMillisec)
    {
        if (!activation.SupportsIntensityFiles)
        {
            return;
        }

        //we allow channel 0 as all
        bufferLock.EnterReadLock();
        try
        {
            if (networks.TryGetValue(network, out var n))
            {
                n.HandleEffectForAddress(unit, circuit, effectType, startIntensity, endIntensity, durationMillisec);
            }
        }
        catch (Exception)
        {
            //ignore
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    internal void AllOff()
    {
        bufferLock.EnterReadLock();
        try
        {
            foreach (var uart in networks.Values)
            {
                uart.HandleAllOff();
            }
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Finds the first network on the given port number and passes it the flag and message; no
    /// match does nothing.
    /// </summary>
    internal void HandleCommPortControl(byte commPort, bool enableControl, string? inUseMessage)
    {
        bufferLock.EnterReadLock();
        try
        {
            var network = networks.Values.FirstOrDefault(n => n.Port.PortNumber == commPort);
            if (network is null)
            {
                return;
            }

            network.HandleCommPortControl(enableControl, inUseMessage);
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Forwards the flag to every network without checking whether it changed.
    /// </summary>
    internal void HandlePhysicalLightsControl(bool enableControl)
    {
        bufferLock.EnterReadLock();
        try
        {
            foreach (var uart in networks.Values)
            {
                uart.HandlePhysicalLightsControl(enableControl);
            }
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Every network builds its due packets from one shared timestamp under the write lock, so no
    /// update lands in the middle of a build.
    /// </summary>
    private void QueuePackets()
    {
        bufferLock.EnterWriteLock(); //we update the universe. the rest of the code assumes it won't change.
        try
        {
            var now = DateTime.UtcNow;
            //update data
            foreach (var n in networks.Values)
            {
                n.QueuePackets(now);
            }
        }
        finally
        {
            bufferLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Scans network numbers from 0 up to the smaller of the configured and activation maximums,
    /// inclusive; with 3 and 5, numbers 0 to 3 are checked. Only entries with a port id and the
    /// Enhanced flag get a network, and all of them share one creation time. NetworksUpdated fires
    /// even when intensity files aren't supported.
    /// </summary>
    private void CreateNetworks()
    {
        if (activation.SupportsIntensityFiles)
        {
            bufferLock.EnterWriteLock();
            try
            {
                var nowish = DateTime.UtcNow;
                var max    = Math.Min(NetworkPreferences.Instance.MaxDefinedRallerexNetowrk, activation.MaxRallerexNetwork);
                for (byte n = 0; n <= max; n++)
                {
                    var config = NetworkPreferences.Instance.GetRallerexNetworkInfo(n);
                    if (config is not null && config.PortId is not null)
                    {
                        if (!config.Enhanced)
                        {
                            continue;
                        }

                        var network = new RALLEREXNetworkEnh(commLog, n, config.PortId, config.SpeedCode, nowish, EnhancedForceMilliseconds);
                        networks[n] = network;
                    }
                }
            }
            finally
            {
                bufferLock.ExitWriteLock();
            }
        }

        NetworksUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closes every port, then empties the map under the write lock; the finally block clears the
    /// map even if a close throws.
    /// </summary>
    private void ClearNetworks()
    {
        bufferLock.EnterWriteLock();
        try
        {
            foreach (var n in networks.Values) n.ClosePort();
        }
        finally
        {
            networks.Clear();
            bufferLock.ExitWriteLock();
        }
    }
}
