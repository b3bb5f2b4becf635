// Stand-in for the static PortAudio class of PortAudioSharp (an audio-device library, not served
// here). No sound card is used: the device list is a static table that a test may replace, and
// the audio of each device goes through static queues: FeedInput for what a device "records",
// TakeOutput for what it "played".
namespace PortAudioSharp;

public static class PortAudio
{
    public const int NoDevice = -1;

    private static readonly object Gate = new();
    private static DeviceInfo[] devices = [];
    private static int defaultInput;
    private static int defaultOutput;
    private static int initializeCount;
    private static readonly Dictionary<int, Queue<byte>> Inputs = [];
    private static readonly Dictionary<int, List<byte>> Outputs = [];

    static PortAudio() => ResetDevices();

    public static void Initialize()
    {
        lock (Gate) initializeCount++;
    }

    public static void Terminate()
    {
        lock (Gate) initializeCount = Math.Max(0, initializeCount - 1);
    }

    /// <summary>Stand-in hook: true between Initialize and its matching Terminate.</summary>
    public static bool IsInitialized
    {
        get { lock (Gate) return initializeCount > 0; }
    }

    public static int DefaultOutputDevice
    {
        get { lock (Gate) return defaultOutput; }
    }

    public static int DefaultInputDevice
    {
        get { lock (Gate) return defaultInput; }
    }

    public static int DeviceCount
    {
        get { lock (Gate) return devices.Length; }
    }

    public static DeviceInfo GetDeviceInfo(int device)
    {
        lock (Gate)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(device);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(device, devices.Length);
            return devices[device];
        }
    }

    /// <summary>Stand-in hook: replaces the device list and the default devices (NoDevice for none).</summary>
    public static void SetDevices(IEnumerable<DeviceInfo> list, int defaultInputDevice, int defaultOutputDevice)
    {
        lock (Gate)
        {
            devices = [.. list];
            defaultInput = defaultInputDevice;
            defaultOutput = defaultOutputDevice;
        }
    }

    /// <summary>
    /// Stand-in hook: back to the built-in list, device 0 "Stand-in Output" (2 output channels,
    /// the default output) and device 1 "Stand-in Input" (2 input channels, the default input),
    /// both of host API 0. Also empties every feed and every collected output.
    /// </summary>
    public static void ResetDevices()
    {
        SetDevices(
            [
                new DeviceInfo { hostApi = 0, name = "Stand-in Output", maxOutputChannels = 2, defaultLowInputLatency = 0.01, defaultLowOutputLatency = 0.01 },
                new DeviceInfo { hostApi = 0, name = "Stand-in Input", maxInputChannels = 2, defaultLowInputLatency = 0.01, defaultLowOutputLatency = 0.01 },
            ],
            defaultInputDevice: 1,
            defaultOutputDevice: 0);
        lock (Gate)
        {
            Inputs.Clear();
            Outputs.Clear();
        }
    }

    /// <summary>Stand-in hook: queues 16-bit samples for an Int16 input stream of the device.</summary>
    public static void FeedInput(int device, ReadOnlySpan<short> samples) =>
        FeedInputBytes(device, System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples));

    /// <summary>
    /// Stand-in hook: queues raw sample bytes (native byte order, channels interleaved) for an
    /// input stream of the device; one byte per sample for UInt8.
    /// </summary>
    public static void FeedInputBytes(int device, ReadOnlySpan<byte> bytes)
    {
        lock (Gate)
        {
            if (!Inputs.TryGetValue(device, out var queue))
            {
                Inputs[device] = queue = new Queue<byte>();
            }

            foreach (var b in bytes)
            {
                queue.Enqueue(b);
            }
        }
    }

    /// <summary>Stand-in hook: the number of fed bytes an input stream of the device has not read yet.</summary>
    public static int PendingInputBytes(int device)
    {
        lock (Gate) return Inputs.TryGetValue(device, out var queue) ? queue.Count : 0;
    }

    /// <summary>
    /// Stand-in hook: the raw bytes output streams of the device played since the last call, and
    /// forgets them. For a mono UInt8 stream each byte is one sample.
    /// </summary>
    public static byte[] TakeOutput(int device)
    {
        lock (Gate)
        {
            if (!Outputs.Remove(device, out var played))
            {
                return [];
            }

            return [.. played];
        }
    }

    /// <summary>Fills the buffer from the device's feed; silence where the feed runs out.</summary>
    internal static void ReadInput(int device, Span<byte> buffer, byte silence)
    {
        lock (Gate)
        {
            Inputs.TryGetValue(device, out var queue);
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] = queue is { Count: > 0 } ? queue.Dequeue() : silence;
            }
        }
    }

    internal static void CollectOutput(int device, ReadOnlySpan<byte> buffer)
    {
        lock (Gate)
        {
            if (!Outputs.TryGetValue(device, out var played))
            {
                Outputs[device] = played = [];
            }

            played.AddRange(buffer);
        }
    }
}
