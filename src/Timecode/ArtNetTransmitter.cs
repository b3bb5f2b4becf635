/*
 * Sends Art-Net timecode once per frame using a one-shot timer that re-arms itself on each tick.
 * Each tick takes the next code from the shared TimecodeState and starts a send through
 * outputs.OutputDMX when it is present, without awaiting it. timerLock serializes Start, Stop and
 * ticks, and the stopwatch measures how late each tick ran so the following delay compensates.
 */
using ZenriVel.PlayerLib.Comm;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Timecode
{
    public class ArtNetTransmitter : IDisposable
    {
        readonly IOutputs outputs;
        readonly System.Diagnostics.Stopwatch artnetStopwatch = new();
        readonly TimecodeState state;
        readonly ILogger logger;
        readonly object timerLock = new();

        System.Threading.Timer? artnetTimer;
        double secondsPerFrame;
        double timerCorrection;

        public ArtNetTransmitter(IOutputs outputs, TimecodeState state, ILogger logger)
        {
            this.outputs = outputs;
            this.state = state;
            this.logger = logger;

            this.logger.LogInformation("Initialized");
        }

        public void Start(FrameRate frameRate)
        {
            lock (timerLock)
            {
                // A fresh timer replaces any earlier one, so Start may be called again without
                // stopping first. Each timer is its own callback state, so a tick of a replaced
                // timer does nothing.
                artnetTimer?.Dispose();

                // Example: at 25 fps a frame lasts 0.04 s, so the first tick is armed for 40 ms
                // with no correction.
                secondsPerFrame = 1.0 / frameRate.ToDouble();
                timerCorrection = 0;
                artnetStopwatch.Restart();

                artnetTimer = new System.Threading.Timer(ArtnetTimerCallback);
                artnetTimer.Change(Convert.ToInt32(secondsPerFrame * 1000), Timeout.Infinite);
            }

            logger.LogInformation("Started: rate={frameRate}", frameRate);
        }

        public void Stop()
        {
            lock (timerLock)
            {
                artnetTimer?.Dispose();
                artnetTimer = null;

                artnetStopwatch.Reset();
            }

            logger.LogInformation("Stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Called only under timerLock from the tick. Elapsed time, capped at two frame periods, is
        /// compared with the period, and the shortfall accumulates so that ticks average out to the
        /// frame rate. Example at 40 ms frames: a tick 45 ms after the last adds -5 ms, making the
        /// next delay 35 ms; a 500 ms stall counts as only 80 ms. The result is at least 1 ms.
        /// </summary>
        int CalcTimerDelayMilliseconds()
        {
            artnetStopwatch.Stop();
            var elapsed = artnetStopwatch.Elapsed;
            artnetStopwatch.Restart();

            var elapsedSeconds = Math.Min(elapsed.TotalSeconds, 2.0 * secondsPerFrame);
            var deltaSeconds = secondsPerFrame - elapsedSeconds;

            timerCorrection += deltaSeconds;

            return Math.Max(1, Convert.ToInt32((secondsPerFrame + timerCorrection) * 1000));
        }

        void ArtnetTimerCallback(object? timerObj)
        {
            lock (timerLock)
            {
                if (timerObj != artnetTimer) return;

                // The returned task is discarded, so the tick does not wait on the network.
                _ = outputs.OutputDMX?.SendTimecodeAsync(state.GetNextTransmitCode());

                // Set the timer to fire next at the right time
                _ = artnetTimer?.Change(CalcTimerDelayMilliseconds(), Timeout.Infinite);
            }
        }
    }
}
