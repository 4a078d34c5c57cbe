using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PrireVel.Connections;
using PrireVel.Interfaces;
using PrireVel.Models;
using PrireVel.Networking;
using PrireVel.Tunnels.Helpers;
using VlessServer.Configuration;
using VlessServer.Core;
using VlessServer.Utilities;

namespace PrireVel.Tunnels;

/// <summary>
/// Starts a tunnel with the class that serves its protocol. Tunnels relayed by the server get
/// their public clients from an acceptor; clientrelay_* tunnels listen on this machine at
/// ServerIp:ServerListenerPort.
/// </summary>
internal static class TunnelRunner
{
    private static readonly TimeSpan HelloInterval = TimeSpan.FromSeconds(10);

    /// <summary>Handles one public client's datagram; <c>reply</c> sends an answer back to that client.</summary>
    private delegate Task DatagramHandler(byte[] payload, IPEndPoint client, Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> reply);

    internal static async Task StartAsync(ClientRelayPort tunnel, CancellationToken token)
    {
        var type = tunnel.ProtocolType.ToLowerInvariant();
        var clientRelay = type.StartsWith("clientrelay_", StringComparison.Ordinal);
        var kind = clientRelay ? type["clientrelay_".Length..] : type;
        await ProxyTunnelRouting.PrepareAsync(tunnel, token).ConfigureAwait(false);
        switch (kind)
        {
            case "proxyhttp" or "rotatingproxyhttp" when clientRelay:
                var http = new HttpProxyHelper(tunnel, token, clientRelay: true);
                Listen(tunnel, (ip, stream) => http.HandleTCPRequestAsync(ip, stream, token), token);
                break;
            case "proxyhttp" or "rotatingproxyhttp":
                await new HttpProxyClient().StartTcpHttpProxyClient(tunnel, token).ConfigureAwait(false);
                break;
            case "proxysocks" or "rotatingproxysocks":
                // Relayed tunnels get their datagrams from the server, not from a local UDP port.
                var shadowsocks = new ShadowSocksHelper(tunnel, tunnel.ServerListenerPort, token, clientRelay, isolatedTransport: !clientRelay);
                token.Register(() => _ = shadowsocks.DisposeAsync().AsTask());
                Serve(tunnel, clientRelay, (ip, stream) => shadowsocks.StartAsync(ip, stream, token), token);
                if (!clientRelay)
                    RelayDatagrams(tunnel, (packet, client, reply) => shadowsocks.HandlePoolDatagramAsync(packet, client, "", reply, token), token);
                break;
            case "proxyvlessreality":
                var reality = StartReality(tunnel, clientRelay, token);
                if (!clientRelay)
                    Serve(tunnel, false, (_, stream) => ForwardAsync(tunnel, stream, "127.0.0.1", reality, token), token);
                break;
            default:
                if (kind.Contains("udp"))
                {
                    var forwarder = new UdpForwarder(tunnel, token);
                    if (clientRelay) ListenDatagrams(tunnel, forwarder.SendAsync, token);
                    else RelayDatagrams(tunnel, forwarder.SendAsync, token);
                    break;
                }
                Serve(tunnel, clientRelay, (_, stream) => ForwardAsync(tunnel, stream, tunnel.LocalIp ?? "127.0.0.1", tunnel.Port, token), token);
                break;
        }
    }

    private static void Serve(ClientRelayPort tunnel, bool clientRelay, Func<string, Stream, Task> handle, CancellationToken token)
    {
        if (clientRelay)
        {
            Listen(tunnel, handle, token);
            return;
        }
        AcceptorHelper.StartAcceptor(tunnel, token,
            (_, e) => _ = handle(e.Ip, e.channel),
            (_, e) => _ = handle(e.Ip, e.stream));
        token.Register(() => AcceptorHelper.StopAcceptor(tunnel.UserDomainGuidId));
    }

