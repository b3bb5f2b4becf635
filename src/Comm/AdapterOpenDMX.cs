using Microsoft.Extensions.Logging;
using ZenriVel.DotNetShared;
using ZenriVel.FTDI;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ZenriVel.PlayerLib.Comm;

/// <summary>
///     A low-level DMX protocol implementation for the OpenDMX serial protocol.
/// </summary>
internal class AdapterOpenDMX : IAdapterDMX
{
    /// <summary>
    /// Open DMX requires a zero start code prefix.
    /// </summary>
    private static readonly byte[] StartCode = new byte[1];

    /// <summary>
    ///     The user readable name assigned to this universe.
    /// </summary>
    private readonly string adapterName;

    /// <summary>
    ///     Communications log used for error and status messages
    /// </summary>
    private readonly Log commLog;

    /// <summary>
    ///     The Log source to use when writing to the communications log
    /// </summary>
    private readonly string logSource;

    /// <summary>
    ///     The value of a connection exception the last time a connection was attempted.
    ///     Used to determine whether to write an error message to the communications log.
    /// </summary>
    private Type lastConnectionErrorType;

    /// <summary>
    /// Paces Send. Frames less than 40 ms apart are dropped, which caps output at 1000 / 40 = 25
    /// frames per second.
    /// </summary>
    private readonly Stopwatch stopwatch;

    /// <summary>
    /// Creates an instance of <see cref="AdapterOpenDMX"/>
    /// </summary>
    /// <param name="commLog">Log used to report errors, status and verbose messages</param>
    /// <param name="universeNumber">The Universe number this adapter is associated with</param>
    /// <param name="adapterName">The adapter serial number</param>
    public AdapterOpenDMX(Log commLog, int universeNumber, string adapterName)
    {
        this.commLog = commLog;
        Global.LogFactory.CreateLogger<AdapterOpenDMX>().LogInformation("Opening adapter {0} as universe {1}", adapterName, universeNumber);
        // Started here so the first Send made at least 40 ms after construction goes through.
        stopwatch = Stopwatch.StartNew();
        UnivNumber = universeNumber;
        this.adapterName = adapterName;
        logSource = $"DMX Univ {UnivNumber}";
    }

    /// <summary>
    ///     Targeted DMX universe for this object
    /// </summary>
    public int UnivNumber { get; }

    /// <summary>
    ///     Gets a value indicating whether the ftdi device is open.
    /// </summary>
    public bool IsOpen
    {
        get
        {
            return device is not null && device.IsOpen;
        }
    }

    /// <summary>
    ///     Gets or sets the date/time when the adapter attempted to connect last. Used to throttle
    ///     connection attempts.
    /// </summary>
    public DateTime LastOpenAttempt { get; private set; }

    /// <summary>
    /// The maximum number of sequential errors that can occur before the adapter closes the port
    /// </summary>
    public int MaxConsecutiveSendErrors { get; set; } = 10;

    /// <summary>
    /// Gets the COM port the adapter is listening to.
    /// </summary>
    public int ComPortNumber { get; private set; } = -1;

    /// <summary>
    /// The number of errors during send data transmission
    /// </summary>
    private int consecutiveSendErrors;

    /// <summary>
    ///     The ftdi device for open-dmx communications.
    /// </summary>
    private FTDI.FTDI device;

    /// <summary>
    ///     Gets or sets the number of packets successfully written.
    /// </summary>
    private int packetsWritten;

    /// <summary>
    /// Gets the number of packets successfully transfered since opening the adapter
    /// </summary>
    /// <returns>Number of packets transfers and resets the counter</returns>
    public int GetPacketsWritten()
    {
        // Reading and zeroing in one step means packets counted by a concurrent Send are not lost
        // between the read and the reset.
        return Interlocked.Exchange(ref packetsWritten, 0);
    }

