using Kcp;
using PrireVel.Event;
using PrireVel.Models;
using PrireVel.Networking;

namespace PrireVel.Connections;

/// <summary>
/// V4 tunnel: the V3 frames over a KCP session on UDP to the server's KCP port, or to the local
/// bridge that stands for it when datagrams are routed through a proxy or the HTTPS gateway.
/// </summary>
public sealed class KcpClientAcceptor : RelayAcceptor
{
    public event EventHandler<MultiPlexingChannelEventArgs>? _multiPlexingChannelEventArgs;

    public override void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken)
    {
        var token = UntilStopped(cancellationToken);
        _ = RelayLink.KeepAsync(clientRelayPort, nameof(KcpClientAcceptor), async linkToken =>
        {
            var info = clientRelayPort.ConnectionInfo;
            var udp = MySocket.GetUdpClient(clientRelayPort.UserDomainGuidId, info.AddressFamily);
            try
            {
                udp.Connect(info.KcpHostOverride ?? info.Host, info.KcpPort);
            }
            catch
            {
                udp.Dispose();
                throw;
            }
            await using var link = KcpSession.Connect(udp, (uint)Random.Shared.Next());
            try
            {
                await link.WriteAsync(RelayLink.Hello(clientRelayPort), linkToken).ConfigureAwait(false);
                await new FrameMultiplexer(link, (ip, channel) =>
                    _multiPlexingChannelEventArgs?.Invoke(this, new MultiPlexingChannelEventArgs { Ip = ip, channel = channel }))
                    .RunAsync(linkToken).ConfigureAwait(false);
            }
            catch (Exception) when (!link.Heard && !linkToken.IsCancellationRequested)
            {
                // The server never answered: KCP's datagrams move to the HTTPS gateway where one is advertised.
                await ProxyTunnelRouting.TryUseHttpsDatagramAsync(clientRelayPort, "kcp", linkToken).ConfigureAwait(false);
                throw;
            }
        }, token);
    }
}
