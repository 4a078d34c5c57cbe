using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PrireVel.Models;
using PrireVel.StaticContent;

namespace PrireVel.Networking;

/// <summary>
/// Connects a tunnel's sockets through the network the tunnel is bound to (its device or its own
/// --net/--ip, in <see cref="StaticValues.tunnelsNetwork"/>).
/// </summary>
internal static class WifiSplitRouting
{
    // One delegate per address, so that the HTTPS transport routes keyed by it are reused.
    private static readonly ConcurrentDictionary<IPAddress, Func<Socket, string, int, CancellationToken, Task>> connectors = new();

    /// <summary>A stable connect delegate for the tunnel's network, or null when it has none.</summary>
    internal static Func<Socket, string, int, CancellationToken, Task>? NativeConnector(ClientRelayPort tunnel)
        => NativeAddress(tunnel) is { } address ? connectors.GetOrAdd(address, static local => async (socket, host, port, token) =>
        {
            if (!socket.IsBound) socket.Bind(new IPEndPoint(local, 0));
            await socket.ConnectAsync(host, port, token).ConfigureAwait(false);
        }) : null;

    /// <summary>The tunnel's bound address, or null when it has none.</summary>
    internal static IPAddress? NativeAddress(ClientRelayPort tunnel) =>
        StaticValues.tunnelsNetwork.TryGetValue(tunnel.UserDomainGuidId, out var route) ? route.Endpoint?.Address : null;
}
