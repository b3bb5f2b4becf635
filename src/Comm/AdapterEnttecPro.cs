using ZenriVel.DotNetShared;
using ZenriVel.FTDI;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;

namespace ZenriVel.PlayerLib.Comm;

/// <summary>
/// A low-level DMX protocol implementation for the EnttecPRO serial USB protocol.
/// </summary>
internal class AdapterEnttecPro : IAdapterDMX
{
    /// <summary>
    ///     The user readable name assigned to this universe.
    /// </summary>
    private readonly string adapterName;

    /// <summary>
    /// The footer and header are filled once in the constructor. Send writes them around every
    /// payload in the order header, data, footer.
    /// </summary>
    private readonly byte[] messageFooter = new byte[1];

    private readonly byte[] messageHeader = new byte[5];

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
    ///     Creates an instance of <see cref="AdapterEnttecPro" />
    /// </summary>
    /// <param name="commLog">Log used to report errors, status and verbose messages</param>
    /// <param name="universeNumber">The Universe number this adapter is associated with</param>
    /// <param name="adapterName">The adapter serial number</param>
    public AdapterEnttecPro(Log commLog, int universeNumber, string adapterName)
    {
        this.commLog = commLog;
        Global.LogFactory.CreateLogger<AdapterEnttecPro>().LogInformation("Opening adapter {0} as universe {1}", adapterName, universeNumber);
        UnivNumber = universeNumber;
        this.adapterName = adapterName;
        logSource = $"DMX Univ {UnivNumber}";
        messageHeader[0] = 126;
        messageHeader[1] = 6;
        messageHeader[2] = 1;
        messageHeader[3] = 2;
        messageHeader[4] = 0;
        messageFooter[0] = 231;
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
    ///     The ftdi device for EnttecPro communications.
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
        // attempts.
        LastOpenAttempt = DateTime.UtcNow;
        // Counters restart so a reopened adapter reports only its own traffic and error run.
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

            // A failed COM port lookup does not fail the open; ComPortNumber falls back to -1.
            ftStatus = device.GetCOMPortNumber(out int com);
            ComPortNumber = ftStatus == FTDI.FTDI.FT_STATUS.FT_OK ? com : -1;

            var msg = "EnttecPro DMX adapter " + adapterName + " opened";
            commLog.Add(logSource, msg, LogLevel.Information);
            // Forgetting the last error type lets the next failure of any type be logged again.
            lastConnectionErrorType = null;
        }
        catch (Exception connectionException)
        {
            Type connectionExceptionType = connectionException.GetType();
            // Only a change of exception type is logged, so an unplugged adapter retried in a loop
            // logs once rather than on every attempt.
            if (connectionExceptionType != lastConnectionErrorType)
            {
                lastConnectionErrorType = connectionExceptionType;
                commLog.Add(logSource, "EnttecPro DMX failed to initialize. " + connectionException.Message, LogLevel.Error);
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
        // While closed, data is dropped without throwing and without counting an error.
        if (device is null || !device.IsOpen)
        {
            return;
        }

        try
        {
            uint txBytes = 0;
            FTDI.FTDI.FT_STATUS ftStatus = device.GetTxBytesWaiting(ref txBytes);
            if (ftStatus != FTDI.FTDI.FT_STATUS.FT_OK)
            {
                // Wait for all the USB stuff to complete and transmit
                throw new IOException("FTDI status is: " + ftStatus);
            }

            // Writes only when the transmit queue is empty. Otherwise the frame is dropped rather
            // than queued, and it counts neither as a packet nor as an error.
            if (txBytes == 0)
            {
                uint bytesWritten = 0;
                // A failed or short write counts as a send error, not as a packet.
                foreach (var part in new[] { messageHeader, data, messageFooter })
                {
                    ftStatus = device.Write(part, part.Length, ref bytesWritten);
                    if (ftStatus != FTDI.FTDI.FT_STATUS.FT_OK || bytesWritten != part.Length)
                    {
                        throw new IOException("FTDI write status is: " + ftStatus);
                    }
                }
                // Interlocked because GetPacketsWritten may reset the counter from another thread.
                Interlocked.Increment(ref packetsWritten);
                // Any success resets the run, so only unbroken failures count toward the limit.
                consecutiveSendErrors = 0;
            }
        }
        catch (Exception ex)
        {
            consecutiveSendErrors++;
            // Closes on the first error past the limit: with the default of 10, the 11th
            // consecutive failure closes the port. Sending resumes only after Open is called
            // again.
            if (consecutiveSendErrors > MaxConsecutiveSendErrors)
            {
                commLog.Add(logSource, "EnttecPro DMX: excessive transmit errors. Closing port.", LogLevel.Error);
                Close();
            }
            else
            {
                commLog.Add(logSource, "EnttecPro DMX failed to transmit data. " + ex.Message, LogLevel.Warning);
            }
        }
    }
}
