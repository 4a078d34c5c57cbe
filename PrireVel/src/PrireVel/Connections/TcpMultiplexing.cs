using PrireVel.Event;
using PrireVel.Models;

namespace PrireVel.Connections;

/// <summary>
/// V3 tunnel: every public client is a stream multiplexed on one TCP connection.
/// </summary>
public sealed class TcpMultiplexing : RelayAcceptor
{
    public event EventHandler<MultiPlexingChannelEventArgs>? _multiPlexingChannelEventArgs;

    public override void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken)
    {
        var token = UntilStopped(cancellationToken);
        _ = RelayLink.KeepAsync(clientRelayPort, nameof(TcpMultiplexing), async linkToken =>
        {
            await using var link = await RelayLink.ConnectAsync(clientRelayPort, linkToken).ConfigureAwait(false);
            var mux = new FrameMultiplexer(link, (ip, channel) =>
                _multiPlexingChannelEventArgs?.Invoke(this, new MultiPlexingChannelEventArgs { Ip = ip, channel = channel }));
            try
            {
                await mux.RunAsync(linkToken).ConfigureAwait(false);
            }
            catch (EndOfStreamException) when (!mux.Received)
            {
                RelayLink.NotReady(clientRelayPort, link);
                throw;
            }
        }, token);
    }
}
