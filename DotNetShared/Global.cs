using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenriVel.DotNetShared;

/// <summary>
/// Process-wide services. The start sets <see cref="LogFactory"/> before it creates anything that logs.
/// </summary>
public static class Global
{
    public static ILoggerFactory LogFactory { get; set; } = NullLoggerFactory.Instance;

    public static RALLEREXPath RALLEREXPath => RALLEREXPath.Instance;
}
