/*
 * Raises CheckSchedule every 500 milliseconds from a repeating System.Timers timer, which runs
 * handlers on a thread-pool thread; Enable and Disable start and stop the timer, and all three
 * public methods do nothing after disposal.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ZenriVel.PlayerLib;

internal sealed class ShowSchedulerEvents : IShowSchedulerEvents
{
    private readonly Timer checkScheduleTimer;
    private bool isDisposed;

    public event EventHandler? CheckSchedule;

    public ShowSchedulerEvents()
    {
        checkScheduleTimer = new Timer(500.0)
        {
            AutoReset = true,
            Enabled = true
        };
        checkScheduleTimer.Elapsed += CheckScheduleTimer_Elapsed;
    }

    public void Dispose()
    {
        if (!isDisposed)
        {
            // Setting the flag first makes a repeated Dispose a no-op and turns later Enable or
            // Disable calls into no-ops.
            isDisposed = true;
            checkScheduleTimer.Elapsed -= CheckScheduleTimer_Elapsed;
            checkScheduleTimer.Stop();
            checkScheduleTimer.Dispose();
        }
    }

    public void Enable()
    {
        if (!isDisposed)
        {
            checkScheduleTimer.Start();
        }
    }

    public void Disable()
    {
        if (!isDisposed)
        {
            checkScheduleTimer.Stop();
        }
    }

    private void CheckScheduleTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        CheckSchedule?.Invoke(this, EventArgs.Empty);
    }
}
