/*
 * Runs a Shadowsocks server for one relay port. TCP connections come in through StartAsync. UDP
 * datagrams come either from a listener that the constructor opens or through
 * HandlePoolDatagramAsync, when a pool agent owns the socket. For each TCP connection the code
 * reads the client's salt and decrypts the first chunk to get the target address. It then checks
 * the client IP and the access rules, and connects through an injected egress, an upstream proxy
 * or a direct socket. After that it pumps data both ways, with rate limiting and byte metering.
 * UDP packets take the same checks, then reuse a per-key direct session or SOCKS5 association
 * whose own receive loop encrypts replies back. Background loops evict idle entries and batch
 * bandwidth counts, and StopAsync tears everything down once.
 */
using PrireVel.Models;
using PrireVel.Models.Tunnel;
using PrireVel.Models.Tunnel.Shadowsocks;
using PrireVel.Services;
using PrireVel.Services.TunnelPools;
using PrireVel.StaticContent;
using PrireVel.Tunnels.Helpers.Shadowsocks;
using PrireVel.Interfaces;
using PrireVel.Workers;
using Newtonsoft.Json;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Channels;
using PrireVel.Helpers;

namespace PrireVel.Tunnels.Helpers;

/// <summary>
/// One cipher instance, built from the port's basic-auth credentials, serves every TCP connection
/// and every UDP packet. DisposeAsync stops the helper before disposing that cipher.
/// </summary>
public class ShadowSocksHelper : IAsyncDisposable
{
    /// <summary>
    /// Rented arrays can be longer than requested, so every read and copy below passes an explicit
    /// length rather than the array's Length.
    /// </summary>
    private static readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Shared;
    /// <summary>
    /// Size of the rented buffer for the target-to-client direction of each TCP connection. The
    /// same value sets the direct target socket's kernel buffers.
    /// </summary>
    private const int DEFAULT_BUFFER_SIZE = 131072;
    /// <summary>
    /// Starting size of the reply framing buffer in ReceiveFromTargetAsync. The buffer is re-rented
    /// larger when a datagram plus its address header does not fit.
    /// </summary>
    private const int UDP_BUFFER_SIZE = 8192;
    /// <summary>
    /// Turns on the bandwidth channel and lets PoolAgentIngress divert UDP packets before they are
    /// decrypted.
    /// </summary>
    private bool _isClientRelay = false;

    /// <summary>
    /// Stays null in isolated transport mode. UDP replies then go only through the caller's reply
    /// delegate.
    /// </summary>
    private UdpClient? _udpServer;
    private CancellationToken _appToken;
    private ClientRelayPort _clientRelayPortMain;
    private Socket? _tcpListener;
    /// <summary>
    /// Each limiter exists only when its limit is above zero. The matching bool flag is set at the
    /// same moment, so every WaitAsync call behind a flag has a non-null limiter.
    /// </summary>
    private TcpGlobalRateLimiter? _rateLimiterForDownload;
    private TcpGlobalRateLimiter? _rateLimiterForUpload;
    private bool _isRateLimiterForDownload;
    private bool _isRateLimiterForUpload;
    private ShadowsocksCipher _cipher;
    /// <summary>
    /// 0 while running, 1 once stopped. StopAsync swaps it atomically so its body runs at most
    /// once.
    /// </summary>
    private int _stopped;

