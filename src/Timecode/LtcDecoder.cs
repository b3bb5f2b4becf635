/*
 * Turns signed 16-bit samples into timecodes by measuring runs of one polarity between threshold
 * crossings. Start derives the thresholds and run-length limits from the sample rate. Each Process
 * call extends periodList with classified runs and then searches for the sync word. It decodes the
 * 64 bits before each sync word into BCD time fields. Periods that are not yet decoded wait in the
 * list for the next call, and Stop clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZenriVel.PlayerLib.Timecode;

public class LtcDecoder
{
    /// <summary>
    /// Bits per second at 30 and 24 fps (2400 and 1920), the fastest and slowest rates the
    /// run-length limits allow.
    /// </summary>
    private const int BitsPerSecond30 = 30 * LtcAudio.BitsPerFrame;
    private const int BitsPerSecond24 = 24 * LtcAudio.BitsPerFrame;

    /// <summary>
    /// A Short period is half of a 1 bit and a Long one is a whole 0 bit. The first letters S, L
    /// and U form the strings that DecodePeriodList searches.
    /// </summary>
    public enum PeriodType
    {
        ShortPeriod,
        LongPeriod,
        UnknownPeriod,
    }

    /// <summary>
    /// Samples between the two thresholds are Indeterminate and count as neither polarity.
    /// </summary>
    private enum ValueClass
    {
        Hi,
        Lo,
        Indeterminate,
    }

    public readonly struct PeriodData(PeriodType periodType, int sampleCount)
    {
        public PeriodType PeriodType { get; } = periodType;
        public int        SampleCount { get; } = sampleCount;

        /// <summary>
        /// The code is looked up by enum value, so it follows the member order of PeriodType.
        /// </summary>
        public char PeriodCode { get; } = PeriodTypeCodes[(int)periodType];

        public override string ToString() => $"{PeriodType} ({SampleCount})";
    }

    public double ThresholdRatio { get; private set; }
    public int SampleRate { get; private set; }
    public FrameRate SpecifiedFrameRate { get; private set; }
    public string ReceivedFrameRate { get; private set; }
    public bool IsRunning { get; private set; }

    public void Start(int sampleRate, FrameRate specifiedFrameRate, double thresholdRatio = 0.25)
    {
        SampleRate = sampleRate;
        SpecifiedFrameRate = specifiedFrameRate;
        ThresholdRatio = thresholdRatio;

        // ushort.MaxValue / 2 is the integer 32767; the default ratio of 0.25 gives ±8192 (8191.75
        // rounded).
        thresholdHi16 = Convert.ToInt32(ushort.MaxValue / 2 * ThresholdRatio);
        thresholdLo16 = -thresholdHi16;

        ReceivedFrameRate = "Waiting for data";

        sampleCountGood = 0;
        sampleCountUnknown = 0;
        processCount = 0;
        // Because counting starts from Indeterminate, the first Hi or Lo sample closes an empty
        // run; at 44100 Hz that run is Unknown, since 0 < 6.
        countingWhat = ValueClass.Indeterminate;

        periodList.Clear();

        var samplesPerBit30 = sampleRate / (double)BitsPerSecond30;
        var samplesPerBit24 = sampleRate / (double)BitsPerSecond24;
        var samplesForBitOne30 = samplesPerBit30 / 2;
        var samplesForBitOne24 = samplesPerBit24 / 2;

        // At 44100 Hz, half a bit at 30 fps is 9.1875 samples, so the shortest accepted run is 6.
        // A bit at 24 fps is 22.97 samples, so the longest is 31. The Short/Long split is the
        // midpoint of 11.48 and 18.375, rounded to 15.
        minSamplesShort = Convert.ToInt32(samplesForBitOne30 * 0.66);
        maxSamplesLong = Convert.ToInt32(samplesPerBit24 * 1.33);
        sampleCountBoundary = Convert.ToInt32((samplesForBitOne24 + samplesPerBit30) / 2);

        IsRunning = true;
    }

    public void Stop()
    {
        IsRunning = false;
        periodList.Clear();
    }


    public Timecode? Process(short[] pcmData)
    {
        // Incremented atomically so another thread can read and reset the count through
        // GetAndResetProcessCount while callbacks run.
        Interlocked.Increment(ref processCount);
        UpdatePeriodList(pcmData);
        return DecodePeriodList();
    }

    public int GetAndResetProcessCount() => Interlocked.Exchange(ref processCount, 0);

    private readonly List<PeriodData> periodList = [];

    private ValueClass countingWhat;
    private int sampleCountGood;
    private int sampleCountUnknown;
    private int minSamplesShort;
    private int maxSamplesLong;
    private int thresholdHi16;
    private int thresholdLo16;
    private int processCount;
    private int sampleCountBoundary;

    private void UpdatePeriodList(short[] pcmdata)
    {
        foreach(var val in pcmdata)
        {
            var currentClass = val > thresholdHi16 ? ValueClass.Hi : val < thresholdLo16 ? ValueClass.Lo : ValueClass.Indeterminate;

            if (currentClass == ValueClass.Indeterminate)
            {
                // Dead-band samples still add to the recorded length, but more than three of them
                // make the run Unknown.
                ++sampleCountUnknown;
            }
            else if (currentClass == countingWhat)
            {
                ++sampleCountGood;
            }
            else
            {
                // A change of polarity ends the run, and its count of good samples decides its
                // type; e.g. at 44100 Hz a run of 9 is Short and 18 is Long.
                var totalCount = sampleCountGood + sampleCountUnknown;
                var periodType = (sampleCountUnknown > 3) || (sampleCountGood < minSamplesShort) || (sampleCountGood > maxSamplesLong)
                                     ? PeriodType.UnknownPeriod
                                     : sampleCountGood < sampleCountBoundary
                                         ? PeriodType.ShortPeriod
                                         : PeriodType.LongPeriod;

                periodList.Add(new(periodType, totalCount));

                sampleCountUnknown = 0;
                // The sample that changed polarity starts the new run. The counters carry over to
                // the next Process call, so runs crossing a buffer edge are measured whole.
                sampleCountGood = 1;
                countingWhat = currentClass;
            }
        }
    }

    /// <summary>
    /// Yields 'S', 'L', 'U' in declaration order.
    /// </summary>
    private static readonly char[] PeriodTypeCodes = Enum.GetNames(typeof(PeriodType)).Select(n => n[0]).ToArray();

    /// <summary>
    /// The first character is the least significant bit, so "0010" gives 4.
    /// </summary>
    private static int BinaryString2Int(string binaryString)
    {
        var val = 0;
        for (var i = binaryString.Length - 1; i >= 0; --i)
        {
            var bitValue = binaryString[i] == '1' ? 1 : 0;
            val = val * 2 + bitValue;
        }

        return val;
    }

    private Timecode? DecodePeriodList()
    {
        var periodDataString = new string(periodList.Select(p => p.PeriodCode).ToArray());

        Timecode? timecode = null;
        while (true)
        {
            // The LTC sync word written as periods, with each 0 bit as one L and each 1 bit as SS:
            // 0, 0, twelve 1s, 0, 1.
            var index = periodDataString.IndexOf("LLSSSSSSSSSSSSSSSSSSSSSSSSLSS", StringComparison.Ordinal);
            if (index == -1)
            {
                // With no sync word found, periods up to the last Unknown cannot belong to a valid
                // frame and are dropped; the rest waits for more samples.
                var lastUIndex = periodDataString.LastIndexOf("U", StringComparison.InvariantCulture);
                if (lastUIndex >= 0)
                {
                    periodList.RemoveRange(0, lastUIndex + 1);
                }

                break;
            }
            else
            {
                var binaryPart = periodDataString[..index];
                var consumedPeriods = index + "LLSSSSSSSSSSSSSSSSSSSSSSSSLSS".Length;
                // A frame is decoded only when at least 64 bits' worth of periods precede the sync
                // word and none of them is Unknown; otherwise the periods are only consumed.
                if ((index >= 64) && !binaryPart.Contains("U"))
                {
                    // SS is replaced before L, so each pair of shorts becomes one 1 bit. A
                    // leftover S, or a length other than 64, skips the frame.
                    var binaryFields = binaryPart.Replace("SS", "1").Replace("L", "0");

                    // This if should always be true if index >= 64 but safety is good
                    if (binaryFields.Length == 64 && !binaryFields.Contains("S"))
                    {
                        var isDropped = binaryFields[10] == '1';
                        // The fields are BCD, with units and tens at fixed bit offsets; e.g. bits
                        // 0–3 "1100" and 8–9 "01" give 3 + 2×10 = 23 frames.
                        var frames = BinaryString2Int(binaryFields.Substring(8, 2)) * 10 + BinaryString2Int(binaryFields.Substring(0, 4));
                        var seconds = BinaryString2Int(binaryFields.Substring(24, 3)) * 10 + BinaryString2Int(binaryFields.Substring(16, 4));
                        var minutes = BinaryString2Int(binaryFields.Substring(40, 3)) * 10 + BinaryString2Int(binaryFields.Substring(32, 4));
                        var hours = BinaryString2Int(binaryFields.Substring(56, 2)) * 10 + BinaryString2Int(binaryFields.Substring(48, 4));

                        // Sums the samples of all consumed periods, the 64 data bits plus the sync
                        // word, which is one whole frame. The sample rate divided by this is
                        // frames per second: 44100 / 1470 = 30 and 44100 / 1764 = 25.
                        var samplesPerBinaryField = periodList.Take(consumedPeriods).Sum(p => p.SampleCount);
                        if ((samplesPerBinaryField > 0) && (frames < 30) && (seconds < 60) && (minutes < 60) && (hours < 24))
                        {
                            var inferredRate = Convert.ToInt32(SampleRate / (double)samplesPerBinaryField);

                            // IsDropped flag is seemingly intentionally left out for some amount
                            // of compatibility.  25 fps never had the flag in the first place so
                            // it was easy to ignore.  So let's only the flag for 29.97
                            if ((inferredRate >= 24) && (inferredRate <= 30) && (SpecifiedFrameRate.IsDropFrame() == isDropped))
                            {
                                try
                                {
                                    // The timecode uses the configured rate, not the inferred one;
                                    // the inferred rate only decides acceptance and fills
                                    // ReceivedFrameRate.
                                    timecode = Timecode.FromTime(hours, minutes, seconds, frames, SpecifiedFrameRate);
                                    var dropFlag = isDropped ? " DF" : " NDF";
                                    // 29.97 fps also rounds to 30, so the two cannot be told apart
                                    // here.
                                    var rateString = inferredRate == 30 ? "29.9 or 30" : inferredRate.ToString();
                                    ReceivedFrameRate = rateString + dropFlag;
                                }
                                catch (FormatException ex)
                                {
                                    // A FormatException from Timecode.FromTime becomes the status
                                    // text instead of leaving the audio callback.
                                    ReceivedFrameRate = ex.Message;
                                }
                            }
                            else
                            {
                                var dropString = isDropped ? " DF" : string.Empty;
                                ReceivedFrameRate = "Invalid (" + inferredRate + dropString + ")";
                            }
                        }
                    }
                }

                // Consumed periods are removed whether or not the frame was valid, and the search
                // repeats on the rest. If several frames decode in one call, the last one is
                // returned.
                periodList.RemoveRange(0, consumedPeriods);
                periodDataString = periodDataString[consumedPeriods..];
            }
        }

        return timecode;
    }
}
