using System;
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib;

/// <summary>
/// Converts timer ticks into player events. The buffer event fires every second and the send event
/// fires on the high-resolution timer. Triggers from the RALLEREX output are forwarded as InputTrigger.
/// </summary>
public sealed class PlayerEvents : IPlayerEvents
{
    private readonly LightOutputRALLEREX rallerexOutput;
    private readonly Timer bufferLightingCommandsTimer;
    private readonly IHighResTimer sendLightCommandsTimer;
    private bool isDisposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="PlayerEvents"/> class.
    /// </summary>
    public PlayerEvents(LightOutputRALLEREX rallerexOutput, IHighResTimer sendLightCommandsTimer)
    {
        this.rallerexOutput = rallerexOutput;
        this.sendLightCommandsTimer = sendLightCommandsTimer;
        // rallerexOutput can be null. In that case trigger registration and forwarding do nothing.
        if (this.rallerexOutput != null)
        {
            this.rallerexOutput.InputTrigger += RallerexOutput_InputTrigger;
        }

        // The buffer timer starts as soon as the object is built, before Enable is called. Its
        // 1000 ms interval means buffering runs once a second.
        this.bufferLightingCommandsTimer = new Timer(1000) { AutoReset = true, Enabled = true };
        this.bufferLightingCommandsTimer.Elapsed += this.BufferLightingCommandsTimer_Elapsed;
        this.sendLightCommandsTimer.Elapsed += this.SendLightCommandsTimer_Elapsed;
    }

    /// <summary>
    /// Occurs when it is time to buffer lighting commands.
    /// </summary>
    public event EventHandler<EventArgs> BufferLightingCommands;

    /// <summary>
    /// Occurs when it is time to send lighting commands.
    /// </summary>
    public event EventHandler SendLightingCommands;

    /// <summary>
    /// An input trigger was received by the output.
    /// </summary>
    public event EventHandler<Trigger> InputTrigger;

    /// <summary>
    /// Occurs when a shell command is run.
    /// </summary>
    public event EventHandler<IShellCommandInfo> RunShellCommand;

    /// <summary>
    /// Sends TimecodeStatus on each loop.
    /// </summary>
    public event EventHandler<TimecodeStatus> SendTimecode;

    /// <summary>
    /// Dispose of resources.
    /// </summary>
    public void Dispose()
    {
        // Dispose can be called more than once safely. After it runs, Enable and Disable do
        // nothing, so the timers cannot be started again.
        if (!isDisposed)
        {
            isDisposed = true;
            if (this.rallerexOutput != null)
            {
                // Remove from event
                this.rallerexOutput.InputTrigger -= RallerexOutput_InputTrigger;
            }
            this.bufferLightingCommandsTimer.Stop();
            this.bufferLightingCommandsTimer.Elapsed -= this.BufferLightingCommandsTimer_Elapsed;
            this.bufferLightingCommandsTimer.Dispose();

            // The high-resolution timer is stopped and unhooked but not disposed here. Its Dispose
            // is left to whoever created it.
            this.sendLightCommandsTimer.Stop();
            this.sendLightCommandsTimer.Elapsed -= this.SendLightCommandsTimer_Elapsed;
        }
    }

    public void Enable()
    {
        if (!isDisposed)
        {
            this.bufferLightingCommandsTimer.Start();
            this.sendLightCommandsTimer.Start();
        }
    }

    public void Disable()
    {
        if (!isDisposed)
        {
            this.bufferLightingCommandsTimer.Stop();
            this.sendLightCommandsTimer.Stop();
        }
    }

    /// <summary>
    /// Records and registers specified input triggers.
    /// </summary>
    public void AddTriggers(IEnumerable<Trigger> triggers)
    {
        if (this.rallerexOutput != null)
        {
            foreach (var trigger in triggers)
            {
                this.rallerexOutput.RegisterTrigger(trigger);
            }
        }
    }

    /// <summary>
    /// Clears all input triggers.
    /// </summary>
    public void ClearTriggers()
    {
        this.rallerexOutput?.ClearTriggers();
    }

    public void RaiseShellCommandEvent(object sender, IShellCommandInfo commandInfo)
    {
        this.RunShellCommand?.Invoke(sender, commandInfo);
    }

    public void RemoveTriggers(IEnumerable<Trigger> triggers)
    {
        this.rallerexOutput?.ClearTriggers(triggers);
    }

    public void RaiseTriggerEvent(Trigger trigger)
    {
        this.InputTrigger?.Invoke(this, trigger);
    }

    public void RaiseSendTimecodeEvent(TimecodeStatus queueStatus)
    {
        this.SendTimecode?.Invoke(this, queueStatus);
    }

    /// <summary>
    /// Invoked on a thread pool thread, so handlers can run at the same time as send ticks.
    /// </summary>
    private void BufferLightingCommandsTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // This will alert anything that wants to calculate the lighting flag.
        this.BufferLightingCommands?.Invoke(this, EventArgs.Empty);
    }

    private void SendLightCommandsTimer_Elapsed(object sender, EventArgs e)
    {
        // this will alert anything that wants to output the lighting commands
        this.SendLightingCommands?.Invoke(this, e);
    }

    private void RallerexOutput_InputTrigger(object sender, Trigger e)
    {
        RaiseTriggerEvent(e);
    }
}
