using System.Net;
using System.Net.Sockets;
using PrireVel.Models;
using PrireVel.Networking;
using PrireVel.Tunnels.Helpers;

namespace PrireVel.Tunnels;

/// <summary>
/// Starts a tunnel with the class that serves its protocol. Tunnels relayed by the server get
/// their public clients from an acceptor; clientrelay_* tunnels listen on this machine at
/// ServerIp:ServerListenerPort.
/// </summary>
internal static class TunnelRunner
{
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
                break;
            case "proxyvlessreality":
                throw new NotImplementedException("issue G");
            default:
                if (kind.Contains("udp"))
                    throw new NotImplementedException("issue E");
                Serve(tunnel, clientRelay, (_, stream) => ForwardAsync(tunnel, stream, token), token);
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

    /// <summary>Carries one public client's stream to the tunnel's local service.</summary>
    private static async Task ForwardAsync(ClientRelayPort tunnel, Stream stream, CancellationToken token)
    {
        using (stream)
        using (var local = MySocket.GetTcpClient(tunnel.UserDomainGuidId))
        {
            try
            {
                await local.ConnectAsync(tunnel.LocalIp ?? "127.0.0.1", tunnel.Port, token).ConfigureAwait(false);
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
