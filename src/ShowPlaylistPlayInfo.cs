/*
 * Builds and hands out the play items for one show playlist. The constructor only stores its
 * inputs. InitializeAsync must run first: it builds the item list on a background task through the
 * sequence factory. GetSequences then reads that list, and a shared index decides which item a
 * single-item animation returns. ResetToStart rewinds that index, and Dispose releases the items
 * that were built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenriVel.DotNetShared.Shows;
using Playlist = ZenriVel.DotNetShared.Shows.Playlist;

namespace ZenriVel.PlayerLib
{
    [LicenseProvider(typeof(RALLEREXLicenseProvider))]
    internal sealed class ShowPlaylistPlayInfo : IDisposable
    {
        private readonly ISequencePlayInfoFactory _sequencePlayInfoFactory;
        private readonly IPlaylist _playlist;
        private readonly PlaySource _sequenceSource;
        private readonly Guid _showId;
        private readonly bool _isLicensed;

        /// <summary>
        /// Position within _playbackFiles for single-item animation. It is passed by reference so
        /// GetNextSequence can move it, and ResetToStart sets it back to 0.
        /// </summary>
        private int _lastSequenceIndex;
        /// <summary>
        /// Stays null until InitializeAsync has assigned it; GetSequences and PlaybackFileCount
        /// treat null as having no items.
        /// </summary>
        private List<PlayItemInfo>? _playbackFiles;
        private bool _hasStarted;

        static ShowPlaylistPlayInfo()
        {
            // LicenseManager.Validate throws when no license can be granted, so a failure here
            // stops the type from being used at all.
            LicenseManager.Validate(typeof(ShowPlaylistPlayInfo));
        }

        public ShowPlaylistPlayInfo(
            ISequencePlayInfoFactory sequencePlayInfoFactory,
            IPlaylist playlist,
            PlaySource sequenceSource,
            Guid showId,
            bool isLicensed)
        {
            _sequencePlayInfoFactory = sequencePlayInfoFactory;
            _playlist = playlist;
            _sequenceSource = sequenceSource;
            _showId = showId;
            _isLicensed = isLicensed;
        }

        public bool HasStarted
        {
            get => _hasStarted;
            private set => _hasStarted = value;
        }

        public int FilenameCount => _playlist.Count;

        public int PlaybackFileCount => _playbackFiles?.Count ?? 0;

        public Task InitializeAsync(IProgress<int>? progress, CancellationToken cancellationToken)
        {
            // Without a license an empty list is stored at once, so later calls see an initialized
            // but empty playlist rather than null.
            if (!_isLicensed)
            {
                _playbackFiles = new List<PlayItemInfo>();
                return Task.CompletedTask;
            }

            // Background play and random animation ask the factory for unbounded run times; every
            // other source passes 1.
            int runTimes =
                _sequenceSource == PlaySource.ShowBackground ||
                (_sequenceSource == PlaySource.ShowAnimation &&
                 _playlist.AnimationType == Playlist.ANIMATION_TYPE.Random)
                    ? int.MaxValue
                    : 1;

            const int repeatTimes = 1;

            // ToList runs the factory to completion inside the background task. If the token is
            // cancelled before the task starts, nothing is assigned and the list stays null.
            return Task.Run(() => _playbackFiles = _sequencePlayInfoFactory.Create(
                _playlist.Filenames,
                _sequenceSource,
                _playlist.LightsOffAtEnd,
                runTimes,
                repeatTimes,
                _showId,
                interactiveGroup: null,
                progress,
                cancellationToken)
                .ToList(), cancellationToken);
        }

        public void ResetToStart()
        {
            _lastSequenceIndex = 0;
        }

        public IEnumerable<PlayItemInfo> GetSequences()
        {
            if (_playbackFiles == null)
            {
                return Enumerable.Empty<PlayItemInfo>();
            }

            // Set only once a list exists, even when that list is empty.
            HasStarted = true;

            if (_sequenceSource == PlaySource.ShowAnimation)
            {
                if (_playlist.AnimationType == Playlist.ANIMATION_TYPE.Single)
                {
                    // Each call yields at most one item, picked using the shared index.
                    PlayItemInfo? sequence = _playbackFiles.GetNextSequence(ref _lastSequenceIndex, false);

                    return sequence == null
                        ? Enumerable.Empty<PlayItemInfo>()
                        : new[] { sequence };
                }

                return _playbackFiles;
            }

            return _playbackFiles;
        }

        public void Dispose()
        {
            // Does nothing when no list was ever assigned.
            _playbackFiles?.DisposeSequencePlayInfo();
        }
    }
}
