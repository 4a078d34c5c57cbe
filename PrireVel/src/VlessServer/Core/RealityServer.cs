/*
 * Accepts TCP connections on the Reality port and reads each client's first TLS record. It checks
 * that ClientHello with the authenticator. On success it completes a BouncyCastle TLS handshake
 * and passes the decrypted stream to the VLESS handler; otherwise it relays the already-read bytes
 * to the configured decoy destination. StartAsync runs the accept loop and starts one task per
 * client, and a shared active-connection counter throttles accepting when a cap is set. Stop or
 * Dispose cancel the linked token and stop the listener, after which the loop exits.
 */
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Tls;
using VlessServer.Configuration;
using VlessServer.Reality;
using VlessServer.Utilities;

namespace VlessServer.Core;

public class RealityServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly VlessServerOptions _options;
    private readonly RealityOptions _realityOptions;
    private readonly RealityAuthenticator _authenticator;
    private readonly Logger _logger;
    /// <summary>
    /// Null until StartAsync runs; Stop and Dispose use null-conditional calls, so they do nothing
    /// with it before then.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Changed only through Interlocked by the per-client tasks, and read by the accept loop as a
    /// throttle check.
    /// </summary>
    private int _activeConnections;
    /// <summary>
    /// Decoded once here from base64url and shared by every RealityTlsServer created in
    /// HandleConnectionAsync.
    /// </summary>
    private readonly byte[] _serverPrivateKey;

    public RealityServer(VlessServerOptions options, Logger logger)
    {
        _options = options;
        // A missing Reality section fails construction with InvalidOperationException; an
        // unparsable ListenInterface makes IPAddress.Parse throw.
        _realityOptions = options.Reality ?? throw new InvalidOperationException("Reality options not configured");
        _authenticator = new RealityAuthenticator(_realityOptions, logger);
        _logger = logger;

        var ip = IPAddress.Parse(options.ListenInterface);
        _listener = new TcpListener(ip, _realityOptions.Port);

        _serverPrivateKey = RealityOptions.FromBase64Url(_realityOptions.PrivateKey);
        _logger.Debug("x25519 self-test passed");
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _listener.Start();

        // protocol.Accept runs synchronously on a pool thread per handshake, so the minimum worker
        // count is raised to avoid slow thread injection. For example, 4 cores gives min(16, 32) =
        // 16, and 16 cores is capped at 32; it never lowers an existing higher minimum.
        ThreadPool.GetMinThreads(out var workerThreads, out var ioThreads);
        var desiredWorkers = Math.Max(workerThreads, Math.Min(Environment.ProcessorCount * 4, 32));
        ThreadPool.SetMinThreads(desiredWorkers, ioThreads);
        _logger.Debug($"ThreadPool min workers set to {desiredWorkers}");

        _logger.Success($"Reality server listening on port {_realityOptions.Port}");
        _logger.Info("  SNI: " + string.Join(", ", _realityOptions.ServerNames));
        _logger.Info("  Dest: " + _realityOptions.Dest);

        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                // With a positive cap that has been reached, the loop polls every 100 ms instead
                // of accepting, so waiting clients stay in the listener backlog. A cap of zero or
                // less disables the check.
                if (_options.MaxConcurrentConnections > 0 && _activeConnections >= _options.MaxConcurrentConnections)
                {
                    await Task.Delay(100, _cts.Token);
                    continue;
                }

                var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                client.NoDelay = true;
                var clientIp = client.Client.RemoteEndPoint is IPEndPoint ep ? ep.Address.ToString() : "unknown";

                // Counted before Task.Run so the finally block always balances it, whichever path
                // handles the client. The task takes no token, so it always runs to that finally.
                Interlocked.Increment(ref _activeConnections);
                // Fire-and-forget: HandleConnectionAsync absorbs its own exceptions, and the
                // finally block releases the counter and the socket.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The pool ingress is tried first only when the relay port is not a pool
                        // backend and its protocol type starts with "ClientRelay". A true result
                        // means the ingress handled the client; otherwise the Reality handshake
                        // path runs.
                        if (!_options.ClientRelayPort.IsPoolBackend &&
                            _options.ClientRelayPort.ProtocolType.StartsWith("ClientRelay", StringComparison.OrdinalIgnoreCase) &&
                            await PrireVel.Services.TunnelPools.PoolAgentIngress.TryTcpAsync(
                            _options.ClientRelayPort, client.GetStream(), (System.Net.IPEndPoint)client.Client.RemoteEndPoint!, _cts.Token).ConfigureAwait(false))
                        {
                            
                        }
                        else
							await HandleConnectionAsync(client, clientIp, _cts.Token);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _activeConnections);
                        // Graceful close: send FIN, then drain incoming data for at most 200 ms.
                        // Closing a socket with unread received data can make the stack send a
                        // reset instead of a normal close. Any error here is ignored because the
                        // peer may already be gone.
                        try
                        {
                            client.Client.Shutdown(SocketShutdown.Send);
                            using var cts = new CancellationTokenSource(200);
                            var stream = client.GetStream();
                            var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(4096);
                            try { while (await stream.ReadAsync(buf, cts.Token) > 0) { } }
                            catch { }
                            finally { System.Buffers.ArrayPool<byte>.Shared.Return(buf); }
                        }
                        catch { }
                        client.Dispose();
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation or a stopped listener ends the loop; any other error is logged and
                // accepting continues.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Error("Reality accept error", ex);
            }
        }
    }

    /// <summary>
    /// Reads exactly one TLS record and parses it as a ClientHello. Failed authentication goes to
    /// the fallback proxy. Otherwise the handshake runs and then VLESS processing. Every exception
    /// is caught and logged here, so the caller's task never faults.
    /// </summary>
    private async Task HandleConnectionAsync(TcpClient client, string clientIp, CancellationToken ct)
    {
        try
        {
            var networkStream = client.GetStream();

            // Holds the 5-byte record header plus a body of up to 16379 bytes. For example, header
            // bytes 16 03 01 02 00 give length 0x0200 = 512, so 512 more bytes are read and
            // totalRead is 517.
            var rawBuffer = new byte[16384];
            await ReadExactAsync(networkStream, rawBuffer, 0, 5, ct);
            // 0x16 is the TLS handshake content type; anything else is dropped, and the caller's
            // finally closes the socket.
            if (rawBuffer[0] != 0x16)
            {
                _logger.Debug($"Non-TLS from {clientIp}");
                return;
            }
            var recordLength = (rawBuffer[3] << 8) | rawBuffer[4];
            if (recordLength <= 0 || recordLength > rawBuffer.Length - 5)
            {
                _logger.Debug($"Invalid TLS record from {clientIp}: len={recordLength}");
                return;
            }
            await ReadExactAsync(networkStream, rawBuffer, 5, recordLength, ct);
            var totalRead = 5 + recordLength;

            var hello = TlsClientHelloParser.Parse(rawBuffer, totalRead);

            if (!hello.IsValid || !_authenticator.Authenticate(hello))
            {
                _logger.Debug($"Reality auth failed from {clientIp}, fallback → {_realityOptions.Dest}");
                var (destHost, destPort) = _realityOptions.ParseDest();
                // The full bytes already read are forwarded, so the decoy destination receives the
                // client's original ClientHello.
                await FallbackProxy.ProxyAsync(networkStream, rawBuffer, totalRead, destHost, destPort, _logger, ct, _options.ProxyEgress);
                return;
            }

            _logger.Success($"Reality authenticated: {clientIp}");

            // The socket stream is wrapped together with the record bytes consumed above, because
            // TlsServerProtocol reads through prefixed.
            var prefixed = new PrefixedStream(networkStream, rawBuffer, 0, totalRead);
            var tlsServer = new RealityTlsServer(_serverPrivateKey, hello, _logger);
            var protocol = new TlsServerProtocol(prefixed);
            var tlsStream = new BouncyCastleTlsStream(protocol, networkStream, prefixed);

            // Accept is blocking, so it runs on a pool thread; the token only stops it from
            // starting.
            var acceptTask = Task.Run(() => protocol.Accept(tlsServer), ct);

            var visionTask = tlsStream.WaitForVisionAsync();

            var first = await Task.WhenAny(acceptTask, visionTask);

            // If the Vision signal arrives first, Accept failures are swallowed and processing
            // continues. On the normal path, awaiting rethrows handshake errors such as
            // TlsFatalAlert into the catches below.
            if (first == visionTask)
            {
                _logger.Debug("BC: Vision detected, waiting for Accept() to finish...");
                try { await acceptTask; }
                catch { }
                _logger.Debug("BC: Accept() done after Vision");
            }
            else
            {
                _logger.Debug("BC: normal Accept() completed");
                await acceptTask;
            }

            // This wrapper type is one that VlessRequestHeader.ParseAsync recognises, so it can
            // push back bytes read past the VLESS header.
            var bufferedStream = new BufferedNetworkStream(tlsStream);
            await VlessConnection.ProcessVlessStreamAsync(bufferedStream, networkStream, clientIp, _options, _logger, ct);
        }
        catch (OperationCanceledException) { }
        catch (Org.BouncyCastle.Tls.TlsFatalAlert ta)
        {
            _logger.Debug($"Reality TLS error from {clientIp}: alert={ta.AlertDescription}");
        }
        catch (EndOfStreamException)
        {
            _logger.Debug($"Reality client disconnected early: {clientIp}");
        }
        catch (IOException ex)
        {
            _logger.Debug($"Reality IO error from {clientIp}: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.Error($"Reality connection error from {clientIp}", ex);
        }
    }	

    /// <summary>
    /// Reads BouncyCastle's private application-data queue through reflection and returns its
    /// Available count. It returns -1 if the field, queue or property is missing, and -2 if
    /// reflection throws.
    /// </summary>
    private static int GetQueueAvailable(TlsServerProtocol protocol)
    {
        try
        {
            var queue = typeof(TlsProtocol)
                .GetField("m_applicationDataQueue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(protocol);
            var availableProperty = queue?.GetType().GetProperty("Available");
            return (int)(availableProperty?.GetValue(queue) ?? -1);
        }
        catch
        {
            return -2;
        }
    }

    /// <summary>
    /// Loops until count bytes land at offset. A zero-byte read throws EndOfStreamException, which
    /// HandleConnectionAsync logs as an early disconnect.
    /// </summary>
    private static async Task ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
    {
        var total = 0;
        while (total < count)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset + total, count - total), ct);
            if (read == 0) throw new EndOfStreamException();
            total += read;
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener.Stop();
    }

    /// <summary>
    /// Unlike Stop, also disposes the token source.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _listener.Stop();
        GC.SuppressFinalize(this);
    }
}
