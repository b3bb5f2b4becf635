using System.Text.Json;
using Stubs.Activation;
using ZenriVel.DotNetShared;

namespace ZenriVel.PlayerLib.Tests;

/// <summary>
/// What a test sets up as the program would: the settings file it loads and the activation it hands in.
/// </summary>
internal static class TestSetup
{
    /// <summary>
    /// Writes <paramref name="settings"/> as the data folder's settings.json and loads it, as the start does.
    /// Returns the data folder.
    /// </summary>
    public static string LoadSettings(object settings)
    {
        var folder = Directory.CreateTempSubdirectory("zenrivel-test-").FullName;
        var path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        NetworkPreferences.Instance.Load(path);
        return folder;
    }

    /// <summary>One effect of a sequence file's channel, as the sequence file gives it.</summary>
    public static object Effect(int startMs, int endMs, string effect, int startIntensity, int endIntensity) =>
        new { startMs, endMs, effect, startIntensity, endIntensity };

    /// <summary>
    /// The activation stand-in, set by the test's own call to allow everything.
    /// </summary>
    public static ActivationStandIn Licensed() => new()
    {
        SupportsShowOnDemand = true,
        SupportsShowBackgroundSequences = true,
        SupportsShowStartSequences = true,
        SupportsShowEndSequences = true,
        SupportsShowInteractiveGroups = true,
        SupportsNonRallerexNetworks = true,
        SupportsIntensityFiles = true,
        MaxRallerexNetwork = 15,
        SupportsChannels = true,
    };
}
