/*
 * Runs a lighting show. It loads playlist files into one sequence list per show section, passes
 * chosen sequences through a concurrent queue into a now-playing list, and on each
 * SendLightingCommands call sends their commands, drops the finished ones and picks what to start
 * next. Startup sequences run one after another before main, musical and interactive-group
 * playback begins, and musical playback cycles through a sequence, a cleanup file and a delay. A
 * sequence that carries a media file is tied to the shared media player: the file is opened when
 * the sequence starts and played once it reports open. Network triggers can enable startup and
 * queue interactive-group sequences, and StopGracefully switches the same tick method into a
 * shutdown path that ends by raising ShowEnded.
 */
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Activation;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.DotNetShared.Shows;
using ZenriVel.PlayerLib.Comm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZenriVel.PlayerLib.Legacy;

internal class ShowPlayer : IDisposable, IShowPlayer {
	/// <summary>
	/// StartMusicalLightingSequences moves this cycle at most one step per call, and
	/// SendLightingCommands calls it only while no musical sequence is running, so the order is
	/// StartSequence, Cleanup (one call per cleanup file plus one more call to leave it), then
	/// Delay.
	/// </summary>
	private enum MusicalState {
		StartSequence,
		Cleanup,
		Delay
	}

	private readonly IRallerexMediaPlayer mediaPlayer;

	//To maintain the default required sequence ordering
	private readonly List<SequencePlayInfoLegacy> backgroundSequences = [];
	/// <summary>
	/// In Simultaneous mode StartMainLightingSequences empties this list on its first start;
	/// otherwise the entries stay and mainIdx walks through them.
	/// </summary>
	private readonly List<SequencePlayInfoLegacy> mainLightingSequences = [];
	private readonly List<SequencePlayInfoLegacy> musicalPostSequences = [];
	/// <summary>
	/// Working copy of musicalLightingSequences holding the same instances, which
	/// StartMusicalLightingSequences picks from; shuffle without replacement removes each pick and
	/// refills the copy once it is empty.
	/// </summary>
	private readonly List<SequencePlayInfoLegacy> musicalShuffleSequences = [];
	private readonly List<SequencePlayInfoLegacy> musicalLightingSequences = [];
	private readonly List<SequencePlayInfoLegacy> shutdownSequences = [];
	/// <summary>
	/// Indexed [group][trigger] in the same order as Show.InteractiveGroups and each group's
	/// TriggeredSequences, and RallerexNetworkInputTrigger relies on that order; files that
	/// produced no playback are left out, so an inner list can be shorter than its trigger's file
	/// list.
	/// </summary>
	private readonly List<List<List<SequencePlayInfoLegacy>>> interactiveGroupSequences = [];
	private readonly List<SequencePlayInfoLegacy> startupSequences = [];

	/// <summary>
	/// Sequences that have been started and not yet removed, guarded by listLock; a sequence taken
	/// off its source list by playOnce lives only here until it is disposed.
	/// </summary>
	private readonly List<SequencePlayInfoLegacy> NowPlayingLightingSequences = [];

	//To defer sequence start
	private readonly ConcurrentQueue<SequencePlayInfoLegacy> QueuedToPlayLightingSequences = new();

	private readonly Random randomGenerator = new();
	private readonly VideoPlaybackOptions VideoOptions;
	/// <summary>
	/// Guards NowPlayingLightingSequences and the start and stop state shared by
	/// SendLightingCommands, GetNowPlaying and the trigger handler.
	/// </summary>
	private readonly object listLock = new();

	/// <summary>
	/// playBackgroundSequences gates StartAlwaysOnLightingSequences; playLoadedSequences gates
	/// startup, main, musical, interactive and shutdown playback. Load sets both from the startup
	/// type, and the startup trigger sets both to true.
	/// </summary>
	private bool playBackgroundSequences;
	private bool playLoadedSequences;

	//To track sequence types
	private SequencePlayInfoLegacy? NowPlayingMusicalSequence;
	private Playlist.ANIMATION_TYPE mainAnimationType;
	private Playlist.MUSICAL_TYPE musicalType;
	/// <summary>
	/// Makes the shutdown path stop the non-background sequences only once, on the first stopping
	/// tick with no shutdown sequence and no musical media running.
	/// </summary>
	private bool otherSequencesStopped;
	/// <summary>
	/// Sequence whose media file is loaded in mediaPlayer; removing it from play stops the media,
	/// and SyncToMusic forwards times to it.
	/// </summary>
	private SequencePlayInfoLegacy? NowPlayingMainSequence;
	/// <summary>
	/// Set after RegisterInteractiveGroups runs, whether or not any trigger was registered, so
	/// registration is attempted only once per player.
	/// </summary>
	private bool interactiveRegistered;
	private MusicalState musicalState;
	/// <summary>
	/// Whole seconds the musical cycle waits between cleanup and the next musical sequence while
	/// main sequences continue; the int cast drops the fraction, so 2.9 s becomes 2.
	/// </summary>
	private int delayWithMainSequences;
	private bool musicalDelayRunning;
	private DateTime delayEndsAt;
	/// <summary>
	/// Cursors into the main, cleanup and musical lists; each wraps to 0 when it reaches its list's
	/// count.
	/// </summary>
	private int mainIdx;
	private int cleanupIdx;
	private int musicalIdx;
	/// <summary>
	/// Stays true once RegisterInteractiveGroups has registered any group trigger, while
	/// triggersRegistered goes back to false whenever triggers are cleared.
	/// </summary>
	private bool triggersEverRegistered;
	private bool triggersRegistered;

