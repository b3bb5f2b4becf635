/*
 * A playlist item with no file that waits a fixed time between musical sequences. OnRun adds the
 * time elapsed since the last call, and the item counts as finished once the total reaches the
 * delay.
 */
using System;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib
{
    internal class PlayerTimeDelay : PlayerItem, IPlayerTimeDelay
    {
        private TimeSpan totalElapsedTime;

        public PlayerTimeDelay(PlayOptions playOptions, Guid showId, InteractiveGroup group, TimeSpan delay) : base(playOptions, showId, group)
        {
            totalElapsedTime = TimeSpan.Zero;
            Duration = delay;
            Name = $"Musical Delay - {delay.TotalSeconds} seconds";
            IsInitialized = true;
        }

        public override string Name { get; }

        public override PlaySource Source => PlaySource.ShowMusicalDelay;

        public override string? Filepath => null;

        public override string MediaFilepath => string.Empty;

        public override string LogText => Name;

        public override TimeSpan Duration { get; }

        public override TimeSpan PlaybackDuration => Duration;

        public override TimeSpan PlaybackPosition => totalElapsedTime;

        public override TimeSpan PlaybackStart => TimeSpan.Zero;

        public override TimeSpan PlaybackEnd => Duration;

        public override void BufferLightingData()
        {
        }

        /// <summary>
        /// The copy starts with zero elapsed time.
        /// </summary>
        public override PlayerItem Copy() =>
            new PlayerTimeDelay(PlayOptions, this.ShowId, InteractiveGroup, Duration);

        /// <summary>
        /// For example, a 5-second delay run in 2-second steps reaches 6 seconds on the third call
        /// and is then at its end.
        /// </summary>
        public override bool IsPlaybackAtEnd() => totalElapsedTime >= Duration;

        protected override void OnPause()
        {
        }

        /// <summary>
        /// Resets the elapsed time, so the delay starts again each time it is played.
        /// </summary>
        protected override void OnPlay(IPlayerEvents playerEvents)
        {
            totalElapsedTime = TimeSpan.Zero;
            LogInfo($"Delaying between musical sequences for {Duration.TotalSeconds} seconds");
        }

        protected override void OnResume()
        {
        }

        protected override TimeSpan OnRun(TimeSpan elapsedTime)
        {
            totalElapsedTime += elapsedTime;
            // The returned position is offset by the sequence's starting timecode.
            return this.PlayOptions.Sequence.Timecode + totalElapsedTime;
        }

        protected override void OnStop()
        {
        }
    }
}
