using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Localtonet.HttpTransport;
using Localtonet.TunnelPools;
using Localtonet.TunnelPools.Transport;
using PrireVel.Interfaces;
using PrireVel.Models;
using PrireVel.Tunnels;
using PrireVel.Tunnels.Helpers;

namespace PrireVel.Services.TunnelPools;

/// <summary>
/// Serves a pool backend's tunnel protocol on the flows its relay link hands in: Shadowsocks (its
/// UDP datagrams too), the HTTP proxy, VLESS REALITY (a server on a loopback port that the flows
/// are piped to), or a plain TCP or UDP target. Every flow's outbound connections leave through
/// the backend's own network and access rules.
/// </summary>
public sealed class PoolBackendAdapter : IAsyncDisposable
{
    private const int Tcp = 1, Udp = 2, ProxyHttp = 3, ProxySocks = 4, ProxyVlessReality = 5;

    /// <summary>Protocol codes this agent can serve as a backend.</summary>
    public static int[] SupportedProtocols { get; } = [Tcp, Udp, ProxyHttp, ProxySocks, ProxyVlessReality];

    private readonly StartPoolBackend start;
    private readonly ClientRelayPort tunnel;
    private readonly PoolNetworkScope scope;
    private readonly PoolProxyEgress egress;
    private readonly CancellationTokenSource stopping;
    private ShadowSocksHelper? shadowsocks;
    private HttpProxyHelper? httpProxy;
    private int realityPort;

    private PoolBackendAdapter(StartPoolBackend start, ClientRelayPort tunnel, CancellationToken token)
    {
        this.start = start;
        this.tunnel = tunnel;
        scope = new PoolNetworkScope(Guid.NewGuid(), tunnel);
        egress = new PoolProxyEgress(new ScopedEgress(scope));
        stopping = CancellationTokenSource.CreateLinkedTokenSource(token);
    }

    public static Task<PoolBackendAdapter> CreateAsync(StartPoolBackend start, CancellationToken token)
    {
        if (!SupportedProtocols.Contains(start.ProtocolType))
            throw new TunnelBackendException("pool-invalid-command", $"Protocol {start.ProtocolType} cannot be served by this agent.");
        ClientRelayPort tunnel;
        try
        {
            tunnel = JsonSerializer.Deserialize<ClientRelayPort>(start.Configuration, PoolRuntimeProtocol.Json)
                ?? throw new TunnelBackendException("pool-invalid-command", "Missing tunnel configuration.");
        }
        catch (JsonException)
        {
            throw new TunnelBackendException("pool-invalid-command", "Invalid tunnel configuration.");
        }
        tunnel.IsPoolBackend = true;
        var adapter = new PoolBackendAdapter(start, tunnel, token);
        var lifetime = adapter.stopping.Token;
        switch (start.ProtocolType)
        {
            case ProxySocks:
                adapter.shadowsocks = new ShadowSocksHelper(tunnel, 0, lifetime, false, adapter.egress, isolatedTransport: true);
                break;
            case ProxyHttp:
                adapter.httpProxy = new HttpProxyHelper(tunnel, lifetime, false, adapter.egress);
                break;
            case ProxyVlessReality:
                try { adapter.realityPort = TunnelRunner.StartReality(tunnel, false, lifetime, adapter.egress); }
                catch (InvalidOperationException ex) { throw new TunnelBackendException("pool-invalid-command", ex.Message); }
                break;
        }
        return Task.FromResult(adapter);
    }

    /// <summary>The relay's port as the HTTPS transport gateway opens it, should the native route fail.</summary>
    public int HttpPort => start.RelayPort;

    /// <summary>The gateway hint of the backend's tunnel, for a relay link that has to use it.</summary>
    public HttpTransportEndpoint? TransportNetworkPolicy => tunnel.HttpTransport;

    private string LocalHost => start.Backend.LocalHost ?? tunnel.LocalIp ?? "127.0.0.1";
    private int LocalPort => start.Backend.LocalPort ?? tunnel.Port;

    public async Task HandleAsync(PoolFlow flow, CancellationToken token)
    {
        using (scope.Enter())
        await using (egress.BeginFlow(token))
        {
            if (flow.Kind == "udp")
            {
                await HandleDatagramsAsync(flow, token).ConfigureAwait(false);
                return;
            }
            if (shadowsocks != null) await shadowsocks.StartAsync(flow.ClientIp, flow.Stream, token).ConfigureAwait(false);
            else if (httpProxy != null) await httpProxy.HandleTCPRequestAsync(flow.ClientIp, flow.Stream, token).ConfigureAwait(false);
            else if (realityPort > 0) await PipeAsync(flow.Stream, await ConnectLocalAsync(IPAddress.Loopback.ToString(), realityPort, token).ConfigureAwait(false), token).ConfigureAwait(false);
            else if (start.ProtocolType == Tcp) await PipeAsync(flow.Stream, await egress.ConnectAsync(LocalHost, LocalPort, token).ConfigureAwait(false), token).ConfigureAwait(false);
        }
    }