	/// <summary>
	/// Hooks media-failure logging, then runs Load synchronously with no progress reporter and no
	/// cancellation, so when construction returns the lists are built, triggers are registered and
	/// any allowed background sequences are already queued.
	/// </summary>
	public ShowPlayer(IShow show, IRallerexMediaPlayer mediaPlayer) {
		// The ExternalFullScreen option falls back to ExternalWindowed when the activation lacks
		// full-screen video support.
		if (!RALLEREXActivation.Instance.SupportsFullScreenVideo && this.VideoOptions == VideoPlaybackOptions.ExternalFullScreen)
		{
			this.VideoOptions = VideoPlaybackOptions.ExternalWindowed;
		}

		ShellCommands.Instance.Load();

		this.Show = show;

		this.mediaPlayer = mediaPlayer;
		this.mediaPlayer.MediaFailed += this.OnMediaPlayerFailed;

		//perform initial configuration
		Load(null, CancellationToken.None);
	}

	public event EventHandler? ShowEnded;

	/// <summary>
	/// Set whenever sequences are added to or removed from the now-playing list and cleared by
	/// GetNowPlaying, so it means the list changed since the last snapshot was taken.
	/// </summary>
	public bool NowPlayingUpdated { get; private set; }

	/// <summary>
	/// Gets a copy of the currently playing sequences.
	/// </summary>
	public SequencePlayInfoLegacy[] GetNowPlaying() {
		SequencePlayInfoLegacy[] nowPlaying;
		lock (this.listLock)
		{
			nowPlaying = this.NowPlayingLightingSequences.ToArray();
			this.NowPlayingUpdated = false;
		}
		return nowPlaying;
	}

	/// <summary>
	/// Gets a copy of the sequences queued up to play.
	/// </summary>
	public SequencePlayInfoLegacy[] GetQueuedToPlay() {
		// ConcurrentQueue.ToArray gives a point-in-time snapshot without needing listLock.
		return this.QueuedToPlayLightingSequences.ToArray();
	}

	/// <summary>
	/// Gets whether the show is stopping
	/// </summary>
	public bool IsStopping { get; private set; }

	/// <summary>
	/// The show for this player
	/// </summary>
	public IShow Show { get; }


	/// <summary>
	/// Clears ShowEnded first so no handler runs during or after teardown, then stops the media if
	/// it is open and disposes every sequence list; any exception is swallowed.
	/// </summary>
	public virtual void Dispose() {
		//stops media player, clears lists

		try
		{
			this.ShowEnded = null;

			if (this.mediaPlayer.MediaState != RallerexMediaState.Closed)
			{
				this.mediaPlayer.StopAsync();
			}

			DisposeLists();
		}
		catch (Exception)
		{
			//Invalid state
		}
	}

	/// <summary>
	/// Passes a media position in milliseconds to the current media sequence; does nothing when no
	/// media sequence is playing.
	/// </summary>
	public void SyncToMusic(int milliseconds) {
		this.NowPlayingMainSequence?.SyncTime(milliseconds);
	}