    /// <summary>
    ///     Attempts to open the serial device based on how the object was initialized.
    ///     Uses the adapter name which is typically the serial number of the FTDI device.
    /// </summary>
    public void Open()
    {
        // Stamped before trying, so callers throttling on LastOpenAttempt also count failed
        // attempts. The counters restart for the new session.
        LastOpenAttempt = DateTime.UtcNow;
        packetsWritten = 0;
        consecutiveSendErrors = 0;
        try
        {
            // A new device object is made on every attempt. Any failure below ends in Close, which
            // leaves device null, so IsOpen reports false and Send does nothing.
            device = new FTDI.FTDI(Global.LogFactory.CreateLogger<FTDI.FTDI>());
            FTDI.FTDI.FT_STATUS ftStatus = device.OpenBySerialNumber(adapterName);
            if (ftStatus != 0)
            {
                throw new IOException("Device open failed");
            }

            ftStatus = device.ResetDevice();
            if (ftStatus != 0)
            {
                throw new IOException("Cannot reset device");
            }

            // 250000 baud is the DMX512 line rate.
            ftStatus = device.SetBaudRate(250000);
            if (ftStatus != 0)
            {
                throw new IOException("Cannot set baud rate");
            }

            // 8 data bits, 2 stop bits, no parity, the DMX512 character format.
            ftStatus = device.SetDataCharacteristics(8, 2, 0);
            if (ftStatus != 0)
            {
                throw new IOException("Cannot set data characteristics");
            }

            ftStatus = device.SetFlowControl(0, 0, 0);
            if (ftStatus != 0)
            {
                throw new IOException("Cannot set flow control");
            }

            ftStatus = device.SetRTS(false);
            if (ftStatus != 0)
            {
                throw new IOException("Cannot clear RTS");
            }

            // Both buffers are purged after the reset so no stale bytes are sent or read.
            ftStatus = device.Purge((uint)FTDI.FTDI.FT_PURGE.FT_PURGE_TX);
            if (ftStatus != 0)
            {
                throw new IOException("Cannot purge tx");
            }

            ftStatus = device.Purge((uint)FTDI.FTDI.FT_PURGE.FT_PURGE_RX);
            if (ftStatus != 0)
            {
                throw new IOException("Cannot purge rx");
            }

            // A failed COM port lookup does not fail the open; ComPortNumber falls back to -1.
            ftStatus = device.GetCOMPortNumber(out int com);
            ComPortNumber = ftStatus == FTDI.FTDI.FT_STATUS.FT_OK ? com : -1;

            var msg = "Open DMX adapter " + adapterName + " opened";
            commLog.Add(logSource, msg, LogLevel.Information);
            // Forgetting the last error type lets the next failure of any type be logged again.
            lastConnectionErrorType = null;
        }
        catch (Exception connectionException)
        {
            Type connectionExceptionType = connectionException.GetType();
            // Only a change of exception type is logged, so a missing adapter retried in a loop
            // logs once.
            if (connectionExceptionType != lastConnectionErrorType)
            {
                lastConnectionErrorType = connectionExceptionType;
                commLog.Add(logSource, "Open DMX failed to initialize. " + connectionException.Message, LogLevel.Error);
            }

            Close();
        }
    }

    /// <summary>
    ///     Closes the adapter and releases all communication objects.
    /// </summary>
    /// <seealso cref="IAdapterDMX.Close" />
    public void Close()
    {
        // Once device is null, further calls do nothing.
        if (device is null)
        {
            return;
        }

        device.Close();
        device = null;
    }

    /// <summary>
    ///     Sends the specified data array to the adapter
    /// </summary>
    /// <param name="data">An array containing data</param>
    public void Send(byte[] data)
    {
        // Frames are dropped without error while closed or within 40 ms of the previous attempt.
        if (device is null || !device.IsOpen || stopwatch.ElapsedMilliseconds < 40)
        {
            return;
        }

        // Restarted before the attempt, so a failed or skipped send also waits the full 40 ms
        // before the next try.
        stopwatch.Restart();
        try
        {
            uint txBytes = 0;
            FTDI.FTDI.FT_STATUS ftStatus = device.GetTxBytesWaiting(ref txBytes);
            if (ftStatus != FTDI.FTDI.FT_STATUS.FT_OK)
            {
                // Wait for all the USB stuff to complete and transmit
                throw new IOException("FTDI status is: " + ftStatus);
            }

            // Writes only when the transmit queue is empty. Otherwise the frame is dropped; it
            // counts neither as a packet nor as an error.
            if (txBytes == 0)
            {
                uint bytesWritten = 0;
                // Each frame starts with a break and its release, then the zero start code, then
                // slot data; a DMX512 receiver uses the break to find the start of a packet.
                device.SetBreak(true);
                device.SetBreak(false);
                device.Write(StartCode, StartCode.Length, ref bytesWritten);
                device.Write(data, data.Length, ref bytesWritten);
                // Interlocked because GetPacketsWritten may reset the counter from another thread.
                Interlocked.Increment(ref packetsWritten);
                consecutiveSendErrors = 0;
            }
        }
        catch (Exception ex)
        {
            // Any success resets the run. With the default of 10, the 11th consecutive failure
            // closes the port, and sending resumes only after Open.
            consecutiveSendErrors++;
            if (consecutiveSendErrors > MaxConsecutiveSendErrors)
            {
                commLog.Add(logSource, "Open DMX: excessive transmit errors. Closing port.", LogLevel.Error);
                Close();
            }
            else
            {
                commLog.Add(logSource, "Open DMX failed to transmit data. " + ex.Message, LogLevel.Warning);
            }
        }
    }
}
