using System.Net;
using System.Net.Sockets;
using PrireVel.Models;

namespace PrireVel.Networking;

/// <summary>
/// Connects a tunnel's sockets through the network the tunnel is bound to.
/// </summary>
internal static class WifiSplitRouting
{
    /// <summary>A stable connect delegate for the tunnel's network, or null when it has none.</summary>
    internal static Func<Socket, string, int, CancellationToken, Task>? NativeConnector(ClientRelayPort tunnel)
        => throw new NotImplementedException("issue F");

    /// <summary>The tunnel's bound address, or null when it has none.</summary>
    internal static IPAddress? NativeAddress(ClientRelayPort tunnel) => throw new NotImplementedException("issue F");
}
