using Microsoft.Extensions.Logging;

namespace ZenriVel.DotNetShared;

public class LogUtils
{
    public static LogUtils Instance { get; } = new();

    /// <summary>
    /// Reports an unexpected failure: here it is logged as an error through the given logger.
    /// </summary>
    public void SendErrorToRALLEREX(ILogger? logger, Exception exception, string message) => logger?.LogError(exception, "{Message}", message);
}
