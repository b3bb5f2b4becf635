/*
 * Contract for a networked DMX universe target, unicast or multicast, that sends frames over a
 * caller-supplied socket with a sequence number.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace ZenriVel.PlayerLib.Comm;

[Obfuscation(Feature = "preset(maximum)", Exclude = false)]
internal interface INetworkDMX
{
    int UnivNumber { get; }

    IPEndPoint? RemoteEndPoint { get; }

    bool IsMulticast { get; }

    int GetPacketsWritten();
    void Send(Socket socket, byte[] data, byte sequenceNumber);
}
