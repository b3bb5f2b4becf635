using System.Text.Json;
using ZenriVel.DotNetShared;

namespace ZenriVel.Preview;

/// <summary>
/// What loading a sequence may do to its preview. With <see cref="NoPermission"/> the preview is only
/// read; nothing here ever changes a preview.
/// </summary>
public enum PreviewLoadPermission
{
    NoPermission,
}

/// <summary>
/// A preview file (<see cref="FileUtils.PreviewExtension"/> in the data folder's Previews folder), JSON:
/// <c>{ "id": guid, "revision": n, "channels": { "prop channel name": { "deviceType": "RALLEREX"|"DMX",
/// "networkNumber": n, "unitNumber": n, "circuit": n } } }</c>; for DMX the network number is the universe
/// and the circuit the channel. The revision rises with each change of the preview.
/// </summary>
public sealed class PreviewInfo
{
    public Guid Id { get; init; }
    public int Revision { get; init; }
    public Dictionary<string, ChannelStruct> Channels { get; init; } = [];
}

/// <summary>
/// The previews of the data folder, read from the files at each look-up so a changed revision is seen.
/// </summary>
public sealed class PreviewCollection
{
    public PreviewInfo? FindById(Guid previewId)
    {
        var folder = RALLEREXPath.Instance.GetPath(PathIds.Previews);
        if (folder is null || !Directory.Exists(folder))
        {
            return null;
        }

        return Directory.EnumerateFiles(folder, "*" + FileUtils.PreviewExtension)
            .Select(file => JsonSerializer.Deserialize<PreviewInfo>(File.ReadAllText(file), NetworkPreferences.JsonOptions))
            .FirstOrDefault(preview => preview?.Id == previewId);
    }
}

public static class PreviewCollections
{
    public static PreviewCollection Previews { get; } = new();
}
