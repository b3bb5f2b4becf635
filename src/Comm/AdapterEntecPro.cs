/*
 * Drives one FTDI-based DMX output adapter, found by serial number, for a single universe. Open
 * connects to and resets the chip. Send writes a framed packet only when the chip's transmit
 * buffer has drained, and Close releases the device; Send does nothing until Open has succeeded.
 * Failures are written to the shared comm log instead of being thrown, and repeated open errors of
 * the same exception type are logged once. A run of send failures past a limit closes the device,
 * so a later Open is needed, and a packet counter lets a caller sample throughput.
 */
using ZenriVel.FTDI;
using ZenriVel.DotNetShared;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
[LicenseProvider(typeof(ReleaseLicenseProvider))]
class AdapterEntecPro : IAdapterDMX {
    /// <summary>
    /// Written before and after every payload in Send, in that order, so callers pass only the
    /// packet body.
    /// </summary>
    readonly byte[] HeaderPattern = new byte[] { 0x7e, 6, 1, 2, 0 };
    readonly byte[] TrailerPattern = new byte[] { 231 };

    readonly string AdapterSerialNumber;

    private FTDI Device;

    readonly string LOGNAME;
    readonly ILogger Logger;

    /// <summary>
    /// Exception type of the last logged open failure; it is reset to null after a successful open
    /// so that the next failure is logged again.
    /// </summary>
    Type LastExceptionType = null;

    int PacketsWritten = 0;
    int ConsecutiveSendErrors = 0;

    /// <summary>
    /// Runs once before the class is first used; LicenseManager.Validate throws when no license is
    /// granted, so no adapter can be created without one.
    /// </summary>
    static AdapterEntecPro() {
        LicenseManager.Validate(typeof(AdapterEntecPro));
    }

    public AdapterEntecPro(int universeNumber, string adapterName) {
        Logger = LogUtils.Instance.LogFactory?.CreateLogger<AdapterEntecPro>();
        Logger?.LogInformation("Adapter {adapterName} Univ{universe} created", adapterName, universeNumber);

        this.UnivNumber = universeNumber;
        this.AdapterSerialNumber = adapterName;

        // Universe 7 gives the prefix "Adapter_007_", which tags this adapter's comm log lines.
        this.LOGNAME = String.Format("Adapter_{0:d3}_", UnivNumber);
    }

    public int UnivNumber { get; private set; }

    public bool IsOpen => Device != null && Device.IsOpen;

    public DateTime LastOpenAttempt { get; private set; }

	public int MaxConsecutiveSendErrors { get; set; } = 10;

	/// <summary>
	/// Returns the packets sent since the last call and atomically resets the count; three sends
	/// followed by a call yield 3, and an immediate second call yields 0.
	/// </summary>
	public int GetPacketsWritten() {
        return Interlocked.Exchange(ref PacketsWritten, 0);
    }

    public void Open() {
        LastOpenAttempt = DateTime.UtcNow;
        this.PacketsWritten = 0;
        this.ConsecutiveSendErrors = 0;

        try {
            Device = new FTDI();
            FTDI.FT_STATUS statusCode;
            if ((statusCode = Device.OpenBySerialNumber(AdapterSerialNumber)) != FTDI.FT_STATUS.FT_OK) {
                throw new IOException("Failed to open FTDI device");
            } else if ((statusCode = Device.ResetDevice()) != FTDI.FT_STATUS.FT_OK) {
                throw new IOException("Failed to reset FTDI device");
            } else {
                CommLog.Instance.Add(LOGNAME, ":Adapter " + AdapterSerialNumber + " Open");
                this.LastExceptionType = null;
            }
        } catch (Exception ex) {
            var type = ex.GetType();
            if (type != this.LastExceptionType) {
                this.LastExceptionType = type;
                CommLog.Instance.Add(LOGNAME, ":" + ex.Message, Log.Level.Error, null);
            }
            this.Close();
        }
    }

    public void Close() {
        if (Device != null) {
            Device.Close();
            Device = null;
        }
    }

    public void Send(byte[] data) {
        if (Device == null || !Device.IsOpen)
            return;

        try {

            uint byteWaiting = 0;
            FTDI.FT_STATUS ftStatus;

            if ((ftStatus = Device.GetTxBytesWaiting(ref byteWaiting)) != FTDI.FT_STATUS.FT_OK) {
                throw new IOException("Send->getTxByteWaiting error: " + ftStatus.ToString());
            }

            // A nonempty buffer means the previous frame is still going out; this packet is then
            // dropped without being counted and without touching the error run.
            if (byteWaiting == 0) {
                // FTDI Chip TX buffer empty -- OK to send new packet
                uint bytesWritten = 0;
                if ((ftStatus = Device.Write(HeaderPattern, HeaderPattern.Length, ref bytesWritten)) != FTDI.FT_STATUS.FT_OK ||   // pre-pend packet header
                    (ftStatus = Device.Write(data, data.Length, ref bytesWritten)) != FTDI.FT_STATUS.FT_OK ||                     // packet data
                    (ftStatus = Device.Write(TrailerPattern, TrailerPattern.Length, ref bytesWritten)) != FTDI.FT_STATUS.FT_OK) { // append packet trailer
                    throw new IOException("Send->Write error: " + ftStatus.ToString());
                }
                Interlocked.Increment(ref PacketsWritten);

                ConsecutiveSendErrors = 0;
            }
        } catch (Exception ex) {
            ConsecutiveSendErrors++;
            // With the default limit of 10, ten failures in a row only log warnings; the eleventh
            // takes the counter to 11 and closes the device.
            if (ConsecutiveSendErrors > MaxConsecutiveSendErrors) {
                CommLog.Instance.Add(LOGNAME, "Too many consecutive errors -- closing device", Log.Level.Error, null);
                Close();
            } else {
                CommLog.Instance.Add(LOGNAME, "Error on packet: " + ex.Message, Log.Level.Warning, null);
            }
        }
    }

}
