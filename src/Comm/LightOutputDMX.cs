/*
 * Drives DMX output from one background loop. Callers write channel data into per-universe
 * PixelBlockState objects under the read lock. Start repeatedly renders each state into a 512-byte
 * buffer under the write lock, then sends each buffer to the serial adapters, E1.31 endpoints and
 * Art-Net endpoints with that universe number. Setting CheckPorts makes the next pass close every
 * output and rebuild it from NetworkPreferences, including the Art-Net socket used for sending or
 * receiving timecode. CheckNetworksAsync marks configured networks as running from adapter state
 * and ping results.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using Haukcode.ArtNet;
using Haukcode.ArtNet.IO;
using Haukcode.ArtNet.Packets;
using Haukcode.ArtNet.Sockets;
using Haukcode.Sockets;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.PlayerLib.Timecode;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Feature = "preset(maximum)")]
public class LightOutputDMX : IDisposable
{
    internal const string LogSourceFormat = "DMX Univ {0}";

    /// <summary>
    /// Standard Art-Net UDP port; the timecode endpoint always uses it, while output networks use
    /// their own configured port.
    /// </summary>
    private const int ArtNetPort = 6454;

    /// <summary>
    /// Filled by OpenPorts and emptied by ClosePorts; the loop rebuilds it under the write lock, so
    /// readers such as GetComPortNumbersInUse take the read lock.
    /// </summary>
    private readonly List<IAdapterDMX> adapterList = [];
    /// <summary>
    /// Auto-reset, so several SendFrame signals arriving before one wait count as a single wake-up.
    /// </summary>
    private readonly AutoResetEvent autoReset = new(false);
    private readonly ILogger logger;
    private readonly CancellationTokenSource cancellationToken;
    /// <summary>
    /// Read mode is for callers writing into universe states or reading the output lists; write
    /// mode is for the loop's render pass and port rebuild, so a render never overlaps an update.
    /// </summary>
    private readonly ReaderWriterLockSlim bufferLock = new();
    private readonly ILORActivation activation;
    private readonly List<NetworkE131> networkListE131 = [];
    private readonly List<NetworkArtNet> networkListArtNet = [];
    /// <summary>
    /// Ping bookkeeping per remote address, shared by E1.31 and Art-Net networks at the same IP, so
    /// each check round pings an address at most once.
    /// </summary>
    private readonly Dictionary<IPAddress, IpStatus> ipStatusDic = [];
    private readonly Log commLog;

    /// <summary>
    /// One rendering state per universe number from 1 to 999, added on first update by
    /// FindPixelBlockState and kept for the object's life.
    /// </summary>
    private readonly ConcurrentDictionary<int, PixelBlockState> pixelBlockStates = new();

    /// <summary>
    /// Starts true so the first loop pass opens the ports; any later set makes the next pass close
    /// and reopen everything.
    /// </summary>
    public bool CheckPorts { get; set; } = true;

    /// <summary>
    /// Passed inverted to UpdateIntensitiesAndStates on every render; changed only through
    /// HandlePhysicalLightsControl.
    /// </summary>
    private bool controlLights = true;
    private Socket? socketE131;
    // ReSharper disable once FieldCanBeMadeReadOnly.Local
    private ArtNetSocket? socketArtNet;
    /// <summary>
    /// Milliseconds spent rendering and sending, added with Interlocked by the loop and taken and
    /// reset by GetProcessingTime.
    /// </summary>
    private long processingTotalTime;

    /// <summary>
    /// Priority to set on show data frames. When E131SyncUniverse is different from the show data universe, stocker will start using the
    /// synchronization packets and stop pasing the priority byte.
    /// </summary>
    public byte E131Priority { get; set; } = 100;

    /// <summary>
    /// When setting E1.31 priority, what sync universe to use.
    /// </summary>
    public ushort E131SyncUniverse { get; set; } = 0;

    /// <summary>
    /// Millisecond to wait between open retries. 
    /// </summary>
    public double OpenRetryMilliseconds { get; set; } = 1000;

    /// <summary>
    /// Built once from the first E1.31 network's universe; ClosePorts leaves it in place, so it
    /// keeps the universe of the first E1.31 network ever opened.
    /// </summary>
    private byte[]? syncPacket;

    /// <summary>
    /// Cancelling the shared token ends the Start loop and the CheckNetworksAsync scan.
    /// </summary>
    public LightOutputDMX(Log commLog, ILORActivation activation, CancellationTokenSource cancellationToken)
    {
        this.commLog = commLog;
        this.activation = activation;
        logger = Global.LogFactory.CreateLogger<LightOutputDMX>();
        this.cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Raised at the end of OpenPorts once the outputs have been rebuilt.
    /// </summary>
    internal event EventHandler? NetworksUpdated;

    /// <summary>
    /// Raised by SocketArtNet_NewPacket for each timecode packet that arrives while the mode is
    /// Receive.
    /// </summary>
    public event EventHandler<Timecode.Timecode>? TimecodeReceived;

    public TimecodeMode ArtNetTimecodeMode { get; private set; }
    public IPEndPoint? ArtNetTimecodeAddress { get; private set; }
    /// <summary>
    /// Any mode but None needs an address. Passing the current mode returns before the address is
    /// touched. Otherwise the mode and endpoint are stored and CheckPorts is set, so the loop's
    /// next pass reopens the Art-Net socket to match.
    /// </summary>
    public void SetTimecodeMode(TimecodeMode mode, IPAddress? endPoint = null)
    {
        if (mode != TimecodeMode.None && endPoint is null)
        {
            throw new ArgumentException("IP end point is required");
        }

        if (mode == ArtNetTimecodeMode) return;
        ArtNetTimecodeAddress = endPoint is null ? null : new IPEndPoint(endPoint, ArtNetPort);
        ArtNetTimecodeMode = mode;
        CheckPorts = true;
    }

    /// <summary>
    /// Runs the output loop on the calling thread until the token is cancelled. An exception that
    /// escapes a pass ends the loop and is logged as a warning, and the finally block still closes
    /// all ports.
    /// </summary>
    public void Start()
    {
        logger.LogInformation("Starting DMX light output");
        try
        {
            // One 512-byte DMX frame per universe, kept between passes and rewritten in place.
            // Only universes that have received an update get a buffer, so outputs for other
            // universes send nothing.
            var universeDataByPixelBlockId = new Dictionary<int, byte[]>();
            uint updated = 0;
            // Sequence number passed to every send in a pass; it cycles from 1 to 255 and skips 0.
            var syncSeq = (byte)1;
            var sw      = new Stopwatch();
            while (!cancellationToken.IsCancellationRequested)
            {
                if (CheckPorts)
                {
                    // The rebuild runs under the write lock so readers never see the lists half
                    // filled. A failure is logged and CheckPorts is still cleared, so a bad
                    // configuration is not retried on every pass.
                    bufferLock.EnterWriteLock();
                    try
                    {
                        try
                        {
                            ClosePorts();
                            OpenPorts();
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, nameof(CheckPorts));
                        }
                    }
                    finally
                    {
                        CheckPorts = false;
                        bufferLock.ExitWriteLock();
                    }
                }
                else
                {
                    foreach (var adapter in adapterList)
                    {
                        if (!adapter.IsOpen)
                        {
                            // A closed adapter is retried at most once per OpenRetryMilliseconds
                            // after its last attempt; with the default of 1000, that is about once
                            // a second.
                            if ((DateTime.UtcNow - adapter.LastOpenAttempt).TotalMilliseconds > OpenRetryMilliseconds)
                            {
                                adapter.Open();
                            }
                        }
                    }
                }

                // A SendFrame signal ends the wait at once and resets the count, so waits are
                // 200 ms; after 10 passes with no signal the loop runs on its own every 30 ms.
                // Sending happens either way, so controllers keep getting data while idle.
                var wait = updated < 10 ? 200 : 30;
                if (autoReset.WaitOne(wait))
                {
                    updated = 0;
                }
                else
                {
                    updated++;
                }

                // Time from here to the end of the pass is added to processingTotalTime.
                sw.Restart();
                bufferLock.EnterWriteLock(); //we update the universe. the rest of the code assumes it won't change.
                try
                {
                    var now = DateTime.UtcNow;
                    //update data
                    foreach (var (pixelBlockId, pixelBlockState) in pixelBlockStates)
                    {
                        if (!universeDataByPixelBlockId.TryGetValue(pixelBlockId, out var universeData))
                        {
                            // A universe seen for the first time starts from an all-zero frame.
                            universeData = new byte[512];
                            universeDataByPixelBlockId[pixelBlockId] = universeData;
                        }

                        // Renders the state for the shared time now into this universe's buffer;
                        // the out value is not used.
                        pixelBlockState.UpdateIntensitiesAndStates(now, false, !controlLights, universeData, out _);
                    }
                }
                finally
                {
                    bufferLock.ExitWriteLock();
                }

                //Send this processed frame
                foreach (var adapter in adapterList)
                {
                    // Sending happens outside the lock because the buffers are local to this loop
                    // and are written only in the render step above.
                    if (universeDataByPixelBlockId.TryGetValue(adapter.UnivNumber, out var universeData))
                    {
                        adapter.Send(universeData);
                    }
                }

                // All E1.31 sends share one UDP socket, which OpenPorts creates only when it added
                // an E1.31 network.
                if (socketE131 is not null)
                {
                    foreach (var network in networkListE131)
                    {
                        if (universeDataByPixelBlockId.TryGetValue(network.UnivNumber, out var universeData))
                        {
                            network.Send(socketE131, universeData, syncSeq);
                        }
                    }
                }

                // The socket can exist for timecode alone, in which case the network list is empty
                // and nothing is sent here.
                if (socketArtNet is not null)
                {
                    foreach (var network in networkListArtNet)
                    {
                        if (universeDataByPixelBlockId.TryGetValue(network.UnivNumber, out var universeData))
                        {
                            network.Send(socketArtNet, universeData, syncSeq);
                        }
                    }
                }

                //do this last as this is when the packets being sent actually take on the priority
                if (syncSeq == 255)
                {
                    // Example: the pass after one that used 255 uses 1.
                    syncSeq = 1;
                }
                else
                {
                    syncSeq++;
                }

                sw.Stop();
                Interlocked.Add(ref processingTotalTime, sw.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, nameof(LightOutputDMX));
        }
        finally
        {
            ClosePorts();
        }

        logger.LogInformation("Ended DMX light output");
    }

    /// <summary>
    /// StatusId records the check round last applied to an IP; FailCount counts consecutive failed
    /// pings and is reset by a success.
    /// </summary>
    private class IpStatus(int statusId, int failCount)
    {
        public int StatusId { get; set; } = statusId;
        public int FailCount { get; set; } = failCount;
    }

    /// <summary>
    /// Copies the lists under the read lock and works on the copies without the lock, so pings
    /// don't hold up the render loop. Serial networks show as running when their adapter is open.
    /// An IP is probed once per statusId: multicast counts as success, and others get a ping with a
    /// 50 ms timeout. A network shows as running while its IP has fewer than 4 consecutive
    /// failures, so three failed rounds still show running and a fourth shows it stopped.
    /// </summary>
    internal async Task CheckNetworksAsync(int statusId)
    {
        bufferLock.EnterReadLock();

        var allAdaptors = adapterList.ToArray();
        // OfType turns the Art-Net networks into INetworkDMX so both lists join into one sequence.
        var networks = networkListE131.Concat(networkListArtNet.OfType<INetworkDMX>()).ToArray();

        bufferLock.ExitReadLock();

        try
        {
            foreach (var adaptor in allAdaptors)
            {
                var networkConfig = NetworkPreferences.Instance.GetDmxNetworkInfo(adaptor.UnivNumber);
                if (networkConfig is not null)
                {
                    networkConfig.IsRunning = adaptor.IsOpen;
                }
            }

            foreach (var network in networks)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var ip = network.RemoteEndPoint.Address;
                if (!ipStatusDic.TryGetValue(ip, out var ipStatus))
                {
                    // Starting at -1 makes the first round probe a new IP, unless that round's id
                    // is itself -1.
                    ipStatus           = new IpStatus(-1, 0);
                    ipStatusDic[ip] = ipStatus;
                }

                if (ipStatus.StatusId != statusId)
                {
                    //we are updating the state for this IP
                    ipStatus.StatusId = statusId;
                    if (network.IsMulticast)
                    {
                        ipStatus.FailCount = 0;
                    }
                    else
                    {
                        var success = await NetworkUtils.PingHostAsync(ip, 50).ConfigureAwait(false);
                        ipStatus.FailCount = success ? 0 : ipStatus.FailCount + 1;
                    }
                }

                var networkInfo = NetworkPreferences.Instance.GetDmxNetworkInfo(network.UnivNumber);
                if (networkInfo is not null)
                {
                    networkInfo.IsRunning = ipStatus.FailCount < 4;
                }
            }
        }
        catch (Exception)
        {
            //just eat the exception, we have nowhere to send it to; it's not a big deal
        }
    }

    public void SendFrame()
    {
        autoReset.Set();
    }

    /// <summary>
    /// Returns the milliseconds accumulated since the previous call and resets the total to zero in
    /// one atomic exchange.
    /// </summary>
    public long GetProcessingTime()
    {
        return Interlocked.Exchange(ref processingTotalTime, 0);
    }

    /// <summary>
    /// Clears subscribers and closes ports without taking the lock, then disposes the lock. Any
    /// later lock use, such as by a loop still running, throws ObjectDisposedException, so Start
    /// should have returned first.
    /// </summary>
    public void Dispose()
    {
        NetworksUpdated = null;
        TimecodeReceived = null;
        ClosePorts();
        bufferLock.Dispose();
    }

    public static readonly byte[] EmptyUniverse = new byte[512];
    
    /// <summary>
    /// Passes the slice arguments and the current time to the universe's state. The loop's next
    /// render writes the result into that universe's buffer.
    /// </summary>
    public void UpdateUniverse(int universe, byte[] sourceData, int sourceStart, int destStart, int length)
    {
        // Universes outside 1 to 999, or without the non-RALLEREX network feature, are ignored
        // silently.
        if (universe < 1 || universe > 999 || !activation.SupportsNonRallerexNetworks)
        {
            return;
        }

        bufferLock.EnterReadLock();
        try
        {
            // Creates the state on first use; the dictionary is concurrent because only the read
            // lock is held.
            var state = FindPixelBlockState(universe);
            if (state is null)
            {
                return;
            }

            state.SetIntensities(sourceData, sourceStart, destStart, length, DateTime.UtcNow);
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Same range and activation checks as UpdateUniverse. It hands one address's effect type,
    /// start and end intensities and duration to the universe's state, stamped with the current
    /// time.
    /// </summary>
    public void UpdateAddress(int universe, int address, ChannelEffectEnum effectType, byte startIntensity, byte endIntensity,
                              uint durationMillisec)
    {
        if (universe < 1 || universe > 999 || !activation.SupportsNonRallerexNetworks)
        {
            return;
        }

        bufferLock.EnterReadLock();
        try
        {
            var state = FindPixelBlockState(universe);
            if (state is null)
            {
                return;
            }

            state.SetAddressState(address, effectType, startIntensity, endIntensity, durationMillisec, DateTime.UtcNow);
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Returns the COM port number of each serial adapter currently in the list.
    /// </summary>
    public int[] GetComPortNumbersInUse()
    {
        // The read lock keeps the output loop from refilling the list meanwhile.
        bufferLock.EnterReadLock();
        try
        {
            return adapterList.Select(a => a.ComPortNumber).ToArray();
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Asks each universe state to go all off as of now. Read mode is enough, because the lock only
    /// needs to keep this out of the loop's render pass.
    /// </summary>
    internal void AllOff()
    {
        bufferLock.EnterReadLock();
        try
        {
            var now = DateTime.UtcNow;
            foreach (var state in pixelBlockStates.Values)
            {
                state.SetAllOff(now);
            }
        }
        finally
        {
            bufferLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Only a change does anything. The new value takes effect at the next render, and turning
    /// control back on first sends every state to all off.
    /// </summary>
    internal void HandlePhysicalLightsControl(bool newControlLights)
    {
        if (newControlLights == controlLights)
        {
            return;
        }

        controlLights = newControlLights;

        if (controlLights)
        {
            //this is to clear out the physical lights
            AllOff();
        }
    }

    /// <summary>
    /// Returns null outside 1 to 999, otherwise the stored state or a new one. Example: the first
    /// UpdateUniverse for universe 5 creates and stores a state, and later calls get that same
    /// object.
    /// </summary>
    private PixelBlockState? FindPixelBlockState(int universe)
    {
        if (universe is < 1 or > 999)
        {
            return null;
        }

        if (pixelBlockStates.TryGetValue(universe, out var pixelBlock))
        {
            return pixelBlock;
        }

        pixelBlock = new PixelBlockState(512, 0, 60, 30);
        // Another thread may add the same universe meanwhile; the first state added is kept.
        return pixelBlockStates.GetOrAdd(universe, pixelBlock);
    }

    /// <summary>
    /// Builds outputs from the defined DMX networks only when SupportsNonRallerexNetworks is on.
    /// Serial networks need an adapter and are opened at once, and unknown serial protocols are
    /// skipped. E1.31 and Art-Net networks need a parseable IP and are only listed. Since it
    /// appends to the lists, it relies on ClosePorts having run first, as in the loop.
    /// </summary>
    private void OpenPorts()
    {
        logger.LogInformation(nameof(OpenPorts));
        if (activation.SupportsNonRallerexNetworks)
        {
            foreach (var network in NetworkPreferences.Instance.GetDefinedDmxNetworks())
            {
                switch (network.Transport)
                {
                    case DmxTransport.Serial:
                        switch (network.AdapterProtocol)
                        {
                            case DmxAdapterProtocol.Open:
                                if (network.Adapter is not null)
                                {
                                    var adapter = new AdapterOpenDMX(commLog, network.Universe, network.Adapter);
                                    adapterList.Add(adapter);
                                    adapter.Open();
                                }

                                break;
                            case DmxAdapterProtocol.EnttecPro:
                            // Both Enttec Pro protocol values use the same adapter class.
                            case DmxAdapterProtocol.EnttecProLegacy:
                                if (network.Adapter is not null)
                                {
                                    var adapter = new AdapterEnttecPro(commLog, network.Universe, network.Adapter);
                                    adapterList.Add(adapter);
                                    adapter.Open();
                                }

                                break;
                            default:
                                break;
                        }

                        break;
                    case DmxTransport.E131:
                        // An address that fails to parse skips the network without logging.
                        if (network.IPAddress is not null && IPAddress.TryParse(network.IPAddress, out var ipAddress))
                        {
                            var endPoint = new IPEndPoint(ipAddress, network.Port);
                            // Priority and sync universe are read here, so changing E131Priority
                            // or E131SyncUniverse only takes effect at the next rebuild.
                            var e131 = new NetworkE131(commLog, (ushort)network.Universe, endPoint, E131Priority, E131SyncUniverse);
                            networkListE131.Add(e131);
                            if (syncPacket is null)
                            {
                                syncPacket = E131Packet.CreateSyncBuffer(NetworkE131.SacnId, 0, (ushort)network.Universe);
                            }
                        }

                        break;
                    case DmxTransport.ArtNet:
                        if (network.IPAddress is not null && IPAddress.TryParse(network.IPAddress, out var ipAddressArt))
                        {
                            var endPoint  = new IPEndPoint(ipAddressArt, network.Port);
                            var artPacket = new NetworkArtNet(commLog, (ushort)network.Universe, endPoint, network.AdjustArtNetUniv);
                            networkListArtNet.Add(artPacket);
                        }

                        break;
                }
            }
        }

        if (networkListE131.Count > 0 && socketE131 is null)
        {
            socketE131 = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        CheckArtNetSocket();
        NetworksUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Creates the socket when an Art-Net network exists or the timecode mode isn't None. It opens
    /// the socket on the timecode address and subscribes the handler only in Receive mode, when the
    /// socket isn't open yet.
    /// </summary>
    private void CheckArtNetSocket()
    {
        if (!networkListArtNet.Any() && ArtNetTimecodeMode is TimecodeMode.None)
        {
            return;
        }

        // Custom creator parses incoming Art-Net timecode packets as timecode packets, others as plain packets.
        socketArtNet ??= new ArtNetSocket { CustomPacketCreator = ProcessTimecodePacket };

        if (ArtNetTimecodeMode is TimecodeMode.Receive
            && ArtNetTimecodeAddress is not null && !socketArtNet.PortOpen)
        {
            socketArtNet.Open(ArtNetTimecodeAddress.Address, null, null);
            socketArtNet.NewPacket += SocketArtNet_NewPacket;
        }
    }

    /// <summary>
    /// Returning a typed ArtNetTimecodePacket lets SocketArtNet_NewPacket pick out timecode with a
    /// type check.
    /// </summary>
    private static ArtNetPacket ProcessTimecodePacket(ushort opCode, ArtNetReceiveData data)
    {
        return opCode == (ushort)ArtNetOpCodes.TimeCode ? new ArtNetTimecodePacket(data) : new ArtNetPacket(data);
    }

    /// <summary>
    /// Sends one Art-Net timecode packet when both the socket and the timecode address exist, and
    /// does nothing otherwise. Rates other than 24, 25 and 29.97 drop-frame go out as 30, and send
    /// errors are logged only at debug level.
    /// </summary>
    public async Task SendTimecodeAsync(Timecode.Timecode timecode)
    {
        if (socketArtNet is not null && ArtNetTimecodeAddress is not null)
        {
            try
            {
                var frameRate = timecode.FrameRate switch
                {
                    FrameRate.Fps24 => ArtNetTimecodePacket.FrameRates.Fps24,
                    FrameRate.Fps25 => ArtNetTimecodePacket.FrameRates.Fps25,
                    FrameRate.Fps29_97_DF => ArtNetTimecodePacket.FrameRates.Fps2997,
                    _ => ArtNetTimecodePacket.FrameRates.Fps30
                };

                var data = new ArtNetTimecodePacket
                {
                    Hours     = timecode.Hours,
                    Minutes   = timecode.Minutes,
                    Seconds   = timecode.Seconds,
                    Frames    = timecode.Frames,
                    FrameRate = frameRate
                };

                await socketArtNet.SendToAsync(new ArraySegment<byte>(data.ToArray()), ArtNetTimecodeAddress);
            }
            catch (Exception e)
            {
                logger.LogDebug(e, nameof(SendTimecodeAsync));
            }
        }
    }

    /// <summary>
    /// Drops the packet unless the mode is Receive and the packet is timecode. It maps the rate
    /// back the same way, with unknown rates becoming 30 fps.
    /// </summary>
    private void SocketArtNet_NewPacket(object? sender, NewPacketEventArgs<ArtNetPacket> e)
    {
        if (ArtNetTimecodeMode is not TimecodeMode.Receive)
        {
            return;
        }

        if (e.Packet is not ArtNetTimecodePacket data)
        {
            return;
        }

        //convert the art-net frame rate to ours
        var frameRate = data.FrameRate switch
        {
            ArtNetTimecodePacket.FrameRates.Fps24 => FrameRate.Fps24,
            ArtNetTimecodePacket.FrameRates.Fps25 => FrameRate.Fps25,
            ArtNetTimecodePacket.FrameRates.Fps2997 => FrameRate.Fps29_97_DF,
            _ => FrameRate.Fps30
        };

        var timecode = Timecode.Timecode.FromTime(data.Hours, data.Minutes, data.Seconds, data.Frames, frameRate);

        TimecodeReceived?.Invoke(this, timecode);
    }

    /// <summary>
    /// Closes and drops every adapter and both sockets, and empties all three output lists so
    /// OpenPorts can rebuild from scratch. The Art-Net handler is unsubscribed before the socket
    /// closes.
    /// </summary>
    private void ClosePorts()
    {
        foreach (var adapter in adapterList)
        {
            adapter.Close();
        }

        adapterList.Clear();

        if (this.socketE131 is not null)
        {
            this.socketE131.Close();
            this.socketE131 = null;
        }

        networkListE131.Clear();

        if (this.socketArtNet is not null)
        {
            this.socketArtNet.NewPacket -= SocketArtNet_NewPacket;
            this.socketArtNet.Close();
            this.socketArtNet = null;
        }

        networkListArtNet.Clear();
    }
}
