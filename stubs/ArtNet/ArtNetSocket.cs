// Small working replacement for ArtNetSocket of Haukcode.ArtNet (not served here): a UDP socket
// for Art-Net (port 6454). Open binds and starts a receive loop that turns each datagram with an
// Art-Net header into a packet and raises NewPacket. It never broadcasts: callers pick every
// destination (SendTo/SendToAsync of Socket).
using System.Net;
using System.Net.Sockets;
using Haukcode.ArtNet.IO;
using Haukcode.ArtNet.Packets;
using Haukcode.Sockets;

namespace Haukcode.ArtNet.Sockets;

public class ArtNetSocket : Socket
{
    public const int Port = 6454;

    private volatile bool disposed;

    public ArtNetSocket()
        : base(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
    {
    }

    /// <summary>
    /// Builds the packet for a received datagram; when unset, a plain ArtNetPacket is built.
    /// </summary>
    public Func<ushort, ArtNetReceiveData, ArtNetPacket>? CustomPacketCreator { get; set; }

    public bool PortOpen { get; set; }

    public event EventHandler<NewPacketEventArgs<ArtNetPacket>>? NewPacket;

    /// <summary>
    /// Binds to port 6454 of bindAddress, or of localIp when bindAddress is null, with
    /// ReuseAddress, and starts receiving. The subnet mask is accepted and not used.
    /// </summary>
    public void Open(IPAddress localIp, IPAddress? localSubnetMask, IPAddress? bindAddress = null)
    {
        ArgumentNullException.ThrowIfNull(localIp);
        ObjectDisposedException.ThrowIf(disposed, this);

        SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        Bind(new IPEndPoint(bindAddress ?? localIp, Port));
        PortOpen = true;

        new Thread(ReceiveLoop) { IsBackground = true, Name = "Art-Net receive" }.Start();
    }

    private void ReceiveLoop()
    {
        var buffer = new byte[2048];
        while (!disposed)
        {
            int length;
            try
            {
                length = Receive(buffer);
            }
            catch (SocketException e) when (!disposed && e.SocketErrorCode is SocketError.ConnectionReset or SocketError.MessageSize)
            {
                continue;
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                break; // closed, or the socket can no longer receive
            }

            if (length == 0)
            {
                // An empty datagram, or a Shutdown before Close: let Close catch up.
                Thread.Sleep(1);
                continue;
            }

            var data = new ArtNetReceiveData(buffer.AsSpan(0, length).ToArray(), length);
            if (data.Valid)
            {
                HandlePacket(data);
            }
        }

        PortOpen = false;
    }

    private void HandlePacket(ArtNetReceiveData data)
    {
        try
        {
            var packet = CustomPacketCreator?.Invoke(data.OpCode, data) ?? new ArtNetPacket(data);
            NewPacket?.Invoke(this, new NewPacketEventArgs<ArtNetPacket>(packet));
        }
        catch (Exception)
        {
            // A malformed packet, or a handler that threw: drop it and keep receiving.
        }
    }

    protected override void Dispose(bool disposing)
    {
        disposed = true;
        PortOpen = false;
        base.Dispose(disposing);
    }
}
