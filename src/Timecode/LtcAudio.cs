/*
 * Sends or receives linear timecode (LTC) as audio through PortAudio, using one mono stream at a
 * time. The constructor initializes PortAudio and Dispose terminates it. InitReceiveMode or
 * InitTransmitMode closes any earlier stream, records the mode in the shared TimecodeState and
 * opens a new stream; Start then runs it. In receive mode the callback feeds 16-bit samples to an
 * LtcDecoder, stores each decoded timecode in the state and raises TimecodeReceived. In transmit
 * mode the callback copies 8-bit samples that an LtcEncoder renders, one frame per timecode taken
 * from the state.
 */
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using Stream = PortAudioSharp.Stream;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace ZenriVel.PlayerLib.Timecode;

public sealed class LtcAudio: IDisposable
{
    /// <summary>
    /// The stream and both the encoder and decoder use this rate, so the sample counts they derive
    /// match the real stream.
    /// </summary>
    public int SampleRate { get; init; } = 44100;
    /// <summary>
    /// An LTC frame carries 80 bits; the encoder and decoder multiply this by the frame rate to get
    /// bits per second, e.g. 30 × 80 = 2400.
    /// </summary>
    public const int BitsPerFrame = 80;

    public LtcAudio(TimecodeState state, ILogger logger)
    {
        this.state = state;
        this.logger = logger;

        // Device queries and stream creation need this to have run first, and Dispose pairs it
        // with PortAudio.Terminate.
        PortAudio.Initialize();
        logger.LogInformation("Initialized");
    }

    /// <summary>
    /// Raised from ReceiveCallback, so handlers run on PortAudio's callback thread while each audio
    /// buffer is being processed.
    /// </summary>
    public event  EventHandler<Timecode>? TimecodeReceived;

    public IEnumerable<LtcDevice> GetOutputDevices()
    {
        var defaultDevice = PortAudio.DefaultOutputDevice;
        // Only devices on one host API are listed: the default output device's, or device 0's when
        // there is no default, or host API 0 when there are no devices.
        var desiredHostApi = defaultDevice != PortAudio.NoDevice
                                 ? PortAudio.GetDeviceInfo(defaultDevice).hostApi
                                 : PortAudio.DeviceCount > 0
                                     ? PortAudio.GetDeviceInfo(0).hostApi
                                     : 0;

        for (var i = 0; i < PortAudio.DeviceCount; ++i)
        {
            var info = PortAudio.GetDeviceInfo(i);
            if ((info.hostApi == desiredHostApi) && (info.maxOutputChannels > 0))
            {
                yield return new LtcDevice(i, info.name, info.maxOutputChannels, i == defaultDevice);
            }
        }
    }

    /// <summary>
    /// Uses the same host API selection as GetOutputDevices, but checks input channels and the
    /// default input device.
    /// </summary>
    public IEnumerable<LtcDevice> GetInputDevices()
    {
        var defaultDevice = PortAudio.DefaultInputDevice;
        var desiredHostApi = defaultDevice != PortAudio.NoDevice
                                 ? PortAudio.GetDeviceInfo(defaultDevice).hostApi
                                 : PortAudio.DeviceCount > 0
                                     ? PortAudio.GetDeviceInfo(0).hostApi
                                     : 0;

        for (var i = 0; i < PortAudio.DeviceCount; ++i)
        {
            var info = PortAudio.GetDeviceInfo(i);
            if ((info.hostApi == desiredHostApi) && (info.maxInputChannels > 0))
            {
                yield return new LtcDevice(i, info.name, info.maxInputChannels, i == defaultDevice);
            }
        }
    }

    public int GetOutputDeviceIndex(string deviceName) => GetDeviceIndex(deviceName, GetOutputDevices());

    public int GetInputDeviceIndex(string deviceName) => GetDeviceIndex(deviceName, GetInputDevices());
    /// <summary>
    /// Returns the index of the first device whose name matches exactly (ordinal, case-sensitive),
    /// or PortAudio.NoDevice when none does. A device on a host API the filter drops is never
    /// found.
    /// </summary>
    private static int GetDeviceIndex(string deviceName, IEnumerable<LtcDevice> devices)
    {
        foreach(var device in devices)
        {
            if (device.Name.Equals(deviceName, StringComparison.Ordinal))
            {
                return device.Index;
            }
        }

        return PortAudio.NoDevice;
    }

    public bool IsPlaying { get; private set; }

    public void Start()
    {
        // The encoder's polarity and fractional remainder are reset on every start so a restarted
        // transmit begins a fresh waveform. Without a stream from an Init call nothing starts and
        // IsPlaying stays false.
        encoder.ResetState();
        audioStream?.Start();
        IsPlaying = audioStream is not null;
    }

    public void Stop()
    {
        try
        {
            // An already stopped stream is skipped, because Stop also runs from CloseStream and
            // Dispose and must accept repeated calls.
            if (audioStream is { IsStopped: false })
            {
                audioStream.Stop();
            }
        }
        catch (Exception)
        {
            //We really don't care.  We just need to know that any further audio IO has stopped.
        }

        // Drops the decoder's partly collected periods and marks it not running; this happens in
        // either mode.
        decoder.Stop();
        IsPlaying = false;
    }

