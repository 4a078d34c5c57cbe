using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using PrireVel.Diagnostics;
using PrireVel.Models;
using PrireVel.Networking;

namespace PrireVel.Connections;

/// <summary>
/// What the acceptors share: the hello line that names the tunnel, the relay's TCP connection
/// opened through the outbound proxy, and reconnecting after a failed link.
/// </summary>
internal static class RelayLink
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    /// <summary>The first line of every relay link: the tunnel and the signed-in token.</summary>
    internal static byte[] Hello(ClientRelayPort tunnel) => Encoding.UTF8.GetBytes(
        JsonConvert.SerializeObject(new { TunnelId = tunnel.UserDomainGuidId, Token = LocaltonetClient.AuthToken }) + "\n");

    /// <summary>Connects to the relay's TCP port and sends the hello line; the connect time is the tunnel's ping.</summary>
    internal static async Task<NetworkStream> ConnectAsync(ClientRelayPort tunnel, CancellationToken token)
    {
        var info = tunnel.ConnectionInfo;
        var socket = MySocket.GetSocket(tunnel.UserDomainGuidId, info.AddressFamily);
        try
        {
            var started = Stopwatch.GetTimestamp();
            await OutboundProxy.ConnectSocketAsync(socket, info.Host, info.Port, token,
                gatewayHost: ProxyTunnelRouting.GatewayHost(tunnel), endpoint: tunnel.HttpTransport).ConfigureAwait(false);
            tunnel.Ping = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            var stream = new NetworkStream(socket, ownsSocket: true);
            await stream.WriteAsync(Hello(tunnel), token).ConfigureAwait(false);
            return stream;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The relay closed a link before sending anything: in auto mode the next link tries the
    /// HTTPS gateway first.
    /// </summary>
    internal static void NotReady(ClientRelayPort tunnel, NetworkStream link) =>
        HttpTransportRouting.MarkReadinessFailure(tunnel.ConnectionInfo.Host, link.Socket, ProxyTunnelRouting.GatewayHost(tunnel), tunnel.HttpTransport);

    /// <summary>Reads one line a byte at a time, so that nothing after it is taken; null at the end of the stream.</summary>
    internal static async Task<string?> ReadLineAsync(Stream stream, CancellationToken token)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one, token).ConfigureAwait(false) == 1)
        {
            if (one[0] == '\n') return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
            line.Add(one[0]);
        }
        return null;
    }

    /// <summary>
    /// Runs one link after another until the token is cancelled. A link that fails is logged and
    /// the next one waits a little; one that ends normally is followed at once.
    /// </summary>
    internal static async Task KeepAsync(ClientRelayPort tunnel, string transport, Func<CancellationToken, Task> link, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await link(token).ConfigureAwait(false);
                continue;
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                AppLog.Warning(transport, $"Relay link of tunnel {tunnel.UserDomainGuidId} failed: {ex.Message}");
            }
            catch (Exception)
            {
                return;
            }
            try { await Task.Delay(RetryDelay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
