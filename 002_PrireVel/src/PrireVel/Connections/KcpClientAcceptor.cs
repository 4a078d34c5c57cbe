using PrireVel.Event;
using PrireVel.Interfaces;
using PrireVel.Models;

namespace PrireVel.Connections;

/// <summary>
/// V4 tunnel: the V3 frames over a KCP session on UDP.
/// </summary>
public sealed class KcpClientAcceptor : IClientAcceptor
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