	/// <summary>
	/// Per-tick step, run under listLock: start everything queued, send each now-playing sequence's
	/// commands while noting which sections are still running, remove the sequences that report
	/// done, then choose what to queue next from those flags. Anything queued here starts at the
	/// beginning of the next call.
	/// </summary>
	public void SendLightingCommands() {
		lock (this.listLock)
		{
			// Load new lighting sequences to play
			try
			{
				// Draining the queue first makes sequences queued on the previous tick count as
				// running in the flags below; for example, a queued startup sequence then blocks
				// the next startup sequence from being queued.
				while (this.QueuedToPlayLightingSequences.Count > 0)
				{
					PlayQueuedSequences();
				}

				var runningStartup = false;
				var runningMain = false;
				var runningMusical = false;
				var runningEnd = false;
				var restartMedia = false;
				var stopped = new LinkedList<SequencePlayInfoLegacy>();

				foreach (var lightingSequence in NowPlayingLightingSequences)
				{

					var shouldStop = false;
					var isMainSequence = lightingSequence == NowPlayingMainSequence;

					// With a media error the main sequence skips this gating and is driven as a
					// plain lighting sequence. Once the file is open, the first tick starts the
					// media and the sequence's lighting together at time 0.
					if (isMainSequence && !mediaPlayer.HasMediaError)
					{
						// A media sequence whose file is not open yet is sent no commands:
						// shouldStop skips the call below, so the sequence counts as running
						// while its media loads.
						if (!mediaPlayer.IsMediaOpened)
						{
							shouldStop = true;
						}
						else if (lightingSequence.WaitingForMediaToLoad)
						{
							lightingSequence.WaitingForMediaToLoad = false;
							mediaPlayer.PlayAsync(new MediaPlayArgs());
							lightingSequence.StartPlay(0);
						}
					}

					// A false return from the sequence's SendLightingCommands marks it finished;
					// it is collected here and removed after the loop so the list is not changed
					// while being enumerated.
					if (shouldStop || lightingSequence.SendLightingCommands())
					{
						//whether another sequence has already marked the musical section as running
						var anotherRunningMusical = runningMusical;

						switch (lightingSequence.Section)
						{
							case ShowSection.Startup: runningStartup = true; break;
							case ShowSection.Main: runningMain = true; break;
							case ShowSection.Musical:
							case ShowSection.MusicalCleanup: runningMusical = true; break;
							// An interactive-group sequence counts as musical only when it owns
							// the media player.
							case ShowSection.InteractiveGroup: if (isMainSequence) { runningMusical = true; } break;
							case ShowSection.Shutdown: runningEnd = true; break;
						}

						// restartMedia ends up true only when the first sequence to mark the
						// musical section running is the media sequence; the stopping path uses it
						// to let a musical media sequence play to its end.
						if (runningMusical && !anotherRunningMusical)
						{
							restartMedia = isMainSequence;
						}
					}
					else
					{
						stopped.AddLast(lightingSequence);
					}
				}

				//remove sequences (this occurs while not still enumerating the NowPlayingLightingSequences collection)
				if (stopped.Any())
				{
					try
					{
						foreach (var sequence in stopped)
						{
							// Compared by reference: a media sequence already replaced by a newer
							// one is no longer NowPlayingMainSequence, so removing it leaves the
							// newer media running.
							if (sequence == NowPlayingMainSequence)
							{
								NowPlayingMainSequence = null;
								mediaPlayer.StopAsync();
							}

							NowPlayingLightingSequences.Remove(sequence);
							PlayerLog.Instance.Add($"ShowPlayer.SendLightingCommands", $"Ended  {sequence.LogText}");
						}
						this.NowPlayingUpdated = true;
					}
					catch (Exception)
					{
						//something about the NowPlayingLightingSequences collection changing while enumerating
					}
				}

				//Start new sequences based
				if (IsStopping)
				{
					//Exhaust the shutdown sequences first at end of show
					if (!runningEnd)
					{
						// While stopping, the musical section is kept alive only when restartMedia
						// marks it as the media sequence, and main sequences keep being restarted
						// around it until it ends.
						if (!restartMedia) { runningMusical = false; }

						if (runningMusical)
						{
							if (!runningMain) { StartMainLightingSequences(); }
						}
						else
						{
							if (!otherSequencesStopped)
							{
								//stop everything except the background sequences
								foreach (var playing in NowPlayingLightingSequences)
								{
									if (playing.Section != ShowSection.Background)
									{
										PlayerLog.Instance.Add($"ShowPlayer.SendLightingCommands", $"Stop  {playing.LogText}");
										playing.StopPlay();
									}
								}
								otherSequencesStopped = true;
							}

							// Each pass queues and removes the first remaining shutdown sequence,
							// and runningEnd then holds back the next one until it finishes, so
							// shutdown sequences play one at a time in list order. If
							// playLoadedSequences was never set, they are skipped.
							if (playLoadedSequences && shutdownSequences.Count > 0)
							{
								StartPlaySequence(shutdownSequences);
							}
							else
							{
								//shutdown sequences are finished, stop all sequences that are still running
								foreach (var playing in NowPlayingLightingSequences)
								{
									playing.StopPlay();
								}

								// StopShow runs on a later tick, once the stopped sequences have
								// reported done and been removed and the list is empty.
								if (NowPlayingLightingSequences.Count == 0)
								{
									StopShow();
								}
							}
						}
					}
				}
				else //show is running
				{
					// Only background sequences run until playLoadedSequences is set. Startup
					// sequences are queued one per tick while none is running; main, musical and
					// interactive-group playback start only after the startup list is empty.
					if (!runningStartup && playLoadedSequences)
					{
						if (this.startupSequences.Count > 0)
						{
							StartPlaySequence(this.startupSequences);
						}
						else
						{
							if (!runningMain) { StartMainLightingSequences(); }
							if (!runningMusical) { StartMusicalLightingSequences(); }
							if (!this.interactiveRegistered) { RegisterInteractiveGroups(); }
						}
					}
				}
			}
			catch (Exception ex)
			{
				// An exception anywhere in the tick is logged and the rest of that tick is
				// skipped; the next call runs the whole step again.
				PlayerLog.Instance.Add($"ShowPlayer.SendLightingCommands", $"Exception caught: {ex.Message}", Log.Level.Error, ex);
			}
		}
	}

	/// <summary>
	/// Calls LoadLightingData on each sequence currently in the now-playing list.
	/// </summary>
	public void UpdateCache() {
		//start timer
		System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
		watch.Start();

		// Load new lighting sequences to play
		foreach (var sequence in this.NowPlayingLightingSequences)
		{
			sequence.LoadLightingData();
		}

		//stop timer
		watch.Stop();
	}

