// Stand-in for the licence (activation) service, which is not here. It answers unlicensed: every feature
// off, no RALLEREX network, no channel. Nothing but a test's own call changes what it answers; the start
// never does.
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;

namespace Stubs.Activation;

public class ActivationStandIn : ILORActivation
{
    public bool SupportsShowOnDemand { get; set; }
    public bool SupportsShowBackgroundSequences { get; set; }
    public bool SupportsShowStartSequences { get; set; }
    public bool SupportsShowEndSequences { get; set; }
    public bool SupportsShowInteractiveGroups { get; set; }
    public bool SupportsNonRallerexNetworks { get; set; }
    public bool SupportsIntensityFiles { get; set; }
    public int MaxRallerexNetwork { get; set; } = -1;
    public bool SupportsChannels { get; set; }

    public bool FeatureLevelSupportsChannel(RALLEREXDeviceType deviceType, int network, byte unitId) => SupportsChannels;
}
