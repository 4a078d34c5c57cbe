using System.Net;
using System.Net.Sockets;

namespace PrireVel.Interfaces;

/// <summary>
/// Abstraction over how public-client traffic reaches its destination.
/// This seam lets a caller hand bytes to an external proxy
/// (e.g. an upstream SOCKS5 server) instead of dialing the target directly.
/// </summary>
public interface IUpstreamProxy : IAsyncDisposable
{
    /// <summary>
    /// Open a TCP connection to the destination. Return a connected
    /// <see cref="NetworkStream"/> the SDK will relay bytes over.
    /// </summary>
    Task<NetworkStream> ConnectAsync(IPAddress? destIp, string? destDomain, ushort destPort, CancellationToken ct);

    /// <summary>
    /// Open a UDP association. Return the local endpoint the remote user will send its
    /// datagrams to, plus a token that is disposed on close.
    /// </summary>
    Task<(IPEndPoint Endpoint, IDisposable Token)> CreateUdpAssociateAsync(CancellationToken ct);
}
