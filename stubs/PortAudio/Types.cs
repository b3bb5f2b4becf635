// Stand-in for the value types of PortAudioSharp (an audio-device library, not served here).
// Field names are lower-case, as the callers read them.
namespace PortAudioSharp;

public struct DeviceInfo
{
    public int hostApi;
    public string name;
    public int maxInputChannels;
    public int maxOutputChannels;
    public double defaultLowInputLatency;
    public double defaultLowOutputLatency;
}

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
    public nint hostApiSpecificStreamInfo;
}

public enum SampleFormat
{
    Int16,
    UInt8,
}

[Flags]
public enum StreamFlags
{
    ClipOff = 1,
}

/// <summary>Timing of a callback's buffers; the stand-in carries none.</summary>
public struct StreamCallbackTimeInfo
{
}

[Flags]
public enum StreamCallbackFlags
{
}

public enum StreamCallbackResult
{
    Continue,
    Complete,
    Abort,
}
