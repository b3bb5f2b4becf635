/*
 * Sends one sACN (E1.31) DMX universe of 512 slots to a fixed endpoint over a socket the caller
 * supplies. The constructor builds the packet once. Each Send copies the slot data and sequence
 * number into that same buffer and then transmits it, so every call reuses one byte array. A count
 * of successful sends is kept for polling, and reading the count resets it to zero.
 */
using System.Net.Sockets;
using System.Reflection;
using ZenriVel.DotNetShared;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Comm {

  /// <summary>
  /// Output buffer for a pixel device sending raw DMX data over sACN
  /// </summary>
  [Obfuscation(Feature = "preset(maximum)")]
  internal class NetworkE131 : INetworkDMX {

    private const int NumSlots = 512;
    internal static readonly Guid SacnId = new Guid("f6f48c8d-fec4-4c88-a91b-0865a99072dc");
    private const string SacnName = "ZenriVel Control Panel";
    private readonly ILogger logger;
    private readonly string logSource;
    private readonly byte[] packet;
    private int packetsWritten = 0;

    public NetworkE131(DotNetShared.Log commLog, ushort universeNumber, System.Net.IPEndPoint remoteEndPoint, int priority = 100, ushort syncUniverse = 0) {
      logger = Global.LogFactory.CreateLogger<NetworkE131>();
      UnivNumber = universeNumber;
      RemoteEndPoint = remoteEndPoint;
      byte[] ipBytes = remoteEndPoint.Address.GetAddressBytes();
      IsMulticast = ipBytes[0] >= 224 && ipBytes[0] <= 239;
      logSource = $"DMX Univ {UnivNumber}";

      packet = E131Packet.CreateDataBuffer(SacnId, SacnName, 0, universeNumber, NumSlots, priority, syncUniverse, false);
      var dbgStr = $"E1.31 universe {universeNumber} opened on {remoteEndPoint}";
      commLog.Add(logSource, dbgStr, LogLevel.Information, null);
    }

    #region INetworkDMX Members

    public int UnivNumber { get; }

    public System.Net.IPEndPoint RemoteEndPoint { get; }

    public bool IsMulticast { get; }

    /// <summary>
    /// Exchange returns the count since the last call and zeroes it in one atomic step, so a send
    /// counted on another thread between reads is not lost.
    /// </summary>
    public int GetPacketsWritten() => Interlocked.Exchange(ref packetsWritten, 0);

    public void Send(Socket socket, byte[] data, byte sequenceNumber) {
      // Data of any length other than exactly 512 bytes is dropped silently and is not counted.
      if (data.Length != NumSlots) {
        return;
      }

      try {
        E131Packet.CopySeqNumSlots(packet, data, 0, data.Length, sequenceNumber);
        socket.SendTo(packet, RemoteEndPoint);
        _ = Interlocked.Increment(ref packetsWritten);
      } catch (Exception e) {
        logger.LogWarning(e, "unable to send packet for {source}", logSource);
      }
    }
    #endregion
  }
}
