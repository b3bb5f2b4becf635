// Stand-in for the ZenriVel.FTDI USB driver (FTDI D2XX devices; no USB here). Devices are
// "plugged in" by a test with FTDI.AddDevice; an FTDI object opens one by serial number and
// records every call on its FtdiDevice, so the adapters' framing can be checked.
using Microsoft.Extensions.Logging;

namespace ZenriVel.FTDI;

public class FTDI
{
    public enum FT_STATUS
    {
        FT_OK = 0,
        FT_DEVICE_NOT_FOUND,
        FT_DEVICE_NOT_OPENED,
    }

    public enum FT_PURGE : uint
    {
        FT_PURGE_RX = 1,
        FT_PURGE_TX = 2,
    }

    private static readonly Dictionary<string, FtdiDevice> Devices = [];
    private readonly ILogger<FTDI> logger;
    private volatile FtdiDevice? device;

    public FTDI(ILogger<FTDI> logger)
    {
        this.logger = logger;
    }

    /// <summary>Test hook: plugs in a device (or returns the one with that serial number).</summary>
    public static FtdiDevice AddDevice(string serialNumber, int comPortNumber)
    {
        lock (Devices)
        {
            if (!Devices.TryGetValue(serialNumber, out var added))
            {
                Devices[serialNumber] = added = new FtdiDevice(serialNumber, comPortNumber);
            }

            return added;
        }
    }

    /// <summary>Test hook: unplugs every device.</summary>
    public static void ClearDevices()
    {
        lock (Devices) Devices.Clear();
    }

    public bool IsOpen => device is not null;

    /// <summary>FT_DEVICE_NOT_FOUND for an unknown serial number, FT_DEVICE_NOT_OPENED when already open.</summary>
    public FT_STATUS OpenBySerialNumber(string serialNumber)
    {
        if (device is not null)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        FtdiDevice? found;
        lock (Devices) found = Devices.GetValueOrDefault(serialNumber);
        if (found is null)
        {
            logger.LogDebug("FTDI device {Serial} not found", serialNumber);
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        if (!found.TryOpen())
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        device = found;
        logger.LogDebug("FTDI device {Serial} opened", serialNumber);
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS Close()
    {
        var open = device;
        if (open is null)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        device = null;
        open.Close();
        logger.LogDebug("FTDI device {Serial} closed", open.SerialNumber);
        return FT_STATUS.FT_OK;
    }

    public FT_STATUS ResetDevice() => Do(d => d.Reset());

    public FT_STATUS SetBaudRate(uint baudRate) => Do(d => d.SetBaudRate(baudRate));

    public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) =>
        Do(d => d.SetCharacteristics(dataBits, stopBits, parity));

    public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) => Do(d => d.SetFlowControl(flowControl, xon, xoff));

    public FT_STATUS SetRTS(bool enable) => Do(d => d.SetRts(enable));

    public FT_STATUS SetBreak(bool enable) => Do(d => d.SetBreak(enable));

    public FT_STATUS Purge(uint purgeMask) => Do(d => d.Purge(purgeMask));

    public FT_STATUS GetCOMPortNumber(out int comPortNumber)
    {
        var status = Check(out var open);
        comPortNumber = status == FT_STATUS.FT_OK ? open!.ComPortNumber : -1;
        return status;
    }

    /// <summary>A write is recorded at once, so nothing waits to be sent.</summary>
    public FT_STATUS GetTxBytesWaiting(ref uint txBytes)
    {
        var status = Check(out _);
        if (status == FT_STATUS.FT_OK)
        {
            txBytes = 0;
        }

        return status;
    }

    /// <summary>Writes the first numBytesToWrite bytes of data.</summary>
    public FT_STATUS Write(byte[] data, int numBytesToWrite, ref uint numBytesWritten)
    {
        var status = Do(d => d.Write(data[..numBytesToWrite]));
        numBytesWritten = status == FT_STATUS.FT_OK ? (uint)numBytesToWrite : 0;
        return status;
    }

    private FT_STATUS Do(Action<FtdiDevice> action)
    {
        var status = Check(out var open);
        if (status == FT_STATUS.FT_OK)
        {
            action(open!);
        }

        return status;
    }

    /// <summary>FT_OK with the open device, else FT_DEVICE_NOT_OPENED.</summary>
    private FT_STATUS Check(out FtdiDevice? open)
    {
        open = device;
        return open is null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
    }
}
