/*
 * Builds playback files from sequence files, or reuses ones that are still current. Show files go
 * in the Playback folder using the current network flags, and SD card files go in the SDCard
 * folder using flags from the caller. PreCheckPlaybackFile works out the target path and the
 * sequence generation, then sets CreateReason: first from file checks, then by comparing the
 * stored header with the current Enhanced RALLEREX flags and, for Rallerex sequences, the preview
 * revision. CreatePlaybackFile logs a failed pre-check and returns null, returns the pre-check
 * unchanged when the file is current, and otherwise calls WritePlaybackFile. Errors are gathered
 * into result objects rather than thrown.
 */
using ZenriVel.DotNetShared;
using ZenriVel.Preview;
using ZenriVel.Sequence;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib;

public static class PlaybackFileFactory
{
	#region props

	public const string PlaybackFolderForShows = "Playback";
	public const string PlaybackFolderForCards = "SDCard";

	/// <summary>
	/// Null when LogUtils has no LogFactory, which is why every use is null-conditional.
	/// </summary>
	private static readonly ILogger? Logger = LogUtils.Instance.LogFactory?.CreateLogger(nameof(PlaybackFileFactory));

	#endregion //props

	#region methods

	/// <summary>
	/// Unlike the show variant, this returns the whole pre-check result (null on failure) and takes
	/// its flags from the caller.
	/// </summary>
	public static PlaybackFile.CreatePlaybackPreCheckResult? CreateSDCardFile(string? sequenceFilepath, Flags32 enhancedRallerexFlags, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		return CreatePlaybackFile(sequenceFilepath, enhancedRallerexFlags, PlaybackFolderForCards, progress, cancellationToken);
	}

	public static string? CreateShowPlaybackFile(string? sequenceFilepath, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		// Shorthand for the two-step flow. Callers may instead run PreCheckShowPlaybackFile
		// themselves and pass its result to the overload below.
		return CreateShowPlaybackFile(PreCheckShowPlaybackFile(sequenceFilepath), progress, cancellationToken);
	}

	public static string? CreateShowPlaybackFile(PlaybackFile.CreatePlaybackPreCheckResult preCheckResult, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		// Yields the playback path whether the file was regenerated or already current, and null
		// on any failure.
		return CreatePlaybackFile(preCheckResult, NetworkPreferences.Instance.EnhancedRallerexFlags, progress, cancellationToken)?.PlaybackFilepath;
	}

	public static PlaybackFile.CreatePlaybackPreCheckResult PreCheckShowPlaybackFile(string? sequenceFilepath)
	{
		// Both callers pass forceCreate as false, so regeneration depends only on the file checks
		// and the header comparison.
		return PreCheckPlaybackFile(sequenceFilepath, false, NetworkPreferences.Instance.EnhancedRallerexFlags, PlaybackFolderForShows);
	}

	private static PlaybackFile.CreatePlaybackPreCheckResult? CreatePlaybackFile(string? sequenceFilepath, Flags32 enhancedRallerexFlags, string playbackFolder, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		return CreatePlaybackFile(PreCheckPlaybackFile(sequenceFilepath, false, enhancedRallerexFlags, playbackFolder), enhancedRallerexFlags, progress, cancellationToken);
	}

	private static PlaybackFile.CreatePlaybackPreCheckResult? CreatePlaybackFile(PlaybackFile.CreatePlaybackPreCheckResult preCheckResult, Flags32 enhancedRallerexFlags, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		if (!preCheckResult.Success)
		{
			PlayerLog.Instance.LogError(@"Failed to pre-check " + preCheckResult.SequenceFilepath + @" - " + preCheckResult.AllErrors);
			return null;
		}

		if (!preCheckResult.CreatePlaybackRequired)
		{
			// No write is needed, so the existing playback file is used as it is.
			return preCheckResult;
		}

		PlayerLog.Instance.LogInfo(preCheckResult.CreateReason + @" - " + preCheckResult.SequenceFilepath);

		var result = WritePlaybackFile(preCheckResult, enhancedRallerexFlags, progress, cancellationToken);

		if (result.Success)
		{
			// The same pre-check object is returned on success, so callers read PlaybackFilepath
			// from it.
			return preCheckResult;
		}

		PlayerLog.Instance.LogError(@"Failed to create playback file for " + preCheckResult.SequenceFilepath + @" - " + result.AllErrors);

		return null;
	}

