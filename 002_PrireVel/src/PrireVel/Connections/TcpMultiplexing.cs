using PrireVel.Event;
using PrireVel.Interfaces;
using PrireVel.Models;

namespace PrireVel.Connections;

/// <summary>
/// V3 tunnel: every public client is a stream multiplexed on one TCP connection.
/// </summary>
public sealed class TcpMultiplexing : IClientAcceptor
{
    public event EventHandler<MultiPlexingChannelEventArgs>? _multiPlexingChannelEventArgs;

    public Action OnDispose { get; set; } = () => { };

    public void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken) => throw new NotImplementedException("issue D");

    public void Stop() => throw new NotImplementedException("issue D");

    public void Dispose()
    {
        Stop();
        OnDispose();
    }
}