	/// <summary>
	/// Reached from the shutdown path under listLock: stops open media, disposes all sequences and
	/// clears triggers, logs the show's filename, then raises ShowEnded.
	/// </summary>
	private void StopShow() {
		if (this.mediaPlayer.MediaState != RallerexMediaState.Closed)
		{
			this.mediaPlayer.StopAsync();
		}

		//remove and kill sequences.
		DisposeLists();

		var description = $"Show has completed: {Show.Monitoring.Filename}";
		PlayerLog.Instance.Add($"ShowPlayer.StopShow", description);

		this.ShowEnded?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Sets state only; the actual winding down happens in later SendLightingCommands calls that
	/// see IsStopping. Because ShuttingDown is set after the check, the log line is written only on
	/// the first call for a show.
	/// </summary>
	public void StopGracefully() {
		//switches to winding down, so it stops the next time its checked, or when the media player ends (e.g. video)
		UnregisterInteractiveGroups();

		this.IsStopping = true;

		if (!this.Show.Monitoring.ShuttingDown)
		{
			PlayerLog.Instance.Add(nameof(ShowPlayer), $"{nameof(ShowPlayer.StopGracefully)}: Entering shutdown mode.");
		}

		this.Show.Monitoring.ShuttingDown = true;
	}

	/// <summary>
	/// Builds one SequencePlayInfoLegacy per file that has usable playback. Every entry from one
	/// call gets sequence ID 1 and the same hash value, int.MaxValue when reverse is set and 1
	/// otherwise; cancellation ends the loop and leaves the list partly filled.
	/// </summary>
	private static void CreateSequenceListFromFiles(ICollection<SequencePlayInfoLegacy> sequences, IPlaylist pl, ShowSection section, bool reverse,
		IProgress<int>? progress, CancellationToken cancel) {
		var sequenceID = 1;
		var hashCode = reverse ? int.MaxValue : 1;

		foreach (var (file, playback) in CreatePlaybackList(pl.Filenames, progress, cancel))
		{
			if (cancel.IsCancellationRequested) { break; }

			var sequencePlayInfo = new SequencePlayInfoLegacy(file, playback, section, pl.LightsOffAtEnd, sequenceID, hashCode);
			sequences.Add(sequencePlayInfo);
		}
	}

	/// <summary>
	/// Converts each file through PlaybackFileFactory and keeps only files whose playback string is
	/// non-empty, so the result can be shorter than files. Progress gives each file a 0 to 100
	/// slot: with 4 files, file index 2 reporting 50 gives (50 + 200) / 4 = 62.
	/// </summary>
	private static (string, string)[] CreatePlaybackList(IReadOnlyCollection<string> files, IProgress<int>? progress, CancellationToken cancel) {
		var count = files.Count;

		var list = new List<(string, string)>();

		var index = 0;
		foreach (var file in files)
		{
			if (cancel.IsCancellationRequested)
			{
				break;
			}
			// Declared inside the loop so each lambda captures its own offset; capturing index
			// would see its later values.
			var i = index * 100;
			var progressWrapper = new Progress<int>(p => progress?.Report((p + i) / count));
			var playback = PlaybackFileFactory.CreateShowPlaybackFile(file, progressWrapper, cancel);
			if (!string.IsNullOrEmpty(playback))
			{
				list.Add((file, playback));
			}
			index++;
		}
		return [.. list];
	}

	/// <summary>
	/// Disposes each entry not already disposed, then empties the collection, so a sequence held in
	/// two lists is disposed only once.
	/// </summary>
	private static void DisposeSequenceList(ICollection<SequencePlayInfoLegacy> sequences) {
		foreach (var sequence in sequences)
		{
			if (!sequence.IsDisposed) { sequence.Dispose(); }
		}

		sequences.Clear();
	}

	/// <summary>
	/// Unhooks the input-trigger event and clears triggers before the lists go, so trigger events
	/// stop reaching RallerexNetworkInputTrigger. It then disposes every source list, the
	/// now-playing list and anything still queued, and clears both sequence references.
	/// </summary>
	private void DisposeLists() {
		if (Outputs.Instance.OutputRALLEREX != null)
		{
			Outputs.Instance.OutputRALLEREX.InputTrigger -= this.RallerexNetworkInputTrigger;
		}

		UnregisterInteractiveGroups();

		DisposeSequenceList(backgroundSequences);
		DisposeSequenceList(mainLightingSequences);
		DisposeSequenceList(musicalPostSequences);
		DisposeSequenceList(musicalShuffleSequences);
		DisposeSequenceList(musicalLightingSequences);
		DisposeSequenceList(shutdownSequences);
		DisposeSequenceList(startupSequences);

		foreach (var list in interactiveGroupSequences)
		{
			foreach (var subList in list)
			{
				DisposeSequenceList(subList);
			}
		}

		interactiveGroupSequences.Clear();

		// Sequences started once were taken out of their source lists, so they are disposed here.
		DisposeSequenceList(NowPlayingLightingSequences);
		DisposeSequenceList([.. QueuedToPlayLightingSequences]);
		QueuedToPlayLightingSequences.Clear();

		NowPlayingMainSequence = null;
		NowPlayingMusicalSequence = null;
	}

	/// <summary>
	/// Clears the output's triggers on every call, even when this player registered no group
	/// triggers; the log line appears only when group triggers were registered.
	/// </summary>
	private void UnregisterInteractiveGroups() {
		if (this.triggersRegistered)
		{
			PlayerLog.Instance.Add($"ShowPlayer.UnregisterInteractiveGroups", $"Clearing Interactive Groups trigger registrations.");
		}

		Outputs.Instance.ClearTriggers();

		this.triggersRegistered = false;
	}

	/// <summary>
	/// Fills the section lists in this order: background, startup, main, musical, cleanup,
	/// interactive groups, shutdown. Background, startup, interactive and shutdown each depend on
	/// an activation feature, and cancellation is checked between sections. It then picks the start
	/// mode, registers the startup trigger, hooks input triggers and queues background sequences if
	/// they are allowed.
	/// </summary>
	private void Load(IProgress<int>? progress, CancellationToken cancel) {
		if (cancel.IsCancellationRequested)
		{
			return;
		}

		var count = this.backgroundSequences.Count +
			this.startupSequences.Count +
			this.mainLightingSequences.Count +
			this.musicalLightingSequences.Count +
			this.shutdownSequences.Count;

		if (!string.IsNullOrEmpty(Show.Musical.Cleanup)) { count++; }

		foreach (var playlist in this.Show.InteractiveGroups)
		{
			count += playlist.TriggeredSequences.Sum(t => t.Sequences.Count);
		}

		var current = 0;

		if (RALLEREXActivation.Instance.SupportsShowBackgroundSequences)
		{
			var i = current * 100;
			CreateSequenceListFromFiles(this.backgroundSequences, Show.Background, ShowSection.Background, true, new Progress<int>(p => progress?.Report((p + i) / count)), cancel);
			current += this.backgroundSequences.Count;
		}

		if (cancel.IsCancellationRequested)
		{
			return;
		}

		if (RALLEREXActivation.Instance.SupportsShowStartSequences)
		{
			var i = current * 100;
			CreateSequenceListFromFiles(this.startupSequences, Show.Startup, ShowSection.Startup, false, new Progress<int>(p => progress?.Report((p + i) / count)), cancel);
			current += this.startupSequences.Count;
		}

		if (cancel.IsCancellationRequested)
		{
			return;
		}

		this.mainAnimationType = Show.Main.AnimationType;
		// Simultaneous main playback passes reverse as true to CreateSequenceListFromFiles, as
		// background loading always does.
		var playAllAtOnce = this.mainAnimationType == Playlist.ANIMATION_TYPE.Simultaneous;

		var mainOffset = current * 100;
		CreateSequenceListFromFiles(this.mainLightingSequences, Show.Main, ShowSection.Main, playAllAtOnce, new Progress<int>(p => progress?.Report((p + mainOffset) / count)), cancel);
		current += this.mainLightingSequences.Count;

		if (cancel.IsCancellationRequested)
		{
			return;
		}

		this.musicalType = Show.Musical.MusicalType;
		this.delayWithMainSequences = (int)Show.Musical.Delay.TotalSeconds;

		var musicalOffset = current * 100;
		CreateSequenceListFromFiles(this.musicalLightingSequences, Show.Musical, ShowSection.Musical, false, new Progress<int>(p => progress?.Report((p + musicalOffset) / count)), cancel);
		current += this.musicalLightingSequences.Count;

		if (cancel.IsCancellationRequested)
		{
			return;
		}

		if (!string.IsNullOrEmpty(Show.Musical.Cleanup))
		{
			var i = current * 100;
			foreach (var (file, playback) in CreatePlaybackList([Show.Musical.Cleanup], new Progress<int>(p => progress?.Report((p + i) / count)), cancel))
			{
				if (playback != null)
				{
					// The single cleanup file becomes a one-element musicalPostSequences list, so
					// the Cleanup state plays at most one sequence per cycle.
					var sequence = new SequencePlayInfoLegacy(file, playback, ShowSection.MusicalCleanup, Show.Musical.LightsOffAtEnd, 1, 1);
					this.musicalPostSequences.Add(sequence);
				}
			}

			current++;
		}

		this.musicalShuffleSequences.AddRange(this.musicalLightingSequences);

		if (RALLEREXActivation.Instance.SupportsShowInteractiveGroups)
		{
			foreach (var playlist in this.Show.InteractiveGroups)
			{
				var group = new List<List<SequencePlayInfoLegacy>>();
				foreach (var triggered in playlist.TriggeredSequences)
				{
					var subgroup = new List<SequencePlayInfoLegacy>();
					var i = current * 100;
					foreach (var (file, playback) in CreatePlaybackList(triggered.Sequences, new Progress<int>(p => progress?.Report((p + i) / count)), cancel))
					{
						if (!string.IsNullOrEmpty(playback))
						{
							// Each interactive sequence keeps a reference to its group, which
							// PlayQueuedSequences and StopInteractiveGroup compare to find other
							// sequences of the same group.
							var sequence = new SequencePlayInfoLegacy(file, playback, ShowSection.InteractiveGroup, playlist.LightsOffAtEnd, 1, 1, playlist);
							subgroup.Add(sequence);
						}
					}
					current += triggered.Sequences.Count;
					group.Add(subgroup);
				}
				this.interactiveGroupSequences.Add(group);
			}
		}

		if (cancel.IsCancellationRequested)
		{
			return;
		}

		if (RALLEREXActivation.Instance.SupportsShowEndSequences)
		{
			var i = current * 100;
			CreateSequenceListFromFiles(this.shutdownSequences, Show.Shutdown, ShowSection.Shutdown, false, new Progress<int>(p => progress?.Report((p + i) / count)), cancel);
			current += this.shutdownSequences.Count;
		}

		// Without interactive-group support, or with no startup trigger, everything plays at once.
		// WaitForStartupTrigger holds back all sequences and WaitForFirstTrigger lets only
		// background play; in both cases only the startup trigger later sets playLoadedSequences.
		if (!RALLEREXActivation.Instance.SupportsShowInteractiveGroups)
		{
			//cannot be turned off
			this.playBackgroundSequences = true;
			this.playLoadedSequences = true;
		}
		else
		{
			if (Show.StartupTrigger == null) //Nothing registered
			{
				this.playBackgroundSequences = true;
				this.playLoadedSequences = true;
			}
			else if (Show.StartupType == ShowStartupType.WaitForStartupTrigger)
			{
				this.playBackgroundSequences = false;
				this.playLoadedSequences = false;
			}
			else if (Show.StartupType == ShowStartupType.WaitForFirstTrigger)
			{
				this.playBackgroundSequences = true;
				this.playLoadedSequences = false;
			}
			else //cover ShowStartupType.Continuous AND Legacy cases
			{
				this.playBackgroundSequences = true;
				this.playLoadedSequences = true;
			}
		}

		//Register interactions
		if (Outputs.Instance.OutputRALLEREX != null)
		{
			// The startup trigger is registered for every start type except Continuous; the
			// InputTrigger handler is attached whenever the output exists.
			if (Show.StartupType != ShowStartupType.Continuous && Show.StartupTrigger != null)
			{
				PlayerLog.Instance.Add($"ShowPlayer.Load", $"Registering trigger for proper startup.");
				Outputs.Instance.OutputRALLEREX.RegisterTrigger(Show.StartupTrigger);
			}
			Outputs.Instance.OutputRALLEREX.InputTrigger += this.RallerexNetworkInputTrigger;
		}

		//Start shows that don't need to be triggered immediately
		StartAlwaysOnLightingSequences();
	}

	/// <summary>
	/// Runs under listLock so it can queue sequences alongside the tick. It is ignored once
	/// stopping or without interactive-group support. The startup trigger enables background and
	/// loaded playback; group triggers act only after that and only queue sequences, which start on
	/// the next SendLightingCommands call.
	/// </summary>
	private void RallerexNetworkInputTrigger(object? sender, Trigger e) {
		lock (this.listLock)
		{
			if (this.IsStopping)
			{
				return;
			}
			else if (!RALLEREXActivation.Instance.SupportsShowInteractiveGroups)
			{
				return;
			}

			if (e.Equals(Show.StartupTrigger))
			{
				PlayerLog.Instance.Add($"ShowPlayer.OnRallerexNetworkInputTrigger", $"Show Startup Trigger Received");
				if (!this.playBackgroundSequences)
				{//enable the background sequences
					this.playBackgroundSequences = true;
					StartAlwaysOnLightingSequences();
				}
				this.playLoadedSequences = true;

				// If group triggers have not been registered yet, the output's triggers are
				// cleared after the startup trigger fires; RegisterInteractiveGroups registers the
				// group triggers on a later tick, once the startup sequences are done.
				if (!this.triggersEverRegistered)
				{
					UnregisterInteractiveGroups();
				}
			}
			else
			{
				PlayerLog.Instance.Add($"ShowPlayer.OnRallerexNetworkInputTrigger", $"Non Interactive Group Trigger Recognized: '{e.Name}'");
			}

			if (!this.playLoadedSequences)
			{
				return;
			}

			for (var i = 0; i < Show.InteractiveGroups.Count; i++)
			{
				var group = Show.InteractiveGroups[i];
				for (var j = 0; j < group.TriggeredSequences.Count; j++)
				{
					var entries = group.TriggeredSequences[j];
					if (e.Equals(entries.Trigger))
					{
						// This [i][j] lookup depends on interactiveGroupSequences being built in
						// the same order as these loops walk the show.
						var sequences = this.interactiveGroupSequences[i][j];
						// Independent groups stop every playing sequence of the group and queue
						// all of this trigger's sequences, which stay in their list. Indices
						// beyond the list (files without playback) are skipped by
						// StartPlaySequence's bounds check.
						if (group.Independent)
						{
							//Stop other Sequences in this Group
							StopInteractiveGroup(group);
							for (var k = 0; k < entries.Sequences.Count; k++)
							{
								StartPlaySequence(sequences, k, playOnce: false);
							}
						}
						else
						{
							// Round-robin groups queue one sequence at the trigger's
							// RoundRobinIndex and pass the entry as bumpee, so the index advances
							// only when PlayQueuedSequences actually starts the sequence.
							var listIndex = entries.RoundRobinIndex;
							StartPlaySequence(sequences, listIndex, playOnce: false, bumpee: entries);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Queues every background sequence and empties backgroundSequences, so background sequences
	/// start only once per show.
	/// </summary>
	private void StartAlwaysOnLightingSequences() {
		if (!this.playBackgroundSequences)
		{
			return;
		}

		while (this.backgroundSequences.Count > 0)
		{
			StartPlaySequence(this.backgroundSequences);
		}
	}

	private void StartMainLightingSequences() {
		if (this.mainLightingSequences.Count == 0)
		{
			return;
		}

		// Each StartPlaySequence call here removes index 0, so the loop queues every main sequence
		// and leaves the list empty; later calls return at the count check.
		if (this.mainAnimationType == Playlist.ANIMATION_TYPE.Simultaneous)
		{
			//start all main sequences together
			while (this.mainLightingSequences.Count > 0)
			{
				StartPlaySequence(this.mainLightingSequences);
			}
			return;
		}

		//loop all main sequences from the start
		if (this.mainIdx >= mainLightingSequences.Count)
		{
			this.mainIdx = 0;
		}

		// Sequential mode keeps the entries because playOnce is false; with 3 files, successive
		// calls play index 0, 1, 2, 0.
		StartPlaySequence(this.mainLightingSequences, this.mainIdx, playOnce: false);
		this.mainIdx++;
	}

	/// <summary>
	/// Each call performs one state step and may start nothing (Delay, or leaving Cleanup), so the
	/// next musical sequence can begin a few ticks after the last one ends.
	/// </summary>
	private void StartMusicalLightingSequences() {
		if (this.musicalLightingSequences.Count == 0)
		{
			return;
		}

		switch (this.musicalState)
		{
			case MusicalState.StartSequence: //no musical sequence showing atm
				this.musicalState = MusicalState.Cleanup;

				if (this.musicalType == Playlist.MUSICAL_TYPE.Shuffle)
				{
					var ok = false;
					while (!ok)
					{
						// Draws again until the pick differs from the last musical sequence,
						// unless back-to-back repeats are allowed or only one musical sequence
						// exists.
						var i = this.randomGenerator.Next(musicalShuffleSequences.Count);
						var lightingSequence = this.musicalShuffleSequences[i];
						if (Show.Musical.ShuffleAllowsBackToBack || this.musicalLightingSequences.Count == 1 || lightingSequence != NowPlayingMusicalSequence)
						{
							this.musicalIdx = i;
							ok = true;
						}
					}
				}
				else
				{
					if (this.musicalIdx >= musicalShuffleSequences.Count)
					{
						this.musicalIdx = 0;
					}
				}

				// Example with A, B and C shuffled without replacement: each pick is removed from
				// musicalShuffleSequences; after the third pick the list is empty and is refilled
				// with all three, and the next draw still avoids the one played last.
				var playOnce = this.musicalType == Playlist.MUSICAL_TYPE.Shuffle && !Show.Musical.ShuffleWithReplacement;

				this.NowPlayingMusicalSequence = StartPlaySequence(this.musicalShuffleSequences, this.musicalIdx, playOnce);

				//refill once every sequence has been played
				if (musicalShuffleSequences.Count == 0)
				{
					musicalShuffleSequences.AddRange(this.musicalLightingSequences);
				}

				this.musicalIdx++;
				break;
			case MusicalState.Cleanup:
				// With one cleanup file, the first call plays it, and the next call, after it
				// ends, resets cleanupIdx and enters Delay; with no cleanup file, the first call
				// goes straight to Delay.
				if (this.cleanupIdx < 0 || this.cleanupIdx >= musicalPostSequences.Count)
				{
					this.cleanupIdx = 0;
					this.musicalState = MusicalState.Delay;
					this.musicalDelayRunning = false;
					break;
				}

				StartPlaySequence(musicalPostSequences, this.cleanupIdx, playOnce: false);
				this.cleanupIdx++;
				break;
			case MusicalState.Delay:
				// A zero delay moves on to StartSequence without reading the clock, which costs
				// one tick.
				if (this.delayWithMainSequences <= 0)
				{
					this.musicalState = MusicalState.StartSequence;
					break;
				}

				// The first Delay call starts the clock, and later calls compare UTC time against
				// delayEndsAt; a 10 s delay ends on the first tick at least 10 s after that first
				// call.
				if (!this.musicalDelayRunning)
				{
					if (this.delayWithMainSequences > 0)
					{
						PlayerLog.Instance.Add("StartPlayingMusicalSequence", $"Delaying for {this.delayWithMainSequences} seconds.");
					}
					this.musicalDelayRunning = true;
					this.delayEndsAt = DateTime.UtcNow + TimeSpan.FromSeconds(this.delayWithMainSequences);
				}
				else
				{
					if (DateTime.UtcNow >= this.delayEndsAt)
					{
						this.musicalState = MusicalState.StartSequence;
						this.musicalDelayRunning = false;
					}
				}
				break;
		}
	}

	/// <summary>
	/// Adds the sequence info to the execution queue with optional filters for the next item to play 
	/// (works with interactive group sequences)
	/// </summary>
	private SequencePlayInfoLegacy? StartPlaySequence(List<SequencePlayInfoLegacy> fromList, int idx = 0, bool playOnce = true, TriggeredSequences? bumpee = null) {
		// Returns null without queuing for an out-of-range index, which includes any empty list.
		// With playOnce the sequence is taken out of fromList, so afterwards it exists only in the
		// queue and then in the now-playing list. The bumpee stays on the sequence until
		// PlayQueuedSequences reads and clears it.
		if (idx < 0 || idx >= fromList.Count)
		{
			return null;
		}

		var sequence = fromList[idx];
		sequence.RoundRobinBumpee = bumpee;
		if (playOnce)
		{
			fromList.RemoveAt(idx);
		}

		QueuedToPlayLightingSequences.Enqueue(sequence);

		return sequence;
	}

	/// <summary>
	/// Called from the running branch once the startup sequences are done; it registers each group
	/// trigger on the output when the feature is active and marks registration as done either way.
	/// </summary>
	private void RegisterInteractiveGroups() {
		if (RALLEREXActivation.Instance.SupportsShowInteractiveGroups)
		{
			//Register Groups
			foreach (var playlist in this.Show.InteractiveGroups)
			{
				//Triggers
				foreach (var sub in playlist.TriggeredSequences)
				{
					Outputs.Instance.OutputRALLEREX?.RegisterTrigger(sub.Trigger);

					if (!this.triggersEverRegistered)
					{
						PlayerLog.Instance.Add($"ShowPlayer.RegisterInteractiveGroups", $"Start Interactive Groups trigger registrations.");
						this.triggersEverRegistered = true;
						this.triggersRegistered = true;
					}
				}
			}
		}
		this.interactiveRegistered = true;
	}

	/// <summary>
	/// Adds a sequences to "to play" list -- this is the way all sequences should start
	/// Executes additional shell commands if needed
	/// </summary>
	private void PlayQueuedSequences() {
		// Starts at most one queued sequence per call; SendLightingCommands calls it until the
		// queue is empty.
		if (!this.QueuedToPlayLightingSequences.TryDequeue(out var sequence))
		{
			return;
		}

		try
		{
			var bumpee = sequence.RoundRobinBumpee;
			sequence.RoundRobinBumpee = null;


			// A sequence with a load error is dropped and never added to the now-playing list; a
			// failed musical or cleanup sequence resets the cycle to StartSequence, so the next
			// call picks another musical sequence at once.
			if (!string.IsNullOrEmpty(sequence.ErrorText))
			{
				PlayerLog.Instance.Add($"ShowPlayer.SendLightingCommands", $"Problem loading playback info -- {sequence.ErrorText} -- Sequence will be ignored -- Please report to RALLEREX.", Log.Level.Error);

				if (sequence.Section is ShowSection.Musical or ShowSection.MusicalCleanup)
				{
					this.musicalState = MusicalState.StartSequence;
					this.musicalDelayRunning = false;
				}
				return;
			}

			//if starting a media sequence, or starting an ig
			if (!string.IsNullOrEmpty(sequence.MediaFilename) || sequence.Section == ShowSection.InteractiveGroup)
			{
				//stop any old sequences that this one replaces
				foreach (var playing in this.NowPlayingLightingSequences)
				{
					var stopOldSequence = false;

					//Special: For interactive groups, precondition to a good time to end other sequences
					if (sequence.Section == ShowSection.InteractiveGroup && playing.Section == ShowSection.InteractiveGroup && sequence.Group != null && sequence.Group == playing!.Group)
					{
						// A non-interruptible group drops the new sequence entirely while another
						// sequence of the same group is playing, and its round-robin index is not
						// advanced.
						if (!sequence.Group.Interruptible)
						{
							//start nothing
							return;
						}
						else
						{
							//if independent, and the same file, OR ROUND_ROBIN group
							if (sequence.Filepath == playing.Filepath || !(sequence.Group!.Independent))
							{
								stopOldSequence = true;
							}
						}
					}

					// A new media sequence stops the current media sequence, because mediaPlayer
					// is then opened with the new file.
					if (!string.IsNullOrEmpty(sequence.MediaFilename) && playing == NowPlayingMainSequence)
					{
						stopOldSequence = true;
					}

					if (stopOldSequence)
					{
						// Stopped sequences stay in the list until SendLightingCommands sees them
						// report done and removes them.
						playing.StopPlay();
					}
				}
			}

			this.NowPlayingLightingSequences.Add(sequence);
			this.NowPlayingUpdated = true;

			// Advanced only here, after the sequence has been added, so a dropped sequence leaves
			// the round-robin position unchanged.
			if (bumpee != null)
			{
				bumpee.BumpRoundRobinIndex();
			}

			sequence.ExecuteShellCommand();

			if (!string.IsNullOrEmpty(sequence.MediaFilename))
			{
				//start main media sequence
				this.NowPlayingMainSequence = sequence;
				// SendLightingCommands sends this sequence no commands until IsMediaOpened, then
				// plays the media and calls StartPlay(0) in the same tick.
				this.mediaPlayer.OpenMediaFile(sequence.MediaFilename!);

				//wait until the media is opened, then start at proper show time
				sequence.WaitingForMediaToLoad = true;
				sequence.Seek(0);
			}
			else
			{
				//start lighting-only sequence
				sequence.WaitingForMediaToLoad = false;
				sequence.StartPlay(0);
			}

			PlayerLog.Instance.Add($"ShowPlayer.SendLightingCommands", $"Started {sequence.LogText}");
		}
		catch (Exception ex)
		{
			// The failure is logged; depending on where it happened, the sequence may already be
			// in the now-playing list.
			PlayerLog.Instance.Add($"ShowPlayer.SendLightingCommands", $"Exception caught: {ex.Message}", Log.Level.Error);
		}
	}

	/// <summary>
	/// Stop all sequences in an interactive group
	/// </summary>
	private void StopInteractiveGroup(InteractiveGroup? group) {
		// Matches sequences by reference to the same group; the stopped sequences are removed
		// later by SendLightingCommands.
		if (group == null) { return; }

		foreach (var sequence in this.NowPlayingLightingSequences)
		{
			if (sequence.Group == group)
			{
				sequence.StopPlay();
			}
		}
	}

	/// <summary>
	/// Only logs the error; SendLightingCommands checks mediaPlayer.HasMediaError to drive the
	/// media sequence without waiting for its media.
	/// </summary>
	private void OnMediaPlayerFailed(object? sender, MediaFailedEventArgs e) {
		PlayerLog.Instance.Add("ShowPlayer.MediaPlayer_MediaFailed", e.ErrorException.Message, Log.Level.Error);
	}
}
