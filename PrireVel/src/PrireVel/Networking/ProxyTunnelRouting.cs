/*
 * Sets up the datagram carriers (UDP, KCP, QUIC) of a relay tunnel when its traffic must pass a
 * proxy or an HTTPS gateway. PrepareAsync picks for each carrier an HTTPS gateway bridge, an
 * adaptive UDP bridge, a SOCKS5 UDP bridge or the direct route, and writes each bridge's local
 * endpoint into the ConnectionInfo so later sockets connect there instead of to the server.
 * TryUseHttpsDatagramAsync later moves KCP or QUIC onto the gateway after a native failure, and
 * ConnectUdp and BindUdpConsumer attach consumer sockets to the UDP bridge.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using PrireVel.Diagnostics;
using PrireVel.Models;
using PrireVel.Services;

namespace PrireVel.Networking;

internal static class ProxyTunnelRouting
{
    /// <summary>
    /// Entries are keyed by reference and vanish with their ConnectionInfo, so all calls on one
    /// instance share bridges and ports.
    /// </summary>
    private static readonly ConditionalWeakTable<ConnectionInfo, DatagramRoutes> routes = new();

    private sealed class DatagramRoutes
    {
        /// <summary>
        /// Server ports captured when the state is first made; PrepareAsync overwrites info.KcpPort
        /// and info.QuicPort with local bridge ports, so later calls read these. Example: KCP 4000
        /// bridged to local port 51000 keeps 4000 here while info.KcpPort becomes 51000.
        /// </summary>
        internal readonly int UdpPort, KcpPort, QuicPort;
        /// <summary>
        /// Bridges by carrier name ("udp", "kcp", "quic", plus "udp-native" for the SOCKS leg under
        /// the adaptive bridge); HttpKinds serves as a set of carriers already on the gateway.
        /// </summary>
        internal readonly ConcurrentDictionary<string, IDisposable> Bridges;
        internal readonly ConcurrentDictionary<string, byte> HttpKinds;
        /// <summary>
        /// Serializes TryUseHttpsDatagramAsync so concurrent failures of one carrier start only one
        /// gateway bridge.
        /// </summary>
        internal readonly SemaphoreSlim Changes;
        public DatagramRoutes(ConnectionInfo info) { UdpPort = info.Port; KcpPort = info.KcpPort; QuicPort = info.QuicPort; Bridges = new(); HttpKinds = new(); Changes = new(1, 1); }
    }

    internal static async Task PrepareAsync(ClientRelayPort tunnel, CancellationToken token)
    {
        var info = tunnel.ConnectionInfo;
        if (tunnel.ProtocolType.Contains("clientrelay", StringComparison.OrdinalIgnoreCase)) return;
        var proxy = OutboundProxy.Select(info.Host, "tcp");
        var state = routes.GetValue(info, _ => new DatagramRoutes(info));
        var protocol = tunnel.ProtocolType.ToLowerInvariant();
        // The three named proxy protocols need the UDP carrier even though their names lack "udp".
        var carriesDatagrams = protocol.Contains("udp") || protocol is "proxysocks" or "proxyshadowsocks" or "rotatingproxysocks";
        try
        {
            if (carriesDatagrams)
                info.UdpProxyEndPoint = await PreparePortAsync(tunnel, state, "udp", state.UdpPort, proxy, token).ConfigureAwait(false);
            // KCP is mandatory under V4, so its failure reaches the catch below, and optional
            // under V6; a null result means the direct route, leaving host and port unchanged.
            if (tunnel.TcpModel is "V4" or "V6" && state.KcpPort > 0)
            {
                // Under V6 this is an extra carrier next to TCP/QUIC; if a direct UDP or
                // HTTPS datagram path is unavailable, ordinary relay traffic must remain up.
                var kcp = tunnel.TcpModel == "V4"
                    ? await PreparePortAsync(tunnel, state, "kcp", state.KcpPort, proxy, token).ConfigureAwait(false)
                    : await PrepareOptionalPortAsync(tunnel, state, "kcp", state.KcpPort, proxy, token).ConfigureAwait(false);
                if (kcp != null) { info.KcpHostOverride = kcp.Address.ToString(); info.KcpPort = kcp.Port; }
            }
            if (tunnel.TcpModel == "V6" && state.QuicPort > 0)
            {
                var quic = await PrepareOptionalPortAsync(tunnel, state, "quic", state.QuicPort, proxy, token).ConfigureAwait(false);
                if (quic != null) { info.QuicHostOverride = quic.Address.ToString(); info.QuicPort = quic.Port; }
            }
        }
        catch (Exception ex)
        {
            // Reached by cancellation, a failed UDP carrier or a failed V4 KCP carrier, since
            // optional carriers handle their own errors. Everything prepared is torn down; only
            // cancellation, pure "udp" tunnels and V4 tunnels rethrow, others continue over TCP.
            foreach (var bridge in state.Bridges.Values) bridge.Dispose();
            state.Bridges.Clear();
            // Do not leave the tunnel configured with an unavailable datagram carrier.
            info.DisableDatagramTransports = true;
            info.UdpProxyEndPoint = null;
            info.KcpHostOverride = null;
            info.QuicHostOverride = null;
            if (token.IsCancellationRequested || protocol == "udp" || tunnel.TcpModel == "V4") throw;
            ProxyDiagnostics.Write("UDP transport unavailable; this tunnel will use its configured TCP route.");
            AppLog.Warning("ProxyTunnelRouting", "UDP transport unavailable; this tunnel will use TCP only. " + ex.Message);
        }
    }

    private static async Task<IPEndPoint?> PrepareOptionalPortAsync(ClientRelayPort tunnel, DatagramRoutes state, string kind, int port, ProxyOptions? proxy, CancellationToken token)
    {
        // Cancellation still propagates. On other failures the carrier's bridge is removed and its
        // override and port cleared to null and 0 instead of failing the whole preparation.
        try { return await PreparePortAsync(tunnel, state, kind, port, proxy, token).ConfigureAwait(false); }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            if (state.Bridges.TryRemove(kind, out var bridge)) bridge.Dispose();
            if (kind == "kcp") { tunnel.ConnectionInfo.KcpHostOverride = null; tunnel.ConnectionInfo.KcpPort = 0; }
            else { tunnel.ConnectionInfo.QuicHostOverride = null; tunnel.ConnectionInfo.QuicPort = 0; }
            ProxyDiagnostics.Write("Optional " + kind.ToUpperInvariant() + " transport is unavailable; other working tunnel transports remain active.");
            return null;
        }
    }

    private static async Task<IPEndPoint?> PreparePortAsync(ClientRelayPort tunnel, DatagramRoutes state, string kind, int port, ProxyOptions? proxy, CancellationToken token)
    {
        // Three stages: the HTTPS gateway when forced, or in Auto mode when an HTTP(S) proxy rules
        // out SOCKS UDP; an adaptive bridge for UDP in Auto mode; otherwise a SOCKS5 UDP bridge
        // with a gateway fallback in Auto mode, or null for the direct route when no proxy is set.
        var mode = HttpTransportRouting.ModeFor(tunnel.ConnectionInfo.Host, GatewayHost(tunnel), tunnel.HttpTransport);
        if (mode == HttpTransportMode.Https || (mode == HttpTransportMode.Auto && proxy?.Scheme is "http" or "https"))
        {
            var route = await HttpTransportRouting.GetAsync(tunnel.ConnectionInfo.Host, token, true, gatewayHost: GatewayHost(tunnel), endpoint: tunnel.HttpTransport, nativeConnect: WifiSplitRouting.NativeConnector(tunnel), localAddress: WifiSplitRouting.NativeAddress(tunnel)).ConfigureAwait(false);
            if (route?.Capabilities.Udp == true)
            {
                try { return await StartHttpBridgeAsync(state, kind, port, route, token).ConfigureAwait(false); }
                catch (Exception) when (!token.IsCancellationRequested && mode == HttpTransportMode.Auto && (proxy == null || proxy.SupportsUdp))
                {
                    // If the advertised gateway cannot open this backend, keep the native route.
                    ProxyDiagnostics.Write("Advertised HTTPS datagram transport could not open this backend; trying the native route.");
                }
            }
            else if (mode == HttpTransportMode.Https || proxy is { SupportsUdp: false })
            {
                // Neither forced HTTPS mode nor an HTTP(S) proxy leaves another datagram route
                // when the gateway lacks UDP.
                throw new NotSupportedException("The HTTPS gateway does not advertise UDP support. Native UDP requires direct routing or SOCKS5 UDP ASSOCIATE.");
            }
        }
        if (kind == "udp" && mode == HttpTransportMode.Auto)
        {
            // The first factory builds the native path, via SOCKS5 when a proxy is set or directly
            // otherwise; the second opens a gateway UDP stream, or yields null when the gateway
            // lacks UDP. Each native rebuild disposes the previous SOCKS bridge under "udp-native"
            // before storing the new one.
            var bridge = await AdaptiveUdpBridge.StartAsync(async ct =>
            {
                System.Net.Sockets.UdpClient udp;
                if (proxy != null)
                {
                    var socks = await Socks5UdpBridge.StartAsync(proxy, tunnel.ConnectionInfo.Host, port, token, OutboundProxy.Configuration.SourceFor(tunnel.ConnectionInfo.Host, "tcp"), WifiSplitRouting.NativeConnector(tunnel)).ConfigureAwait(false);
                    if (state.Bridges.TryRemove("udp-native", out var oldSocks)) oldSocks.Dispose();
                    state.Bridges["udp-native"] = socks;
                    try
                    {
                        // The wrapper disposes the SOCKS bridge together with the client; if
                        // creating or connecting it throws, the bridge is disposed here instead.
                        udp = new OwnedSocksUdpClient(socks);
                        try { udp.Connect(socks.LocalEndPoint); } catch { udp.Dispose(); throw; }
                    }
                    catch { socks.Dispose(); throw; }
                }
                else
                {
                    udp = MySocket.GetUdpClient(tunnel.UserDomainGuidId, tunnel.ConnectionInfo.AddressFamily);
                    try { udp.Connect(tunnel.ConnectionInfo.Host, port); } catch { udp.Dispose(); throw; }
                }
                return udp;
            }, async ct =>
            {
                var route = await HttpTransportRouting.GetAsync(tunnel.ConnectionInfo.Host, ct, true, gatewayHost: GatewayHost(tunnel), endpoint: tunnel.HttpTransport, nativeConnect: WifiSplitRouting.NativeConnector(tunnel), localAddress: WifiSplitRouting.NativeAddress(tunnel)).ConfigureAwait(false);
                return route?.Capabilities.Udp == true ? await route.OpenAsync("udp", port, ct).ConfigureAwait(false) : null;
            }, token).ConfigureAwait(false);
            state.Bridges[kind] = bridge;
            return bridge.LocalEndPoint;
        }
        // Reached for KCP and QUIC, and for UDP outside Auto mode; without a proxy, null keeps the
        // direct server endpoint.
        if (proxy == null) return null;
        try
        {
            var bridge = await Socks5UdpBridge.StartAsync(proxy, tunnel.ConnectionInfo.Host, port, token, OutboundProxy.Configuration.SourceFor(tunnel.ConnectionInfo.Host, "tcp"), WifiSplitRouting.NativeConnector(tunnel)).ConfigureAwait(false);
            state.Bridges[kind] = bridge;
            return bridge.LocalEndPoint;
        }
        catch (Exception) when (!token.IsCancellationRequested && mode == HttpTransportMode.Auto)
        {
            // HTTPS datagrams replace only this carrier's route.
            var route = await HttpTransportRouting.GetAsync(tunnel.ConnectionInfo.Host, token, true, gatewayHost: GatewayHost(tunnel), endpoint: tunnel.HttpTransport, nativeConnect: WifiSplitRouting.NativeConnector(tunnel), localAddress: WifiSplitRouting.NativeAddress(tunnel)).ConfigureAwait(false);
            if (route?.Capabilities.Udp != true) throw;
            return await StartHttpBridgeAsync(state, kind, port, route, token).ConfigureAwait(false);
        }
    }

    private static async Task<IPEndPoint?> StartHttpBridgeAsync(DatagramRoutes state, string kind, int port, HttpTransportRouting.Route route, CancellationToken token)
    {
        // The new bridge starts before the old one of the same carrier is removed, so a failed
        // start leaves the previous bridge in place; HttpKinds then records the carrier as
        // gateway-routed.
        var bridge = await HttpUdpBridge.StartAsync(route, port, token).ConfigureAwait(false);
        if (state.Bridges.TryRemove(kind, out var old)) old.Dispose();
        state.Bridges[kind] = bridge;
        state.HttpKinds.TryAdd(kind, 0);
        return bridge.LocalEndPoint;
    }

    internal static async Task<bool> TryUseHttpsDatagramAsync(ClientRelayPort tunnel, string kind, CancellationToken token)
    {
        if (HttpTransportRouting.ModeFor(tunnel.ConnectionInfo.Host, GatewayHost(tunnel), tunnel.HttpTransport) == HttpTransportMode.Raw ||
            kind is not ("kcp" or "quic"))
            return false;
        var info = tunnel.ConnectionInfo;
        var state = routes.GetValue(info, _ => new DatagramRoutes(info));
        await state.Changes.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A carrier already on the gateway reports success without a second bridge; the port
            // comes from the saved state because info may already hold a local bridge port.
            if (state.HttpKinds.ContainsKey(kind)) return true;
            var port = kind == "kcp" ? state.KcpPort : state.QuicPort;
            if (port <= 0) return false;
            var route = await HttpTransportRouting.GetAsync(info.Host, token, true, gatewayHost: GatewayHost(tunnel), endpoint: tunnel.HttpTransport, nativeConnect: WifiSplitRouting.NativeConnector(tunnel), localAddress: WifiSplitRouting.NativeAddress(tunnel)).ConfigureAwait(false);
            if (route?.Capabilities.Udp != true) return false;
            var local = await StartHttpBridgeAsync(state, kind, port, route, token).ConfigureAwait(false);
            if (kind == "kcp") { info.KcpHostOverride = local!.Address.ToString(); info.KcpPort = local.Port; }
            else { info.QuicHostOverride = local!.Address.ToString(); info.QuicPort = local.Port; }
            ProxyDiagnostics.Write("Native " + kind.ToUpperInvariant() + " handshake failed; its datagrams will use the HTTPS gateway.");
            return true;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Cancellation is not caught and still propagates; the semaphore is released either
            // way.
            ProxyDiagnostics.Write("HTTPS datagram fallback is unavailable; retaining the previous configured route.");
            return false;
        }
        finally { state.Changes.Release(); }
    }

    /// <summary>
    /// With a bridge endpoint set, a plain IPv4 client is used in place of the MySocket one, and
    /// ConnectUdp points it at the bridge.
    /// </summary>
    internal static System.Net.Sockets.UdpClient CreateUdpClient(ClientRelayPort tunnel) => tunnel.ConnectionInfo.UdpProxyEndPoint == null
        ? MySocket.GetUdpClient(tunnel.UserDomainGuidId, tunnel.ConnectionInfo.AddressFamily)
        : new System.Net.Sockets.UdpClient(AddressFamily.InterNetwork);

    internal static string GatewayHost(ClientRelayPort tunnel) =>
        string.IsNullOrWhiteSpace(tunnel.ServerDomain) ? tunnel.ConnectionInfo.Host : tunnel.ServerDomain;

    internal static void ConnectUdp(System.Net.Sockets.UdpClient socket, ConnectionInfo info)
    {
        if (info.UdpProxyEndPoint != null)
        {
            socket.Connect(info.UdpProxyEndPoint);
            BindUdpConsumer(info, socket);
            return;
        }
        // With a proxy configured but no bridge, a direct send would bypass the proxy, so the
        // connect is refused.
        if (OutboundProxy.Select(info.Host, "tcp") != null)
            throw new NotSupportedException("No proxied UDP transport is available for this tunnel.");
        socket.Connect(info.Host, info.Port);
    }

    internal static void BindUdpConsumer(ConnectionInfo info, System.Net.Sockets.UdpClient socket)
    {
        if (!routes.TryGetValue(info, out var state) || !state.Bridges.TryGetValue("udp", out var bridge) ||
            socket.Client.LocalEndPoint is not IPEndPoint local) return;
        var address = local.Address;
        if (address.Equals(IPAddress.Any)) address = IPAddress.Loopback;
        if (address.Equals(IPAddress.IPv6Any)) address = IPAddress.IPv6Loopback;
        var consumer = new IPEndPoint(address, local.Port);
        if (bridge is HttpUdpBridge http) http.BindConsumer(consumer);
        else if (bridge is AdaptiveUdpBridge adaptive) adaptive.BindConsumer(consumer);
    }

    internal static void ResetQuicConsumer(ConnectionInfo info)
    {
        // Only a gateway-backed QUIC bridge is reset; other QUIC routes ignore the call.
        if (routes.TryGetValue(info, out var state) && state.Bridges.TryGetValue("quic", out var bridge) &&
            bridge is HttpUdpBridge http) http.ResetConsumer();
    }

    private sealed class OwnedSocksUdpClient : System.Net.Sockets.UdpClient
    {
        private readonly Socks5UdpBridge owner;
        public OwnedSocksUdpClient(Socks5UdpBridge owner) : base(AddressFamily.InterNetwork) => this.owner = owner;
        /// <summary>
        /// The base client is disposed first and the SOCKS bridge afterwards even if that throws;
        /// finalizer-path disposal leaves the bridge alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try { base.Dispose(disposing); }
            finally { if (disposing) owner.Dispose(); }
        }
    }
}