    private readonly ConcurrentDictionary<string, UdpRelaySession> _udpSessions = new();
    /// <summary>
    /// The cleanup loop checks every 60 seconds, so an idle session can linger for up to about six
    /// minutes before it is removed.
    /// </summary>
    private readonly TimeSpan _udpTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The channel is bounded to 4096 entries and drops the oldest count when full. Relay loops
    /// therefore never block on metering; a lagging reader loses old counts instead.
    /// </summary>
    private readonly Channel<int> _bandwidthChannel = Channel.CreateBounded<int>(new BoundedChannelOptions(4096)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.DropOldest,
    });

    /// <summary>
    /// SOCKS5 UDP associations through the upstream proxy. They use the same key format as the
    /// direct sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, UpstreamUdpState>
        _activeUdpAssociations = new();
    /// <summary>
    /// An association idle for longer than 10 minutes is disposed by the janitor, which wakes every
    /// 15 seconds.
    /// </summary>
    private readonly TimeSpan _assocIdleTimeout = TimeSpan.FromMinutes(10);
    private readonly TimeSpan _janitorInterval = TimeSpan.FromSeconds(15);
    private CancellationTokenSource? _janitorCts;

    private readonly PrireVel.Interfaces.IProxyEgress? _egress;

    /// <summary>
    /// The constructor calls this once. The null check keeps a second call from starting another
    /// janitor loop.
    /// </summary>
    private void EnsureJanitor(CancellationToken appToken)
    {
        if (_janitorCts is not null) return;

        _janitorCts = CancellationTokenSource.CreateLinkedTokenSource(appToken);

        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(_janitorInterval);

            try
            {
                // Cancelling the linked token makes WaitForNextTickAsync throw. The empty catch
                // below then ends the loop quietly.
                while (await timer.WaitForNextTickAsync(_janitorCts.Token))
                {
                    // The loop walks a snapshot, so entries added or removed while it runs do not
                    // affect this pass.
                    foreach (var kv in _activeUdpAssociations.ToArray())
                    {
                        if (DateTime.UtcNow - kv.Value.LastActivityUtc > _assocIdleTimeout)
                        {
                            // Only the caller that wins TryRemove disposes the state here. A
                            // receive loop or StopAsync that removed it first skips this branch.
                            if (_activeUdpAssociations.TryRemove(kv.Key, out var state))
                                await state.DisposeAsync().ConfigureAwait(false);
                        }
                    }
                }
            }
            catch
            {
            }
        }, _janitorCts.Token);
    }

    /// <summary>
    /// The per-user tracker is always updated, with upload meaning client-to-target. The channel
    /// only receives counts in client relay mode.
    /// </summary>
    private void ReportBandwidth(int bytes, bool upload)
    {
        StaticContent.TunnelTrafficTracker.RecordBytes(
            _clientRelayPortMain.UserDomainGuidId,
            upload ? bytes : 0,
            upload ? 0 : bytes);

        if (_isClientRelay)
            _bandwidthChannel.Writer.TryWrite(bytes);
    }

    /// <summary>
    /// The constructor does all startup work. It sets up the limiters and the cipher, resolves
    /// localhost, and opens the UDP listener unless transport is isolated. It then starts the
    /// cleanup and janitor loops, registers the tunnel, and hooks cancellation to StopAsync.
    /// </summary>
    public ShadowSocksHelper(
        ClientRelayPort clientRelayPort,
        int udpPort,
        CancellationToken cancellationToken,
        bool isClientRelay = false,
        PrireVel.Interfaces.IProxyEgress? egress = null,
        bool isolatedTransport = false)
    {
        _egress = egress;
        _isClientRelay = isClientRelay;
        _clientRelayPortMain = clientRelayPort;
        _appToken = cancellationToken;

        if (clientRelayPort.DownloadRateLimit > 0)
        {
            _rateLimiterForDownload = new(clientRelayPort.DownloadRateLimit);
            _isRateLimiterForDownload = true;
        }

        if (clientRelayPort.UploadRateLimit > 0)
        {
            _rateLimiterForUpload = new(clientRelayPort.UploadRateLimit);
            _isRateLimiterForUpload = true;
        }

        string username = _clientRelayPortMain.BasicAuthenticationUsername;
        string password = _clientRelayPortMain.BasicAuthenticationPassword;

        _cipher = new ShadowsocksCipher(username, password);

        // This mutates the shared ClientRelayPort. It uses the first address that DNS returns for
        // localhost, or the IPv4 loopback if resolution throws.
        if (_clientRelayPortMain.ServerIp == "localhost")
        {
            try
            {
                _clientRelayPortMain.ServerIp = System.Net.Dns.GetHostAddresses("localhost")[0].ToString();
            }
            catch (Exception)
            {
                _clientRelayPortMain.ServerIp = IPAddress.Loopback.ToString();
            }
        }

        // In isolated transport the UDP socket is owned by the pool agent; do not
        // create a second listener on the same port.
        if (!isolatedTransport)
        {
            // Binding fails with an exception if the port is already in use, and the constructor
            // then throws.
            _udpServer = new UdpClient(udpPort);
            _udpServer.Client.ReceiveBufferSize = 262144;
            _udpServer.Client.SendBufferSize = 262144;

            _ = Task.Run(() => HandleUdpAsync(cancellationToken), cancellationToken);
        }

        // Session cleanup runs even in isolated mode, because sessions can still be created
        // through HandlePoolDatagramAsync.
        _ = Task.Run(() => CleanupUdpSessionsAsync(cancellationToken), cancellationToken);

        EnsureJanitor(cancellationToken);

        if (!isolatedTransport)
            StaticValues.sessionStatus.UserTunnel.AddOrUpdate(_clientRelayPortMain.UserDomainGuidId, _clientRelayPortMain, (key, oldValue) =>
            {
                return clientRelayPort;
            });

        // The callback is async void. The try/catch keeps a failing StopAsync from surfacing as an
        // unhandled exception.
        cancellationToken.Register(async () =>
        {
            try
            {
                await StopAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        });

        if (_isClientRelay)
        {
            // Each cycle drains the channel for up to 10 seconds, sends the total, then sleeps 10
            // seconds, so reports go out roughly every 20 seconds. For example, counts of 1500 and
            // 700 are sent as one tuple holding the relay id and 2200.
            _ = Task.Run(async () =>
            {
                int accumulatedBytes = 0;
                var reader = _bandwidthChannel.Reader;

                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(10000);

                        // After StopAsync completes the channel, WaitToReadAsync returns false.
                        // The inner loop then exits without an exception, so the final total is
                        // still sent.
                        while (await reader.WaitToReadAsync(cts.Token))
                        {
                            while (reader.TryRead(out int bytes))
                            {
                                accumulatedBytes += bytes;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // An OperationCanceledException here comes either from the 10-second
                        // window or from app shutdown. Only shutdown ends the loop.
                        if (cancellationToken.IsCancellationRequested)
                            break;
                    }

                    if (accumulatedBytes > 0)
                    {
                        try
                        {
                            SocketClientToWeb.Send(
                                "UpdateBandwidthUsage",
                                JsonConvert.SerializeObject((_clientRelayPortMain.UserRelayId, accumulatedBytes))
                            );
                            // The total is reset only after Send returns. If Send throws, the
                            // bytes carry over into the next report.
                            accumulatedBytes = 0;
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        await Task.Delay(10000, cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }, cancellationToken);
        }
    }

    /// <summary>
    /// This overload has no per-connection token, so only the app token can end the connection.
    /// </summary>
    public Task StartAsync(string clientIp, Stream clientStream)
        => StartAsync(clientIp, clientStream, CancellationToken.None);

    /// <summary>
    /// Handles one TCP client from its salt to its close. Every exit path, including rejection and
    /// parse failure, runs the finally block. That block disposes both streams and marks the data
    /// exchange finished.
    /// </summary>
    public async Task StartAsync(string clientIp, Stream clientStream, CancellationToken connectionToken)
    {
        // The linked token ends the connection when either the app or the caller cancels.
        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(_appToken, connectionToken);
        var cancellationToken = connectionCts.Token;
        // Disposing the tracker at method exit removes this connection from the user's active
        // count.
        using var trafficConnection = TunnelConnectionTracker.Track(_clientRelayPortMain.UserDomainGuidId);

        Stream? targetStream = null;
        Socket? targetSocket = null;
        ShadowsocksStreamDecryptor? decryptor = null;
        ShadowsocksStreamEncryptor? encryptor = null;
        IUpstreamProxy? upstreamProxy = null;

        try
        {
            try
            {
                // A rejected client's stream is closed immediately. The outer finally still runs
                // and disposes it again.
                if (!AllowedBlockedIpAdresses.GetIpIsAllowed(_clientRelayPortMain.ServerListenerPort, clientIp))
                {
                    clientStream?.Dispose();
                    return;
                }

                // ReadAsync may return fewer bytes than asked for, so the loop repeats until
                // SaltSize bytes arrive. A zero read means the client closed the connection first.
                byte[] saltBuffer = _bufferPool.Rent(_cipher.SaltSize);
                try
                {
                    int totalRead = 0;
                    while (totalRead < _cipher.SaltSize)
                    {
                        int read = await clientStream.ReadAsync(saltBuffer, totalRead, _cipher.SaltSize - totalRead, cancellationToken).ConfigureAwait(false);
                        if (read == 0) throw new IOException("Connection closed while reading salt");
                        totalRead += read;
                    }

                    // The salt is copied into an exact-size array, because the rented buffer may
                    // be longer and goes back to the pool.
                    byte[] salt = new byte[_cipher.SaltSize];
                    Array.Copy(saltBuffer, 0, salt, 0, _cipher.SaltSize);
                    decryptor = _cipher.CreateStreamDecryptor(salt);
                }
                finally
                {
                    _bufferPool.Return(saltBuffer);
                }

                // The first decrypted chunk starts with the target address header. Seven bytes is
                // the smallest valid header: one type byte, four IPv4 bytes and two port bytes.
                byte[] headerData = await decryptor.DecryptNextChunkAsync(clientStream, cancellationToken).ConfigureAwait(false);
                if (headerData == null || headerData.Length < 7) return;

                int offset = 0;
                byte addrType = headerData[offset++];
                string? targetHost = null;
                IPAddress? targetIp = null;
                int targetPort = 0;

                switch (addrType)
                {
                    case 1: // IPv4
                        if (headerData.Length < offset + 4 + 2) return;
                        targetIp = new IPAddress(headerData.AsSpan(offset, 4));
                        offset += 4;
                        targetPort = (headerData[offset] << 8) | headerData[offset + 1];
                        offset += 2;
                        break;
                    case 3: // Domain
                        // A domain entry is a length byte followed by that many UTF-8 bytes. For
                        // example, 03 0B "example.com" 01 BB gives port 443 and ends at offset 15.
                        if (headerData.Length < offset + 1) return;
                        int domainLen = headerData[offset++];
                        if (headerData.Length < offset + domainLen + 2) return;
                        targetHost = Encoding.UTF8.GetString(headerData, offset, domainLen);
                        offset += domainLen;
                        targetPort = (headerData[offset] << 8) | headerData[offset + 1];
                        offset += 2;
                        break;
                    case 4: // IPv6
                        if (headerData.Length < offset + 16 + 2) return;
                        targetIp = new IPAddress(headerData.AsSpan(offset, 16));
                        offset += 16;
                        targetPort = (headerData[offset] << 8) | headerData[offset + 1];
                        offset += 2;
                        break;
                    default: return;
                }

                // Bytes after the header in the same chunk are the client's first payload. They
                // are written to the target before the relay starts.
                byte[]? remainingData = null;
                if (offset < headerData.Length)
                {
                    remainingData = new byte[headerData.Length - offset];
                    Array.Copy(headerData, offset, remainingData, 0, remainingData.Length);
                }

                string targetAddress = targetHost ?? targetIp?.ToString();
                if (targetAddress == null) return;

                // isDenied first only records whether any access rules exist. The asynchronous ACL
                // lookup runs only in that case, and its negated result becomes the final
                // decision.
                bool isDenied = StaticValues.accessControlListDic.Any() || PoolNetworkScope.HasAccessRules;
                if (isDenied) isDenied = !await AccessControlListService.CanBeAccessAsync(_clientRelayPortMain.UserDomainGuidId, targetAddress);

                if (isDenied) return;

                PrireVel.Services.CommonService.CreateRequestLogAndAddQueue(_clientRelayPortMain.UserDomainGuidId, StaticValues.ipAddress, $"{targetAddress}:{targetPort}", clientIp, DateTime.Now, StaticValues.userInfoStatic.AuthTokenName, "SHADOWSOCKS");

                // The egress takes priority over the upstream proxy, which takes priority over a
                // direct socket. Only the direct path keeps a socket reference.
                if (_egress is not null)
                {
                    targetStream = await _egress.ConnectAsync(
                            targetAddress,
                            targetPort,
                            cancellationToken)
                        .ConfigureAwait(false);
                    targetSocket = null;
                }
                else if (_clientRelayPortMain.UpstreamEnabled)
                {
                    upstreamProxy = UpstreamHelper.CreateUpstream(_clientRelayPortMain);

                    targetStream = await upstreamProxy.ConnectAsync(targetIp, targetHost, (ushort)targetPort, cancellationToken).ConfigureAwait(false);
                    targetSocket = null;
                }
                else
                {
                    // With JustConnectWithIpv4 set, the socket is requested for IPv4 only. The
                    // connection then cannot reach an IPv6 target.
                    targetSocket = _clientRelayPortMain.JustConnectWithIpv4
                        ? MySocket.GetSocket(_clientRelayPortMain.UserDomainGuidId, AddressFamily.InterNetwork)
                        : MySocket.GetSocket(_clientRelayPortMain.UserDomainGuidId);

                    targetSocket.NoDelay = true;
                    targetSocket.ReceiveBufferSize = DEFAULT_BUFFER_SIZE;
                    targetSocket.SendBufferSize = DEFAULT_BUFFER_SIZE;

                    // Connecting gives up after 15 seconds, or earlier if the connection token is
                    // cancelled.
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

                    // When the header named a domain, ConnectAsync resolves it here.
                    if (targetIp is not null) await targetSocket.ConnectAsync(targetIp, targetPort, timeoutCts.Token).ConfigureAwait(false);
                    else await targetSocket.ConnectAsync(targetHost, targetPort, timeoutCts.Token).ConfigureAwait(false);

                    // The stream owns the socket, so disposing the stream closes it. The later
                    // Dispose of targetSocket is then a second dispose of the same socket.
                    targetStream = new NetworkStream(targetSocket, ownsSocket: true);
                }

                // The initial payload counts as upload, so it is rate limited and metered in the
                // same way as the relay loop.
                if (remainingData != null && remainingData.Length > 0)
                {
                    if (_isRateLimiterForUpload)
                        await _rateLimiterForUpload.WaitAsync(remainingData.Length, cancellationToken).ConfigureAwait(false);
                    await targetStream.WriteAsync(remainingData, 0, remainingData.Length, cancellationToken).ConfigureAwait(false);
                    ReportBandwidth(remainingData.Length, true);
                }

                // The server sends its own salt before any reply data. The client needs it to
                // decrypt the response stream.
                encryptor = _cipher.CreateStreamEncryptor();
                await encryptor.SendSaltAsync(clientStream, cancellationToken).ConfigureAwait(false);

                using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                try
                {
                    // In client relay mode, the connection ends as soon as either direction
                    // finishes. Otherwise it waits for both. The relay methods swallow their
                    // exceptions, so neither wait faults.
                    if (_isClientRelay)
                    {
                        var relayDownTask = RelayDecryptedToPlainAsync(decryptor, clientStream, targetStream, relayCts.Token);
                        var relayUpTask = RelayPlainToEncryptedAsync(targetStream, encryptor, clientStream, relayCts.Token);
                        await Task.WhenAny(relayDownTask, relayUpTask).ConfigureAwait(false);
                    }
                    else
                    {
                        Task[] tasks = { RelayDecryptedToPlainAsync(decryptor, clientStream, targetStream, relayCts.Token), RelayPlainToEncryptedAsync(targetStream, encryptor, clientStream, relayCts.Token) };
                        await Task.WhenAll(tasks).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Cancelling here stops whichever direction is still running once WhenAny
                    // returns.
                    relayCts.Cancel();
                }
            }
            catch
            {
            }
        }
        finally
        {
            // The exchange is keyed by the user id concatenated with the client IP.
            StaticValues.FinishDataExhange(_clientRelayPortMain.UserDomainGuidId.ToString() + clientIp);

            // Both cipher streams are disposed before the network streams. The upstream proxy is
            // disposed last, asynchronously.
            encryptor?.Dispose();
            decryptor?.Dispose();
            targetStream?.Dispose();
            targetSocket?.Dispose();
            clientStream?.Dispose();

            if (upstreamProxy is not null)
            {
                await upstreamProxy.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Moves client-to-target traffic one decrypted chunk at a time. A null or empty chunk means
    /// the client finished, and any exception also ends the loop quietly.
    /// </summary>
    private async Task RelayDecryptedToPlainAsync(ShadowsocksStreamDecryptor decryptor, Stream encryptedSource, Stream plainDest, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                byte[]? chunk = await decryptor.DecryptNextChunkAsync(encryptedSource, ct).ConfigureAwait(false);
                if (chunk == null || chunk.Length == 0) break;

                // The upload limiter is applied before each write, so the client is throttled at
                // the pace of its decrypted payload.
                if (_isRateLimiterForUpload)
                    await _rateLimiterForUpload.WaitAsync(chunk.Length, ct).ConfigureAwait(false);

                await plainDest.WriteAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                ReportBandwidth(chunk.Length, true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves target-to-client traffic through one rented buffer. It uses the download limiter and
    /// ends when the target reads zero bytes.
    /// </summary>
    private async Task RelayPlainToEncryptedAsync(Stream plainSource, ShadowsocksStreamEncryptor encryptor, Stream encryptedDest, CancellationToken ct)
    {
        byte[] buffer = _bufferPool.Rent(DEFAULT_BUFFER_SIZE);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int read = await plainSource.ReadAsync(buffer, 0, DEFAULT_BUFFER_SIZE, ct).ConfigureAwait(false);
                if (read == 0) break;

                if (_isRateLimiterForDownload)
                    await _rateLimiterForDownload.WaitAsync(read, ct).ConfigureAwait(false);

                await encryptor.EncryptAndSendAsync(buffer, 0, read, encryptedDest, ct).ConfigureAwait(false);
                ReportBandwidth(read, false);
            }
        }
        catch
        {
        }
        finally
        {
            _bufferPool.Return(buffer);
        }
    }

    /// <summary>
    /// A single loop receives every listener datagram. Each one is copied out of the shared buffer
    /// before processing is started without awaiting, so a slow target cannot stall other clients.
    /// </summary>
    private async Task HandleUdpAsync(CancellationToken cancellationToken)
    {
        byte[] recvBuf = ArrayPool<byte>.Shared.Rent(65535);
        var serverSocket = _udpServer.Client;
        // ReceiveFromAsync needs a template endpoint whose family matches the socket's.
        EndPoint remoteTemplate = new IPEndPoint(
            serverSocket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var recvResult = await serverSocket.ReceiveFromAsync(
                        recvBuf, SocketFlags.None, remoteTemplate, cancellationToken).ConfigureAwait(false);
                    // Datagrams whose sender is not an IP endpoint are ignored.
                    if (recvResult.RemoteEndPoint is not IPEndPoint clientEp) continue;

                    byte[] packet = new byte[recvResult.ReceivedBytes];
                    Buffer.BlockCopy(recvBuf, 0, packet, 0, recvResult.ReceivedBytes);
                    _ = ProcessUdpPacketAsync(packet, clientEp, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // StopAsync closed the UDP server.
                    return;
                }
                catch
                {
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(recvBuf);
        }
    }

    /// <summary>
    /// Handles one client datagram. Without a reply delegate, replies go out through _udpServer. A
    /// non-empty flowId keeps agent flows from the same source endpoint in separate sessions.
    /// </summary>
    private async Task ProcessUdpPacketAsync(byte[] packet, IPEndPoint clientEp, CancellationToken ct,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask>? reply = null, string flowId = "")
    {
        try
        {
            string clientIp = clientEp.Address.ToString();
            if (!PrireVel.Services.AllowedBlockedIpAdresses.GetIpIsAllowed(_clientRelayPortMain.ServerListenerPort, clientIp)) return;

            // In client relay mode, PoolAgentIngress may take the raw encrypted packet. If it
            // does, this method stops, and that path answers through _udpServer.
            if (_isClientRelay && PoolAgentIngress.TryUdp(
                    _clientRelayPortMain,
                    clientEp,
                    packet,
                    async (data, endpoint, token) =>
                    {
                        var o = _udpServer;
                        if (o is not null) await o.SendAsync(data, endpoint, token).ConfigureAwait(false);
                    },
                    ct)) return;

            // The UDP header layout matches the TCP one, so seven bytes is again the minimum.
            var (plainData, isDecrypted) = _cipher.DecryptUdp(packet);
            if (!isDecrypted || plainData == null || plainData.Length < 7) return;

            int offset = 0;
            byte addrType = plainData[offset++];
            string targetHost = null;
            IPAddress targetIp = null;
            int targetPort = 0;

            switch (addrType)
            {
                case 1: // IPv4
                    if (plainData.Length < offset + 6) return;
                    targetIp = new IPAddress(plainData.AsSpan(offset, 4));
                    offset += 4;
                    targetPort = (plainData[offset] << 8) | plainData[offset + 1];
                    offset += 2;
                    break;
                case 3: // Domain
                    if (plainData.Length < offset + 1) return;
                    int domainLen = plainData[offset++];
                    if (plainData.Length < offset + domainLen + 2) return;
                    targetHost = Encoding.UTF8.GetString(plainData, offset, domainLen);
                    offset += domainLen;
                    targetPort = (plainData[offset] << 8) | plainData[offset + 1];
                    offset += 2;
                    break;
                case 4: // IPv6
                    if (plainData.Length < offset + 18) return;
                    targetIp = new IPAddress(plainData.AsSpan(offset, 16));
                    offset += 16;
                    targetPort = (plainData[offset] << 8) | plainData[offset + 1];
                    offset += 2;
                    break;
                default:
                    return;
            }

            // The payload may be empty when the header fills the whole packet.
            byte[] payload = new byte[plainData.Length - offset];
            plainData.AsSpan(offset).CopyTo(payload);

            string targetAddress = targetHost ?? targetIp?.ToString();
            if (targetAddress == null) return;

            bool isDenied = PrireVel.StaticContent.StaticValues.accessControlListDic.Any() ||
                            PoolNetworkScope.HasAccessRules;
            if (isDenied) isDenied = !await PrireVel.Services.AccessControlListService.CanBeAccessAsync(
                _clientRelayPortMain.UserDomainGuidId, targetAddress);

            if (isDenied) return;

            // Interposition hook: forward through an external egress instead of the
            // UDP socket, rate-limited and metered like the rest of the tunnel. Replies are
            // Shadowsocks-encapsulated on the way back to the client.
            if (_egress is not null)
            {
                // The upload is metered only after SendUdpAsync returns. Each response is limited,
                // wrapped and encrypted inside the callback as it arrives.
                if (_isRateLimiterForUpload)
                    await _rateLimiterForUpload.WaitAsync(payload.Length, ct).ConfigureAwait(false);

                await _egress.SendUdpAsync(
                        targetAddress,
                        targetPort,
                        payload,
                        clientEp,
                        async (response, endpoint, token) =>
                        {
                            if (_isRateLimiterForDownload)
                                await _rateLimiterForDownload.WaitAsync(response.Payload.Length, token).ConfigureAwait(false);
                            var encrypted = _cipher.EncryptUdp(response.ToShadowsocksPacket());
                            await SendUdpReplyAsync(encrypted, endpoint, token, reply).ConfigureAwait(false);
                            ReportBandwidth(response.Payload.Length, false);
                        },
                        ct)
                    .ConfigureAwait(false);

                ReportBandwidth(payload.Length, true);
                return;
            }

            // Upstream hook: dedicated SOCKS5 UDP association per (client, target).
            if (_clientRelayPortMain.UpstreamEnabled)
            {
                // A missing UpstreamType is treated as SOCKS5, and only HTTP drops the packet.
                if ((_clientRelayPortMain.UpstreamType ?? "SOCKS5").ToUpperInvariant() == "HTTP")
                {
                    // HTTP upstream has no UDP protocol.
                    return;
                }

                string assocKey = $"{clientEp}|{targetAddress}:{targetPort}" + flowId;
                if (!_activeUdpAssociations.TryGetValue(assocKey, out var state))
                {
                    var upstreamProxy = UpstreamHelper.CreateUpstream(_clientRelayPortMain);
                    IPEndPoint relayEp;
                    IDisposable lifetime;
                    // A failure is rethrown to the outer catch, which drops the packet.
                    try
                    {
                        (relayEp, lifetime) = await upstreamProxy.CreateUdpAssociateAsync(ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        // A refused association leaves no upstream proxy behind.
                        await upstreamProxy.DisposeAsync().ConfigureAwait(false);
                        throw;
                    }

                    // Inside a pool network scope, the socket comes from MySocket; otherwise a
                    // plain UdpClient is used. Either is bound, as the receive loop below may
                    // start before the first send.
                    var relayClient = PoolNetworkScope.Current is null
                        ? new UdpClient(0, relayEp.AddressFamily)
                        : MySocket.GetUdpClient(null);

                    // The state holds the proxy, the relay endpoint, the local socket and the
                    // association lifetime, so all four can be disposed together.
                    state = new UpstreamUdpState
                    {
                        Proxy = upstreamProxy,
                        RelayEp = relayEp,
                        RelayClient = relayClient,
                        Lifetime = lifetime
                    };

                    // Another packet may have created the same key at the same time. The loser
                    // disposes its own state and adopts the winner's. If the winner has already
                    // gone, state becomes null and the packet is dropped below.
                    if (!_activeUdpAssociations.TryAdd(assocKey, state))
                    {
                        await state.DisposeAsync().ConfigureAwait(false);
                        _activeUdpAssociations.TryGetValue(assocKey, out state!);
                    }
                    else
                    {
                        // Only the state that won TryAdd gets a receive loop, so each association
                        // has exactly one reader.
                        _ = Task.Run(
                            async () =>
                            {
                                using var trafficConnection = TunnelConnectionTracker.Track(_clientRelayPortMain.UserDomainGuidId);
                                var relayRecvBuf = ArrayPool<byte>.Shared.Rent(65535);
                                var relaySocket = state.RelayClient.Client;
                                EndPoint relayRemote = new IPEndPoint(
                                    relaySocket.AddressFamily == AddressFamily.InterNetworkV6
                                        ? IPAddress.IPv6Any
                                        : IPAddress.Any, 0);

                                try
                                {
                                    // The loop runs until the state's token is cancelled or a
                                    // receive throws. Its finally then removes the key and
                                    // disposes the state.
                                    while (!state.Cts.IsCancellationRequested)
                                    {
                                        var result = await relaySocket.ReceiveFromAsync(
                                            relayRecvBuf, SocketFlags.None, relayRemote, state.Cts.Token).ConfigureAwait(false);
                                        // Any datagram from the relay counts as activity for the
                                        // janitor's idle check.
                                        state.Touch();

                                        if (result.RemoteEndPoint is not IPEndPoint respEp) continue;

                                        // The relay's datagram is RSV RSV FRAG, then the
                                        // target's address and port in the same form as the
                                        // Shadowsocks header, then the payload.
                                        if (result.ReceivedBytes < 10 || relayRecvBuf[2] != 0) continue;
                                        int respLen = result.ReceivedBytes - 3 - (relayRecvBuf[3] switch { 1 => 6, 4 => 18, _ => 2 + relayRecvBuf[4] + 1 });
                                        // Everything after RSV RSV FRAG is kept, meaning the
                                        // address header plus the payload. That is the plain form
                                        // a Shadowsocks UDP reply expects.
                                        byte[] plainResponse = relayRecvBuf.AsSpan(3, result.ReceivedBytes - 3).ToArray();

                                        if (_isRateLimiterForDownload)
                                            await _rateLimiterForDownload.WaitAsync(respLen, state.Cts.Token).ConfigureAwait(false);

                                        byte[] encrypted = _cipher.EncryptUdp(plainResponse);
                                        // Replies go to the client endpoint captured when the
                                        // association was created.
                                        await SendUdpReplyAsync(encrypted, clientEp, state.Cts.Token, reply).ConfigureAwait(false);
                                        ReportBandwidth(respLen, false);
                                    }
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    ArrayPool<byte>.Shared.Return(relayRecvBuf);
                                    _activeUdpAssociations.TryRemove(assocKey, out _);
                                    await state.DisposeAsync().ConfigureAwait(false);
                                }
                            },
                            state.Cts.Token);
                    }
                }

                // Null only after a lost TryAdd race whose winner was removed before the lookup.
                if (state == null) return;

                state.Touch();

                if (_isRateLimiterForUpload)
                    await _rateLimiterForUpload.WaitAsync(payload.Length, ct).ConfigureAwait(false);

                // Builds a SOCKS5 UDP request with RSV RSV FRAG set to 0, then the encoded target
                // address and the payload, and sends it to the relay endpoint the proxy returned.
                await state.RelayClient.SendAsync(new ReadOnlyMemory<byte>([0, 0, 0, .. PrireVel.Networking.ProxyConnector.EncodeAddress(targetAddress, targetPort), .. payload]), state.RelayEp, ct).ConfigureAwait(false);
                ReportBandwidth(payload.Length, true);
                return;
            }

            string sessionKey = $"{clientEp}|{targetAddress}:{targetPort}" + flowId;
            if (!_udpSessions.TryGetValue(sessionKey, out var session))
            {
                // A domain target gets an IPv4 socket, because targetIp is null in that case.
                var udpClient = PoolNetworkScope.Current is null
                    ? new UdpClient(targetIp?.AddressFamily ?? AddressFamily.InterNetwork)
                    : MySocket.GetUdpClient(null);
                udpClient.Client.ReceiveBufferSize = 262144;
                udpClient.Client.SendBufferSize = 262144;
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                // Connect fixes the default remote, so SendAsync below needs no endpoint. A domain
                // name is resolved synchronously here.
                udpClient.Connect(targetAddress, targetPort);

                var newSession = new UdpRelaySession
                {
                    ClientEp = clientEp,
                    TargetHost = targetAddress,
                    TargetPort = targetPort,
                    UdpClient = udpClient,
                    LastActivity = DateTime.UtcNow,
                };

                // When two packets race, GetOrAdd returns one shared session. Only the winner
                // starts a receive loop, and the loser's socket is disposed.
                session = _udpSessions.GetOrAdd(sessionKey, newSession);
                if (session == newSession)
                {
                    _ = ReceiveFromTargetAsync(session, sessionKey, ct, reply);
                }
                else
                {
                    newSession.UdpClient.Dispose();
                }
            }

            // Client sends refresh the session too, so the 5-minute cleanup only removes sessions
            // that are silent both ways.
            session.LastActivity = DateTime.UtcNow;

            if (_isRateLimiterForUpload)
                await _rateLimiterForUpload.WaitAsync(payload.Length, ct).ConfigureAwait(false);

            await session.UdpClient.SendAsync(payload, payload.Length).ConfigureAwait(false);
            ReportBandwidth(payload.Length, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads replies for one session and sends them back encrypted. Sixty seconds without a reply
    /// throws OperationCanceledException and ends the loop. The finally then removes the session
    /// even if the client is still sending, and the client's next packet creates a fresh one.
    /// </summary>
    private async Task ReceiveFromTargetAsync(UdpRelaySession session, string sessionKey, CancellationToken ct,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask>? reply = null)
    {
        using var trafficConnection = TunnelConnectionTracker.Track(_clientRelayPortMain.UserDomainGuidId);
        const int RECEIVE_TIMEOUT_MS = 60000;
        byte[] recvBuf = ArrayPool<byte>.Shared.Rent(65535);
        var targetSocket = session.UdpClient.Client;
        EndPoint targetRemote = new IPEndPoint(
            targetSocket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        byte[] responseBuffer = _bufferPool.Rent(UDP_BUFFER_SIZE);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    recvCts.CancelAfter(RECEIVE_TIMEOUT_MS);
                    var recvResult = await targetSocket.ReceiveFromAsync(
                        recvBuf, SocketFlags.None, targetRemote, recvCts.Token).ConfigureAwait(false);
                    session.LastActivity = DateTime.UtcNow;

                    if (recvResult.RemoteEndPoint is not IPEndPoint respEp) continue;

                    int respLen = recvResult.ReceivedBytes;

                    // The largest header is 19 bytes: type, 16 IPv6 bytes and two port bytes. A
                    // 9000-byte reply therefore needs 9019 bytes, and since that exceeds 8192, a
                    // bigger buffer is rented.
                    if (responseBuffer.Length < 10 + respLen + 9)
                    {
                        _bufferPool.Return(responseBuffer);
                        responseBuffer = _bufferPool.Rent(10 + respLen + 9);
                    }

                    int offset = 0;
                    // Any non-IPv4 sender is written as IPv6 with 16 address bytes. The port
                    // follows big-endian, so port 53 becomes 00 35.
                    if (respEp.AddressFamily == AddressFamily.InterNetwork)
                    {
                        responseBuffer[offset++] = 0x01;
                        respEp.Address.GetAddressBytes().CopyTo(responseBuffer, offset);
                        offset += 4;
                    }
                    else
                    {
                        responseBuffer[offset++] = 0x04;
                        respEp.Address.GetAddressBytes().CopyTo(responseBuffer, offset);
                        offset += 16;
                    }

                    responseBuffer[offset++] = (byte)(respEp.Port >> 8);
                    responseBuffer[offset++] = (byte)(respEp.Port & 0xFF);

                    Buffer.BlockCopy(recvBuf, 0, responseBuffer, offset, respLen);
                    offset += respLen;

                    // Extract exactly the valid portion into a new array for encryption
                    byte[] plainResponse = new byte[offset];
                    Buffer.BlockCopy(responseBuffer, 0, plainResponse, 0, offset);

                    // Only the payload length is limited and metered, not the added header.
                    if (_isRateLimiterForDownload)
                        await _rateLimiterForDownload.WaitAsync(respLen, ct).ConfigureAwait(false);

                    byte[] encrypted = _cipher.EncryptUdp(plainResponse);
                    await SendUdpReplyAsync(encrypted, session.ClientEp, ct, reply).ConfigureAwait(false);
                    ReportBandwidth(respLen, false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch
                {
                    return;
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Removing the key and disposing the socket here covers timeout, cancellation and send
            // failure alike.
            ArrayPool<byte>.Shared.Return(recvBuf);
            _bufferPool.Return(responseBuffer);
            _udpSessions.TryRemove(sessionKey, out _);
            session.UdpClient?.Dispose();
        }
    }

    /// <summary>
    /// Every 60 seconds, removes sessions idle longer than five minutes. Disposing a removed
    /// session's socket makes its receive loop throw and exit.
    /// </summary>
    private async Task CleanupUdpSessionsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
                var now = DateTime.UtcNow;

                // ConcurrentDictionary allows removal while it is being enumerated, so no snapshot
                // is taken here.
                foreach (var kvp in _udpSessions)
                {
                    if (now - kvp.Value.LastActivity > _udpTimeout)
                    {
                        if (_udpSessions.TryRemove(kvp.Key, out var session))
                        {
                            session.UdpClient?.Dispose();
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }

    // Internal hook for agent-owned UDP datagrams.
    internal Task HandlePoolDatagramAsync(
        byte[] payload,
        IPEndPoint source,
        string flowId,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> reply,
        CancellationToken ct)
    {
        // Cap the number of concurrent UDP flows to prevent UDP flood exhaustion.
        if (_udpSessions.Count + _activeUdpAssociations.Count >= 10000) return Task.CompletedTask;

        // Agent datagrams skip the listener and run the same pipeline as listener packets. The
        // reply delegate carries responses back in place of _udpServer.
        return ProcessUdpPacketAsync(payload, source, ct, reply, flowId);
    }

    // Internal hook for edge-driven UDP flow stop.
    internal async Task StopPoolFlowAsync(string flowId)
    {
        // Flow ids are appended at the end of every key, so a suffix match finds that flow's
        // sessions. Disposing the socket ends the session's receive loop.
        foreach (var key in _udpSessions.Keys.Where(x => x.EndsWith(flowId, StringComparison.Ordinal)))
        {
            if (_udpSessions.TryRemove(key, out var session)) session.UdpClient.Dispose();
        }

        // The same suffix match finds the flow's upstream associations, which are disposed as they
        // are removed.
        foreach (var key in _activeUdpAssociations.Keys.Where(x => x.EndsWith(flowId, StringComparison.Ordinal)))
        {
            if (_activeUdpAssociations.TryRemove(key, out var state))
                await state.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A reply delegate takes precedence. Otherwise the listener sends the datagram, and with no
    /// listener the reply is silently dropped.
    /// </summary>
    private async ValueTask SendUdpReplyAsync(ReadOnlyMemory<byte> payload, IPEndPoint endpoint, CancellationToken ct,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask>? reply)
    {
        if (reply is not null)
        {
            await reply(payload, ct).ConfigureAwait(false);
            return;
        }

        var o = _udpServer;
        if (o is not null) await o.SendAsync(payload, endpoint, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Completing the channel lets the bandwidth loop send its last total and stop waiting for
    /// counts.
    /// </summary>
    public async Task StopAsync()
    {
        if (Interlocked.Exchange(ref _stopped, 1) == 1) return;

        _bandwidthChannel.Writer.TryComplete();
        try
        {
            _janitorCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _janitorCts?.Dispose();
        }
        catch
        {
            _janitorCts = null;
        }

        try
        {
            // The TCP listener and UDP listener are disposed next. Disposing the UDP server makes
            // HandleUdpAsync leave through its ObjectDisposedException path.
            _tcpListener?.Dispose();
        }
        catch
        {
        }

        try
        {
            _udpServer?.Dispose();
        }
        catch
        {
        }

        // Each session is removed before its socket is disposed, so the receive loop's own
        // TryRemove finds nothing.
        foreach (var kv in _udpSessions)
        {
            if (_udpSessions.TryRemove(kv.Key, out var session))
            {
                try
                {
                    session.UdpClient?.Dispose();
                }
                catch
                {
                }
            }
        }

        // Associations are removed from a snapshot and disposed one at a time.
        foreach (var kv in _activeUdpAssociations.ToArray())
        {
            if (_activeUdpAssociations.TryRemove(kv.Key, out var state))
                await state.DisposeAsync().ConfigureAwait(false);
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// The cipher is disposed only after StopAsync has closed the listeners and UDP flows.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cipher?.Dispose();
    }
}
