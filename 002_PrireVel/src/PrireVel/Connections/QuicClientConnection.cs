using PrireVel.Event;
using PrireVel.Interfaces;
using PrireVel.Models;

namespace PrireVel.Connections;

/// <summary>
/// V6 tunnel: every public client is a QUIC stream.
/// </summary>
public sealed class QuicClientConnection : IClientAcceptor
{
    public event EventHandler<MultiPlexingChannelEventArgs>? _quicChannelEventArgs;

    public Action OnDispose { get; set; } = () => { };

    public void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken) => throw new NotImplementedException("issue D");

    public void Stop() => throw new NotImplementedException("issue D");

    public void Dispose()
    {
        Stop();
        OnDispose();
    }
}
