/*
 * Holds the process-wide proxy configuration and turns it into connections for both HttpClient
 * handlers and raw sockets. Handlers turn off the built-in proxy and route each connection in a
 * ConnectCallback that picks a proxy per host and scheme, or else connects natively or directly.
 * ConnectSocketAsync is the socket path. It first tries an advertised HTTPS transport when
 * preferred, then a native bridge under a 5 second establishment deadline with an HTTPS gateway
 * fallback, and otherwise connects directly or through the selected proxy. Configuration is read
 * at connect time, so a Configure call affects only connections made after it.
 */
using System.Net.Sockets;
using System.Net;
using Localtonet.HttpTransport;

namespace PrireVel.Networking;

/// <summary>Shared outbound proxy configuration and SocketsHttpHandler integration.</summary>
public static class OutboundProxy
{
    /// <summary>
    /// Starts as direct and is replaced as a whole by Configure. Nothing here mutates it.
    /// </summary>
    public static ProxyConfiguration Configuration { get; private set; } = ProxyConfiguration.Direct;
    public static bool IsConfigured => Configuration.Mode != ProxyMode.Direct;

    public static ProxyOptions? Select(string host, string scheme = "tcp")
    {
        // An InvalidOperationException from route selection is logged and rethrown, so the
        // connection fails instead of going direct.
        try { return Configuration.Select(host, scheme); }
        catch (InvalidOperationException)
        {
            ProxyDiagnostics.Write("Route selection failed: no usable environment proxy for this request; no direct fallback.");
            throw;
        }
    }
    public static void Configure(ProxyConfiguration configuration,
                                 HttpTransportOptions? httpTransport = null)
    {
        // Without explicit transport options, they are read from the environment. Transport
        // routing is set up before the proxy configuration is replaced and reported.
        HttpTransportRouting.Configure(httpTransport ?? HttpTransportOptions.FromEnvironment());
        Configuration = configuration;
        ProxyDiagnostics.Configuration(configuration);
    }

    public static HttpClient CreateHttpClient() =>
        new(CreateHttpHandler());

    public static SocketsHttpHandler CreateHttpHandler() =>
        CreateHttpHandler(null, null);

