using PrireVel.Models;

namespace PrireVel.Interfaces;

/// <summary>
/// Client acceptor contract
/// </summary>
public interface IClientAcceptor : IDisposable
{
    /// <summary>
    /// Starting client acceptor
    /// </summary>
    /// <param name="clientRelayPort"></param>
    /// <param name="cancellationToken"></param>
    void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken);

    /// <summary>
    /// Stopping client acceptor
    /// </summary>
    void Stop();

    /// <summary>
    /// On class dispose action.
    /// </summary>
    Action OnDispose { get; set; }
}
