using PrireVel.Interfaces;
using PrireVel.Models;

namespace PrireVel.Connections;

/// <summary>
/// What the acceptors share: their relay work runs until Stop or the caller's token, and
/// disposing them stops it and runs <see cref="OnDispose"/>.
/// </summary>
public abstract class RelayAcceptor : IClientAcceptor
{
    private readonly CancellationTokenSource stopping = new();

    public Action OnDispose { get; set; } = () => { };

    public abstract void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken);

    /// <summary>A token that ends with the caller's token or with Stop.</summary>
    protected CancellationToken UntilStopped(CancellationToken cancellationToken) =>
        CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token).Token;

    public void Stop() => stopping.Cancel();

    public void Dispose()
    {
        Stop();
        OnDispose();
    }
}
