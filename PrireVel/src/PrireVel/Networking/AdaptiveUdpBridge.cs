/*
 * Relays datagrams between a local consumer on a loopback UDP socket and a remote transport, which
 * is either a native UDP socket or an HTTPS stream of framed datagrams. Startup opens native UDP
 * and checks it with an echo probe; if no echo comes back it tries HTTPS, and it keeps an
 * unverified native socket only when HTTPS also fails. A background loop then pumps the chosen
 * transport, re-probes native UDP now and then, moves to HTTPS when echoes stop, and retries a
 * lost transport every two seconds. The gate lock guards the active transports and the pending
 * probe state, while the consumer endpoint is shared through volatile and interlocked access.
 * Disposal runs once, either when the token is cancelled or when the loop exits.
 */
using System.Net;
using System.Net.Sockets;
using Localtonet.HttpTransport;

namespace PrireVel.Networking;

internal sealed class AdaptiveUdpBridge : IDisposable
{
    private readonly Func<CancellationToken, Task<UdpClient>> connectNative;
    private readonly Func<CancellationToken, Task<Stream?>> connectHttps;
    private readonly UdpClient local;
    internal IPEndPoint LocalEndPoint { get; }
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime;
    private readonly CancellationToken token;
    private readonly TimeSpan probeTimeout;
    private readonly TimeSpan probeInterval;
    private readonly TimeSpan unsupportedInterval;
    private UdpClient? activeNative;
    private Stream? activeHttps;
    private IPEndPoint? consumer;
    private byte[]? pendingNonce;
    private TaskCompletionSource? pendingEcho;
    private CancellationTokenRegistration cancellation;
    private int disposed;

    /// <summary>
    /// Pins the endpoint that inbound datagrams go to. Only a loopback address with a nonzero port
    /// is accepted. A copy is stored, and from then on ReceiveConsumerAsync accepts packets from
    /// this endpoint alone.
    /// </summary>
    internal void BindConsumer(IPEndPoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!IPAddress.IsLoopback(endpoint.Address) || endpoint.Port == 0)
        {
            throw new ArgumentException("The datagram consumer must be a bound loopback endpoint.", nameof(endpoint));
        }

