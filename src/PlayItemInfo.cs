/*
 * Abstract base for one playable item (sequence, music or media) that wraps the subclass hooks
 * OnPlay, OnStop, OnPause, OnResume and OnRun with state tracking, logging and exception handling.
 * Play, Stop, Pause and Resume each set PlayState before calling their hook, and Play also counts
 * the play and records the UTC start time. Run forwards elapsed time to OnRun only while the item
 * is Playing and has no error text. Subclasses supply timing, paths and initialization progress,
 * and HasEnded combines their end check with the state kept here.
 */
using System.Diagnostics;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

[DebuggerDisplay(@"{Name}-{PlaybackId}")]
internal abstract class PlayItemInfo : IPlayItemInfo, IDisposable
{
	#region props

	private bool _disposed;
	private readonly Guid _playbackId;
	private readonly Guid _showId;
	private readonly PlayOptions _playOptions;
	private string? _errorText;
	private DateTime _utcStartTime;
	private RallerexMediaState _playState;
	private int _timesPlayed;
	private readonly int _totalTimesToPlay;
	private PlayPauseMode _startPauseMode;
	private PlayPauseMode _endPauseMode;
	private readonly InteractiveGroup? _group;
	private TriggeredSequences? _roundRobinBumpee;
	private bool _isInitialized;
	private int _initializePercentComplete;

	#region overrides

	public abstract string Name { get; }
	public abstract PlaySource Source { get; }
	public abstract string? Filepath { get; }
	public abstract string? MediaFilepath { get; }
	public abstract string LogText { get; }
	public abstract TimeSpan Duration { get; }
	public abstract TimeSpan PlaybackDuration { get; }
	public abstract TimeSpan PlaybackPosition { get; }
	public abstract TimeSpan PlaybackStart { get; }
	public abstract TimeSpan PlaybackEnd { get; }

	protected abstract void OnPlay();
	protected abstract void OnStop();
	protected abstract void OnPause();
	protected abstract void OnResume();
	protected abstract void OnRun(TimeSpan elapsedTime);
	public abstract void BufferLightingData();
	public abstract PlayItemInfo Copy();
	public abstract bool IsPlaybackAtEnd();

	#endregion //overrides

	#endregion //props

	#region constructors

	/// <summary>
	/// Constructor for base play item, will create a PlaybackId to assign to the item.
	/// </summary>
	/// <param name="playOptions"> Options when playing this item.</param>
	/// <param name="showId"> Show ID to associate with this play item.</param>
	internal PlayItemInfo(PlayOptions playOptions, Guid showId, InteractiveGroup? group=null)
	{
		_showId = showId;
		_playOptions = playOptions;
		_group = group;

		// Reuses the sequence's PlayId when it is set and non-empty, so items built from the same
		// options share one PlaybackId; otherwise a fresh Guid is generated.
		_playbackId = playOptions.Sequence.PlayId != null && playOptions.Sequence.PlayId.Value != Guid.Empty ? playOptions.Sequence.PlayId.Value : Guid.NewGuid();

		// Passing false loads the configured pause modes from StartOptions and EndOptions.
		SetTempStartPauseMode(false);

		SetTempEndPauseMode(false);

		try
		{
			// Total plays is QueueRunTimes times RepeatTimes, for example 3 × 4 = 12. A value of
			// int.MaxValue in either factor means unlimited, and checked arithmetic turns any
			// other overflow into an exception.
			_totalTimesToPlay = playOptions.RunOptions.QueueRunTimes == int.MaxValue || playOptions.RunOptions.RepeatTimes == int.MaxValue ? int.MaxValue : checked(playOptions.RunOptions.QueueRunTimes * playOptions.RunOptions.RepeatTimes);
		}
		catch (OverflowException)
		{
			// An overflowing product, such as 50000 × 50000, is clamped to int.MaxValue and
			// treated as unlimited.
			_totalTimesToPlay = int.MaxValue;
		}
	}

	#endregion //constructors

	#region properties

	/// <summary>
	/// ID of played item to allow tracking of a particular instance of the sequence, music, media file being played.
	/// </summary>
	public Guid PlaybackId => _playbackId;

	public Guid ShowId => _showId;

	public PlayOptions PlayOptions => _playOptions;

	/// <summary>
	/// A null, empty or whitespace-only MediaFilepath counts as having no media file.
	/// </summary>
	public bool HasMediaFile => !string.IsNullOrWhiteSpace(MediaFilepath);

	public bool AllowsMediaPlayback => HasMediaFile && Source.AllowsMediaFilePlayback();

	public string? ErrorText
	{
		get => _errorText;
		protected set => _errorText = value;
	}