    /// <summary>Accepts public clients on this machine until the token is cancelled.</summary>
    private static void Listen(ClientRelayPort tunnel, Func<string, Stream, Task> handle, CancellationToken token)
    {
        var address = IPAddress.TryParse(tunnel.ServerIp, out var ip) ? ip : IPAddress.Any;
        var listener = new TcpListener(address, tunnel.ServerListenerPort);
        listener.Start();
        token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false); }
                catch (Exception) { return; }
                var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
                _ = handle(remote.Address.ToString(), client.GetStream());
            }
        }, token);
    }

    /// <summary>
    /// The datagram leg of a relayed tunnel: a UDP socket to the relay, named by the hello line
    /// every 10 s. Each datagram starts with its public client's address (1 and IPv4 or 4 and
    /// IPv6, then the port, big-endian), and answers go back with the same header. A tunnel whose
    /// datagram route could not be prepared runs on TCP alone.
    /// </summary>
    private static void RelayDatagrams(ClientRelayPort tunnel, DatagramHandler handle, CancellationToken token)
    {
        if (tunnel.ConnectionInfo.DisableDatagramTransports) return;
        var leg = ProxyTunnelRouting.CreateUdpClient(tunnel);
        try
        {
            ProxyTunnelRouting.ConnectUdp(leg, tunnel.ConnectionInfo);
        }
        catch
        {
            leg.Dispose();
            throw;
        }
        var hello = RelayLink.Hello(tunnel);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // The relay may be away; the next hello tries again.
                try { await leg.SendAsync(hello, token).ConfigureAwait(false); }
                catch (Exception) { }
                try { await Task.Delay(HelloInterval, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }, token);
        ReceiveDatagrams(leg, datagram =>
        {
            var packet = datagram.Buffer;
            var header = packet.Length == 0 ? 0 : packet[0] switch { 1 => 7, 4 => 19, _ => 0 };
            if (header == 0 || packet.Length < header) return;
            var client = new IPEndPoint(new IPAddress(packet.AsSpan(1, header - 3)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(header - 2)));
            var prefix = packet[..header];
            _ = handle(packet[header..], client, async (reply, ct) =>
                await leg.SendAsync(new ReadOnlyMemory<byte>([.. prefix, .. reply.Span]), ct).ConfigureAwait(false));
        }, token);
    }

    /// <summary>Takes public clients' datagrams on this machine at ServerIp:ServerListenerPort.</summary>
    private static void ListenDatagrams(ClientRelayPort tunnel, DatagramHandler handle, CancellationToken token)
    {
        var address = IPAddress.TryParse(tunnel.ServerIp, out var ip) ? ip : IPAddress.Any;
        var listener = new UdpClient(new IPEndPoint(address, tunnel.ServerListenerPort));
        ReceiveDatagrams(listener, datagram => _ = handle(datagram.Buffer, datagram.RemoteEndPoint, async (reply, ct) =>
            await listener.SendAsync(reply, datagram.RemoteEndPoint, ct).ConfigureAwait(false)), token);
    }

    /// <summary>Passes each datagram on until the token is cancelled, then closes the socket.</summary>
    private static void ReceiveDatagrams(UdpClient socket, Action<UdpReceiveResult> received, CancellationToken token)
    {
        token.Register(socket.Dispose);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                UdpReceiveResult datagram;
                try { datagram = await socket.ReceiveAsync(token).ConfigureAwait(false); }
                // A refusal reported for an earlier datagram does not end the socket.
                catch (SocketException) { continue; }
                catch (Exception) { return; }
                received(datagram);
            }
        }, token);
    }

    /// <summary>Carries each public client's datagrams to the tunnel's local service, and its answers back.</summary>
    private sealed class UdpForwarder(ClientRelayPort tunnel, CancellationToken token)
    {
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(1);
        private readonly ConcurrentDictionary<IPEndPoint, UdpClient> sessions = new();

        internal async Task SendAsync(byte[] payload, IPEndPoint client, Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> reply)
        {
            try
            {
                if (!sessions.TryGetValue(client, out var local))
                {
                    var created = MySocket.GetUdpClient(tunnel.UserDomainGuidId);
                    created.Connect(tunnel.LocalIp ?? "127.0.0.1", tunnel.Port);
                    local = sessions.GetOrAdd(client, created);
                    if (local == created) _ = ReceiveAsync(client, local, reply);
                    else created.Dispose();
                }
                await local.SendAsync(payload, token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A datagram that cannot be delivered is dropped, as UDP would.
            }
        }

        private async Task ReceiveAsync(IPEndPoint client, UdpClient local, Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> reply)
        {
            try
            {
                while (true)
                {
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
                    idle.CancelAfter(IdleTimeout);
                    var answer = await local.ReceiveAsync(idle.Token).ConfigureAwait(false);
                    await reply(answer.Buffer, token).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // Idle for a minute, or the tunnel stopped: the next datagram opens a new session.
            }
            finally
            {
                sessions.TryRemove(new KeyValuePair<IPEndPoint, UdpClient>(client, local));
                local.Dispose();
            }
        }
    }

    /// <summary>
    /// Starts the tunnel's VLESS REALITY server until the token is cancelled: for a client-relay
    /// tunnel on this machine at ServerIp:ServerListenerPort, otherwise on a loopback port that the
    /// public streams are forwarded to, which it returns. An egress, if given, opens its outbound legs.
    /// </summary>
    internal static int StartReality(ClientRelayPort tunnel, bool clientRelay, CancellationToken token, IProxyEgress? egress = null)
    {
        var settings = tunnel.Reality ?? throw new InvalidOperationException("The tunnel has no REALITY settings.");
        if (!Guid.TryParse(tunnel.BasicAuthenticationPassword, out var userId))
            throw new InvalidOperationException("The tunnel's VLESS user id (BasicAuthenticationPassword) is not a UUID.");
        var address = clientRelay && IPAddress.TryParse(tunnel.ServerIp, out var ip) ? ip : clientRelay ? IPAddress.Any : IPAddress.Loopback;
        if (clientRelay) settings.Port = tunnel.ServerListenerPort;
        else
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            settings.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var server = new RealityServer(new VlessServerOptions
        {
            Reality = settings, ListenInterface = address.ToString(), ClientRelayPort = tunnel, IsClientRelay = clientRelay, UserId = userId,
            ProxyEgress = egress
        }, new Logger());
        token.Register(server.Dispose);
        _ = server.StartAsync(token);
        return settings.Port;
    }

    /// <summary>Carries one public client's stream to a service on this machine.</summary>
    private static async Task ForwardAsync(ClientRelayPort tunnel, Stream stream, string host, int port, CancellationToken token)
    {
        using (stream)
        using (var local = MySocket.GetTcpClient(tunnel.UserDomainGuidId))
        {
            try
            {
                await local.ConnectAsync(host, port, token).ConfigureAwait(false);
                var target = local.GetStream();
                // The client's end of stream reaches the service as a FIN; the exchange ends when
                // the service closes.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await stream.CopyToAsync(target, token).ConfigureAwait(false);
                        local.Client.Shutdown(SocketShutdown.Send);
                    }
                    catch (Exception) { }
                }, token);
                await target.CopyToAsync(stream, token).ConfigureAwait(false);
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // The public client sees its connection close.
            }
        }
    }
}