    public void InitReceiveMode(int deviceIndex, FrameRate frameRate)
    {
        try
        {
            // Stops and disposes any earlier stream first, so only one stream exists at a time.
            CloseStream();

            state.CurrentMode = TimecodeMode.Receive;

            // The decoder is configured before the stream exists, so its thresholds and limits are
            // ready for the first callback after Start.
            decoder.Start(SampleRate, frameRate);

            var inputParameters = new StreamParameters
                                  {
                                      device = deviceIndex,
                                      channelCount = 1,
                                      sampleFormat = SampleFormat.Int16,
                                      suggestedLatency = PortAudio.GetDeviceInfo(deviceIndex).defaultLowInputLatency,
                                      hostApiSpecificStreamInfo = IntPtr.Zero
                                  };

            // Mono 16-bit input. Failures are logged, not thrown, and leave no stream and no mode.
            audioStream = new Stream(inputParameters, null, SampleRate, 0, StreamFlags.ClipOff, ReceiveCallback, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(InitReceiveMode));
            CloseStream();
        }
    }

    public void InitTransmitMode(int deviceIndex, Timecode startingTimecode)
    {
        try
        {
            CloseStream();

            state.CurrentMode = TimecodeMode.Transmit;

            var outputParameters = new StreamParameters
                                   {
                                       device = deviceIndex,
                                       channelCount = 1,
                                       sampleFormat = SampleFormat.UInt8,
                                       suggestedLatency = PortAudio.GetDeviceInfo(deviceIndex).defaultLowOutputLatency,
                                       hostApiSpecificStreamInfo = IntPtr.Zero
                                   };

            // The output is unsigned 8-bit mono, one byte per sample, and TransmitCallback relies
            // on that when it offsets the output pointer. The stream is only created here; nothing
            // plays until Start.
            audioStream = new Stream(null, outputParameters, SampleRate, 0, StreamFlags.ClipOff, TransmitCallback, IntPtr.Zero);

            state.NextTransmitTimecode = startingTimecode;
            encoder.Start(SampleRate, startingTimecode.FrameRate);
            // A size of zero marks the buffer as used up, so the first callback has the encoder
            // render a frame at once.
            encoderBufferIndex = encoderBufferSize = 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(InitTransmitMode));
            CloseStream();
        }
    }

    public void CloseStream()
    {
        // Audio is stopped before the stream is released, and the mode is then cleared to None.
        Stop();
        audioStream?.Dispose();
        audioStream = null;
        state.CurrentMode = TimecodeMode.None;
    }

    private StreamCallbackResult ReceiveCallback(nint         input,
                                                       nint         output,
                                                       uint         frameCount,
                                                 ref StreamCallbackTimeInfo timeinfo,
                                                       StreamCallbackFlags  statusflags,
                                                       nint         userdataptr)
    {
        // The input is mono Int16, so frameCount is also the number of 16-bit samples to copy out
        // of the native buffer.
        var values = new short[frameCount];
        Marshal.Copy(input, values, 0, (int)frameCount);

        // Process keeps partial frames between calls, so a frame split over two buffers is still
        // decoded. It returns null while no whole frame is found.
        var timecode = decoder.Process(values);
        if (timecode.HasValue)
        {
            state.SetReceivedTimecode(timecode.Value);
            TimecodeReceived?.Invoke(this, timecode.Value);
        }

        // Continue keeps the stream running whether or not a timecode was found.
        return StreamCallbackResult.Continue;
    }

    private StreamCallbackResult TransmitCallback(nint         input,
                                                        nint         output,
                                                        uint         frameCount,
                                                  ref StreamCallbackTimeInfo timeinfo,
                                                        StreamCallbackFlags  statusflags,
                                                        nint         userdataptr)
    {
        var frames = Convert.ToInt32(frameCount);
        var samplesCopied = 0;
        while (samplesCopied < frames)
        {
            // Once the previous frame's samples are used up, the encoder renders the next
            // timecode; at 44100 Hz and 30 fps that is about 1470 samples.
            if (encoderBufferIndex >= encoderBufferSize)
            {
                encoderBufferSize = encoder.PopulateBuffer(state.GetNextTransmitCode());
                encoderBufferIndex = 0;
            }

            var samplesRemaining = frames - samplesCopied;
            // Copies the smaller of what is left of the frame and what the callback still needs.
            // E.g. with 1470-sample frames and 512-sample callbacks, the third callback takes the
            // last 446 samples of one frame and 66 of the next.
            var copyCount = Math.Min(encoderBufferSize - encoderBufferIndex, samplesRemaining);
            // The output has one byte per sample, so samplesCopied is also the byte offset.
            Marshal.Copy(encoder.Buffer, encoderBufferIndex, IntPtr.Add(output, samplesCopied), copyCount);
            samplesCopied += copyCount;
            encoderBufferIndex += copyCount;
        }

        return StreamCallbackResult.Continue;
    }

    public void Dispose()
    {
        try
        {
            // The stream is closed before PortAudio is terminated; the finally block logs whether
            // or not that succeeded.
            CloseStream();
            PortAudio.Terminate();
        }
        catch (Exception)
        {
            //We really don't care.  We just need to know that this is disposed of.
        }
        finally
        {
            logger.LogInformation("Disposed");
        }
    }

    /// <summary>
    /// Each Init call reconfigures these two objects instead of replacing them.
    /// </summary>
    private readonly LtcDecoder decoder = new();
    private readonly LtcEncoder encoder = new();
    private readonly ILogger    logger;
    private readonly TimecodeState state;
    private Stream? audioStream;
    /// <summary>
    /// The read position in encoder.Buffer and its filled length persist between callbacks, so one
    /// frame can span several callbacks.
    /// </summary>
    private int encoderBufferIndex;
    private int encoderBufferSize;
    
}
