/*
 * Holds the state of one sub-connection in a multiplexed bridge. It stores the target, whichever
 * TCP, UDP, stream or upstream-proxy resources callers attach after construction, and the egress
 * UDP sessions keyed by string. It also has a cancellation token that fires when the session is
 * disposed, and Dispose tears all of these down.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PrireVel.Interfaces;

namespace VlessServer.Relay;

/// <summary>One logical sub-connection inside an MUX inbound bridge.</summary>
internal sealed class MuxSession : IDisposable
{
    public ushort SessionId { get; }
    public string Address { get; }
    public ushort Port { get; }
    public bool IsUdp { get; }
    public TcpClient? TcpClient { get; set; }
    public UdpClient? UdpClient { get; set; }
    public Stream? TargetStream { get; set; }
    public ConcurrentDictionary<string, IProxyUdpSession> EgressUdp { get; } = new();
    public IUpstreamProxy? UpstreamProxy { get; set; }
    public IPEndPoint? RemoteEndPoint { get; }
    /// <summary>A TCP session's connect and the writes queued behind it.</summary>
    public Task Connecting { get; set; } = Task.CompletedTask;
    public CancellationToken Closed => _closed.Token;

    private readonly CancellationTokenSource _closed = new();

    public MuxSession(ushort sessionId, string address, ushort port, bool isUdp, bool resolveLocally = true)
    {
        SessionId = sessionId;
        Address = address;
        Port = port;
        IsUdp = isUdp;

        // Only UDP sessions with a nonzero port and a non-wildcard address get an endpoint at
        // construction. The lookup is synchronous and the endpoint is built from the first address
        // DNS returns. A failed lookup is swallowed and leaves RemoteEndPoint null.
        if (resolveLocally && isUdp && port > 0 && address is not ("0.0.0.0" or "::"))
        {
            try
            {
                var addrs = Dns.GetHostAddresses(address);
                if (addrs.Length > 0)
                    RemoteEndPoint = new IPEndPoint(addrs[0], port);
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // Cancelling first signals Closed to anything watching the session before its resources go
        // away. Egress UDP sessions are then disposed without being awaited.
        _closed.Cancel();
        foreach (var udp in EgressUdp.Values) _ = CloseAsync(udp);
        EgressUdp.Clear();
        TargetStream?.Dispose();
        TcpClient?.Close();
        UdpClient?.Close();
        // Blocks until the upstream proxy has been disposed, and discards any error it throws.
        try { UpstreamProxy?.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
    }

    private static async Task CloseAsync(IProxyUdpSession udp)
    {
        try { await udp.DisposeAsync().ConfigureAwait(false); } catch { }
    }
}
