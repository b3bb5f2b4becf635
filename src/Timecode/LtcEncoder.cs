using System;
using System.Collections;

namespace ZenriVel.PlayerLib.Timecode;

/// <summary>
/// Builds one LTC frame at a time as biphase-mark unsigned 8-bit samples.
/// </summary>
public class LtcEncoder
{
    public byte LowValue { get; init; } = 0x26;
    public byte HighValue { get; init; } = 0xda;

    public byte[] Buffer { get; private set; } = [];
    public FrameRate FrameRate { get; private set; }

    private bool state;
    private double remainder;

    private double samplesPerClock;
    private double samplesPerHalfClock;

    public void Start(double sampleRate, FrameRate frameRate)
    {
        FrameRate = frameRate;
        var fps = frameRate.ToDouble();

        // At 44100 Hz and 25 fps this gives 1764 samples per frame, 22.05 per bit and 11.025 per
        // half bit.
        var samplesPerFrame = sampleRate / fps;
        samplesPerClock = sampleRate / (fps * LtcAudio.BitsPerFrame);
        samplesPerHalfClock = samplesPerClock / 2;

        // Fractional sample counts carry between frames, so a frame can take one sample more than
        // the floor. The extra slot covers that.
        var bufferSize = (int)(1 + Math.Ceiling(samplesPerFrame));
        Buffer = new byte[bufferSize];
        ResetState();
    }

    public int PopulateBuffer(Timecode timecode)
    {
        // Buffer size and timing come from Start, so a different rate is refused.
        if (timecode.FrameRate != FrameRate)
        {
            throw new ArgumentException("Frame rate does not match initial setting", nameof(timecode));
        }

        var bits = TimecodeToBits(timecode);

        var bufferIndex = 0;

        for (var i = 0; i < bits.Length; i++)
        {
            if (bits[i])
            {
                FillBuffer(ref bufferIndex, samplesPerHalfClock);
                FillBuffer(ref bufferIndex, samplesPerHalfClock);
            }
            else
            {
                FillBuffer(ref bufferIndex, samplesPerClock);
            }
        }

        // Returns the number of samples written, which can vary by one between frames when the
        // frame length is not a whole number.
        return bufferIndex;
    }

    public void ResetState()
    {
        state = false;
        // Starting at 0.5 makes the truncation in FillBuffer round to nearest: 11.025 + 0.5 writes
        // 11 samples and carries 0.525.
        remainder = 0.5;
    }

    /// <summary>
    /// Fills buffer with repeated low or high values.
    /// </summary>
    /// <param name="bufferIndex">Current top of buffer.</param>
    /// <param name="sampleCount">Number of samples to send. The decimal value is saved and added to the next write
    /// so that if you keep writing half counts you will eventually fill an integer value</param>
    /// <remarks>Buffer index always advanced by an integer amount so is possible to enter subsequent calls with a .5
    ///</remarks>
    private void FillBuffer(ref int bufferIndex, double sampleCount)
    {
        var combined = sampleCount + remainder;
        var wholeSampleCount = (int)combined;
        remainder = combined - wholeSampleCount;

        // Each call flips the level. Every bit starts with a flip, and a one adds a second flip
        // mid-bit.
        state = !state;
        var sampleValue = state ? HighValue : LowValue;
        Array.Fill(Buffer, sampleValue, bufferIndex, wholeSampleCount);
        bufferIndex += wholeSampleCount;
    }

    /// <summary>
    /// Generates an LTC compatible bit array.
    /// </summary>
    /// <param name="timecode"><see cref="Timecode"/> to convert.</param>
    /// <returns>Bit array representation of <paramref name="timecode"/> in LTC format.</returns>
    private static BitArray TimecodeToBits(Timecode timecode)
    {
        var bytes = new byte[10];

        (bytes[1], bytes[0]) = Math.DivRem(timecode.Frames, (byte)10);
        (bytes[3], bytes[2]) = Math.DivRem(timecode.Seconds, (byte)10);
        (bytes[5], bytes[4]) = Math.DivRem(timecode.Minutes, (byte)10);
        (bytes[7], bytes[6]) = Math.DivRem(timecode.Hours, (byte)10);
        // These bytes fill bits 64 to 79, the sync word the decoder searches for. BitArray takes
        // each byte least significant bit first.
        bytes[8] = 0xFC;
        bytes[9] = 0xBF;
        var bitArray = new BitArray(bytes)
                       {
                           [10] = timecode.FrameRate == FrameRate.Fps29_97_DF, // Set drop frame bit if needed
                       };

        var oneCount = 0;
        for (var i = 0; i < bitArray.Length; i++)
        {
            if (bitArray[i])
            {
                ++oneCount;
            }
        }

        // A frame makes 80 flips plus one per one bit, so with an even count of ones the level
        // ends where it began. The polarity bit (59 at 25 fps, else 27) is set when the count is
        // odd.
        if (oneCount % 2 == 1)
        {
            bitArray[timecode.FrameRate == FrameRate.Fps25 ? 59 : 27] = true;
        }

        return bitArray;
    }
}
