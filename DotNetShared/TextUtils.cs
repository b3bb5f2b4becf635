namespace ZenriVel.DotNetShared;

public static class TextUtils
{
    /// <summary>
    /// The message followed by the exception's own message, for a result or a log line.
    /// </summary>
    public static string GetExceptionMessage(string message, Exception exception) => $"{message} {exception.Message}";
}
