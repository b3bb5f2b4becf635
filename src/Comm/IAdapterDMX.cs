/*
 * Contract for a COM-port DMX adapter bound to one universe: open and close it, send raw bytes,
 * and count the packets written.
 */
using System.Reflection;

namespace ZenriVel.PlayerLib.Comm;

[Obfuscation(Feature = "preset(maximum)", Exclude = false)]
internal interface IAdapterDMX
{
    int UnivNumber { get; }

    bool IsOpen { get; }

    DateTime LastOpenAttempt { get; }

    int ComPortNumber { get; }

    int GetPacketsWritten();

    void Open();

    void Close();

    void Send(byte[] data);
}
