using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Localtonet.TunnelPools;
using Localtonet.TunnelPools.Transport;
using PrireVel.Connections;
using PrireVel.Diagnostics;
using PrireVel.Models;
using PrireVel.Networking;

namespace PrireVel.Services.TunnelPools;

/// <summary>
/// Passes a ClientRelay tunnel's connections and datagrams into a pool when this agent is its
/// ingress: each client becomes a flow on a link to the pool's relay, which hands it to a backend.
/// </summary>
public static class PoolAgentIngress
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3), DatagramIdle = TimeSpan.FromMinutes(2);
    private static readonly ConcurrentDictionary<Guid, Ingress> routes = new();

    /// <summary>Installs or replaces the tunnel's route and keeps its relay link up until the session ends.</summary>
    public static Task ApplyAsync(PoolIngressRoute route, CancellationToken sessionLifetime)
    {
        var ingress = new Ingress(route, sessionLifetime);
        if (routes.TryGetValue(route.Definition.TunnelId, out var previous)) previous.Dispose();
        routes[route.Definition.TunnelId] = ingress;
        sessionLifetime.Register(() => routes.TryRemove(new KeyValuePair<Guid, Ingress>(route.Definition.TunnelId, ingress)));
        return Task.CompletedTask;
    }

    /// <summary>False, with nothing read, when the tunnel has no ingress route.</summary>
    public static async Task<bool> TryTcpAsync(ClientRelayPort port, Stream stream, IPEndPoint remote, CancellationToken token)
    {
        if (!routes.TryGetValue(port.UserDomainGuidId, out var ingress)) return false;
        await PoolBackendAdapter.PipeAsync(stream, await ingress.OpenAsync("tcp", remote, token).ConfigureAwait(false), token).ConfigureAwait(false);
        return true;
    }

    /// <summary>False when the tunnel has no ingress route; otherwise takes the datagram.</summary>
    public static bool TryUdp(ClientRelayPort port, IPEndPoint client, byte[] packet,
        Func<ReadOnlyMemory<byte>, IPEndPoint, CancellationToken, ValueTask> sendToClient, CancellationToken token)
    {
        if (!routes.TryGetValue(port.UserDomainGuidId, out var ingress)) return false;
        _ = ingress.SendDatagramAsync(client, packet, sendToClient, token);
        return true;
    }

    private sealed class Ingress : IDisposable
    {
        private readonly PoolIngressRoute route;
        private readonly CancellationTokenSource stopping;
        private readonly ConcurrentDictionary<IPEndPoint, Task<Stream>> datagramFlows = new();
        private TaskCompletionSource<FrameMultiplexer> connected = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Ingress(PoolIngressRoute route, CancellationToken lifetime)
        {
            this.route = route;
            stopping = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            _ = KeepLinkAsync(stopping.Token);
        }

        private async Task KeepLinkAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var link = await PoolRelayLink.OpenAsync(route.RelayHost, route.RelayPort, route.CertificateSha256, route.Connect,
                        async t =>
                        {
                            var socket = MySocket.GetSocket(route.Definition.TunnelId);
                            await OutboundProxy.ConnectSocketAsync(socket, route.RelayHost, route.RelayPort, t).ConfigureAwait(false);
                            return new NetworkStream(socket, ownsSocket: true);
                        }, token).ConfigureAwait(false);
                    var mux = new FrameMultiplexer(link, (_, channel) => channel.Dispose());
                    connected.TrySetResult(mux);
                    try { await mux.RunAsync(token).ConfigureAwait(false); }
                    finally { connected = new(TaskCreationOptions.RunContinuationsAsynchronously); }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    AppLog.Warning("PoolAgentIngress", $"Ingress of tunnel {route.Definition.TunnelId}: {ex.Message}");
                }
                catch (Exception)
                {
                    return;
                }
                try { await Task.Delay(RetryDelay, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        internal async Task<Stream> OpenAsync(string kind, IPEndPoint client, CancellationToken token)
        {
            var mux = await connected.Task.WaitAsync(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
            return await mux.OpenAsync(JsonSerializer.Serialize(new { Kind = kind, ClientIp = client.Address.ToString() }), token).ConfigureAwait(false);
        }

        /// <summary>A client's datagrams share one flow, which returns the pool's answers until it idles.</summary>
        internal async Task SendDatagramAsync(IPEndPoint client, byte[] packet,
            Func<ReadOnlyMemory<byte>, IPEndPoint, CancellationToken, ValueTask> sendToClient, CancellationToken token)
        {
            try
            {
                var created = false;
                var opening = datagramFlows.GetOrAdd(client, _ =>
                {
                    created = true;
                    return OpenAsync("udp", client, stopping.Token);
                });
                var flow = await opening.ConfigureAwait(false);
                if (created) _ = ReturnDatagramsAsync(client, opening, flow, sendToClient);
                await flow.WriteAsync(packet, token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A datagram that cannot enter the pool is dropped, as UDP would.
                datagramFlows.TryRemove(client, out _);
            }
        }

        private async Task ReturnDatagramsAsync(IPEndPoint client, Task<Stream> opening, Stream flow,
            Func<ReadOnlyMemory<byte>, IPEndPoint, CancellationToken, ValueTask> sendToClient)
        {
            try
            {
                while (true)
                {
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                    idle.CancelAfter(DatagramIdle);
                    if (await FrameMultiplexer.ReceiveDatagramAsync(flow, idle.Token).ConfigureAwait(false) is not { } answer) break;
                    await sendToClient(answer, client, stopping.Token).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            finally
            {
                datagramFlows.TryRemove(new KeyValuePair<IPEndPoint, Task<Stream>>(client, opening));
                await flow.DisposeAsync().ConfigureAwait(false);
            }
        }

        public void Dispose() => stopping.Cancel();
    }
}
