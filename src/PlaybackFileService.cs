/*
 * Turns sequence files into playback files, running each conversion as a background job on a
 * dedicated task scheduler. A caller asks for a job by options. The first request for a given set
 * of options runs a pre-check that decides whether a file must be written and why, then queues the
 * conversion. Later requests with equal options get the same job until it finishes. The pre-check
 * and create results carry the options, the sequence type, the output path, the create reason, and
 * the errors and warnings gathered along the way.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.DotNetShared.Threading;
using ZenriVel.Preview;
using ZenriVel.Sequence;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib;

public sealed class PlaybackFileService : IPlaybackFileService
{
    /// <summary>
    /// Built with a concurrency argument of 1, and every create task is started through the factory
    /// bound to it.
    /// </summary>
    private readonly LimitedConcurrencyTaskScheduler playbackTaskScheduler;
    private readonly TaskFactory playbackTaskFactory;
    /// <summary>
    /// Holds jobs that are queued or running, keyed by record value equality on the options. An
    /// entry is removed by the task's continuation once the task ends.
    /// </summary>
    private readonly ConcurrentDictionary<PlaybackFileOptions, Lazy<PlaybackFileCreateJob>> createPlaybackTasks = new();
    private readonly ILORActivation activation;
    private readonly PlayerLog playerLog;
    private readonly ILogger logger;
    private bool isDisposed;

    public PlaybackFileService(PlayerLog playerLog, ILORActivation activation)
    {
        this.playerLog = playerLog;
        this.activation = activation;
        this.logger = Global.LogFactory.CreateLogger("PlaybackFileService");
        // The factory must be created after the scheduler, since it routes every StartNew call to
        // that scheduler.
        playbackTaskScheduler = new LimitedConcurrencyTaskScheduler(1);
        playbackTaskFactory = new TaskFactory(playbackTaskScheduler);
    }

    /// <summary>
    /// Returns the running job for these options, or builds one. For example, two callers passing
    /// the same path, flags, folder and force flag share one task, progress and token source.
    /// </summary>
    public PlaybackFileCreateJob GetOrAddPlaybackFileCreateJob(PlaybackFileOptions playbackFileOptions)
    {
        VerifyNotDisposed();

        // GetOrAdd may run its factory more than once under contention, but only one Lazy is
        // stored. ExecutionAndPublication then makes BuildPlaybackFileCreateJob run once for that
        // stored entry.
        return createPlaybackTasks.GetOrAdd(playbackFileOptions,
            pfo => new Lazy<PlaybackFileCreateJob>(
                () => BuildPlaybackFileCreateJob(pfo),
                LazyThreadSafetyMode.ExecutionAndPublication
            )
        ).Value;
    }

    /// <summary>
    /// Decides whether a playback file must be (re)created, stopping at the first failing check. A
    /// non-empty CreateReason means create; errors mean the result is unsuccessful. A null reason
    /// with no errors means the existing file is kept.
    /// </summary>
    public PlaybackFilePreCheckResult PreCheckPlaybackFile(PlaybackFileOptions playbackFileOptions)
    {
        List<string> errors = [];
        List<string> warnings = [];
        string? playbackFilepath = null;
        string? createReason = null;

        var sequenceFileGeneration = FileUtils.GetSequenceFileGeneration(playbackFileOptions.SequenceFilepath);

        try
        {
            if (string.IsNullOrEmpty(playbackFileOptions.SequenceFilepath))
            {
                errors.Add("No filename provided");
                return new PlaybackFilePreCheckResult(playbackFileOptions, errors, warnings, sequenceFileGeneration, playbackFilepath, createReason);
            }

            logger.LogInformation("Checking if playback file needs update: " + playbackFileOptions.SequenceFilepath);

            // Derives the output path from the sequence path, the playback outputs location, the
            // options' folder (such as "Playback" or "SDCard") and the ".lorplay" extension.
            playbackFilepath =
                Global.RALLEREXPath.CanonicalFilename(playbackFileOptions.SequenceFilepath, PathIds.PlaybackOutputs,
                    playbackFileOptions.OutputFolderName, ".lorplay");
            if (string.IsNullOrEmpty(playbackFilepath))
            {
                errors.Add("Unable to create playback filename");
                return new PlaybackFilePreCheckResult(playbackFileOptions, errors, warnings, sequenceFileGeneration, playbackFilepath, createReason);
            }

            if (sequenceFileGeneration == SequenceFileGeneration.None)
            {
                errors.Add("Not a valid sequence file");
                return new PlaybackFilePreCheckResult(playbackFileOptions, errors, warnings, sequenceFileGeneration, playbackFilepath, createReason);
            }

            // This is an error only when neither the sequence nor its playback file exists; either
            // one alone lets the check go on.
            if (!File.Exists(playbackFileOptions.SequenceFilepath) && !File.Exists(playbackFilepath))
            {
                errors.Add("Sequence file does not exist");
                return new PlaybackFilePreCheckResult(playbackFileOptions, errors, warnings, sequenceFileGeneration, playbackFilepath, createReason);
            }

            createReason = FileUtils.GetCreatePlaybackReason(playbackFileOptions.SequenceFilepath, playbackFilepath, playbackFileOptions.ForceCreate);
            if (!string.IsNullOrEmpty(createReason))
            {
                return new PlaybackFilePreCheckResult(playbackFileOptions, errors, warnings, sequenceFileGeneration, playbackFilepath, createReason);
            }

            try
            {
                // Opens the existing playback file to compare what it was built with against the
                // current settings.
                using var pb = new PlaybackReader(playbackFilepath);

                // The flags stored in the file must equal the requested flags. Any difference
                // forces a rebuild, even when the file is newer than the sequence.
                if (!pb.EnhancedRallerexFlags.Equals(playbackFileOptions.EnhancedRallerexFlags))
                {
                    createReason = "Creating new playback file because RALLEREX enhanced networks have changed";
                    return new PlaybackFilePreCheckResult(playbackFileOptions, errors, warnings, sequenceFileGeneration, playbackFilepath, createReason);
                }

                // Only this sequence type is checked against its preview. A preview that no longer
                // exists adds a warning and keeps the existing file.
                if (sequenceFileGeneration == SequenceFileGeneration.RallerexSequence)
                {
                    var preview = PreviewCollections.Previews.FindById(pb.PreviewId);
                    if (preview == null)
                    {
                        warnings.Add("Preview no longer exists!");
                    }
                    else if (preview.Revision > pb.PreviewRevision)
                    {
                        // For example, a file built against revision 3 of a preview that is now at
                        // revision 5 gets the reason "…from 3 to 5". An equal or lower revision
                        // leaves the reason null.
                        createReason = $"Creating new playback file because preview was updated from {pb.PreviewRevision} to {preview.Revision}";
                    }
                }
            }
            catch (Exception)
            {
                // A file that fails to open or read is treated as stale, not as an error, so it is
                // rebuilt.
                createReason = "Creating new playback file because the existing file is not readable";
                return new PlaybackFilePreCheckResult(playbackFileOptions, errors, warnings, sequenceFileGeneration, playbackFilepath, createReason);
            }
        }
        catch (Exception e)
        {
            // Failures outside the inner read become errors in the result instead of exceptions
            // for the caller.
            errors.Add(TextUtils.GetExceptionMessage("A problem occurred while checking the playback file:", e));
            LogUtils.Instance.SendErrorToRALLEREX(logger, e, "PreCheckStreamingPlaybackFile " + playbackFileOptions.SequenceFilepath);
        }

        return new PlaybackFilePreCheckResult(playbackFileOptions, errors, warnings, sequenceFileGeneration, playbackFilepath, createReason);
    }

    /// <summary>
    /// Runs the pre-check synchronously on the thread that forces the Lazy, then queues the
    /// conversion with that pre-check result. Only this method creates the token source and
    /// progress handed to the job.
    /// </summary>
    private PlaybackFileCreateJob BuildPlaybackFileCreateJob(PlaybackFileOptions playbackFileOptions)
    {
        var cts = new CancellationTokenSource();
        // Has no handler attached here; callers subscribe through the job's Progress. Progress<T>
        // captures the SynchronizationContext current at construction, so handlers are posted
        // there.
        var progress = new Progress<int>();
        var preCheck = PreCheckPlaybackFile(playbackFileOptions);

        var createTask = playbackTaskFactory.StartNew(
            () => CreateStreamingPlaybackFile(preCheck, progress, cts.Token),
            TaskCreationOptions.LongRunning
        );

        // Runs however the task ends. Removing the entry lets the next request for the same
        // options start a fresh pre-check. After the token source is disposed, calling Cancel on
        // it throws ObjectDisposedException.
        createTask.ContinueWith(t =>
        {
            createPlaybackTasks.TryRemove(playbackFileOptions, out _);
            cts.Dispose();
        });

        return new PlaybackFileCreateJob(createTask, progress, cts);
    }

    /// <summary>
    ///     Check if the streaming playback file needs updated and create it if required.
    /// </summary>
    /// <returns><see cref="PlaybackFileCreateResult" />.</returns>
    private PlaybackFileCreateResult CreateStreamingPlaybackFile(PlaybackFilePreCheckResult preCheckResult, IProgress<int> progress, CancellationToken cancellationToken)
    {
        var sequenceFilepath = preCheckResult.PlaybackFileOptions.SequenceFilepath;
        var enhancedRallerexFlags = preCheckResult.PlaybackFileOptions.EnhancedRallerexFlags;

        if (!preCheckResult.Success)
        {
            playerLog.LogError("Unable to create playback file for '" + sequenceFilepath + "'. " + preCheckResult.AllErrors);
            return new PlaybackFileCreateResult(preCheckResult);
        }

        if (!preCheckResult.IsCreateRequired)
        {
            return new PlaybackFileCreateResult(preCheckResult);
        }

        var stopwatch = Stopwatch.StartNew();
        var result = new RALLEREXResult();

        try
        {
            playerLog.LogInfo(preCheckResult.CreateReason + ": " + sequenceFilepath);

            if (preCheckResult.SequenceFileGeneration == SequenceFileGeneration.RallerexSequence)
            {
                var playbackWriter = PlaybackWriter.LoadRallerexEdit(sequenceFilepath, enhancedRallerexFlags,
                    PreviewLoadPermission.NoPermission, false, true, activation, result, progress, cancellationToken);

                // Saving happens only when the loader returned a writer and recorded no errors. A
                // cancelled or failed load leaves any existing playback file untouched.
                if (playbackWriter != null && result.Success)
                {
                    playbackWriter.Save(preCheckResult.PlaybackFilepath!);
                }
            }
            else if (preCheckResult.SequenceFileGeneration == SequenceFileGeneration.LegacySequence)
            {
                // Legacy sequences are loaded without the preview permission arguments used for
                // the other type.
                var playbackWriter = PlaybackWriter.LoadLegacySequence(sequenceFilepath, enhancedRallerexFlags,
                    activation, result, progress, cancellationToken);

                if (playbackWriter != null && result.Success)
                {
                    playbackWriter.Save(preCheckResult.PlaybackFilepath!);
                }
            }
            else
            {
                result.AddError("Unknown sequence file type, failed to create playback file");
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside the try become errors in the result, so they are returned
            // rather than faulting the create task.
            result.AddError(ex.Message);
            logger.LogError(ex, "Unexpected failure creating playback file for {filepath}", sequenceFilepath);
        }
        finally
        {
            // Reports 100 on success, failure or exception, so progress listeners always see the
            // end.
            progress?.Report(100);
        }

        stopwatch.Stop();
        logger.LogTrace("{filepath}: Create playback file took {time} ms", Path.GetFileName(sequenceFilepath), stopwatch.ElapsedMilliseconds);

        if (!result.Success)
        {
            // Errors are joined with " / " into one log line, for example "a / b".
            var errorText = string.Join(" / ", result.Errors);
            playerLog.LogError("Unable to create playback file for '" + sequenceFilepath + "'. " + errorText);
        }

        // The returned result holds the pre-check errors and warnings followed by those from
        // creation.
        return new PlaybackFileCreateResult(preCheckResult, result);
    }

    public void Dispose()
    {
        if (!isDisposed)
        {
            isDisposed = true;

            // Reading Value forces a Lazy that has not run yet, which builds and queues a job only
            // to cancel it. A job whose entry was already removed is not cancelled, nor one that ends
            // meanwhile: its continuation has disposed the token source.
            foreach (var kvp in createPlaybackTasks)
            {
                try
                {
                    // Cancelling only signals the token passed to the loaders; a task already
                    // running stops only where the loader observes it.
                    kvp.Value.Value.CancellationTokenSource.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            // Disposed after the cancel loop, so every cancel request is made before the scheduler
            // is torn down.
            playbackTaskScheduler.Dispose();
        }
    }

    private void VerifyNotDisposed()
    {
        // Only GetOrAddPlaybackFileCreateJob calls this check.
        if (isDisposed)
        {
            throw new ObjectDisposedException(nameof(PlaybackFileService));
        }
    }
}

/// <summary>
/// Used as the job dictionary key, so value equality over all four members decides which requests
/// share a job.
/// </summary>
public sealed record PlaybackFileOptions(string SequenceFilepath, Flags32 EnhancedRallerexFlags, string OutputFolderName, bool ForceCreate)
{
    public const string PlaybackFolderForShows = "Playback";
    public const string PlaybackFolderForCards = "SDCard";

    public static IEnumerable<PlaybackFileOptions> ForShow(IEnumerable<string> sequenceFilepaths)
    {
        // In this iterator the flags are read when enumeration starts, not when ForShow is called.
        // Every yielded option shares that single value.
        var elorFlags = NetworkPreferences.Instance.EnhancedRallerexFlags;
        foreach (var filepath in sequenceFilepaths)
        {
            yield return new PlaybackFileOptions(filepath, elorFlags, PlaybackFolderForShows, false);
        }
    }

    public static PlaybackFileOptions ForShow(string sequenceFilepath)
    {
        return new PlaybackFileOptions(sequenceFilepath, NetworkPreferences.Instance.EnhancedRallerexFlags, PlaybackFolderForShows, false);
    }
}

/// <summary>
/// Carries what the create step needs: the options, the sequence type, the output path and the
/// reason. Success comes from the error list held by the base type.
/// </summary>
public sealed class PlaybackFilePreCheckResult : RALLEREXResultBase
{
    public PlaybackFilePreCheckResult(
        PlaybackFileOptions playbackFileOptions,
        IEnumerable<string> errors, IEnumerable<string> warnings,
        SequenceFileGeneration sequenceFileGeneration,
        string? playbackFilepath,
        string? createReason
    ) : base(errors, warnings)
    {
        PlaybackFileOptions = playbackFileOptions;
        SequenceFileGeneration = sequenceFileGeneration;
        PlaybackFilepath = playbackFilepath;
        CreateReason = createReason;
    }

    /// <summary>
    /// Is playback create required? If this returns <c>false</c> the playback file is already created and valid.
    /// </summary>
    public bool IsCreateRequired => !string.IsNullOrEmpty(CreateReason);

    public PlaybackFileOptions PlaybackFileOptions { get; init; }
    public SequenceFileGeneration SequenceFileGeneration { get; init; }
    public string? PlaybackFilepath { get; init; }
    public string? CreateReason { get; init; }
}

/// <summary>
/// Groups what a caller needs to follow a create: await CreateTask for the result, subscribe to
/// Progress, and cancel through CancellationTokenSource until the job's continuation disposes it.
/// </summary>
public sealed record PlaybackFileCreateJob(Task<PlaybackFileCreateResult> CreateTask, Progress<int> Progress, CancellationTokenSource CancellationTokenSource);

public sealed class PlaybackFileCreateResult : RALLEREXResultBase
{
    /// <summary>
    /// Used when no create ran, so errors and warnings come only from the pre-check.
    /// </summary>
    public PlaybackFileCreateResult(PlaybackFilePreCheckResult preCheckResult)
    : this(preCheckResult.PlaybackFileOptions, preCheckResult.Errors, preCheckResult.Warnings, preCheckResult.SequenceFileGeneration, preCheckResult.PlaybackFilepath, preCheckResult.CreateReason)
    {
    }

    /// <summary>
    /// Appends the create step's errors and warnings after the pre-check's, keeping the pre-check's
    /// path and reason.
    /// </summary>
    public PlaybackFileCreateResult(PlaybackFilePreCheckResult preCheckResult, RALLEREXResultBase createResult)
        : this(preCheckResult.PlaybackFileOptions,
            preCheckResult.Errors.Concat(createResult.Errors), 
            preCheckResult.Warnings.Concat(createResult.Warnings), 
            preCheckResult.SequenceFileGeneration, 
            preCheckResult.PlaybackFilepath,
            preCheckResult.CreateReason)
    {
    }
    
    /// <summary>
    /// Both shorter constructors end here, passing the errors and warnings to the base type.
    /// </summary>
    public PlaybackFileCreateResult(
        PlaybackFileOptions playbackFileOptions,
        IEnumerable<string> errors, IEnumerable<string> warnings,
        SequenceFileGeneration sequenceFileGeneration,
        string? playbackFilepath,
        string? createReason
    ) : base(errors, warnings)
    {
        PlaybackFileOptions = playbackFileOptions;
        SequenceFileGeneration = sequenceFileGeneration;
        PlaybackFilepath = playbackFilepath;
        CreateReason = createReason;
    }

    public PlaybackFileOptions PlaybackFileOptions { get; init; }
    public SequenceFileGeneration SequenceFileGeneration { get; init; }
    public string? PlaybackFilepath { get; init; }
    public string? CreateReason { get; init; }
}
