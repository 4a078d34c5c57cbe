using System.Net;
using System.Net.Quic;
using System.Net.Security;
using PrireVel.Event;
using PrireVel.Models;
using PrireVel.Networking;

namespace PrireVel.Connections;

/// <summary>
/// V6 tunnel: one QUIC connection (ALPN "tunnel") to the server's QUIC port; the hello goes on a
/// stream of the client's, and every public client is a stream the server opens, starting with
/// the client's IP as a line.
/// </summary>
public sealed class QuicClientConnection : RelayAcceptor
{
    public event EventHandler<MultiPlexingChannelEventArgs>? _quicChannelEventArgs;

    public override void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken)
    {
        if (!QuicConnection.IsSupported)
            throw new PlatformNotSupportedException("QUIC is not available on this machine (msquic is missing).");
        var token = UntilStopped(cancellationToken);
        _ = RelayLink.KeepAsync(clientRelayPort, nameof(QuicClientConnection), linkToken => RunAsync(clientRelayPort, linkToken), token);
    }

    private async Task RunAsync(ClientRelayPort tunnel, CancellationToken token)
    {
        if (!QuicConnection.IsSupported) throw new PlatformNotSupportedException();
        var info = tunnel.ConnectionInfo;
        // A new connection is a new consumer of the HTTPS bridge, if the QUIC datagrams use one.
        ProxyTunnelRouting.ResetQuicConsumer(info);
        QuicConnection connection;
        try
        {
            connection = await QuicConnection.ConnectAsync(new QuicClientConnectionOptions
            {
                RemoteEndPoint = new DnsEndPoint(info.QuicHostOverride ?? info.Host, info.QuicPort),
                DefaultStreamErrorCode = 0,
                DefaultCloseErrorCode = 0,
                MaxInboundBidirectionalStreams = 1024,
                ClientAuthenticationOptions = new SslClientAuthenticationOptions
                {
                    ApplicationProtocols = [new SslApplicationProtocol("tunnel")],
                    TargetHost = ProxyTunnelRouting.GatewayHost(tunnel)
                }
            }, token).ConfigureAwait(false);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // A failed handshake moves the QUIC datagrams to the HTTPS gateway where one is advertised.
            await ProxyTunnelRouting.TryUseHttpsDatagramAsync(tunnel, "quic", token).ConfigureAwait(false);
            throw;
        }
        await using (connection)
        {
            await using (var hello = await connection.OpenOutboundStreamAsync(QuicStreamType.Unidirectional, token).ConfigureAwait(false))
                await hello.WriteAsync(RelayLink.Hello(tunnel), completeWrites: true, token).ConfigureAwait(false);
            while (true)
            {
                var stream = await connection.AcceptInboundStreamAsync(token).ConfigureAwait(false);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var ip = await RelayLink.ReadLineAsync(stream, token).ConfigureAwait(false)
                            ?? throw new IOException("The stream ended before the client's address.");
                        _quicChannelEventArgs?.Invoke(this, new MultiPlexingChannelEventArgs { Ip = ip, channel = stream });
                    }
                    catch (Exception)
                    {
                        await stream.DisposeAsync().ConfigureAwait(false);
                    }
                }, token);
            }
        }
    }
}
