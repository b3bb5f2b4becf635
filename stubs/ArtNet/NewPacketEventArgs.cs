// Small working replacement for NewPacketEventArgs<T> of Haukcode.Sockets (not served here).
using System.Net;

namespace Haukcode.Sockets;

public class NewPacketEventArgs<T> : EventArgs
{
    public NewPacketEventArgs(T packet, EndPoint? remoteEndPoint = null)
    {
        Packet = packet;
        RemoteEndPoint = remoteEndPoint;
    }

    public T Packet { get; }

    /// <summary>Where the packet came from.</summary>
    public EndPoint? RemoteEndPoint { get; }
}
