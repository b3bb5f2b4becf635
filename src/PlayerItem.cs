/*
 * Base for every playable show item. It keeps the play options, show and group, derives how many
 * times to play, tracks state and times played, and leaves the actual playback work to subclass
 * hooks. Play, Stop, Pause and Resume set PlayState, log through the shared static PlayerLog and
 * then call the matching On method, logging any exception instead of throwing it. Run passes
 * elapsed time to OnRun only while the item is playing and has no error.
 */
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.Shows;
using System;
using System.IO;

namespace ZenriVel.PlayerLib
{
	[System.Diagnostics.DebuggerDisplay("{Name}-{Id}")]
	public abstract class PlayerItem : IPlayerItem, IPlayerItemRestApi, IDisposable
	{
		internal PlayerItem(PlayOptions playOptions, Guid showId, InteractiveGroup group = null)
		{
			ShowId = showId;
			PlayOptions = playOptions;
			InteractiveGroup = group;

			// ItemId comes from the sequence options, so every item built from the same options
			// shares it; Id is new for each instance. The Remove methods elsewhere match on
			// ItemId.
			ItemId = playOptions.Sequence.PlayId;
			Id = Guid.NewGuid();
			// PlayOptions must already be set here, because both setters read its start and end
			// pause modes.
			SetTempStartPauseMode(false);
			SetTempEndPauseMode(false);
			try
			{
				// int.MaxValue in either count means play without end and is kept. Otherwise the
				// product is checked: 3 runs * 4 repeats gives 12, while 100000 * 100000 overflows
				// and falls back to int.MaxValue.
				TotalTimesToPlay = playOptions.RunOptions.QueueRunTimes == int.MaxValue || playOptions.RunOptions.RepeatTimes == int.MaxValue ?
					int.MaxValue :
					checked(playOptions.RunOptions.QueueRunTimes * playOptions.RunOptions.RepeatTimes);
			}
			catch (OverflowException)
			{
				TotalTimesToPlay = int.MaxValue;
			}
		}

		public abstract string Name { get; }
		public abstract PlaySource Source { get; }
		public abstract string Filepath { get; }
		public abstract string MediaFilepath { get; }
		public abstract string LogText { get; }
		public abstract TimeSpan Duration { get; }
		public abstract TimeSpan PlaybackDuration { get; }
		public abstract TimeSpan PlaybackPosition { get; }
		public abstract TimeSpan PlaybackStart { get; }
		public abstract TimeSpan PlaybackEnd { get; }
        internal bool IsDisposed { get; private set; }
        public Guid ItemId { get; }
		public Guid Id { get; }
		public Guid ShowId { get; }

		public PlayOptions PlayOptions { get; }

		public static PlayerLog PlayerLog { get; set; }


		public bool HasMediaFile => !string.IsNullOrWhiteSpace(MediaFilepath);

		public string MediaFilename => Path.GetFileName(MediaFilepath);

		public bool AllowsMediaPlayback => 
			HasMediaFile 
			&& Source.AllowsMediaFilePlayback() 
			&& PlayOptions.Sequence.PlayMedia;

		public string ErrorText { get; set; }

		public bool HasError => !string.IsNullOrEmpty(ErrorText);

		public DateTime UtcStartTime { get; private set; }

		public RallerexMediaState PlayState { get; private set; }

		public int TimesPlayed { get; private set; }

		public int TotalTimesToPlay { get; }

		public int RepeatTimes => PlayOptions.RunOptions.RepeatTimes;

		public PlayPauseMode StartPauseMode { get; private set; }

		public PlayPauseMode EndPauseMode { get; private set; }

		public InteractiveGroup InteractiveGroup { get; }

		public bool IsInitialized { get; protected set; }

        public int InitializePercentComplete { get; protected set; }

		/// <summary>
		/// True only when the item is initialized, stopped and at the playback end; a stopped item
		/// partway through does not count as ended.
		/// </summary>
		public bool HasEnded => IsInitialized && IsPlaybackAtEnd() && PlayState == RallerexMediaState.Stopped;


		internal void SetTempStartPauseMode(bool pause)
		{
			StartPauseMode = pause ? PlayPauseMode.Pause : PlayOptions.StartOptions.PauseMode;
		}


		internal void SetTempEndPauseMode(bool pause)
		{
			EndPauseMode = pause ? PlayPauseMode.Pause : PlayOptions.EndOptions.PauseMode;
		}



		/// <summary>
		/// A half-open range starting at the sequence timecode: with timecode 10 s and Duration 5
		/// s, 10 s is in range and 15 s is not.
		/// </summary>
		public bool IsTimecodeInRange(TimeSpan timecode)
		{
			var start = PlayOptions.Sequence.Timecode;
			var end = start + Duration;
			return start <= timecode && timecode < end;
		}


		/// <summary>
		/// Only Play refuses a disposed item. State, play count and start time are set before
		/// OnPlay, so if OnPlay fails the item still stays Playing with TimesPlayed raised; the
		/// error is logged, not rethrown.
		/// </summary>
		internal void Play(IPlayerEvents playerEvents)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException(Name);
			}
            try
			{
				LogInfo("Starting " + LogText);
				PlayState = RallerexMediaState.Playing;
				TimesPlayed++;
				UtcStartTime = DateTime.UtcNow;
				OnPlay(playerEvents);
			}
			catch (Exception ex)
			{
				LogError("ERROR STARTING " + LogText + ": " + ex.Message, ex);
			}
		}

		public void Stop()
		{
			try
			{
				LogInfo("Stopping " + LogText);
                PlayState = RallerexMediaState.Stopped;
				OnStop();
			}
			catch (Exception ex)
			{
				LogError("ERROR STOPPING " + LogText + ": " + ex.Message, ex);
			}
		}

		public void Pause()
		{
			try
			{
				LogInfo("Pausing " + LogText);
				PlayState = RallerexMediaState.Paused;
				OnPause();
			}
			catch (Exception ex)
			{
				LogError("ERROR PAUSING " + LogText + ": " + ex.Message, ex);
			}
		}



		public void Resume()
		{
			try
			{
				LogInfo("Resuming " + LogText);
				PlayState = RallerexMediaState.Playing;
				OnResume();
			}
			catch (Exception ex)
			{
				LogError("ERROR RESUMING " + LogText + ": " + ex.Message, ex);
			}
		}



		/// <summary>
		/// Returns zero without calling OnRun when ErrorText is set or the item is not Playing, so
		/// paused and stopped items do not advance.
		/// </summary>
		public TimeSpan Run(TimeSpan elapsedTime)
		{
			if (HasError || PlayState != RallerexMediaState.Playing)
            {
	            return TimeSpan.Zero;
            }
            return OnRun(elapsedTime);
        }

        /// <returns>Actual elapsed time</returns>
        protected abstract TimeSpan OnRun(TimeSpan elapsedTime);


        protected abstract void OnPlay(IPlayerEvents playerEvents);


		protected abstract void OnStop();


		protected abstract void OnPause();


		protected abstract void OnResume();

		public abstract void BufferLightingData();

		public abstract PlayerItem Copy();

		public abstract bool IsPlaybackAtEnd();
		
		/// <summary>
		/// Nothing is logged while the static PlayerLog is unset.
		/// </summary>
		protected static void LogError(string message, Exception exception = null)
		{
			PlayerLog?.LogError(message, exception);
		}

		protected static void LogInfo(string message)
		{
			PlayerLog?.LogInfo(message);
		}

		/// <summary>
		/// The base only marks the item as disposed, which makes later calls to Play throw.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
                IsDisposed = true;
			}
		}
		
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		
	}
}
