using System.Net;
using System.Net.Sockets;
using PrireVel.Interfaces;

namespace PrireVel.Models.Tunnel;

/// <summary>
/// A UDP association through an upstream proxy, shared by the datagrams of one client.
/// </summary>
public sealed class UpstreamUdpState : IAsyncDisposable
{
    private int disposed;

    public required IUpstreamProxy Proxy { get; init; }
    public required IPEndPoint RelayEp { get; init; }
    public required UdpClient RelayClient { get; init; }
    public required IDisposable Lifetime { get; init; }
    public CancellationTokenSource Cts { get; } = new();

    public DateTime LastActivityUtc { get; private set; } = DateTime.UtcNow;

    public void Touch() => LastActivityUtc = DateTime.UtcNow;

    /// <summary>Safe to call more than once.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try { Cts.Cancel(); } catch { }
        RelayClient.Dispose();
        Lifetime.Dispose();
        await Proxy.DisposeAsync().ConfigureAwait(false);
        Cts.Dispose();
    }
}
