namespace ZenriVel.DotNetShared.OS.Interfaces;

/// <summary>
/// What the licence allows. The program hands an implementation to the parts that check it.
/// </summary>
public interface ILORActivation
{
    bool SupportsShowOnDemand { get; }
    bool SupportsShowBackgroundSequences { get; }
    bool SupportsShowStartSequences { get; }
    bool SupportsShowEndSequences { get; }
    bool SupportsShowInteractiveGroups { get; }
    bool SupportsNonRallerexNetworks { get; }
    bool SupportsIntensityFiles { get; }
    /// <summary>
    /// Highest RALLEREX network number allowed; -1 allows none.
    /// </summary>
    int MaxRallerexNetwork { get; }
    bool FeatureLevelSupportsChannel(RALLEREXDeviceType deviceType, int network, byte unitId);
}
