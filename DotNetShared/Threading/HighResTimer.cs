using System.Diagnostics;
using ZenriVel.DotNetShared.OS.Interfaces;

namespace ZenriVel.DotNetShared.Threading;

/// <summary>
/// Raises <see cref="Elapsed"/> every interval from its own thread, timed by a <see cref="Stopwatch"/>
/// (not the coarse system timer). Ticks keep their cadence; after a stall of more than an interval the
/// missed ticks are dropped, not repeated.
/// Stop does not wait for a tick that is being raised (its handler may be waiting on the caller).
/// </summary>
public sealed class HighResTimer(TimeSpan interval) : IHighResTimer, IDisposable
{
    private readonly object gate = new();
    private volatile Thread? thread;

    public event EventHandler? Elapsed;

    public void Start()
    {
        lock (gate)
        {
            if (thread is not null)
            {
                return;
            }
            thread = new Thread(Run) { IsBackground = true, Name = nameof(HighResTimer) };
            thread.Start();
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            thread = null;
        }
    }

    public void Dispose() => Stop();

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        var due = interval;
        while (thread == Thread.CurrentThread)
        {
            var wait = due - clock.Elapsed;
            if (wait > TimeSpan.FromMilliseconds(1))
            {
                Thread.Sleep(wait - TimeSpan.FromMilliseconds(1));
                continue;
            }
            if (wait > TimeSpan.Zero)
            {
                Thread.SpinWait(100);
                continue;
            }
            due = wait < -interval ? clock.Elapsed + interval : due + interval;
            Elapsed?.Invoke(this, EventArgs.Empty);
        }
    }
}
