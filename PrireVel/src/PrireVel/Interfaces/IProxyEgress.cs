using System.Net;

namespace PrireVel.Interfaces;

/// <summary>
/// Seam that opens outbound legs (TCP dial, UDP associate) on behalf of a wire
/// proxy protocol. A proxy <see cref="IClientAcceptor"/> decodes its own
/// handshake framing and calls these; it knows nothing about Jalvolor's
/// WebSocket tunnel, framing or auth.
/// </summary>
public interface IProxyEgress
{
    /// <summary>Dial <paramref name="host"/>:<paramref name="port"/>. The host may be an IP or a domain.</summary>
    Task<Stream> ConnectAsync(string host, int port, CancellationToken cancellationToken);

    /// <summary>
    /// Open a UDP session. Incoming datagrams are read from the session (see
    /// <see cref="IProxyUdpSession.ReceiveAsync"/>).
    /// </summary>
    Task<IProxyUdpSession> OpenUdpAsync(string host, int port, CancellationToken cancellationToken);

    /// <summary>
    /// Deliver a single datagram. Every reply received is handed to
    /// <paramref name="reply"/> together with its source.
    /// </summary>
    Task SendUdpAsync(string host, int port, ReadOnlyMemory<byte> payload, IPEndPoint client, Func<ProxyDatagram, IPEndPoint, CancellationToken, ValueTask> reply, CancellationToken cancellationToken);
}

/// <summary>
/// An open UDP exchange through a wire proxy's UDP path.
/// </summary>
public interface IProxyUdpSession : IAsyncDisposable
{
    /// <summary>Deliver one datagram to the destination.</summary>
    ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken token);

    /// <summary>
    /// Receive the next datagram. Suspends until one
    /// arrives or <paramref name="token"/> is cancelled.
    /// </summary>
    ValueTask<ProxyDatagram> ReceiveAsync(CancellationToken token);
}
