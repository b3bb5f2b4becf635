// Stand-in for the Stream class of PortAudioSharp (an audio-device library, not served here).
// A started stream runs a background thread that calls the callback once per buffer, at about
// the real rate: an input buffer is filled from PortAudio's feed for the device (silence when it
// runs out), and what the callback writes into an output buffer is handed to PortAudio's
// collector for the device.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public sealed class Stream : IDisposable
{
    /// <summary>Buffer size used when the caller passes 0 (let the host choose).</summary>
    public const uint DefaultFramesPerBuffer = 512;

    public delegate StreamCallbackResult Callback(
        nint input, nint output, uint frameCount, ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags, nint userData);

    private readonly StreamParameters? inParams;
    private readonly StreamParameters? outParams;
    private readonly double sampleRate;
    private readonly uint framesPerBuffer;
    private readonly Callback callback;
    private readonly nint userData;
    private readonly object gate = new();
    private Thread? thread;
    private volatile bool stopRequested;
    private bool disposed;

    /// <summary>
    /// streamFlags is ignored in this stub, while PortAudio applies flags such as clipping off and
    /// dithering off.
    /// </summary>
    public Stream(StreamParameters? inParams, StreamParameters? outParams, double sampleRate, uint framesPerBuffer,
                  StreamFlags streamFlags, Callback callback, nint userData)
    {
        ArgumentNullException.ThrowIfNull(callback);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        if (!PortAudio.IsInitialized)
        {
            throw new InvalidOperationException("PortAudio is not initialized.");
        }

        if (inParams is null && outParams is null)
        {
            throw new ArgumentException("A stream needs input or output parameters.");
        }

        if (inParams is { } input)
        {
            Check(input, PortAudio.GetDeviceInfo(input.device).maxInputChannels);
        }

        if (outParams is { } output)
        {
            Check(output, PortAudio.GetDeviceInfo(output.device).maxOutputChannels);
        }

        this.inParams = inParams;
        this.outParams = outParams;
        this.sampleRate = sampleRate;
        this.framesPerBuffer = framesPerBuffer == 0 ? DefaultFramesPerBuffer : framesPerBuffer;
        this.callback = callback;
        this.userData = userData;
    }

    public bool IsStopped
    {
        get { lock (gate) return thread is null; }
    }

    public void Start()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (thread is not null)
            {
                return;
            }

            stopRequested = false;
            thread = new Thread(Run) { IsBackground = true, Name = "PortAudio stand-in stream" };
            thread.Start();
        }
    }

    public void Stop()
    {
        Thread? running;
        lock (gate)
        {
            running = thread;
            stopRequested = true;
        }

        if (running is not null && running != Thread.CurrentThread)
        {
            running.Join();
        }

        lock (gate)
        {
            if (thread == running)
            {
                thread = null;
            }
        }
    }

    public void Dispose()
    {
        Stop();
        lock (gate) disposed = true;
    }

    private static void Check(StreamParameters parameters, int maxChannels)
    {
        if (parameters.channelCount <= 0 || parameters.channelCount > maxChannels)
        {
            throw new ArgumentException($"Device {parameters.device} has no {parameters.channelCount} channel(s) for this direction.");
        }
    }

    /// <summary>
    /// Every format but UInt8 counts as 2 bytes per sample in this stub, unlike PortAudio, where
    /// Float32 and Int32 take 4 bytes and Int24 takes 3.
    /// </summary>
    private static int BytesPerSample(SampleFormat format) => format == SampleFormat.UInt8 ? 1 : 2;

    private static byte Silence(SampleFormat format) => format == SampleFormat.UInt8 ? (byte)0x80 : (byte)0;

    private int BufferBytes(StreamParameters? p) =>
        p is { } s ? (int)framesPerBuffer * s.channelCount * BytesPerSample(s.sampleFormat) : 0;

    private void Run()
    {
        var inBytes = new byte[BufferBytes(inParams)];
        var outBytes = new byte[BufferBytes(outParams)];
        var inBuffer = inBytes.Length > 0 ? Marshal.AllocHGlobal(inBytes.Length) : 0;
        var outBuffer = outBytes.Length > 0 ? Marshal.AllocHGlobal(outBytes.Length) : 0;
        var period = TimeSpan.FromSeconds(framesPerBuffer / sampleRate);
        var clock = Stopwatch.StartNew();
        var due = TimeSpan.Zero;
        try
        {
            while (!stopRequested)
            {
                if (inParams is { } input)
                {
                    PortAudio.ReadInput(input.device, inBytes, Silence(input.sampleFormat));
                    Marshal.Copy(inBytes, 0, inBuffer, inBytes.Length);
                }

                if (outParams is { } output)
                {
                    Array.Fill(outBytes, Silence(output.sampleFormat));
                    Marshal.Copy(outBytes, 0, outBuffer, outBytes.Length);
                }

                // Time info stays all zero and the status flags are always none in this stub,
                // while PortAudio fills in the stream times and reports underflow and overflow.
                var timeInfo = new StreamCallbackTimeInfo();
                StreamCallbackResult result;
                try
                {
                    result = callback(inBuffer, outBuffer, framesPerBuffer, ref timeInfo, default, userData);
                }
                catch (Exception)
                {
                    result = StreamCallbackResult.Abort; // as if the audio host had stopped the stream
                }

                if (result != StreamCallbackResult.Abort && outParams is { } played)
                {
                    Marshal.Copy(outBuffer, outBytes, 0, outBytes.Length);
                    PortAudio.CollectOutput(played.device, outBytes);
                }

                if (result != StreamCallbackResult.Continue)
                {
                    break;
                }

                due += period;
                var wait = due - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    Thread.Sleep(wait);
                }
            }
        }
        finally
        {
            if (inBuffer != 0) Marshal.FreeHGlobal(inBuffer);
            if (outBuffer != 0) Marshal.FreeHGlobal(outBuffer);
            lock (gate)
            {
                if (thread == Thread.CurrentThread)
                {
                    thread = null;
                }
            }
        }
    }
}
