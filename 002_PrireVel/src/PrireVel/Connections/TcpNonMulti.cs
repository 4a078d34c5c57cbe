using PrireVel.Event;
using PrireVel.Interfaces;
using PrireVel.Models;

namespace PrireVel.Connections;

/// <summary>
/// Plain TCP tunnel: one relay connection per public client.
/// </summary>
public sealed class TcpNonMulti : IClientAcceptor
{
    public event EventHandler<NonMultiStreamEventArgs>? _nonMultiStreamEventArgs;

    public Action OnDispose { get; set; } = () => { };

    public void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken) => throw new NotImplementedException("issue D");

    public void Stop() => throw new NotImplementedException("issue D");

    public void Dispose()
    {
        Stop();
        OnDispose();
    }
}
