using System.Threading;

namespace ZenriVel.PlayerLib.Timecode;

/// <summary>
/// Holds thread-safe state objects to communicate between the thread transmitting
/// timecodes and the thread receiving timecodes
/// </summary>
public class TimecodeState
{
    /// <summary>
    /// Gets or sets the mode to use when transmitting timecodes
    /// </summary>
    public TimecodeMode CurrentMode { get; set; }

    /// <summary>
    /// Gets or sets value indicating whether transmit timecodes should increment
    /// each interval. Default is true. If set to false, will always transmit the last
    /// value specified by <see cref="NextTransmitTimecode"/>
    /// </summary>
    public bool AutoIncrement { get; set; } = true;

    /// <summary>
    /// Guards the timecodes below, which are too wide to be read or written in one step.
    /// </summary>
    private readonly object timecodeLock = new();

    /// <summary>
    /// The last received timecode. Thread-safe
    /// </summary>
    private Timecode lastReceivedTimecode;

    /// <summary>
    /// The total number of timecodes received since the last call to 
    /// <see cref="GetLastReceivedTimecode"/>
    /// </summary>
    private int receiveCount;

    /// <summary>
    /// The current transmittable timecodes. This value will be sent every time the transmit worker wakes up
    /// </summary>
    public Timecode CurrentTransmitTimecode { get; private set; }

    /// <summary>
    /// Set next transmittable timecode. Replaces the automatically incremented timecode.
    /// </summary>
    public Timecode? NextTransmitTimecode
    {
        get { lock (timecodeLock) return nextTransmitTimecode; }
        set { lock (timecodeLock) nextTransmitTimecode = value; }
    }

    private Timecode? nextTransmitTimecode;

    /// <summary>
    /// Thread-safe call to set the latest timecode that was received by the SMPTE reader
    /// </summary>
    /// <param name="timecode">The latest received timecode</param>
    public void SetReceivedTimecode(Timecode timecode)
    {
        // The value is stored before the count is bumped, and every call adds exactly one to the
        // count.
        lock (timecodeLock)
        {
            lastReceivedTimecode = timecode;
            Interlocked.Increment(ref receiveCount);
        }
    }

    /// <summary>
    /// Gets the thread safe value of the latest timecode received by the SMPTE reader
    /// </summary>
    /// <returns>Returns the latest received timecode and resets the receive count</returns>
    /// <remarks>Typically only called by the main thread</remarks>
    public (Timecode Value, int ReceiveCount) GetLastReceivedTimecode()
    {
        // Reading and zeroing the count in one Interlocked.Exchange means each receive is counted
        // in exactly one result. A count of zero means no SetReceivedTimecode call happened since
        // the previous read.
        lock (timecodeLock) return (lastReceivedTimecode, Interlocked.Exchange(ref receiveCount, 0));
    }

    /// <summary>
    /// Gets the thread safe value of the next timecode to transmit.
    /// </summary>
    /// <returns>Returns the latest timecode</returns>
    /// <remarks>Typically only called by the SMPTE writer thread</remarks>
    public Timecode GetNextTransmitCode()
    {
        // Under the lock, so a value set between the read and the clear is not lost.
        lock (timecodeLock)
        {
            // An explicit next timecode wins over auto-increment and is sent as given, without
            // adding a frame on this call.
            if (NextTransmitTimecode != null)
            {
                CurrentTransmitTimecode = NextTransmitTimecode.Value;
                // Cleared so the explicit value is used only once; later calls go back to
                // incrementing from it.
                NextTransmitTimecode = null;
            }
            else if (AutoIncrement)
            {
                // Advances by one frame at the current rate, e.g. 100 total frames becomes 101.
                // With AutoIncrement off and no explicit value, the same timecode repeats on every
                // call.
                CurrentTransmitTimecode = Timecode.FromFrames(CurrentTransmitTimecode.TotalFrames + 1, CurrentTransmitTimecode.FrameRate);
            }

            return CurrentTransmitTimecode;
        }
    }
}
