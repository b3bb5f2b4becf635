/*
 * Accepts TCP client connections on a background thread and keeps a list of their request
 * handlers. The constructor binds, starts listening and starts the thread. Each loop step closes
 * the handlers found inactive on the previous step, accepts at most one pending connection, and
 * marks inactive handlers for closing. When cancellation ends the loop, Stop closes the socket and
 * every handler and raises ConnectionEnded. Both client lists are touched only from the loop
 * thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZenriVel.DotNetShared;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Comm;

[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
public class Listener
{
    private const string LogSource = "Listener";

    private readonly ILogger logger = Global.LogFactory.CreateLogger<Listener>();
    private readonly Socket listener;
    private readonly CancellationToken cancellationToken;
    private readonly IOutputs outputs;
    private readonly List<RequestHandler> connectedClients = [];
    /// <summary>
    /// Handlers found inactive are moved here and closed at the start of the next step;
    /// CloseRequestHandler removes from connectedClients, which must not happen while that list is
    /// being enumerated.
    /// </summary>
    private readonly List<RequestHandler> disconnectedClients = [];
    private Thread? rxThread;

    public bool Active { get; private set; }
    public event EventHandler? ConnectionEnded;

    /// <summary>
    /// Milliseconds the loop sleeps between steps.
    /// </summary>
    public int ReadLoopInterval { get; set; } = 50;

    public Listener(IOutputs outputs, int backlog, CancellationToken cancellationToken)
    {
        this.outputs = outputs;
        this.cancellationToken = cancellationToken;

        listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        var endPoint = new IPEndPoint(CommClient.CommListenerIpAddress, NetworkPreferences.Instance.CommListenerPort);

        listener.Bind(endPoint);
        listener.Listen(backlog);
        this.outputs.CommLog.Add(LogSource, $"Listening on {endPoint}");

        // Listen has already been called, so connections can queue in the backlog before the
        // thread's first step.
        StartThread();
    }

    private void StartThread()
    {
        // A second call does not start a second thread.
        if (rxThread != null)
        {
            return;
        }
        rxThread = new Thread(ListenerLoop)
        {
            IsBackground = true
        };
        rxThread.Start();
    }

    private void ListenerLoop(object? state)
    {
        Active = true;

        while (Active && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                RunLoopStep();
            }
            catch (Exception exc)
            {
                // An error in one step is logged and the loop goes on.
                logger.LogWarning(exc, "CommListener.ListenerLoop error");
            }
            Thread.Sleep(ReadLoopInterval);
        }

        // Active is set false only by Stop, so here it is still true and Stop runs once after
        // cancellation ends the loop.
        if (Active)
        {
            Stop();
        }
    }

    private void RunLoopStep()
    {
        if (disconnectedClients.Count > 0)
        {
            var closeList = disconnectedClients.ToArray();
            disconnectedClients.Clear();
            foreach (var closeHandler in closeList)
            {
                CloseRequestHandler(closeHandler);
            }
        }

        // Poll waits up to 100 microseconds; a readable listening socket means a connection is
        // pending.
        if (listener.Poll(100, SelectMode.SelectRead))
        {
            logger.LogDebug("Accepting connection");
            var newClient = new RequestHandler(listener.Accept(), outputs, cancellationToken);
            connectedClients.Add(newClient);
            outputs.CommLog.Add(LogSource, "Connection accepted (" + newClient.ClientId + ")");
        }

        // Inactive handlers are only recorded here and are closed about ReadLoopInterval later, on
        // the next step.
        foreach (var client in connectedClients)
        {
            if (!client.Active)
            {
                logger.LogDebug("RunLoopStep: socket not connected for " + client.ClientId);
                disconnectedClients.Add(client);
            }
        }
    }

    private void Stop()
    {
        logger.LogInformation("CommListener.Stop: start");
        try
        {
            listener.Close();
        }
        catch (Exception exc)
        {
            logger.LogWarning(exc, "CommListener.Stop main");
        }
        // Iterates a copy because CloseRequestHandler removes each handler from connectedClients.
        foreach (var client in connectedClients.ToArray())
        {
            try
            {
                CloseRequestHandler(client);
            }
            catch (Exception exc)
            {
                logger.LogWarning(exc, "CommListener.Stop reader");
            }
        }
        logger.LogDebug("CommListener.Stop: connectedClients=" + connectedClients.Count);
        logger.LogDebug("CommListener.Stop: about to fire ConnectionEnded event");
        OnConnectionEnded(EventArgs.Empty);
        logger.LogDebug("CommListener.Stop: ConnectionEnded event returned");
        Active = false;
        logger.LogInformation("CommListener.Stop: end Active=" + Active);
    }

    private void CloseRequestHandler(RequestHandler reader)
    {
        try
        {
            outputs.CommLog.Add(LogSource, $"Socket {reader.ClientId}, exiting");
            connectedClients.Remove(reader);

            // A handler that asked for lights off on disconnect turns all outputs off when it is
            // closed.
            if (reader.LightsOffOnDisconnect)
            {
                outputs.LightsOff();
            }
            reader.Active = false;
        }
        catch (Exception exc)
        {
            logger.LogWarning(exc, "Listener.CloseRequestHandler");
        }
    }

    private void OnConnectionEnded(EventArgs e)
    {
        // Raised with a null sender.
        ConnectionEnded?.Invoke(null, e);
    }
}
