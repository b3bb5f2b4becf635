/*
 * Owns up to three light output modules (RALLEREX, ELOR and DMX), and each one runs on its own
 * thread. CreateOutputThreads starts a module when the activation allows it. Frame, all-off and
 * control calls fan out to whichever modules exist. SetIntensity routes a channel to exactly one
 * module, chosen by device type and network preference. NetworksUpdated events from the modules
 * are raised again as this object's NetworksUpdated, and a preference update flags every module to
 * recheck its ports. Dispose cancels a shared token, waits briefly for each thread, then unhooks
 * and disposes the modules.
 */
using System.Runtime.CompilerServices;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Comm {

  /// <summary>
  /// Output container that parents all output modules.
  /// </summary>
  public class Outputs : IDisposable, IOutputs {

    private readonly ILogger logger;
    private readonly ILORActivation activation;
    private readonly CancellationTokenSource outputCancellationToken = new CancellationTokenSource();

    private Thread? outputThreadRALLEREX;
    private Thread? outputThreadELOR;
    private Thread? outputThreadDMX;

    private bool checkingNetworks;
    private int statusCounter = 0;

    public Outputs(Log commLog, ILORActivation activation) {
      CommLog = commLog;
      this.activation = activation;
      logger = Global.LogFactory.CreateLogger<Outputs>();
      logger.LogInformation("created");

      // Subscribed here and removed in Dispose; while subscribed, the singleton holds a reference
      // to this instance.
      NetworkPreferences.Instance.Updated += Networks_RegistryUpdated;
    }

    public event EventHandler NetworksUpdated;
    public event EventHandler NetworksStatusUpdated;
    public Log CommLog { get; }
    public LightOutputRALLEREX OutputRALLEREX { get; private set; }
    public LightOutputELOR OutputELOR { get; private set; }
    public LightOutputDMX OutputDMX { get; private set; }

    #region IOutputs Members

    public void LightsOff() {
      OutputRALLEREX?.AllOff();
      OutputELOR?.AllOff();
      OutputDMX?.AllOff();
    }

    public void SendFrame() {
      OutputRALLEREX?.SendFrame();
      OutputELOR?.SendFrame();
      OutputDMX?.SendFrame();
    }

    public void HandlePhysicalLightsControl(bool enableControl) {
      OutputRALLEREX?.HandlePhysicalLightsControl(enableControl);
      OutputELOR?.HandlePhysicalLightsControl(enableControl);
      OutputDMX?.HandlePhysicalLightsControl(enableControl);
    }

    public void HandleCommPortControl(byte commPort, bool enableControl, string networkMsg) {
      OutputRALLEREX?.HandleCommPortControl(commPort, enableControl, networkMsg);
      OutputELOR?.HandleCommPortControl(commPort, enableControl, networkMsg);
    }

    /// <summary>
    /// A shortcut for a plain On effect that uses the channel's own device type, network, unit and
    /// circuit.
    /// </summary>
    public void SetIntensity(ChannelStruct channel, byte intensity) => SetIntensity(channel.DeviceType, channel.NetworkNumber, channel.UnitNumber, (int)channel.Circuit, intensity, ChannelEffectEnum.On);

    public void SetIntensity(RALLEREXDeviceType deviceType, int network, byte unitId, int circuit, byte intensity, ChannelEffectEnum effect) {
      switch (deviceType) {
        case RALLEREXDeviceType.StandardRALLEREX:
          // Enhanced networks go to the ELOR output, all others to the RALLEREX output, so the
          // same network number is never written to both.
          if (NetworkPreferences.Instance.IsEnhanced(network)) {
            OutputELOR?.UpdateAddress((byte)network, unitId, circuit, effect, intensity, intensity, 10);
          } else {
            OutputRALLEREX?.UpdateAddress((byte)network, unitId, circuit, effect, intensity, intensity, 10);
          }
          break;

        case RALLEREXDeviceType.DMX:
          // DMX addressing takes no unit id and keeps the int network number.
          OutputDMX?.UpdateAddress(network, circuit, effect, intensity, intensity, 10);
          break;
      }
    }

    public async Task UpdateNetworkStatusAsync() {
      // A second call made while a pass is still awaiting the DMX check returns at once and raises
      // no status event.
      if (checkingNetworks) { return; }
      checkingNetworks = true;
      // statusCounter counts the passes that started, and it is passed to the DMX check.
      ++statusCounter;
      try {
        OutputRALLEREX?.CheckNetworks();
        OutputELOR?.CheckNetworks();
        if (OutputDMX is not null) {
          await OutputDMX.CheckNetworksAsync(statusCounter);
        }
      } finally {
        // Raised in finally so that listeners hear back even if a check throws; the guard flag is
        // cleared after that.
        NetworksStatusUpdated?.Invoke(this, EventArgs.Empty);
        checkingNetworks = false;
      }
    }

    public void ClearTriggers() => OutputRALLEREX?.ClearTriggers();

    public void CreateOutputThreads() {
      // Each module is created at most once. The checks on both the module and its thread make a
      // repeated call add only the modules not yet running, for example after activation starts to
      // allow another network type.
      if (OutputELOR is null && (outputThreadELOR is null) && activation.SupportsIntensityFiles) {
        logger.LogInformation("Creating output thread: ELOR");
        OutputELOR = new LightOutputELOR(CommLog, activation, outputCancellationToken);
        outputThreadELOR = new Thread(OutputELOR.Start);
        outputThreadELOR.Start();
        OutputELOR.NetworksUpdated += Output_NetworksUpdated;
      }

      if (OutputDMX is null && (outputThreadDMX is null) && activation.SupportsNonRallerexNetworks) {
        logger.LogInformation("Creating output thread: DMX");
        OutputDMX = new LightOutputDMX(CommLog, activation, outputCancellationToken);
        outputThreadDMX = new Thread(OutputDMX.Start);
        outputThreadDMX.Start();
        OutputDMX.NetworksUpdated += Output_NetworksUpdated;
      }

      if (OutputRALLEREX is null && (outputThreadRALLEREX is null) && activation.MaxRallerexNetwork >= 0) {
        logger.LogInformation("Creating output thread: RALLEREX");
        OutputRALLEREX = new LightOutputRALLEREX(CommLog, activation, outputCancellationToken);
        outputThreadRALLEREX = new Thread(OutputRALLEREX.Start);
        outputThreadRALLEREX.Start();
        OutputRALLEREX.NetworksUpdated += Output_NetworksUpdated;
      }
    }

    #endregion

    /// <summary>
    /// Passes the module through as sender, so listeners can tell which output changed.
    /// </summary>
    private void Output_NetworksUpdated(object? sender, EventArgs e) => NetworksUpdated?.Invoke(sender, e);

    #region IDisposable Members

    public void Dispose() {
      logger.LogDebug("Dispose: start");

      NetworkPreferences.Instance.Updated -= Networks_RegistryUpdated;

      //release the outputs
      LightOutputRALLEREX? rallerexOut = OutputRALLEREX;
      LightOutputELOR? elorOut = OutputELOR;
      LightOutputDMX? dmxOut = OutputDMX;

      // The properties are cleared before cancelling, so fan-out calls made from here on skip the
      // modules being torn down.
      OutputRALLEREX = null;
      OutputELOR = null;
      OutputDMX = null;

      //tell the output threads to exit
      outputCancellationToken.Cancel();

      //wait for threads to exit
      if (outputThreadRALLEREX != null && outputThreadRALLEREX.IsAlive) {
        // Join waits at most 500 ms. A thread still running after that is not waited for again,
        // and its module is disposed anyway.
        _ = outputThreadRALLEREX.Join(500);
      }
      if (outputThreadELOR != null && outputThreadELOR.IsAlive) {
        _ = outputThreadELOR.Join(500);
      }
      if (outputThreadDMX != null && outputThreadDMX.IsAlive) {
        _ = outputThreadDMX.Join(500);
      }
      outputThreadRALLEREX = null;
      outputThreadELOR = null;
      outputThreadDMX = null;

      // Disposed only after the cancel has been signalled and the joins have run.
      outputCancellationToken.Dispose();

      if (rallerexOut != null) {
        rallerexOut.NetworksUpdated -= Output_NetworksUpdated;
        rallerexOut.Dispose();
      }
      if (elorOut != null) {
        elorOut.NetworksUpdated -= Output_NetworksUpdated;
        elorOut.Dispose();
      }
      if (dmxOut != null) {
        dmxOut.NetworksUpdated -= Output_NetworksUpdated;
        dmxOut.Dispose();
      }

      // Clearing the event drops every remaining outside subscriber.
      NetworksUpdated = null;

      logger.LogDebug("Dispose: end");
    }
    #endregion

    private void Networks_RegistryUpdated(object? sender, EventArgs e) {
      logger.LogInformation("Outputs.Networks_RegistryUpdated");
      if (OutputDMX is not null) {
        // Only CheckPorts is set here; nothing is reopened on the thread that raised the
        // preference event.
        OutputDMX.CheckPorts = true;
      }
      if (OutputRALLEREX is not null) {
        OutputRALLEREX.CheckPorts = true;
      }
      if (OutputELOR is not null) {
        OutputELOR.CheckPorts = true;
      }
    }
  }
}
