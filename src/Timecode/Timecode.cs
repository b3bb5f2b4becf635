namespace ZenriVel.PlayerLib.Timecode;

/// <summary>
/// A SMPTE time label. At 29.97 drop-frame, frame labels 0 and 1 are skipped at the start of every minute
/// except each tenth minute, so the label keeps pace with the clock.
/// </summary>
public readonly record struct Timecode
{
    private const int DropFramesPerMinute = 2;
    private const int DropFramesPer10Minutes = 17982;
    private const int DropFramesPerMinuteCounted = 1798;

    private Timecode(byte hours, byte minutes, byte seconds, byte frames, FrameRate frameRate)
    {
        Hours = hours;
        Minutes = minutes;
        Seconds = seconds;
        Frames = frames;
        FrameRate = frameRate;
    }

    public byte Hours { get; }
    public byte Minutes { get; }
    public byte Seconds { get; }
    public byte Frames { get; }
    public FrameRate FrameRate { get; }

    /// <summary>
    /// Frames since 00:00:00:00.
    /// </summary>
    public int TotalFrames
    {
        get
        {
            var fps = FrameRate.ToInt();
            var totalMinutes = Hours * 60 + Minutes;
            var frames = ((totalMinutes * 60) + Seconds) * fps + Frames;
            return FrameRate.IsDropFrame()
                       ? frames - DropFramesPerMinute * (totalMinutes - totalMinutes / 10)
                       : frames;
        }
    }

    /// <summary>
    /// Throws <see cref="FormatException"/> when a field is out of range or the label is a dropped one.
    /// </summary>
    public static Timecode FromTime(int hours, int minutes, int seconds, int frames, FrameRate frameRate)
    {
        if (hours is < 0 or > 23 || minutes is < 0 or > 59 || seconds is < 0 or > 59 || frames < 0 || frames >= frameRate.ToInt())
        {
            throw new FormatException($"Invalid timecode {hours:D2}:{minutes:D2}:{seconds:D2}:{frames:D2} at {frameRate.UserDescription()}");
        }

        if (frameRate.IsDropFrame() && seconds == 0 && minutes % 10 != 0 && frames < DropFramesPerMinute)
        {
            throw new FormatException($"Timecode {hours:D2}:{minutes:D2}:00;{frames:D2} is dropped at {frameRate.UserDescription()}");
        }

        return new Timecode((byte)hours, (byte)minutes, (byte)seconds, (byte)frames, frameRate);
    }

    /// <summary>
    /// The label of a frame count; counts wrap at midnight.
    /// </summary>
    public static Timecode FromFrames(int totalFrames, FrameRate frameRate)
    {
        var fps = frameRate.ToInt();
        var perDay = frameRate.IsDropFrame() ? 24 * 6 * DropFramesPer10Minutes : 24 * 3600 * fps;
        var frame = ((totalFrames % perDay) + perDay) % perDay;

        if (frameRate.IsDropFrame())
        {
            var tens = frame / DropFramesPer10Minutes;
            var rest = frame % DropFramesPer10Minutes;
            frame += 9 * DropFramesPerMinute * tens;
            if (rest >= DropFramesPerMinute)
            {
                frame += DropFramesPerMinute * ((rest - DropFramesPerMinute) / DropFramesPerMinuteCounted);
            }
        }

        return new Timecode((byte)(frame / (3600 * fps)), (byte)(frame / (60 * fps) % 60), (byte)(frame / fps % 60), (byte)(frame % fps), frameRate);
    }

    public override string ToString() =>
        $"{Hours:D2}:{Minutes:D2}:{Seconds:D2}{(FrameRate.IsDropFrame() ? ';' : ':')}{Frames:D2}";
}
