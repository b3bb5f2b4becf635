using System.Net;
using System.Net.NetworkInformation;

namespace ZenriVel.DotNetShared;

public static class NetworkUtils
{
    /// <summary>
    /// True when the host answers an ICMP echo within the timeout; false on no answer or any error.
    /// </summary>
    public static async Task<bool> PingHostAsync(IPAddress address, int timeoutMilliseconds)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(address, timeoutMilliseconds).ConfigureAwait(false);
            return reply.Status == IPStatus.Success;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
