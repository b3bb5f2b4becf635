/*
 * Facade over the light outputs, one per output family (RALLEREX, ELOR, DMX), plus a shared
 * communication log. It also covers frame sending, lights-off, per-channel intensity,
 * physical-control switching, network-status refresh with change events, trigger clearing and
 * output-thread creation.
 */
using System.Threading.Tasks;
using ZenriVel.DotNetShared;

namespace ZenriVel.PlayerLib.Comm
{
    public interface IOutputs
    {
        event EventHandler NetworksUpdated;
        event EventHandler NetworksStatusUpdated;
        LightOutputRALLEREX OutputRALLEREX { get; }
        LightOutputELOR OutputELOR { get; }
        LightOutputDMX OutputDMX { get; }
        Log CommLog { get; }

        void LightsOff();
        void SendFrame();
        void HandlePhysicalLightsControl(bool enableControl);
        void SetIntensity(ChannelStruct channel, byte intensity);
        void SetIntensity(RALLEREXDeviceType deviceType, int network, byte unitId, int circuit, byte intensity,
            ChannelEffectEnum effect);

        Task UpdateNetworkStatusAsync();
        void ClearTriggers();
        void CreateOutputThreads();
        void Dispose();
    }
}
