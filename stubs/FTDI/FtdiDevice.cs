// Stand-in for a USB DMX adapter behind the ZenriVel.FTDI driver (no USB here): the record of one
// "plugged in" device, which records every call and everything written to it. Thread-safe: the
// adapters write from their output thread while a test reads.
namespace ZenriVel.FTDI;

public sealed class FtdiDevice
{
    private readonly object gate = new();
    private readonly List<byte[]> writes = [];
    private readonly List<string> events = [];
    private bool isOpen;

    internal FtdiDevice(string serialNumber, int comPortNumber)
    {
        SerialNumber = serialNumber;
        ComPortNumber = comPortNumber;
    }

    public string SerialNumber { get; }

    public int ComPortNumber { get; }

    /// <summary>True while an FTDI object has the device open (only one at a time).</summary>
    public bool IsOpen { get { lock (gate) return isOpen; } }

    /// <summary>The bytes of each Write call, in order.</summary>
    public IReadOnlyList<byte[]> Writes { get { lock (gate) return writes.Select(w => w.ToArray()).ToArray(); } }

    /// <summary>
    /// Every call in order: "open", "reset", "baud 250000", "characteristics 8 2 0", "flow 0 0 0",
    /// "rts on"/"rts off", "purge 2", "break on"/"break off", "write N", "close".
    /// </summary>
    public IReadOnlyList<string> Events { get { lock (gate) return events.ToArray(); } }

    internal bool TryOpen()
    {
        lock (gate)
        {
            if (isOpen) return false;
            isOpen = true;
            events.Add("open");
            return true;
        }
    }

    internal void Close()
    {
        lock (gate)
        {
            isOpen = false;
            events.Add("close");
        }
    }

    internal void Reset() => Record("reset");

    internal void SetBaudRate(uint value) => Record($"baud {value}");

    internal void SetCharacteristics(byte data, byte stop, byte par) => Record($"characteristics {data} {stop} {par}");

    internal void SetFlowControl(ushort value, byte xon, byte xoff) => Record($"flow {value} {xon} {xoff}");

    internal void SetRts(bool on) => Record(on ? "rts on" : "rts off");

    internal void SetBreak(bool on) => Record(on ? "break on" : "break off");

    internal void Purge(uint mask) => Record($"purge {mask}");

    internal void Write(byte[] data)
    {
        lock (gate)
        {
            writes.Add(data);
            events.Add($"write {data.Length}");
        }
    }

    private void Record(string entry)
    {
        lock (gate) events.Add(entry);
    }
}
