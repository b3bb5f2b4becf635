using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib;

/// <summary>
/// A collection of <see cref="List{List}" /> of <see cref="PlayItemInfo" /> listed by interactive trigger for show interactive groups.
/// </summary>
class ShowInteractiveGroupsPlayInfo
{
    readonly ISequencePlayInfoFactory _sequencePlayInfoFactory;
    readonly List<InteractiveGroup>   _interactiveGroups;
    readonly Guid                     _showId;
    readonly bool                     _isLicensed;

    ReadOnlyCollection<ReadOnlyCollection<List<PlayItemInfo>>>? _interactivePlayItemInfos;

    /// <summary>
    /// Initializes the specified show interactive groups.
    /// </summary>
    /// <param name="sequencePlayInfoFactory">The sequence play information factory.</param>
    /// <param name="interactiveGroups">The list of interactive groups.</param>
    /// <param name="showId">The show identifier.</param>
    /// <param name="isLicensed">Is the show licensed?</param>
    public ShowInteractiveGroupsPlayInfo( ISequencePlayInfoFactory sequencePlayInfoFactory, List<InteractiveGroup> interactiveGroups, Guid showId, bool isLicensed )
    {
        _interactiveGroups = interactiveGroups;

        _sequencePlayInfoFactory = sequencePlayInfoFactory;

        _showId = showId;

        _isLicensed = isLicensed;
    }

    /// <summary>
    /// Gets or sets a value indicating whether interactive triggers are registered.
    /// </summary>
    /// <value>
    /// <c>true</c> if interactive triggers are registered; otherwise, <c>false</c>.
    /// </value>
    public bool InteractiveTriggersRegistered { get; set; }

    /// <summary>
    /// Gets the count of interactive files.
    /// </summary>
    /// <value>
    /// The count of interactive files.
    /// </value>
    public int FilenameCount
    {
        // Counts the configured sequences, whether or not they are loaded. It is the denominator
        // for load progress.
        get
        {
            var count = 0;

            foreach ( var interactiveGroup in _interactiveGroups )
                count += interactiveGroup.TriggeredSequences.Sum( triggeredSequence => triggeredSequence.Sequences.Count );

            return count;
        }
    }

    /// <summary>
    /// Gets the count of interactive files.
    /// </summary>
    /// <value>
    /// The count of interactive files.
    /// </value>
    public int PlaybackFileCount
    {
        // Counts only loaded items. It is 0 before loading finishes or when the show is
        // unlicensed.
        get
        {
            var count = 0;

            if ( _interactivePlayItemInfos is not null )
                foreach ( var interactiveRow in _interactivePlayItemInfos )
                    count += interactiveRow.Sum( triggeredSequence => triggeredSequence.Count );

            return count;
        }
    }

    /// <summary>
    /// Loads the play items of the interactive groups in the background when the show is licensed.
    /// </summary>
    /// <param name="progress">The progress.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public Task InitializeAsync( IProgress<int>? progress, CancellationToken cancellationToken )
    {
        // Unlicensed shows never load, so the trigger lookup yields nothing and PlaybackFileCount
        // stays 0.
        if ( !_isLicensed )
            return Task.CompletedTask;

        // The field is assigned only when the background work finishes. Until then, readers see
        // null, so they return nothing or zero. If the token is already cancelled before the task
        // starts, the field stays null.
        return Task.Run( () => _interactivePlayItemInfos = InitializeInternal( progress, cancellationToken ), cancellationToken );
    }

    /// <summary>
    /// Disposes the sequence play information of all loaded play items.
    /// </summary>
    public void Dispose()
    {
        // Nothing was loaded before initialization or for unlicensed shows, so there is nothing to
        // release.
        if ( _interactivePlayItemInfos is null )
            return;

        foreach ( var interactiveRow in _interactivePlayItemInfos )
        {
            foreach ( var triggeredSequenceItem in interactiveRow )
                triggeredSequenceItem.DisposeSequencePlayInfo();
        }
    }

