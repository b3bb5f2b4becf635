/*
 * Read-only view of a player item: its id, name, source, error flag, duration and media file name.
 */
using ZenriVel.DotNetShared.OS.Interfaces;

namespace ZenriVel.PlayerLib;

public interface IPlayerItemRestApi
{
    Guid ItemId { get; }

    string Name { get; }

    PlaySource Source { get; }

    bool HasError { get; }

    TimeSpan Duration { get; }

    bool HasMediaFile { get; }

    string MediaFilename { get; }
}
