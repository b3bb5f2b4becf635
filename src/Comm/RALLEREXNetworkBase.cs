/*
 * Holds the serial-port state shared by RALLEREX network types: whether this code controls the
 * port, when it last tried to open or close it, and how long to wait before the next open. A
 * derived class supplies the serial port object and the all-off behaviour. An owner calls
 * AttemptToEnsureCorrectPortState repeatedly, which opens or closes the port as PortShouldBeOpen
 * decides. HandleCommPortControl lets the port be given up for a while, and
 * HandlePhysicalLightsControl switches whether lights are driven.
 */
using ZenriVel.DotNetShared;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
internal abstract class RALLEREXNetworkBase : IDisposable
{
    /// <summary>
    /// Wait in milliseconds before the next open: none, after any open attempt, and after giving up
    /// control of the port.
    /// </summary>
    private const uint WtomDoNotWait = 0;
    private const uint WtomFailedOpen = 1000;
    private const uint WtomRelinquishedControl = 60000;

    private readonly string networkName;
    private readonly int speed;
    private readonly string speedName;
    private bool controlCommPort;
    private DateTime lastOpenAttemptTime;
    private uint waitToOpenMilliseconds;
    /// <summary>
    /// Type of the last open failure, so a repeating failure is logged once until an open succeeds
    /// or the failure type changes.
    /// </summary>
    private Type? lastConnectionErrorType;

    internal abstract void HandleAllOff();

    protected abstract RALLEREXSerialBase SerialPort { get; }

    protected RALLEREXNetworkBase(Log commLog, byte networkNumber, ComPortId portId, RALLEREXNetworkSpeed speedCode)
    {
        CommLog = commLog;
        NetworkNumber = networkNumber;
        ControlLights = true;
        controlCommPort = true;
        lastOpenAttemptTime = DateTime.MinValue;
        waitToOpenMilliseconds = WtomDoNotWait;

        networkName = NetworkPreferences.Instance.GetRallerexNetName(networkNumber);
        Port = portId;
        speed = NetworkPreferences.GetBaudRate(speedCode);
        speedName = NetworkPreferences.ToSpeedDesc(speedCode);
        LogSource = networkNumber == 0 ? "RALLEREX-Reg" : "RALLEREX-" + networkName;
    }

    public virtual void Dispose()
    {
        SerialPort.Dispose();
    }

    public ComPortId Port { get; }
    public byte NetworkNumber { get; }
    public bool IsOpen
    {
        get 
        { 
            return SerialPort.IsOpen; 
        }
    }
    public string? InUseMessage { get; private set; }
    protected Log CommLog { get; }
    protected bool ControlLights { get; private set; }
    protected string LogSource { get; }

    internal void AttemptToEnsureCorrectPortState()
    {
        var shouldBeOpen = PortShouldBeOpen();
        var isOpen = IsOpen;
        if (shouldBeOpen && !isOpen)
        {
            AttemptToOpenPort();
        }
        else if (!shouldBeOpen & isOpen)
        {
            ClosePort();
        }
    }

    internal void ClosePort()
    {
        try
        {
            SerialPort.Disconnect();
        }
        catch (Exception e)
        {
            CommLog.Add(LogSource, "Port closure failed: " + e.Message, Microsoft.Extensions.Logging.LogLevel.Warning);
        }
        // Closing also stamps the attempt time, so a closed port is not reopened until the current
        // wait has passed.
        lastOpenAttemptTime = DateTime.UtcNow;
    }

    internal void HandleCommPortControl(bool enableControl, string? inUseMessage)
    {
        controlCommPort = enableControl;
        lastOpenAttemptTime = DateTime.UtcNow;
        InUseMessage = inUseMessage;
        // Giving up control sets a 60 s wait, and PortShouldBeOpen then returns false for an open
        // port, so the next check closes it; taking control back sets no wait, so the next check
        // of a closed port opens it.
        waitToOpenMilliseconds = controlCommPort ? WtomDoNotWait : WtomRelinquishedControl;
        if (!controlCommPort)
        {
            var msg = "Temporarily giving up control of comm port " + Port.UnqualifiedName;
            CommLog.Add(LogSource, msg);
        }
    }

    internal void HandlePhysicalLightsControl(bool newControlLights)
    {
        // An unchanged value does nothing; regaining control sends all off once.
        if (newControlLights == ControlLights)
        {
            return;
        }
        ControlLights = newControlLights;
        if (ControlLights)
        {
            HandleAllOff();
        }
    }

    private void AttemptToOpenPort()
    {
        if (SerialPort.IsOpen)
        {
            return;
        }

        lastOpenAttemptTime = DateTime.UtcNow;
        // Set before connecting, so even after a successful open, a later close waits this long
        // before reopening; while control is given up the wait stays 60 s.
        waitToOpenMilliseconds = controlCommPort ? WtomFailedOpen : WtomRelinquishedControl;

        try
        {
            SerialPort.Connect(Port, speed);
            lastConnectionErrorType = null;
        }
        catch (Exception exc)
        {
            var currentErrorType = exc.GetType();
            if (currentErrorType != lastConnectionErrorType)
            {
                lastConnectionErrorType = currentErrorType;
                var message = "Error opening comm port: " + Port.UnqualifiedName;
                CommLog.Add(LogSource, message, Microsoft.Extensions.Logging.LogLevel.Error, exc);
            }
            ClosePort();
            return;
        }

        // Getting here with control given up means the 60 s wait ran out and the open worked, so
        // control is taken back.
        if (!controlCommPort)
        {
            controlCommPort = true;
            InUseMessage = null;
            var msg = "Retook control of comm port " + Port.UnqualifiedName;
            CommLog.Add(LogSource, msg);
        }

        var buf = Port.UnqualifiedName + " opened as " + networkName + " with speed " + speedName;
        CommLog.Add(LogSource, buf);
    }

    private bool PortShouldBeOpen()
    {
        if (SerialPort.IsOpen)
        {
            return controlCommPort;
        }
        // Example: after an open attempt at time T with a 1000 ms wait, a closed port should be
        // opened again only once more than 1000 ms have passed since T.
        return (DateTime.UtcNow - lastOpenAttemptTime).TotalMilliseconds > waitToOpenMilliseconds;
    }
}