	private static PlaybackFile.CreatePlaybackPreCheckResult PreCheckPlaybackFile(string? sequenceFilepath, bool forceCreate, Flags32 enhancedRallerexFlags, string playbackFolder)
	{
		// The result holds the sequence path even when returned early, so failure logs can name
		// the file.
		var result = new PlaybackFile.CreatePlaybackPreCheckResult(sequenceFilepath);

		try
		{
			if (string.IsNullOrEmpty(sequenceFilepath))
			{
				result.AddError(@"Sequence file provided was empty.");
				return result;
			}

			Logger?.LogInformation(@"Pre-check playback file for " + sequenceFilepath);

			// Maps the sequence path to a file in the given playback folder with
			// PlaybackFile.Extension.
			result.PlaybackFilepath = FileUtils.CanonicalFilename(sequenceFilepath, PathIds.MicrosoftApplication, playbackFolder, PlaybackFile.Extension);

			if (string.IsNullOrEmpty(result.PlaybackFilepath))
			{
				result.AddError(@"Playback filepath provided was empty.");
				return result;
			}

			var seqGeneration = FileUtils.GetSequenceFileGeneration(sequenceFilepath);

			if (seqGeneration == SequenceFileGeneration.Rallerex)
			{
				result.IsS5Sequence = true;
				// A non-empty reason means the file must be regenerated; it is also logged when
				// the file is written.
				result.CreateReason = FileUtils.GetCreatePlaybackReason(sequenceFilepath, result.PlaybackFilepath, forceCreate);

				// An empty reason means the file checks found the playback file current. The file
				// header is then opened to compare the stored Enhanced RALLEREX flags and preview
				// revision with the current settings.
				if (string.IsNullOrEmpty(result.CreateReason))
				{
					using PlaybackFile.PlaybackReader playback = new(result.PlaybackFilepath);

					// Looks up the preview by the id stored in the playback header.
					var preview = PreviewCollection.Instance.FindById(playback.PreviewId);

					if (playback.EnhancedRallerexFlags.Equals(enhancedRallerexFlags) == false)
					{
						result.CreateReason = @"Enhanced RALLEREX mode changed.";
					}
					else if(preview == null)
					{
						// A missing preview only adds a warning; no CreateReason is set, so the
						// existing file is kept.
						result.AddWarning(@"Stored Preview was not found.");
					}
					else if(preview.Revision > playback.PreviewRevision)
					{
						// Only a newer revision triggers a rebuild. For example, stored revision 4
						// and current revision 5 rebuilds, while equal revisions keep the file.
						result.CreateReason = @"Stored Preview has changed.";
					}
				}
			}
			else if (seqGeneration == SequenceFileGeneration.Legacy)
			{
				result.IsLegacySequence = true;
				// Legacy sequences compare only the Enhanced RALLEREX flags, since no preview is
				// involved.
				result.CreateReason = FileUtils.GetCreatePlaybackReason(sequenceFilepath, result.PlaybackFilepath, forceCreate);

				if (string.IsNullOrEmpty(result.CreateReason))
				{
					using PlaybackFile.PlaybackReader playback = new(result.PlaybackFilepath);

					if (playback.EnhancedRallerexFlags.Equals(enhancedRallerexFlags) == false)
					{
						result.CreateReason = @"Enhanced RALLEREX mode changed.";
					}
				}
			}
			else
			{
				// Neither generation matched, so the pre-check fails and CreatePlaybackFile
				// returns null.
				result.AddError(@"Unknown filetype for " + sequenceFilepath);
			}
		}
		catch (Exception e)
		{
			// Failures such as an unreadable playback header become errors, so the pre-check fails
			// instead of throwing.
			result.AddError(TextUtils.GetExceptionMessage(@"Failed to pre-check playback file", e));
			LogUtils.Instance.SendErrorToRALLEREX(Logger, e, @"Error trying to check for Enhanced RALLEREX playback file for " + sequenceFilepath);
		}

		return result;
	}

	private static RALLEREXResult WritePlaybackFile(PlaybackFile.CreatePlaybackPreCheckResult preCheckResult, Flags32 enhancedRallerexFlags, IProgress<int>? progress, CancellationToken cancellationToken)
	{
		var result = new RALLEREXResult();

		try
		{
			// s5 try to load the file
			if (preCheckResult.CreatePlaybackRequired)
			{
				if (preCheckResult.IsS5Sequence)
				{
					// Load errors are collected in result. The file is saved only when a writer
					// came back and no error was recorded.
					var playbackWriter = PlaybackWriter.LoadRallerexEdit(preCheckResult.SequenceFilepath, enhancedRallerexFlags, PreviewLoadPermission.None, result, progress, cancellationToken);

					if (playbackWriter != null && result.Success)
					{
						playbackWriter.Save(preCheckResult.PlaybackFilepath);
					}
				}
				else if (preCheckResult.IsLegacySequence)
				{
					var playbackWriter = PlaybackWriter.LoadLegacySequence(preCheckResult.SequenceFilepath, enhancedRallerexFlags, result, progress, cancellationToken);

					if (playbackWriter != null && result.Success)
					{
						playbackWriter.Save(preCheckResult.PlaybackFilepath);
					}
				}
			}
		}
		catch(Exception e)
		{
			result.AddError(@"Failed to create playback file.");
			// Any exception becomes a generic error in result and is logged as critical, without
			// being rethrown.
			Logger?.LogCritical(e, @"Failed to create playback file for " + preCheckResult.SequenceFilepath);
		}
		finally
		{
			// Progress always finishes at 100, whether the write succeeded, failed or threw.
			progress?.Report(100);
		}

		return result;
	}
	#endregion //methods
}
