using Microsoft.Extensions.Logging;

namespace ZenriVel.DotNetShared.Threading;

/// <summary>
/// A named object to lock on, so lock logs say which lock they are about.
/// </summary>
public sealed class LockObject(string name)
{
    public string Name { get; } = name;

    public override string ToString() => Name;
}

/// <summary>
/// Takes the <see cref="Monitor"/> of an object until the returned handle is disposed. It is the
/// plain monitor, so it is reentrant and code that calls <see cref="Monitor.TryEnter(object)"/> on
/// the same object shares it. With a logger, taking and releasing are logged (at trace level).
/// </summary>
public static class MonitorLock
{
    public static IDisposable CreateLock(object lockObject, ILogger? logger, string name)
    {
        logger?.LogTrace("{Name}: taking {Lock}", name, lockObject);
        Monitor.Enter(lockObject);
        return new Handle(lockObject, logger, name);
    }

    private sealed class Handle(object lockObject, ILogger? logger, string name) : IDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
            {
                Monitor.Exit(lockObject);
                logger?.LogTrace("{Name}: released {Lock}", name, lockObject);
            }
        }
    }
}