    private async Task HandleDatagramsAsync(PoolFlow flow, CancellationToken token)
    {
        var client = new IPEndPoint(IPAddress.TryParse(flow.ClientIp, out var ip) ? ip : IPAddress.Any, 0);
        var flowId = Guid.NewGuid().ToString("N");
        IProxyUdpSession? local = null;
        try
        {
            while (await flow.ReceiveAsync(token).ConfigureAwait(false) is { } datagram)
            {
                if (shadowsocks != null)
                    await shadowsocks.HandlePoolDatagramAsync(datagram, client, flowId, flow.SendAsync, token).ConfigureAwait(false);
                else if (start.ProtocolType == Udp)
                {
                    if (local == null)
                    {
                        local = await egress.OpenUdpAsync(LocalHost, LocalPort, token).ConfigureAwait(false);
                        _ = ReturnDatagramsAsync(local, flow, token);
                    }
                    await local.SendAsync(datagram, token).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            if (shadowsocks != null) await shadowsocks.StopPoolFlowAsync(flowId).ConfigureAwait(false);
            if (local != null) await local.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task ReturnDatagramsAsync(IProxyUdpSession local, PoolFlow flow, CancellationToken token)
    {
        try
        {
            while (true)
                await flow.SendAsync((await local.ReceiveAsync(token).ConfigureAwait(false)).Payload, token).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    private static async Task<Stream> ConnectLocalAsync(string host, int port, CancellationToken token)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, token).ConfigureAwait(false);
            return client.GetStream();
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Copies both ways until the first side ends; then the target is disposed.</summary>
    internal static async Task PipeAsync(Stream client, Stream target, CancellationToken token)
    {
        await using (target)
        {
            using var either = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                await Task.WhenAny(client.CopyToAsync(target, either.Token), target.CopyToAsync(client, either.Token)).ConfigureAwait(false);
            }
            finally
            {
                either.Cancel();
            }
        }
    }

    /// <summary>A plain target must accept a TCP connection before the link opens; the protocol servers are always ready.</summary>
    public async Task<bool> ReadyAsync(CancellationToken token)
    {
        if (start.ProtocolType != Tcp) return true;
        try
        {
            await (await egress.ConnectAsync(LocalHost, LocalPort, token).ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>A native connection to the relay through the backend's network.</summary>
    public Task<Stream> ConnectRelayAsync(string host, int port, CancellationToken token) => ScopedEgress.DialAsync(scope, host, port, token);

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        if (shadowsocks != null) await shadowsocks.DisposeAsync().ConfigureAwait(false);
        egress.Dispose();
        scope.Dispose();
        stopping.Dispose();
    }

    /// <summary>Outbound legs through the backend's network scope, within its access rules.</summary>
    private sealed class ScopedEgress(PoolNetworkScope scope) : IProxyEgress
    {
        private async Task CheckAsync(string host)
        {
            if (!await scope.AllowsAsync(host).ConfigureAwait(false))
                throw new UnauthorizedAccessException($"The pool's access rules do not allow {host}.");
        }

        public async Task<Stream> ConnectAsync(string host, int port, CancellationToken cancellationToken)
        {
            await CheckAsync(host).ConfigureAwait(false);
            return await DialAsync(scope, host, port, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>A TCP connection through the scope's network.</summary>
        internal static async Task<Stream> DialAsync(PoolNetworkScope scope, string host, int port, CancellationToken cancellationToken)
        {
            var socket = scope.CreateSocket(SocketType.Stream, ProtocolType.Tcp, null);
            try
            {
                await socket.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        public async Task<IProxyUdpSession> OpenUdpAsync(string host, int port, CancellationToken cancellationToken)
        {
            await CheckAsync(host).ConfigureAwait(false);
            var address = IPAddress.TryParse(host, out var literal) ? literal
                : (await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false)).First();
            var socket = scope.CreateSocket(SocketType.Dgram, ProtocolType.Udp, address.AddressFamily);
            try
            {
                if (!socket.IsBound) socket.Bind(new IPEndPoint(address.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0));
                await socket.ConnectAsync(address, port, cancellationToken).ConfigureAwait(false);
                return new UdpSession(socket);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>One datagram, and the answers that come within the flow's life, without a flow: a session of its own.</summary>
        public async Task SendUdpAsync(string host, int port, ReadOnlyMemory<byte> payload, IPEndPoint client,
            Func<ProxyDatagram, IPEndPoint, CancellationToken, ValueTask> reply, CancellationToken cancellationToken)
        {
            await using var session = await OpenUdpAsync(host, port, cancellationToken).ConfigureAwait(false);
            await session.SendAsync(payload, cancellationToken).ConfigureAwait(false);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(TimeSpan.FromSeconds(5));
            try { await reply(await session.ReceiveAsync(wait.Token).ConfigureAwait(false), client, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        }
    }

    private sealed class UdpSession(Socket socket) : IProxyUdpSession
    {
        private readonly byte[] buffer = new byte[65535];

        public async ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken token) =>
            await socket.SendAsync(payload, token).ConfigureAwait(false);

        public async ValueTask<ProxyDatagram> ReceiveAsync(CancellationToken token)
        {
            var received = await socket.ReceiveFromAsync(buffer, socket.RemoteEndPoint!, token).ConfigureAwait(false);
            return new ProxyDatagram((IPEndPoint)received.RemoteEndPoint, buffer.AsSpan(0, received.ReceivedBytes).ToArray());
        }

        public ValueTask DisposeAsync()
        {
            socket.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