	/// <summary>
	/// Any non-empty ErrorText marks the item as failed, and Run then stops forwarding ticks.
	/// </summary>
	public bool HasError => !string.IsNullOrEmpty(ErrorText);

	public DateTime UtcStartTime
	{
		get => _utcStartTime;
		private set => _utcStartTime = value;
	}

	public RallerexMediaState PlayState
	{
		get => _playState;
		private set => _playState = value;
	}

	public int TimesPlayed
	{
		get => _timesPlayed;
		private set => _timesPlayed = value;
	}

	public int TotalTimesToPlay => _totalTimesToPlay;

	public int RepeatTimes => PlayOptions.RunOptions.RepeatTimes;

	public PlayPauseMode StartPauseMode
	{
		get => _startPauseMode;
		private set => _startPauseMode = value;
	}

	public PlayPauseMode EndPauseMode
	{
		get => _endPauseMode;
		private set => _endPauseMode = value;
	}

	public InteractiveGroup? InteractiveGroup => _group;

	public TriggeredSequences? RoundRobinBumpee
	{
		get => _roundRobinBumpee;
		set => _roundRobinBumpee = value;
	}

	public bool IsInitialized
	{
		get => _isInitialized;
		protected set => _isInitialized = value;
	}

	public int InitializePercentComplete
	{
		get => _initializePercentComplete;
		protected set => _initializePercentComplete = value;
	}

	/// <summary>
	/// All three conditions must hold. An item that is stopped before reaching its end, or one that
	/// is not yet initialized, does not count as ended.
	/// </summary>
	public bool HasEnded => IsInitialized && IsPlaybackAtEnd() && PlayState == RallerexMediaState.Stopped;

	#endregion //properties

	#region methods

	public void SetTempStartPauseMode(bool pause)
	{
		// Passing true forces Pause for this play only; passing false restores the mode from the
		// options.
		StartPauseMode = pause ? PlayPauseMode.Pause : PlayOptions.StartOptions.PauseMode;
	}

	public void SetTempEndPauseMode(bool pause)
	{
		EndPauseMode = pause ? PlayPauseMode.Pause : PlayOptions.EndOptions.PauseMode;
	}

	public void Play()
	{
		try
		{
			LogInfo(@"Starting playback, play item: " + LogText);
			// State and TimesPlayed are updated before OnPlay. If OnPlay throws, the item stays
			// Playing with the count already incremented, and the exception is logged, not
			// rethrown.
			PlayState = RallerexMediaState.Playing;
			TimesPlayed++;
			UtcStartTime = DateTime.UtcNow;
			OnPlay();
		}
		catch (Exception e)
		{
			LogError(@"Failed to start playback, play item: " + LogText + @" - " + e.Message, e);
		}
	}

	public void Stop()
	{
		try
		{
			LogInfo(@"Stopping playback, play item: " + LogText);
			// Stopped is set before OnStop, so a failing OnStop still leaves the item marked
			// Stopped.
			PlayState = RallerexMediaState.Stopped;
			OnStop();
		}
		catch (Exception e)
		{
			LogError(@"Failed to stop playback, play item: " + LogText + @" - " + e.Message, e);
		}
	}

	public void Pause()
	{
		try
		{
			LogInfo(@"Pausing playback, play item: " + LogText);
			PlayState = RallerexMediaState.Paused;
			OnPause();
		}
		catch (Exception e)
		{
			LogError(@"Failed to pause playback, play item: " + LogText + @" - " + e.Message, e);
		}
	}

	public void Resume()
	{
		try
		{
			LogInfo(@"Resuming playback, play item: " + LogText);
			PlayState = RallerexMediaState.Playing;
			OnResume();
		}
		catch (Exception e)
		{
			LogError(@"Failed to resume playback, play item: " + LogText + @" - " + e.Message, e);
		}
	}

	public void Run(TimeSpan elapsedTime)
	{
		// Paused, stopped or failed items receive no ticks, so subclasses never see OnRun in those
		// states.
		if (HasError || PlayState != RallerexMediaState.Playing)
		{
			return;
		}

		OnRun(elapsedTime);
	}

	protected static void LogError(string message, Exception? exception=null)
	{
		// Both helpers are static and write to the shared PlayerLog singleton.
		PlayerLog.Instance.LogError(message, exception);
	}

	protected static void LogInfo(string message)
	{
		PlayerLog.Instance.LogInfo(message);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Repeated Dispose calls return here without doing anything more.
		if (_disposed)
		{
			return;
		}

		//placeholder for abstract class
		_disposed = true;
	}

	public void Dispose()
	{
		Dispose(true);
		// Tells the runtime that no finalizer needs to run for this object.
		GC.SuppressFinalize(this);
	}

	#endregion //methods
}
