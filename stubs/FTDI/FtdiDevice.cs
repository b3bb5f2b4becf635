// Stand-in for a USB DMX adapter behind the ZenriVel.FTDI driver (no USB here): the record of one
// "plugged in" device, which keeps its settings and everything written to it. Thread-safe: the
// adapters write from their output thread while a test reads.
namespace ZenriVel.FTDI;

public sealed class FtdiDevice
{
    private readonly object gate = new();
    private readonly List<byte[]> writes = [];
    private readonly List<string> events = [];
    private FTDI.FT_STATUS failWith;
    private uint txBytesWaiting;
    private bool isOpen;
    private uint baudRate;
    private byte dataBits = 8;
    private byte stopBits;
    private byte parity;
    private ushort flowControl;
    private bool rts;
    private bool breakOn;

    internal FtdiDevice(string serialNumber, int comPortNumber)
    {
        SerialNumber = serialNumber;
        ComPortNumber = comPortNumber;
    }

    public string SerialNumber { get; }

    public int ComPortNumber { get; }

    /// <summary>Test hook: when not FT_OK, every call but Close on an open handle returns it.</summary>
    public FTDI.FT_STATUS FailWith
    {
        get { lock (gate) return failWith; }
        set { lock (gate) failWith = value; }
    }

    /// <summary>Test hook: what GetTxBytesWaiting reports (0 by default: everything sent).</summary>
    public uint TxBytesWaiting
    {
        get { lock (gate) return txBytesWaiting; }
        set { lock (gate) txBytesWaiting = value; }
    }

    /// <summary>True while an FTDI object has the device open (only one at a time).</summary>
    public bool IsOpen { get { lock (gate) return isOpen; } }

    public uint BaudRate { get { lock (gate) return baudRate; } }

    public byte DataBits { get { lock (gate) return dataBits; } }

    public byte StopBits { get { lock (gate) return stopBits; } }

    public byte Parity { get { lock (gate) return parity; } }

    public ushort FlowControl { get { lock (gate) return flowControl; } }

    public bool Rts { get { lock (gate) return rts; } }

    public bool Break { get { lock (gate) return breakOn; } }

    /// <summary>The bytes of each Write call, in order.</summary>
    public IReadOnlyList<byte[]> Writes { get { lock (gate) return writes.Select(w => w.ToArray()).ToArray(); } }

    /// <summary>Every byte written, in order.</summary>
    public byte[] Written { get { lock (gate) return writes.SelectMany(w => w).ToArray(); } }

    /// <summary>
    /// Every call in order: "open", "reset", "baud 250000", "characteristics 8 2 0", "flow 0 0 0",
    /// "rts on"/"rts off", "purge 2", "break on"/"break off", "write N", "close".
    /// </summary>
    public IReadOnlyList<string> Events { get { lock (gate) return events.ToArray(); } }

    /// <summary>Test hook: forgets the writes and events recorded so far.</summary>
    public void ClearRecords()
    {
        lock (gate)
        {
            writes.Clear();
            events.Clear();
        }
    }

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
            breakOn = false;
            events.Add("close");
        }
    }

    internal void Reset() => Record("reset");

    internal void SetBaudRate(uint value)
    {
        lock (gate) baudRate = value;
        Record($"baud {value}");
    }

    internal void SetCharacteristics(byte data, byte stop, byte par)
    {
        lock (gate) (dataBits, stopBits, parity) = (data, stop, par);
        Record($"characteristics {data} {stop} {par}");
    }

    internal void SetFlowControl(ushort value, byte xon, byte xoff)
    {
        lock (gate) flowControl = value;
        Record($"flow {value} {xon} {xoff}");
    }

    internal void SetRts(bool on)
    {
        lock (gate) rts = on;
        Record(on ? "rts on" : "rts off");
    }

    internal void SetBreak(bool on)
    {
        lock (gate) breakOn = on;
        Record(on ? "break on" : "break off");
    }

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