    /// <summary>
    /// Gets the interactive trigger sequences.
    /// </summary>
    /// <param name="trigger">The trigger.</param>
    public IEnumerable<InteractiveTriggerInfo> GetInteractiveTriggerSequences( Trigger trigger )
    {
        // Because this is an iterator, the check runs when enumeration starts, not when the method
        // is called.
        if ( _interactivePlayItemInfos is null )
            yield break;

        for ( var i = 0; i < _interactiveGroups.Count; i++ )
        {
            var interactiveGroup = _interactiveGroups[i];

            for ( var j = 0; j < interactiveGroup.TriggeredSequences.Count; j++ )
            {
                var triggeredSequence = interactiveGroup.TriggeredSequences[j];

                // A trigger that appears in several groups or entries yields one result per match,
                // in group order.
                if ( !trigger.Equals( triggeredSequence.Trigger ) )
                    continue;

                // Indices i and j line up only because InitializeInternal builds rows and entries
                // in the same order as _interactiveGroups and their TriggeredSequences. A load
                // cancelled partway has fewer rows or entries, and an entry not loaded yields nothing.
                if ( i >= _interactivePlayItemInfos.Count || j >= _interactivePlayItemInfos[i].Count )
                    continue;

                var triggeredPlayInfos = _interactivePlayItemInfos[i][j];

                yield return new InteractiveTriggerInfo( interactiveGroup, triggeredSequence, triggeredPlayInfos );
            }
        }
    }

    /// <summary>
    /// Gets the interactive triggers.
    /// </summary>
    public IEnumerable<Trigger> GetInteractiveTriggers()
    {
        // Limited to licensed shows so triggers are listed only when their items can be loaded.
        if ( !_isLicensed )
            yield break;

        foreach ( var interactiveGroup in _interactiveGroups )
        {
            foreach ( var triggeredSequence in interactiveGroup.TriggeredSequences )
                yield return triggeredSequence.Trigger;
        }
    }

    /// <summary>
    /// Initializes the specified show interactive groups.
    /// </summary>
    /// <param name="progress">The progress.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    ReadOnlyCollection<ReadOnlyCollection<List<PlayItemInfo>>> InitializeInternal( IProgress<int>? progress, CancellationToken cancellationToken )
    {
        var filenameCount            = FilenameCount;
        var file                     = 0;
        var interactivePlayItemInfos = new List<ReadOnlyCollection<List<PlayItemInfo>>>();

        foreach ( var interactiveGroup in _interactiveGroups )
        {
            // Cancellation stops early but still returns the rows built so far, and that partial
            // result is what gets stored.
            if ( cancellationToken.IsCancellationRequested )
                break;

            var interactiveTriggers = new List<List<PlayItemInfo>>();

            foreach ( var triggeredSequence in interactiveGroup.TriggeredSequences )
            {
                if ( cancellationToken.IsCancellationRequested )
                    break;

                // Copied into a local so the progress callback keeps this trigger's offset after
                // file advances. Offsets count in hundredths of a file, so dividing by
                // filenameCount yields an overall percentage. With 4 files, 2 already loaded and a
                // sub-report of 50: (200 + 50) / 4 = 62, using integer division.
                var initialFile = file * 100;
                // Without a progress sink, no per-trigger reporter is created.
                var subProgress = progress is null ? null : new Progress<int>( i => progress.Report( ( initialFile + i ) / filenameCount ) );

                List<PlayItemInfo> interactivePlayInfos = _sequencePlayInfoFactory
                                                         .Create( triggeredSequence.Sequences,
                                                                  PlaySource.ShowInteractive,
                                                                  interactiveGroup.LightsOffAtEnd,
                                                                  repetitions: 1,
                                                                  ignoreAudio: true,
                                                                  _showId,
                                                                  interactiveGroup,
                                                                  subProgress,
                                                                  cancellationToken )
                                                         .ToList();

                interactiveTriggers.Add( interactivePlayInfos );
                // Advanced only after Create, so the next trigger's progress offset starts after
                // this trigger's files.
                file += triggeredSequence.Sequences.Count;
            }

            interactivePlayItemInfos.Add( new ReadOnlyCollection<List<PlayItemInfo>>( interactiveTriggers ) );
        }

        return new ReadOnlyCollection<ReadOnlyCollection<List<PlayItemInfo>>>( interactivePlayItemInfos );
    }
}

/// <summary>
/// Contains an interactive group, trigger sequence settings, and the list of sequences for the group.
/// </summary>
/// <param name="InteractiveGroup">The interactive group.</param>
/// <param name="TriggerSequences">The trigger sequences.</param>
/// <param name="GroupSequences">The group sequences.</param>
record InteractiveTriggerInfo( InteractiveGroup InteractiveGroup, TriggeredSequences TriggerSequences, IEnumerable<PlayItemInfo> GroupSequences );
