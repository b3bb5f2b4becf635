/*
 * Builds a single Art-Net DMX packet for one universe and resends it with fresh data. The packet
 * is serialized once in the constructor from an empty universe. Each Send then overwrites the data
 * and sequence bytes of that same buffer in place and transmits it through the socket the caller
 * supplies. GetPacketsWritten reads and resets a counter of successful sends. IsMulticast is
 * worked out from the first address octet.
 */
using System.Net.Sockets;
using Haukcode.ArtNet.Packets;
using ZenriVel.DotNetShared;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Comm;

internal class NetworkArtNet : INetworkDMX
{
	private const int NumChannels = 512;
	/// <summary>
	/// Byte offsets into the serialized ArtDmx packet: the sequence byte sits after the 12-byte
	/// header, and the 512 DMX slots start at 18.
	/// </summary>
	private const int PacketOffsetSequenceNumber = 12;
	private const int PacketOffsetData = 18;
	private readonly ILogger logger;
	private readonly string logSource;
	private readonly byte[] packet;
	private int packetsWritten;

	public NetworkArtNet(Log commLog, ushort universeNumber, System.Net.IPEndPoint remoteEndPoint, bool adjustArtNetUniv)
	{
		logger = Global.LogFactory.CreateLogger<NetworkArtNet>();
		logger.LogInformation("Opening Art-Net universe {universe} on {EndPoint}", universeNumber, remoteEndPoint.ToString());
		UnivNumber = universeNumber;
		RemoteEndPoint = remoteEndPoint;
		byte addressByte = remoteEndPoint.Address.GetAddressBytes()[0];
		// First octets 224–239 form the IPv4 multicast range.
		IsMulticast = addressByte >= 224 && addressByte <= 239;
		// ReSharper disable once FormatStringProblem
		logSource = string.Format(LightOutputDMX.LogSourceFormat, UnivNumber);
		// With adjustment on, universe 1 is sent as Art-Net universe 0.
		short artNetUniverse = (short)(adjustArtNetUniv ? universeNumber - 1 : universeNumber);
		ArtNetDmxPacket artNetDmxPacket = new()
		{
			Universe = artNetUniverse,
			DmxData = LightOutputDMX.EmptyUniverse
		};
		packet = artNetDmxPacket.ToArray();
		string artNetOffset = adjustArtNetUniv ? "/" + artNetUniverse.ToString() : string.Empty;
		string message = $"Art-Net universe {universeNumber}{artNetOffset} opened on {remoteEndPoint}";
		commLog.Add(logSource, message, LogLevel.Information, null);
	}

	public int UnivNumber { get; }

	public System.Net.IPEndPoint RemoteEndPoint { get; }

	public bool IsMulticast { get; }

	/// <summary>
	/// Returns the number of sends since the previous call and resets the counter to zero
	/// atomically.
	/// </summary>
	public int GetPacketsWritten() => Interlocked.Exchange(ref packetsWritten, 0);

	public void Send(Socket socket, byte[] data, byte sequenceNumber)
	{
		// Any frame that is not exactly 512 bytes is dropped silently.
		if (data.Length != NumChannels)
			return;

		try
		{
			Array.Copy(data, 0, packet, PacketOffsetData, data.Length);
			packet[PacketOffsetSequenceNumber] = sequenceNumber;
			_ = socket.SendTo(packet, RemoteEndPoint);
			Interlocked.Increment(ref packetsWritten);
		}
		catch (Exception e)
		{
			// Send failures are logged and not counted.
			logger.LogWarning(e, "unable to send packet for {source}", logSource);
		}
	}
}