    /// <summary>
    /// fixedProxy and fixedSource override per-request selection. With pinRoute, redirects are off
    /// and a null fixedProxy means a direct or native connection, not a fresh selection.
    /// localAddress binds every connection's socket to that address.
    /// </summary>
    internal static SocketsHttpHandler CreateHttpHandler(
        ProxyOptions? fixedProxy, string? fixedSource,
        bool pinRoute = false,
        Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null,
        IPAddress? localAddress = null) =>
        new()
        {
            UseProxy = false,
            AllowAutoRedirect = !pinRoute,
            // nativeConnect wraps a route-bound nudp listener/multiplexer. It
            // must not outlive that owner or applications may observe a stale
            // local endpoint after a gateway swap.
            PooledConnectionLifetime = nativeConnect is null
                ? Timeout.InfiniteTimeSpan : TimeSpan.Zero,
            ConnectCallback = async (context, token) =>
            {
            // Built-in proxy handling is off because this callback alone chooses the route. The
            // socket comes from MySocket.GetSocket, or from CreateBoundSocket when localAddress is
            // given.
            var socket = localAddress is null ? MySocket.GetSocket() : CreateBoundSocket(localAddress);
            // Any failure below disposes the socket before rethrowing.
            try
            {
                // The scheme falls back to "https" when the request has no URI. It feeds both the
                // source lookup and proxy selection.
                var scheme = context.InitialRequestMessage.RequestUri?.Scheme ?? "https";
                var source = fixedSource ?? Configuration.SourceFor(context.DnsEndPoint.Host, scheme);
                // Redirects carry the previous exchange's route. Otherwise a
                // 307/308 can leave a provider and reuse a connection whose
                // credentials were attached for the original host.
                var proxy = pinRoute ? fixedProxy : fixedProxy ?? Select(context.DnsEndPoint.Host, scheme);
                // Through a proxy, the connector takes ownership of the socket and returns the
                // tunnel stream. Otherwise the connected socket is wrapped below in a stream that
                // owns it.
                if (proxy is not null)
                    return await ProxyConnector.ConnectAsync(socket, proxy, context.DnsEndPoint.Host,
                        context.DnsEndPoint.Port, token, source, ownsSocket: true, nativeConnect).ConfigureAwait(false);
                if (nativeConnect is not null)
                    await nativeConnect(socket, context.DnsEndPoint.Host, context.DnsEndPoint.Port, token).ConfigureAwait(false);
                else await ConnectDirectAsync(socket, context.DnsEndPoint.Host, context.DnsEndPoint.Port, token, source).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch { socket.Dispose(); throw; }
        }
        };

    /// <summary>
    /// Connects the caller's socket to host:port through the first step below that applies and
    /// succeeds. gatewayHost and endpoint steer HttpTransportRouting, and allowHttpTransport =
    /// false skips both HTTPS-capable steps.
    /// </summary>
    public static async Task ConnectSocketAsync(
        Socket socket, string host, int port, CancellationToken token,
        bool allowHttpTransport = true,
        Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null,
        string? gatewayHost = null, HttpTransportEndpoint? endpoint = null)
    {
        var proxy = Select(host);
        // A socket already bound to a specific address passes that address on, so HTTPS routes use
        // it too.
        var localAddress = BindingOf(socket);
        var httpMode = HttpTransportRouting.ModeFor(host, gatewayHost, endpoint);

        if (allowHttpTransport && HttpTransportRouting.PreferHttps(host, proxy, gatewayHost, endpoint))
        {
            var fastRoute = await HttpTransportRouting.GetAsync(
                host, token, gatewayHost: gatewayHost, endpoint: endpoint,
                nativeConnect: nativeConnect, localAddress: localAddress).ConfigureAwait(false);
            // Only a route advertising TCP is tried. In Auto mode, a failure before the socket
            // connects falls through to the native steps. In Https mode the failure propagates.
            if (fastRoute?.Capabilities is { Tcp: true })
            {
                try
                {
                    await ConnectHttpSocketAsync(socket, fastRoute, host, port, token).ConfigureAwait(false);
                    return;
                }
                catch (Exception) when (!token.IsCancellationRequested && !socket.Connected && httpMode == HttpTransportMode.Auto)
                {
                    ProxyDiagnostics.Write("Advertised HTTPS transport could not open this backend; trying the native route.");
                }
            }
            // In Https mode this is reached only when no TCP-capable route was returned, because a
            // successful attempt has returned and a failed one has rethrown.
            if (httpMode == HttpTransportMode.Https)
                throw new NotSupportedException("HTTPS transport was requested, but the gateway does not advertise TCP support.");
        }

        // Needs Auto mode and either no proxy or one that supports UDP. This block always returns
        // or throws, so the steps after it run only when its condition is false.
        if (allowHttpTransport && (proxy is null || proxy.SupportsUdp) && httpMode == HttpTransportMode.Auto)
        {
            // Post-handshake probes must never run first: their consequences
            // would wait for the native operation to fail. Native CONNECT/raw
            // UDP associate is the primary fast route; advertised
            // HTTPS TCP remains the explicit control/fast-route preference.
            try
            {
                // A dead raw socket establishment must never consume the whole
                // operation deadline. Several callers legitimately allow tens
                // of seconds for media and protocol flows; therefore shorten
                // only route establishment and retain the operation token for
                // an advertised SDK-HTTPS TCP fallback. Do not cancel a
                // successful native tunnel with this temporary deadline.
                using var nativeDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Example: with a 30 s caller token, native establishment is cut at 5 s. The catch
                // below still sees the caller token uncancelled, so the HTTPS fallback gets the
                // remaining time.
                nativeDeadline.CancelAfter(TimeSpan.FromSeconds(5));
                await ConnectProxyBridgeAsync(socket, proxy, host, port,
                    nativeDeadline.Token, token, nativeConnect).ConfigureAwait(false);
                return;
            }
            catch (Exception) when (!token.IsCancellationRequested && !socket.Connected)
            {
                // The fallback route is looked up only after the native attempt fails. Without TCP
                // support, the caller's socket is disposed and the native error rethrown.
                var fallback = await HttpTransportRouting.GetAsync(
                    host, token, allowDirect: true, gatewayHost: gatewayHost,
                    endpoint: endpoint, nativeConnect: nativeConnect,
                    localAddress: localAddress).ConfigureAwait(false);
                if (fallback?.Capabilities is { Tcp: true })
                {
                    ProxyDiagnostics.Write("Native TCP connection failed; using the HTTPS gateway through the same route.");
                    await ConnectHttpSocketAsync(socket, fallback, host, port, token).ConfigureAwait(false);
                    return;
                }
                socket.Dispose();
                throw;
            }
        }

        // With no proxy, the caller's socket itself is connected, through the native connector
        // when one is supplied.
        if (proxy is null)
        {
            if (nativeConnect is not null) await nativeConnect(socket, host, port, token).ConfigureAwait(false);
            else await ConnectDirectAsync(socket, host, port, token, Configuration.SourceFor(host, "tcp")).ConfigureAwait(false);
            return;
        }
        // An https proxy is reached over a separate upstream socket that is bridged onto the
        // caller's socket. Here the same token governs both establishment and the bridge lifetime.
        if (proxy.Scheme == "https")
        {
            await ConnectProxyBridgeAsync(socket, proxy, host, port, token, token, nativeConnect).ConfigureAwait(false);
            return;
        }
        // Other proxy schemes run the handshake on the caller's socket. It is passed with
        // ownsSocket: false, and the returned stream is disposed when the method exits.
        await using var stream = await ProxyConnector.ConnectAsync(
            socket, proxy, host, port, token,
            Configuration.SourceFor(host, "tcp"), ownsSocket: false, nativeConnect).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens a TCP channel on the route and attaches it to the caller's socket. The socket is
    /// marked as HTTP-carried only after attachment succeeds.
    /// </summary>
    private static async Task ConnectHttpSocketAsync(
        Socket socket, HttpTransportRouting.Route route, string host, int port, CancellationToken token)
    {
        Stream? stream = null;
        try
        {
            stream = await route.OpenAsync("tcp", port, token).ConfigureAwait(false);
            await ProxySocketBridge.AttachAsync(socket, stream, token).ConfigureAwait(false);
            HttpTransportRouting.MarkHttpSocket(socket, host);
            // RouteStream owns its upstream and proxy transports only while
            // detached. After attachment, releasing it in cleanup would close
            // the returned local socket.
            stream = null;
        }
        catch { if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// The upstream is established under connectToken but attached under lifetimeToken, so a short
    /// establishment deadline cannot tear down a working bridge.
    /// </summary>
    private static async Task ConnectProxyBridgeAsync(
        Socket consumer, ProxyOptions? proxy, string host, int port, CancellationToken connectToken, CancellationToken lifetimeToken,
        Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null)
    {
        var local = consumer.LocalEndPoint as IPEndPoint;
        Socket upstream;
        // If the consumer is bound to a specific local address, the upstream binds the same
        // address on an ephemeral port, so outbound traffic leaves from the address the caller
        // chose.
        if (local is not null && !local.Address.Equals(IPAddress.Any) && !local.Address.Equals(IPAddress.IPv6Any))
        {
            upstream = new(local.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try { upstream.Bind(new IPEndPoint(local.Address, 0)); }
            catch { upstream.Dispose(); throw; }
        }
        else upstream = MySocket.GetSocket();
        upstream.NoDelay = true;
        Stream? stream = null;
        try
        {
            if (proxy is not null)
                stream = await ProxyConnector.ConnectAsync(upstream, proxy, host, port,
                    connectToken, Configuration.SourceFor(host, "tcp"),
                    ownsSocket: true, nativeConnect).ConfigureAwait(false);
            else
            {
                if (nativeConnect is not null) await nativeConnect(upstream, host, port, connectToken).ConfigureAwait(false);
                else await ConnectDirectAsync(upstream, host, port, connectToken, Configuration.SourceFor(host, "tcp")).ConfigureAwait(false);
                // The NetworkStream owns upstream, so disposing the stream also closes that
                // socket.
                stream = new NetworkStream(upstream, ownsSocket: true);
            }
            await ProxySocketBridge.AttachAsync(consumer, stream, lifetimeToken).ConfigureAwait(false);
            // After attachment the stream belongs to the bridge. Clearing it stops the catch from
            // closing a live connection.
            stream = null;
        }
        catch { if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false); upstream.Dispose(); throw; }
    }

    /// <summary>
    /// Wraps a plain socket connect in a diagnostics trace. The remote endpoint is recorded on
    /// success; on failure the error is recorded and rethrown.
    /// </summary>
    internal static async Task ConnectDirectAsync(
        Socket socket, string host, int port, CancellationToken token, string source)
    {
        var trace = ProxyDiagnostics.Begin("TCP", host, port, null, source);
        try { await socket.ConnectAsync(host, port, token).ConfigureAwait(false); trace.Connected(socket.RemoteEndPoint); }
        catch (Exception error) { trace.Failed(error); throw; }
    }
    /// <summary>
    /// Returns the specific local address the socket is bound to, or null when it is unbound or
    /// bound to the IPv4 or IPv6 wildcard.
    /// </summary>
    internal static IPAddress? BindingOf(Socket socket) =>
        socket.LocalEndPoint is IPEndPoint local &&
        !local.Address.Equals(IPAddress.Any) && !local.Address.Equals(IPAddress.IPv6Any)
            ? local.Address
            : null;

    /// <summary>
    /// Creates a TCP socket with Nagle disabled and binds it to the address on an OS-chosen port.
    /// The socket is disposed if binding fails.
    /// </summary>
    private static Socket CreateBoundSocket(IPAddress address)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true
        };
        try { socket.Bind(new IPEndPoint(address, 0)); return socket; }
        catch { socket.Dispose(); throw; }
    }
}
