/*
 * Represents a musical delay as a play item with no media or lighting data, a fixed duration, and
 * a position that counts elapsed time until that duration is reached. The base class hooks drive
 * playback: OnPlay rewinds the position and OnRun adds each elapsed interval to it.
 */
using System;
using System.ComponentModel;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
    [LicenseProvider(typeof(RALLEREXLicenseProvider))]
    internal class TimeDelayPlayInfo : PlayItemInfo, ITimeDelayPlayInfo
    {
        private TimeSpan _playbackPosition;
        private readonly string _name;
        private readonly TimeSpan _estimatedDuration;

        static TimeDelayPlayInfo()
        {
            LicenseManager.Validate(typeof(TimeDelayPlayInfo));
        }

        /// <summary>
        /// Nothing has to be loaded, so the item is marked initialized at construction. For
        /// example, a 2.5-second delay is named "Musical Delay - 2.5 seconds".
        /// </summary>
        public TimeDelayPlayInfo(PlayOptions playOptions, Guid showId,
            InteractiveGroup group, TimeSpan delay)
            : base(playOptions, showId, group)
        {
            _playbackPosition = TimeSpan.Zero;
            _estimatedDuration = delay;
            _name = $"Musical Delay - {delay.TotalSeconds} seconds";
            IsInitialized = true;
        }

        public override string Name => _name;

        public override PlaySource Source => PlaySource.ShowMusicalDelay;

        public override string? Filepath => null;

        public override string MediaFilepath => string.Empty;

        public override string LogText => Name;

        public override TimeSpan Duration => _estimatedDuration;

        public override TimeSpan PlaybackDuration => Duration;

        public override TimeSpan PlaybackPosition => _playbackPosition;

        public override TimeSpan PlaybackStart => TimeSpan.Zero;

        public override TimeSpan PlaybackEnd => Duration;

        public override void BufferLightingData()
        {
        }

        public override PlayItemInfo Copy()
        {
            // The copy starts at position zero rather than at this item's current position.
            return new TimeDelayPlayInfo(PlayOptions, ShowId, InteractiveGroup, Duration);
        }

        public override bool IsPlaybackAtEnd()
        {
            // Position grows in whole run steps, so it can pass the end: with a 5-second delay and
            // 2-second steps it reads 2, 4, then 6, and the item ends at 6.
            return _playbackPosition >= Duration;
        }

        protected override void OnPause()
        {
        }

        protected override void OnPlay()
        {
            _playbackPosition = TimeSpan.Zero;

            PlayerLog.Instance.LogInfo($"Time Delay - Total seconds: {Duration.TotalSeconds}");
        }

        protected override void OnResume()
        {
        }

        /// <summary>
        /// Position advances only through this hook, so pausing and resuming leave it unchanged.
        /// </summary>
        protected override void OnRun(TimeSpan elapsedTime)
        {
            _playbackPosition += elapsedTime;
        }

        protected override void OnStop()
        {
        }
    }
}
