/*
 * Immutable description of one sequence to play: its file, name, source, starting timecode and
 * whether to play its media. PlayId is generated for each instance unless a caller supplies one.
 */
using System;
using ZenriVel.DotNetShared.Shows;

namespace ZenriVel.PlayerLib
{
    public class SequenceOptions
    {
        public SequenceOptions(string? filepath, string name, PlaySource source, TimeSpan timecode, Guid? playId = default, bool playMedia = true)
        {
            Filepath = filepath;
            Name = name;
            Source = source;
            Timecode = timecode;
            PlayMedia = playMedia;
            // Without a given id, each instance gets a new one.
            PlayId = playId ?? Guid.NewGuid();
        }

        public string? Filepath { get; }

        public string Name { get; }

        public PlaySource Source { get; }

        public Guid PlayId { get; }

        public TimeSpan Timecode { get; }

        public bool PlayMedia { get; }
    }
}
