using System.Collections.Concurrent;

namespace PrireVel.Models;

/// <summary>
/// The running tunnels of this session, keyed by tunnel id.
/// </summary>
public class SessionStatus
{
    public ConcurrentDictionary<Guid, ClientRelayPort> UserTunnel { get; } = new();
}
