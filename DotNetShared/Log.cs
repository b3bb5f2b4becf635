using Microsoft.Extensions.Logging;

namespace ZenriVel.DotNetShared;

/// <summary>
/// A log shared by several threads (request handlers, output threads). Each entry names its source and
/// goes through the logger given at construction; entries are written one at a time.
/// </summary>
public class Log(ILogger logger)
{
    private readonly object gate = new();

    public void Add(string source, string message, LogLevel level = LogLevel.Information, Exception? exception = null)
    {
        lock (gate)
        {
            logger.Log(level, exception, "{Source}: {Message}", source, message);
        }
    }

    public void LogInfo(string source, string message) => Add(source, message);

    public void LogError(string source, string message, Exception? exception) => Add(source, message, LogLevel.Error, exception);
}
