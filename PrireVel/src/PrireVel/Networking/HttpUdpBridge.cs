/*
 * Relays UDP datagrams between a loopback UDP socket and a framed datagram stream opened by a
 * connect delegate, such as a route's "udp" channel. StartAsync binds an ephemeral loopback port,
 * opens the first stream with an 8 second retry budget, and then leaves RunAsync pumping in the
 * background. When a stream fails, RunAsync reopens it every 2 seconds until the shared lifetime
 * token is cancelled. One consumer endpoint, either set by BindConsumer or claimed by the first
 * loopback sender, is the only peer allowed to send and receive. Dispose cancels the lifetime and
 * closes the socket, which ends both pumps.
 */
using System.Net;
using System.Net.Sockets;
using Localtonet.HttpTransport;
namespace PrireVel.Networking;
/// <summary>Localhost loopback-only UDP-to-framed datagram stream bridge.</summary>
internal sealed class HttpUdpBridge : IDisposable
{
    private readonly UdpClient local;
    private readonly Func<CancellationToken, Task<Stream>> connect;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Cached from lifetime, so the loops can still check cancellation after Dispose has disposed
    /// the source, whose Token property would then throw.
    /// </summary>
    private readonly CancellationToken token;
    /// <summary>
    /// The only loopback peer whose datagrams are forwarded and that receives replies. When null,
    /// the next loopback sender seen by Inbound claims the slot.
    /// </summary>
    private IPEndPoint? consumer;
    private int disposed;
    internal IPEndPoint LocalEndPoint { get; }
    internal void BindConsumer(IPEndPoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Rejects non-loopback addresses and port 0, so Outbound only ever sends to a concrete
        // local socket.
        if (!IPAddress.IsLoopback(endpoint.Address) || endpoint.Port == 0)
            throw new ArgumentException("The datagram consumer must be a bound loopback endpoint.", nameof(endpoint));
        // Stores a fresh copy, so later changes to the caller's mutable IPEndPoint cannot move the
        // pinned peer.
        Volatile.Write(ref consumer, new(endpoint.Address, endpoint.Port));
    }
    /// <summary>
    /// After a reset, the next loopback datagram that arrives claims the consumer slot again.
    /// </summary>
    internal void ResetConsumer() => Volatile.Write(ref consumer, null);
    private HttpUdpBridge(Func<CancellationToken, Task<Stream>> connect, CancellationToken token)
    {
        this.connect = connect;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        this.token = lifetime.Token;
        try
        {
            local = new(new IPEndPoint(IPAddress.Loopback, 0));
            LocalEndPoint = (IPEndPoint)local.Client.LocalEndPoint!;
        }
        catch
        {
            // The linked source is created before the socket, so it has to be released here if
            // binding fails.
            lifetime.Dispose();
            throw;
        }
    }
    internal static Task<HttpUdpBridge> StartAsync(HttpTransportRouting.Route route, int port, CancellationToken token) =>
        StartAsync(ct => route.OpenAsync("udp", port, ct), token);
    internal static async Task<HttpUdpBridge> StartAsync(Func<CancellationToken, Task<Stream>> connect, CancellationToken token)
    {
        var bridge = new HttpUdpBridge(connect, token);
        try
        {
            var stream = await bridge.ConnectAsync(retryInitialOpen: true).ConfigureAwait(false);
            // Not awaited. RunAsync lives as long as the bridge and disposes the bridge itself
            // when it exits.
            _ = bridge.RunAsync(stream);
            return bridge;
        }
        catch { bridge.Dispose(); throw; }
    }
    private async Task<Stream> ConnectAsync(bool retryInitialOpen = false)
    {
        // Create one stateless datagram frame tunnel. This works on normal HTTPS
        // forward proxies and never falls back to CONNECT/raw proxy datagrams.
        CancellationTokenSource? deadline = retryInitialOpen
            ? CancellationTokenSource.CreateLinkedTokenSource(token) : null;
        // Only the first open gets this budget. With 2 s pauses, instant failures give attempts
        // near 0, 2, 4 and 6 s before the deadline cancels the connect or the delay.
        deadline?.CancelAfter(TimeSpan.FromSeconds(8));
        var target = deadline?.Token ?? token;
        try
        {
            while (true)
            {
                // Lifetime cancellation is never caught. Without retryInitialOpen the first
                // failure is rethrown, because RunAsync paces reconnects itself.
                try { return await connect(target).ConfigureAwait(false); }
                catch when (!token.IsCancellationRequested)
                {
                    if (!retryInitialOpen || target.IsCancellationRequested) throw;
                    await Task.Delay(TimeSpan.FromSeconds(2), target).ConfigureAwait(false);
                    ProxyDiagnostics.Write("HTTPS UDP stream was not immediately ready; retrying without using a direct or raw fallback.");
                }
            }
        }
        finally { deadline?.Dispose(); }
    }
    /// <summary>
    /// PumpAsync only ends by throwing, because both pumps loop forever. Each failure closes the
    /// stream, and single-attempt reconnects are then tried 2 s apart until one succeeds or the
    /// lifetime is cancelled.
    /// </summary>
    private async Task RunAsync(Stream stream)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                try { await PumpAsync(stream).ConfigureAwait(false); }
                catch when (!token.IsCancellationRequested)
                {
                    ProxyDiagnostics.Write("HTTPS UDP transport closed; reconnecting through the configured proxy; no direct fallback.");
                }
                finally { await stream.DisposeAsync().ConfigureAwait(false); }
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                    try { stream = await ConnectAsync().ConfigureAwait(false); break; }
                    catch when (!token.IsCancellationRequested)
                    { ProxyDiagnostics.Write("HTTPS UDP reconnect failed; retrying through the configured proxy in 2 seconds."); }
                }
            }
        }
        catch when (token.IsCancellationRequested) { }
        finally
        {
            // Runs on every exit, including the swallowed cancellation, and disposes the bridge so
            // the UDP port is released.
            await stream.DisposeAsync().ConfigureAwait(false);
            Dispose();
        }
    }
    /// <summary>
    /// Both directions share one linked token. The first pump to fault decides the outcome, and the
    /// double await rethrows its exception.
    /// </summary>
    private async Task PumpAsync(Stream stream)
    {
        using var flow = CancellationTokenSource.CreateLinkedTokenSource(token);
        var pumps = new[] { Inbound(), Outbound() };
        try { await await Task.WhenAny(pumps).ConfigureAwait(false); }
        finally
        {
            // Cancelling the flow token and closing the stream unblocks the surviving pump,
            // whichever call it is waiting in.
            flow.Cancel();
            await stream.DisposeAsync().ConfigureAwait(false);
            // Observe and suppress cancellation/close exceptions from the sibling
            // pump instead of leaving a partially-observed WhenAny task pending.
            try { await Task.WhenAll(pumps).ConfigureAwait(false); } catch { }
        }
        async Task Outbound()
        {
            while (true)
            {
                // A null frame means the stream ended. It is turned into an exception so PumpAsync
                // fails and RunAsync reconnects.
                var datagram = await DatagramFraming.ReadAsync(stream, flow.Token).ConfigureAwait(false)
                               ?? throw new EndOfStreamException("HTTPS datagram transport closed.");
                var target = Volatile.Read(ref consumer);
                // Datagrams that arrive before a consumer is known are dropped, not queued.
                if (target is null) continue;
                // Never relay off-loopback source IPv6/zone information from
                // the game. The remote endpoint deliberately stays pinned.
                await local.SendAsync(datagram, target, flow.Token).ConfigureAwait(false);
            }
        }
        async Task Inbound()
        {
            while (true)
            {
                var packet = await local.ReceiveAsync(flow.Token).ConfigureAwait(false);
                // Drops datagrams from non-loopback sources, from loopback endpoints other than
                // the consumer, and any over 65507 bytes (65535 minus the 8-byte UDP and 20-byte
                // IPv4 headers). With no consumer set, CompareExchange installs this sender and
                // returns null, so the final fallback compares the sender with itself. A racing
                // winner is returned instead and compared normally.
                if (!IPAddress.IsLoopback(packet.RemoteEndPoint.Address) ||
                    !(Volatile.Read(ref consumer) ?? Interlocked.CompareExchange(ref consumer, packet.RemoteEndPoint, null) ?? packet.RemoteEndPoint)
                        .Equals(packet.RemoteEndPoint) || packet.Buffer.Length > 65507) continue;
                await DatagramFraming.WriteAsync(stream, packet.Buffer, flow.Token).ConfigureAwait(false);
            }
        }
    }
    public void Dispose()
    {
        // The Exchange makes the body run only once, even when RunAsync's finally and a caller
        // race. Cancelling before closing the socket means the resulting errors are seen as
        // cancellation, not as a transport failure to reconnect from.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        local.Dispose();
        lifetime.Dispose();
    }
}
