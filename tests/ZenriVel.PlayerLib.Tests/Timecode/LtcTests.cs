/*
 * Round-trips linear timecode. LtcEncoder fills a buffer of unsigned 8-bit samples for each frame,
 * ToPcm turns them into 16-bit samples, and LtcDecoder returns a Timecode once a frame is
 * complete. The device test does the same through LtcAudio and PortAudio: it drains what the
 * output device played, feeds it to an input device, then checks that the received frames are
 * consecutive and are recorded in TimecodeState. Starts just before minute and midnight boundaries
 * make the labels jump or wrap.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PortAudioSharp;
using ZenriVel.PlayerLib.Timecode;
using Tc = ZenriVel.PlayerLib.Timecode.Timecode;

namespace ZenriVel.PlayerLib.Tests.Timecode;

public class LtcTests
{
    /// <summary>
    /// At 29.97 frames per second this gives about 1471.5 samples per frame.
    /// </summary>
    private const int SampleRate = 44100;

    [Theory]
    [InlineData(FrameRate.Fps25, 23, 59, 59, 20)]
    [InlineData(FrameRate.Fps29_97_DF, 0, 0, 59, 25)]
    [InlineData(FrameRate.Fps29_97_DF, 23, 59, 59, 25)]
    public void EncodedFramesDecodeBackInOrder(FrameRate rate, int h, int m, int s, int f)
    {
        // Starts ten frames before a boundary: 23:59:59:20 at 25 fps wraps to 00:00:00:00 after
        // five frames, 00:00:59;25 drop-frame jumps to 00:01:00;02, and 23:59:59;25 wraps at
        // midnight.
        var first = Tc.FromTime(h, m, s, f, rate).TotalFrames;
        var sent = Enumerable.Range(first, 10).Select(n => Tc.FromFrames(n, rate)).ToList();
        var encoder = new LtcEncoder();
        encoder.Start(SampleRate, rate);
        var decoder = new LtcDecoder();
        decoder.Start(SampleRate, rate);

        // PopulateBuffer returns how many samples it wrote into Buffer; OfType keeps only the
        // calls that returned a timecode.
        var decoded = sent.Select(tc => decoder.Process(ToPcm(encoder.Buffer.AsSpan(0, encoder.PopulateBuffer(tc)))))
                          .OfType<Tc>().ToList();

        // A frame is complete once the next one starts, so the last one sent is still pending.
        Assert.Equal(sent.Take(9), decoded);
    }

    [Fact]
    public void DecoderRefusesFramesWithoutTheExpectedDropFrameFlag()
    {
        var encoder = new LtcEncoder();
        // The encoder sends 30 fps without drop-frame while the decoder expects 29.97 drop-frame.
        encoder.Start(SampleRate, FrameRate.Fps30);
        var decoder = new LtcDecoder();
        decoder.Start(SampleRate, FrameRate.Fps29_97_DF);

        var decoded = Enumerable.Range(0, 4)
                                .Select(n => decoder.Process(ToPcm(encoder.Buffer.AsSpan(0, encoder.PopulateBuffer(Tc.FromFrames(n, FrameRate.Fps30))))))
                                .OfType<Tc>();

        Assert.Empty(decoded);
        // The decoder still reports the rate it saw, marked as invalid.
        Assert.Equal("Invalid (30)", decoder.ReceivedFrameRate);
    }

    [Fact]
    public void LtcSentToAnOutputDeviceIsReadBackFromAnInputDevice()
    {
        // Clears device state left by other tests before device indexes are looked up.
        PortAudio.ResetDevices();
        // 01:00:59;27 runs into minute 1:01, where labels ;00 and ;01 do not exist, so after ;29
        // the next label is 01:01:00;02.
        var start = Tc.FromTime(1, 0, 59, 27, FrameRate.Fps29_97_DF);
        var transmitState = new TimecodeState();
        var receiveState = new TimecodeState();
        using var transmitter = new LtcAudio(transmitState, NullLogger.Instance);
        using var receiver = new LtcAudio(receiveState, NullLogger.Instance);
        var output = transmitter.GetOutputDeviceIndex("Stand-in Output");
        var input = receiver.GetInputDeviceIndex("Stand-in Input");

        // About eight frames of 1471.5 samples are played, then fed to the input device as 16-bit samples.
        transmitter.InitTransmitMode(output, start);
        transmitter.Start();
        var played = new List<byte>();
        var deadline = DateTime.UtcNow.AddSeconds(3);
        // 8 * 1472 bytes is eight frames rounded up; the 3-second deadline ends the wait if output
        // stops arriving.
        while (played.Count < 8 * 1472 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(10);
            played.AddRange(PortAudio.TakeOutput(output));
        }

        transmitter.Stop();
        // Also takes whatever was played between the last poll and Stop.
        played.AddRange(PortAudio.TakeOutput(output));
        PortAudio.FeedInput(input, ToPcm(played.ToArray()));

        var received = new List<Tc>();
        // Subscribed before Start, so no decoded frame is missed.
        receiver.TimecodeReceived += (_, tc) => { lock (received) received.Add(tc); };
        receiver.InitReceiveMode(input, FrameRate.Fps29_97_DF);
        receiver.Start();
        deadline = DateTime.UtcNow.AddSeconds(3);
        // Waits until the input has consumed every fed byte, or 3 seconds pass.
        while (PortAudio.PendingInputBytes(input) > 0 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(10);
        }

        receiver.Stop();
        Assert.Equal(TimecodeMode.Transmit, transmitState.CurrentMode);
        // At least six of the roughly eight frames sent must arrive.
        Assert.True(received.Count >= 6, $"{received.Count} timecodes received");
        // Whatever the count, the frames must run on from the start without a gap, across the
        // dropped labels.
        Assert.Equal(Enumerable.Range(start.TotalFrames, received.Count).Select(n => Tc.FromFrames(n, FrameRate.Fps29_97_DF)), received);
        // GetLastReceivedTimecode pairs the last timecode with the number received.
        Assert.Equal((received[^1], received.Count), receiveState.GetLastReceivedTimecode());
    }

    [Fact]
    public void AnUnknownDeviceNameGivesNoDeviceAndALoggedError()
    {
        PortAudio.ResetDevices();
        var logger = new ErrorLogger();
        using var audio = new LtcAudio(new TimecodeState(), logger);

        // An unknown name yields PortAudio.NoDevice; init, start and stop on it must not throw,
        // and exactly one error is logged.
        var device = audio.GetOutputDeviceIndex("No such device");
        audio.InitTransmitMode(device, Tc.FromTime(0, 0, 0, 0, FrameRate.Fps25));
        audio.Start();
        audio.Stop();

        Assert.Equal(PortAudio.NoDevice, device);
        Assert.Single(logger.Errors);
    }

    /// <summary>
    /// Unsigned 8-bit samples as played, as 16-bit samples a sound card would record.
    /// </summary>
    private static short[] ToPcm(ReadOnlySpan<byte> samples)
    {
        var pcm = new short[samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            // Centres on 128 and scales by 256: 255 gives 32512, 128 gives 0 and 0 gives -32768.
            pcm[i] = (short)((samples[i] - 128) << 8);
        }

        return pcm;
    }

    private sealed class ErrorLogger : ILogger
    {
        public List<string> Errors { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only Error and higher are kept, so lower levels do not count toward the single
            // expected error.
            if (logLevel >= LogLevel.Error)
            {
                Errors.Add(formatter(state, exception));
            }
        }
    }
}
