using System.Net;
using Localtonet.TunnelPools;
using PrireVel.Models;

namespace PrireVel.Services.TunnelPools;

/// <summary>
/// Passes a ClientRelay tunnel's connections and datagrams into a pool when this agent is its
/// ingress.
/// </summary>
public static class PoolAgentIngress
{
    public static Task ApplyAsync(PoolIngressRoute route, CancellationToken sessionLifetime) => throw new NotImplementedException("issue H");

    /// <summary>False, with nothing read, when the tunnel has no ingress route.</summary>
    public static Task<bool> TryTcpAsync(ClientRelayPort port, Stream stream, IPEndPoint remote, CancellationToken token)
        => Task.FromResult(false);

    /// <summary>False when the tunnel has no ingress route; otherwise takes the datagram.</summary>
    public static bool TryUdp(ClientRelayPort port, IPEndPoint client, byte[] packet,
        Func<ReadOnlyMemory<byte>, IPEndPoint, CancellationToken, ValueTask> sendToClient, CancellationToken token)
        => false;
}