        Volatile.Write(ref consumer, new IPEndPoint(endpoint.Address, endpoint.Port));
    }

    /// <summary>
    /// With the consumer cleared, the next loopback sender claims it in ReceiveConsumerAsync. Until
    /// then, SendConsumerAsync drops inbound datagrams.
    /// </summary>
    internal void ResetConsumer()
    {
        Volatile.Write(ref consumer, null);
    }

    /// <summary>
    /// Binds the consumer-facing socket to an ephemeral loopback port. The lifetime source is
    /// linked to the caller's token, so either external cancellation or Dispose stops all work. If
    /// the bind fails, the catch disposes lifetime, because no caller ever gets the object to
    /// dispose.
    /// </summary>
    private AdaptiveUdpBridge(
        Func<CancellationToken, Task<UdpClient>> connectNative,
        Func<CancellationToken, Task<Stream?>> connectHttps,
        CancellationToken token,
        TimeSpan probeTimeout,
        TimeSpan probeInterval,
        TimeSpan unsupportedInterval)
    {
        this.connectNative = connectNative;
        this.connectHttps = connectHttps;
        this.probeTimeout = probeTimeout;
        this.probeInterval = probeInterval;
        this.unsupportedInterval = unsupportedInterval;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        this.token = lifetime.Token;
        try
        {
            local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            LocalEndPoint = (IPEndPoint)local.Client.LocalEndPoint!;
        }
        catch
        {
            lifetime.Dispose();
            throw;
        }
    }

    internal static Task<AdaptiveUdpBridge> StartAsync(
        Func<CancellationToken, Task<UdpClient>> connectNative,
        Func<CancellationToken, Task<Stream?>> connectHttpsFallback,
        CancellationToken token)
    {
        // With these defaults the probe window is 1200 ms, split into three 400 ms attempts. A
        // verified native path is re-probed every 10 s. An unverifiable one triggers an HTTPS
        // attempt every 30 s.
        return StartAsync(connectNative, connectHttpsFallback, token, TimeSpan.FromMilliseconds(1200), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Holds the state of one native forwarding session. Its own token source is linked to the
    /// bridge token, so PumpNativeAsync can stop the three loops without disposing the bridge.
    /// </summary>
    private sealed class Flow : IDisposable
    {
        public AdaptiveUdpBridge owner = null!;
        public UdpClient native = null!;
        public bool supportsEcho;
        public CancellationTokenSource flow = null!;

        internal async Task ReadNativeAsync()
        {
            while (true)
            {
                UdpReceiveResult result = await native.ReceiveAsync(flow.Token).ConfigureAwait(false);
                // Echo-protocol packets are never forwarded to the consumer. Only one whose bytes
                // equal the pending nonce completes the running probe.
                if (UdpReachabilityProtocol.IsRequest(result.Buffer))
                {
                    lock (owner.gate)
                    {
                        if (owner.pendingNonce != null &&
                            result.Buffer.AsSpan().SequenceEqual(owner.pendingNonce))
                        {
                            owner.pendingEcho?.TrySetResult();
                        }
                    }
                    continue;
                }
                // Every other datagram goes to the consumer, or is dropped while no consumer is
                // set.
                await owner.SendConsumerAsync(result.Buffer, flow.Token).ConfigureAwait(false);
            }
        }

        internal async Task WriteNativeAsync()
        {
            while (true)
            {
                byte[] packet = await owner.ReceiveConsumerAsync(flow.Token).ConfigureAwait(false);
                await native.SendAsync(packet, flow.Token).ConfigureAwait(false);
            }
        }

        internal async Task<Stream?> ProbeAsync()
        {
            while (true)
            {
                // When echo is unsupported, the native path cannot be verified, so each wake-up
                // goes straight to an HTTPS attempt. A returned stream ends the session; a null
                // result keeps the loop going.
                await Task.Delay(supportsEcho ? owner.probeInterval : owner.unsupportedInterval, flow.Token).ConfigureAwait(false);
                if (!supportsEcho || !await owner.ProbeRunningAsync(native, flow.Token).ConfigureAwait(false))
                {
                    Stream? degraded = await owner.TryOpenHttpsAsync(flow.Token).ConfigureAwait(false);
                    if (degraded != null)
                    {
                        return degraded;
                    }
                }
            }
        }

        public void Dispose() => flow?.Dispose();
    }

    internal static async Task<AdaptiveUdpBridge> StartAsync(
        Func<CancellationToken, Task<UdpClient>> connectNative,
        Func<CancellationToken, Task<Stream?>> connectHttpsFallback,
        CancellationToken token,
        TimeSpan probeTimeout,
        TimeSpan probeInterval,
        TimeSpan unsupportedInterval)
    {
        // The constructor runs outside the try, but everything after it is covered by the catch,
        // which disposes the bridge on any failure.
        AdaptiveUdpBridge bridge = new(connectNative, connectHttpsFallback, token, probeTimeout, probeInterval, unsupportedInterval);
        try
        {
            bool reachable = false;
            Exception? nativeError = null;
            UdpClient? native = null;
            try
            {
                native = await bridge.OpenNativeAsync().ConfigureAwait(false);
                reachable = await bridge.ProbeStartupAsync(native).ConfigureAwait(false);
            }
            catch (Exception exception) when (!bridge.token.IsCancellationRequested)
            {
                // A failure to open or probe that was not caused by cancellation is kept as the
                // inner exception. The socket is closed so that HTTPS alone is attempted.
                nativeError = exception;
                bridge.CloseNative();
                native = null;
            }

            Stream? https = null;
            // HTTPS is tried whenever the startup probe got no echo, including when the native
            // socket opened but stayed silent.
            if (!reachable)
            {
                https = await bridge.TryOpenHttpsAsync().ConfigureAwait(false);
            }
            // If native opened but never echoed and HTTPS also failed, execution continues with
            // native and supportsEcho false.
            if (https == null && native == null)
            {
                throw new IOException("Native UDP and HTTPS datagram transport are unavailable.", nativeError);
            }
            // A working HTTPS stream is preferred over a native socket that could not be verified.
            if (https != null)
            {
                bridge.CloseNative();
            }

            // If the token is already cancelled, Register runs Dispose at once, and the next line
            // then throws instead of starting the loop.
            bridge.cancellation = bridge.token.Register(bridge.Dispose);
            bridge.token.ThrowIfCancellationRequested();
            // The loop runs in the background and nothing awaits it. When https is set, the native
            // socket passed here has already been closed and is never used.
            _ = bridge.RunAsync(native!, https, reachable);
            return bridge;
        }
        catch
        {
            bridge.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Caps the native connect at 15 s. The check under gate means a socket that arrives after
    /// Dispose has cancelled the lifetime is disposed here. Otherwise it is stored where
    /// CloseNative can reach it.
    /// </summary>
    private async Task<UdpClient> OpenNativeAsync()
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        UdpClient socket = await connectNative(timeout.Token).ConfigureAwait(false);
        lock (gate)
        {
            if (token.IsCancellationRequested)
            {
                socket.Dispose();
                token.ThrowIfCancellationRequested();
            }
            activeNative = socket;
        }
        return socket;
    }

    /// <summary>
    /// Returns null on any failure that is not bridge cancellation, including cancellation of
    /// operationToken alone. A stream that completes after the 15 s timeout or after cancellation
    /// is disposed under gate instead of being stored. connectHttps may return null, which then
    /// clears activeHttps.
    /// </summary>
    private async Task<Stream?> TryOpenHttpsAsync(CancellationToken operationToken = default)
    {
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token, operationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            Stream? stream = await connectHttps(timeout.Token).ConfigureAwait(false);
            lock (gate)
            {
                if (timeout.IsCancellationRequested)
                {
                    stream?.Dispose();
                    timeout.Token.ThrowIfCancellationRequested();
                }
                activeHttps = stream;
            }
            return stream;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends the same request up to three times, each with probeTimeout / 3 to get an exact echo;
    /// with defaults that is 3 × 400 ms. Non-matching replies are discarded. An attempt's timeout
    /// is swallowed, but bridge cancellation and socket errors propagate.
    /// </summary>
    private async Task<bool> ProbeStartupAsync(UdpClient socket)
    {
        byte[] request = UdpReachabilityProtocol.CreateRequest();
        for (int attempt = 0; attempt < 3; attempt++)
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(probeTimeout / 3);
            try
            {
                await socket.SendAsync(request, timeout.Token).ConfigureAwait(false);
                while (true)
                {
                    UdpReceiveResult reply = await socket.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                    if (reply.Buffer.AsSpan().SequenceEqual(request))
                    {
                        return true;
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
            }
        }
        token.ThrowIfCancellationRequested();
        return false;
    }

    /// <summary>
    /// Once the loop is on HTTPS it never returns to native. A lost stream is closed and reopened
    /// every 2 s until it succeeds or the token is cancelled.
    /// </summary>
    private async Task RunAsync(UdpClient native, Stream? https, bool supportsEcho)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (https != null)
                {
                    try
                    {
                        await PumpHttpsAsync(https).ConfigureAwait(false);
                    }
                    catch (Exception) when (!token.IsCancellationRequested)
                    {
                    }
                    finally
                    {
                        CloseHttps();
                        https = null;
                    }
                    while (!token.IsCancellationRequested && https == null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                        https = await TryOpenHttpsAsync().ConfigureAwait(false);
                    }
                }
                else
                {
                    try
                    {
                        // PumpNativeAsync returns a stream only when a probe decided to switch. If
                        // it throws, native forwarding broke, so HTTPS is tried immediately.
                        https = await PumpNativeAsync(native, supportsEcho).ConfigureAwait(false);
                    }
                    catch (Exception) when (!token.IsCancellationRequested)
                    {
                        // Disposes any stream already held in activeHttps before the field is
                        // overwritten by the new attempt.
                        CloseHttps();
                        https = await TryOpenHttpsAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        // The native socket is closed on every outcome. On a switch it is no
                        // longer needed; otherwise it is reopened below.
                        CloseNative();
                    }
                    if (https != null)
                    {
                        ProxyDiagnostics.Write("Native UDP round trip failed; switching datagrams to HTTPS over the existing route.");
                        native = null!;
                        continue;
                    }
                    // With HTTPS unavailable, native is reopened and re-probed every 2 s.
                    // supportsEcho takes the fresh probe's result, so a silent but open socket is
                    // still used.
                    while (!token.IsCancellationRequested)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                        try
                        {
                            native = await OpenNativeAsync().ConfigureAwait(false);
                            supportsEcho = await ProbeStartupAsync(native).ConfigureAwait(false);
                            break;
                        }
                        catch (Exception) when (!token.IsCancellationRequested)
                        {
                            CloseNative();
                        }
                    }
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            // Whatever ends the loop, the bridge is disposed. That closes the consumer socket,
            // because this task is the only forwarder.
            Dispose();
        }
    }

    /// <summary>
    /// Runs receive, send and probe loops on one flow token. All three loop forever, so read or
    /// write only complete by faulting, and awaiting them rethrows that fault. Only the probe loop
    /// can end normally, by returning an HTTPS stream.
    /// </summary>
    private async Task<Stream?> PumpNativeAsync(UdpClient native, bool supportsEcho)
    {
        using Flow flow = new()
        {
            owner = this,
            native = native,
            supportsEcho = supportsEcho,
            flow = CancellationTokenSource.CreateLinkedTokenSource(this.token)
        };
        Task readTask = flow.ReadNativeAsync();
        Task writeTask = flow.WriteNativeAsync();
        Task<Stream?> probeTask = flow.ProbeAsync();
        Task[] tasks = [readTask, writeTask, probeTask];
        try
        {
            Task completed = await Task.WhenAny(tasks).ConfigureAwait(false);
            if (completed == probeTask)
            {
                return await probeTask.ConfigureAwait(false);
            }
            await completed.ConfigureAwait(false);
            throw new EndOfStreamException("Native UDP forwarding ended.");
        }
        finally
        {
            // Cancels and drains all three loops, so none touches the native socket after the
            // caller closes it. Any probe state they left is then cleared.
            flow.flow.Cancel();
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
            lock (gate)
            {
                pendingNonce = null;
                pendingEcho = null;
            }
        }
    }

    /// <summary>
    /// ReadNativeAsync owns receives on the socket, so the nonce and completion are published under
    /// gate for it to match. RunContinuationsAsynchronously keeps TrySetResult, called inside the
    /// lock, from running this method's continuation inline. All three sends reuse one nonce, so a
    /// late echo of an earlier send still counts.
    /// </summary>
    private async Task<bool> ProbeRunningAsync(UdpClient native, CancellationToken token)
    {
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        byte[] request = UdpReachabilityProtocol.CreateRequest();
        lock (gate)
        {
            pendingNonce = request;
            pendingEcho = completion;
        }
        try
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(probeTimeout / 3);
                try
                {
                    await native.SendAsync(request, timeout.Token).ConfigureAwait(false);
                    await completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
                    return true;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                }
            }
            token.ThrowIfCancellationRequested();
            return false;
        }
        finally
        {
            lock (gate)
            {
                pendingNonce = null;
                pendingEcho = null;
            }
        }
    }

    /// <summary>
    /// Bridges the consumer and the stream in two loops that both end only by exception. await
    /// await rethrows the first failure, for example EndOfStreamException when
    /// DatagramFraming.ReadAsync returns null. The finally disposes the stream so that blocked
    /// reads are released before the drain.
    /// </summary>
    private async Task PumpHttpsAsync(Stream stream)
    {
        using CancellationTokenSource flow = CancellationTokenSource.CreateLinkedTokenSource(token);
        async Task ReadFromStreamAsync()
        {
            while (true)
            {
                byte[] payload = await DatagramFraming.ReadAsync(stream, flow.Token).ConfigureAwait(false)
                    ?? throw new EndOfStreamException("HTTPS datagram transport closed.");
                await SendConsumerAsync(payload, flow.Token).ConfigureAwait(false);
            }
        }

        async Task ReadFromConsumerAsync()
        {
            while (true)
            {
                byte[] payload = await ReceiveConsumerAsync(flow.Token).ConfigureAwait(false);
                await DatagramFraming.WriteAsync(stream, payload, flow.Token).ConfigureAwait(false);
            }
        }

        Task[] tasks = [ReadFromConsumerAsync(), ReadFromStreamAsync()];
        try
        {
            await await Task.WhenAny(tasks).ConfigureAwait(false);
        }
        finally
        {
            flow.Cancel();
            stream.Dispose();
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
        }
    }

    private async Task<byte[]> ReceiveConsumerAsync(CancellationToken token)
    {
        while (true)
        {
            UdpReceiveResult result = await local.ReceiveAsync(token).ConfigureAwait(false);
            // Skips non-loopback senders and payloads over 65507 bytes, the largest UDP payload
            // over IPv4 (65535 − 20 IP header − 8 UDP header).
            if (!IPAddress.IsLoopback(result.RemoteEndPoint.Address) || result.Buffer.Length > 65507)
            {
                continue;
            }
            IPEndPoint current = Volatile.Read(ref consumer) ?? Interlocked.CompareExchange(ref consumer, result.RemoteEndPoint, null) ?? result.RemoteEndPoint;
            if (current.Equals(result.RemoteEndPoint))
            {
                return result.Buffer;
            }
        }
    }

    private async Task SendConsumerAsync(byte[] packet, CancellationToken token)
    {
        // Datagrams arriving while no consumer is bound are silently dropped.
        IPEndPoint? endpoint = Volatile.Read(ref consumer);
        if (endpoint != null)
        {
            await local.SendAsync(packet, endpoint, token).ConfigureAwait(false);
        }
    }

    private void CloseNative()
    {
        lock (gate)
        {
            activeNative?.Dispose();
            activeNative = null;
        }
    }

    private void CloseHttps()
    {
        lock (gate)
        {
            activeHttps?.Dispose();
            activeHttps = null;
        }
    }

    /// <summary>
    /// The Interlocked flag makes repeated or concurrent calls a no-op. lifetime is cancelled
    /// before the sockets close, so the open methods see cancellation under gate, and the pump
    /// loops treat the resulting socket errors as cancellation.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        lifetime.Cancel();
        local.Dispose();
        CloseNative();
        CloseHttps();
        cancellation.Unregister();
        lifetime.Dispose();
    }
}
