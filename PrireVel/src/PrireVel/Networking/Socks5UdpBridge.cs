/*
 * Relays datagrams between a loopback UDP socket and a SOCKS5 proxy's UDP relay. It first reaches
 * the proxy over TCP, authenticates, sends UDP ASSOCIATE and connects a UDP client to the relay
 * address it returns. While the association is live, each datagram from a loopback sender gets a
 * SOCKS5 UDP header for the fixed destination before it goes to the relay. Replies are checked
 * against that destination, stripped of their header and sent to the most recent loopback sender.
 * If the control connection closes or a pump fails, the bridge re-associates through the same
 * proxy every two seconds until disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrireVel.Diagnostics;

namespace PrireVel.Networking;

/// <summary>
/// Bridges a local UDP socket to SOCKS5 UDP ASSOCIATE. HTTP/HTTPS CONNECT proxies
/// expose TCP CONNECT only.
/// </summary>
internal sealed class Socks5UdpBridge : IDisposable
{
    private readonly ProxyOptions proxy;
    private readonly string host;
    private readonly int port;
    private readonly string source;
    /// <summary>
    /// When set, this replaces Socket.ConnectAsync for reaching the proxy.
    /// </summary>
    private readonly Func<Socket, string, int, CancellationToken, Task>? nativeConnect;
    private readonly UdpClient local;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Linked to the caller's token, so it fires on caller cancellation or on Dispose.
    /// </summary>
    private readonly CancellationToken token;
    /// <summary>
    /// Three zero bytes (two reserved bytes and fragment number 0) followed by the encoded
    /// destination; built once and copied ahead of every outgoing datagram.
    /// </summary>
    private readonly byte[] prefix;
    /// <summary>
    /// Set to 1 atomically in Dispose so teardown runs once, even when RunAsync's finally and an
    /// outside caller both dispose.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Loopback address with the OS-chosen port that consumers send their datagrams to.
    /// </summary>
    internal IPEndPoint LocalEndPoint => (IPEndPoint)local.Client.LocalEndPoint!;

    private Socks5UdpBridge(ProxyOptions proxy, string host, int port, CancellationToken token, string source,
        Func<Socket, string, int, CancellationToken, Task>? nativeConnect)
    {
        this.proxy = proxy;
        this.host = host;
        this.port = port;
        this.source = source;
        this.nativeConnect = nativeConnect;
        List<byte> value = [0, 0, 0];
        value.AddRange(ProxyConnector.EncodeAddress(host, port));
        prefix = value.ToArray();
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        this.token = lifetime.Token;
        try
        {
            // Port 0 lets the OS pick a free loopback port.
            local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        }
        catch
        {
            // A throwing constructor leaves no object to dispose, so the linked source is released
            // here.
            lifetime.Dispose();
            throw;
        }
    }

    internal static async Task<Socks5UdpBridge> StartAsync(ProxyOptions proxy, string host, int port,
        CancellationToken token, string source = "explicit proxy",
        Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null)
    {
        if (!proxy.SupportsUdp)
            throw new NotSupportedException("UDP requires a SOCKS5 proxy with UDP ASSOCIATE support. " +
                "HTTP/HTTPS CONNECT proxies only support TCP.");
        // Rejects port 0 and anything above the 16-bit range before any network work.
        if (port is < 1 or > 65535) { throw new ArgumentException("Invalid UDP destination port."); }
        using CancellationTokenSource resolution = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Destination resolution gets at most 15 seconds; the resolved host replaces the argument,
        // so both the prefix and the reply check use it.
        resolution.CancelAfter(TimeSpan.FromSeconds(15));
        Socks5UdpBridge? bridge = null;
        try
        {
            host = await ProxyConnector.ResolveDestinationAsync(proxy, host, resolution.Token).ConfigureAwait(false);
            bridge = new Socks5UdpBridge(proxy, host, port, token, source, nativeConnect);
            Association association = await bridge.AssociateAsync().ConfigureAwait(false);
            // Not awaited: the loop runs in the background for the bridge's lifetime, and its
            // finally disposes the bridge.
            bridge.RunAsync(association);
            return bridge;
        }
        catch (Exception exception)
        {
            // Never fall back to a direct UDP socket here: that would bypass the
            // user's proxy choice and change the source IP.
            ProxyDiagnostics.Write($"UDP setup failed for {ProxyDiagnostics.Endpoint(host, port)}: {ProxyDiagnostics.Error(exception)}; no direct fallback.");
            // Null when resolution or the constructor failed, because no bridge exists yet.
            bridge?.Dispose();
            throw;
        }
    }

    private async Task<Association> AssociateAsync()
    {
        using CancellationTokenSource startup = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 15-second deadline covers the proxy connect, authentication, ASSOCIATE and relay DNS
        // together.
        startup.CancelAfter(TimeSpan.FromSeconds(15));
        Socket socket = MySocket.GetSocket();
        NetworkStream? control = null;
        UdpClient? udp = null;
        ProxyDiagnostics.ConnectionTrace trace = ProxyDiagnostics.Begin("UDP ASSOCIATE", host, port, proxy, source);
        try
        {
            if (nativeConnect != null) await nativeConnect(socket, proxy.Host, proxy.Port, startup.Token).ConfigureAwait(false);
            else await socket.ConnectAsync(proxy.Host, proxy.Port, startup.Token).ConfigureAwait(false);
            control = new NetworkStream(socket, true);
            trace.Stage = "SOCKS5 authentication";
            await ProxyConnector.AuthenticateSocksAsync(control, proxy, startup.Token).ConfigureAwait(false);
            IPAddress localAddress = ((IPEndPoint)socket.LocalEndPoint!).Address;
            IPAddress proxyAddress = ((IPEndPoint)socket.RemoteEndPoint!).Address;
            // Normalize IPv4-mapped IPv6 endpoints on both sides before opening
            // the relay socket.
            if (localAddress.IsIPv4MappedToIPv6) localAddress = localAddress.MapToIPv4();
            if (proxyAddress.IsIPv4MappedToIPv6) proxyAddress = proxyAddress.MapToIPv4();
            // The relay socket binds to the same local address as the control connection, so it
            // shares that connection's address family.
            udp = new UdpClient(new IPEndPoint(localAddress, 0));
            trace.Stage = "SOCKS5 UDP ASSOCIATE";
            // Command 3 is UDP ASSOCIATE; a wildcard address and port 0 tell the proxy the
            // client's send address is not known in advance.
            var relay = await ProxyConnector.SocksCommandAsync(control, 3,
                localAddress.AddressFamily == AddressFamily.InterNetwork ? "0.0.0.0" : "::", 0, startup.Token).ConfigureAwait(false);
            if (relay.Port == 0) throw new ProxyProtocolException("SOCKS5 returned an invalid UDP relay port.");
            trace.Stage = "UDP relay DNS/connect";
            if (!IPAddress.TryParse(relay.Host, out IPAddress? relayAddress))
                relayAddress = (await Dns.GetHostAddressesAsync(relay.Host, startup.Token).ConfigureAwait(false))
                    .FirstOrDefault(ip => ip.AddressFamily == localAddress.AddressFamily);
            if (relayAddress is null)
                throw new ProxyProtocolException("SOCKS5 UDP relay address is not reachable on the proxy connection's address family.");
            if (relayAddress.Equals(IPAddress.Any) || relayAddress.Equals(IPAddress.IPv6Any)) relayAddress = proxyAddress;
            if (relayAddress.IsIPv4MappedToIPv6) relayAddress = relayAddress.MapToIPv4();
            udp.Connect(new IPEndPoint(relayAddress, relay.Port));
            trace.Connected(socket.RemoteEndPoint!);
            ProxyDiagnostics.Write($"UDP ASSOCIATE accepted; relay={ProxyDiagnostics.Endpoint(relayAddress.ToString(), relay.Port)}; datagram delivery still depends on proxy/network UDP support.");
            return new Association(control, udp);
        }
        catch (Exception exception)
        {
            trace.Failed(exception);
            control?.Dispose();
            socket.Dispose();
            udp?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Alternates between pumping one association and building a new one; cancellation ends both
    /// loops.
    /// </summary>
    private async Task RunAsync(Association association)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                try { await PumpAsync(association).ConfigureAwait(false); }
                catch (Exception exception) when (!token.IsCancellationRequested)
                {
                    ProxyDiagnostics.Write("UDP association lost: " + ProxyDiagnostics.Error(exception) + "; reconnecting through proxy in 2 seconds.");
                    AppLog.ErrorThrottled("Socks5UdpBridge", "udp-proxy", TimeSpan.FromSeconds(30), exception, "SOCKS5 UDP association lost; reconnecting through proxy");
                }
                finally { association.Dispose(); }
                while (!token.IsCancellationRequested)
                {
                    // The delay throws once the token is cancelled, and the outer catch absorbs
                    // that.
                    await Task.Delay(2000, token).ConfigureAwait(false);
                    // Reconnect through the SAME configured proxy only. No direct
                    // fallback: a failed proxy must never leak the real source IP.
                    try
                    {
                        association = await AssociateAsync().ConfigureAwait(false);
                        break;
                    }
                    catch (Exception exception) when (!token.IsCancellationRequested)
                    {
                        ProxyDiagnostics.Write("UDP reconnect failed; retrying through proxy in 2 seconds; no direct fallback.");
                        AppLog.ErrorThrottled("Socks5UdpBridge", "udp-proxy-retry", TimeSpan.FromSeconds(30), exception, "SOCKS5 UDP reconnect failed");
                    }
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        finally { association.Dispose(); Dispose(); }
    }

    private async Task PumpAsync(Association association)
    {
        using CancellationTokenSource flow = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The last loopback sender; replies from the relay go to it, and they are dropped until
        // one exists.
        IPEndPoint? consumer = null;
        Task[] pumps =
        [
            CopyLocalPacketsAsync(),
            CopyRelayPacketsAsync(),
            MonitorAssociationAsync()
        ];
        // The outer await gets the first finished task, and the inner await rethrows its exception
        // so RunAsync sees the loss.
        try { await await Task.WhenAny(pumps).ConfigureAwait(false); }
        finally { flow.Cancel(); try { await Task.WhenAll(pumps).ConfigureAwait(false); } catch { } }

        async Task CopyLocalPacketsAsync()
        {
            byte[] packet = new byte[65_535];
            byte[] datagram = new byte[65_535];
            prefix.CopyTo(datagram, 0);
            while (!flow.IsCancellationRequested)
            {
                SocketReceiveFromResult received = await local.Client.ReceiveFromAsync(packet,
                    SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), flow.Token).ConfigureAwait(false);
                // Drops senders that are not loopback and datagrams whose payload plus prefix
                // exceed 65,507, the largest IPv4 UDP payload. With a 10-byte prefix, that allows
                // payloads of up to 65,497 bytes.
                if (received.RemoteEndPoint is not IPEndPoint remote || !IPAddress.IsLoopback(remote.Address) ||
                    received.ReceivedBytes + prefix.Length > 65_507) continue;
                consumer = remote; // connection-scoped like SOCKS UDP ASSOCIATE
                Span<byte> body = packet.AsSpan(0, received.ReceivedBytes);
                body.CopyTo(datagram.AsSpan(prefix.Length));
                await association.Udp.SendAsync(datagram.AsMemory(0, prefix.Length + received.ReceivedBytes),
                    flow.Token).ConfigureAwait(false);
            }
        }

        async Task CopyRelayPacketsAsync()
        {
            byte[] packet = new byte[65_535];
            while (!flow.IsCancellationRequested)
            {
                int received = await association.Udp.Client.ReceiveAsync(packet, SocketFlags.None, flow.Token).ConfigureAwait(false);
                // A negative offset means the reply failed the header or destination check, so it
                // is discarded.
                int offset = GetPayloadOffset(packet.AsSpan(0, received), host, port);
                IPEndPoint? target = consumer;
                if (offset >= 0 && target is not null)
                    await local.SendAsync(packet.AsMemory(offset, received - offset), target, flow.Token).ConfigureAwait(false);
            }
        }

        async Task MonitorAssociationAsync()
        {
            byte[] probe = new byte[1];
            // Any completion, whether a stray byte or end of stream, ends the association by
            // throwing.
            await association.Control.ReadAsync(probe, flow.Token).ConfigureAwait(false);
            throw new IOException("SOCKS5 UDP control connection closed.");
        }
    }

    /// <summary>
    /// Returns the index where the payload starts, or -1. For an IPv4 reply 00 00 00 01 a b c d P
    /// P, the length is 4 and the header starts at 4, so the port sits at 8–9 and the payload
    /// starts at 10. For a domain of length n, the payload starts at 7+n.
    /// </summary>
    internal static int GetPayloadOffset(ReadOnlySpan<byte> packet, string expectedHost, int expectedPort)
    {
        // A nonzero fragment byte is rejected along with short or malformed reserved bytes.
        if (packet.Length < 4 || packet[0] != 0 || packet[1] != 0 || packet[2] != 0) return -1;
        int index = packet[3] == 3 ? 5 : 4;
        var (length, header) = packet[3] switch { 1 => (4, 4), 4 => (16, 4), 3 when packet.Length > 4 => (packet[4], 5), _ => (0, 0) };
        index += length;
        int payload = index + 2;
        // A zero length covers unknown address types and empty domains; the port is read
        // big-endian and must match the destination.
        if (length == 0 || packet.Length < payload || ((packet[index] << 8) | packet[index + 1]) != expectedPort) return -1;
        if (packet[3] == 3)
        {
            // Domain names are compared as ASCII, ignoring case.
            if (!Encoding.ASCII.GetString(packet.Slice(header, length)).Equals(expectedHost, StringComparison.OrdinalIgnoreCase)) return -1;
        }
        else if (IPAddress.TryParse(expectedHost, out IPAddress? expected) &&
            !new IPAddress(packet.Slice(header, length)).Equals(expected))
            return -1;
        return payload;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling first stops RunAsync and the pumps; that loop disposes the association
        // itself.
        lifetime.Cancel();
        local.Dispose();
        lifetime.Dispose();
    }

    /// <summary>
    /// Pairs the control stream, which owns the TCP socket, with the relay UDP client; both are
    /// disposed together.
    /// </summary>
    private sealed record Association(NetworkStream Control, UdpClient Udp) : IDisposable
    {
        public void Dispose() { Control.Dispose(); Udp.Dispose(); }
    }
}
