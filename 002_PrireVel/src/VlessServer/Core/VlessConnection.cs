using System.Net.Sockets;
using VlessServer.Configuration;
using VlessServer.Reality;
using VlessServer.Utilities;

namespace VlessServer.Core;

/// <summary>
/// Reads a VLESS request from an authenticated connection and starts the matching relay.
/// </summary>
public static class VlessConnection
{
    public static Task ProcessVlessStreamAsync(BufferedNetworkStream stream, NetworkStream raw, string clientIp,
        VlessServerOptions options, Logger logger, CancellationToken ct) => throw new NotImplementedException("issue G");
}
