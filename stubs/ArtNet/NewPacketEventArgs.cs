// Small working replacement for NewPacketEventArgs<T> of Haukcode.Sockets (not served here).
namespace Haukcode.Sockets;

public class NewPacketEventArgs<T> : EventArgs
{
    public NewPacketEventArgs(T packet)
    {
        Packet = packet;
    }

    public T Packet { get; }
}
