using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrireVel.Helpers;
using PrireVel.Interfaces;
using VlessServer.Configuration;
using VlessServer.Utilities;

namespace VlessServer.Relay
{


    public class MuxRelay
    {
        private readonly Stream _wsStream;
        private readonly Logger? _logger;
        private readonly VlessServerOptions? _options;
        private int _accLen;



        private void RecordTraffic(long upload, long download)
        {
            // Without options, bytes are recorded under Guid.Empty.
            var id = _options?.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty;
            global::PrireVel.StaticContent.TunnelTrafficTracker.RecordBytes(id, upload, download);
        }
        public MuxRelay(Stream wsStream, Logger? logger = null, VlessServerOptions? options = null)
        {
            _wsStream = wsStream;
            _logger = logger;
            _options = options;
        }
        private readonly ConcurrentDictionary<ushort, MuxSession> _sessions = new();
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private byte[] _accumulator = ArrayPool<byte>.Shared.Rent(128 * 1024);

        public async Task RelayAsync(CancellationToken cancellationToken = default)
        {
            var readBuf = ArrayPool<byte>.Shared.Rent(65536);
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int n = await _wsStream.ReadAsync(readBuf.AsMemory(0, 65536), cancellationToken);
                    if (n == 0)
                        break;

                    // Grow accumulator if needed
                    if (_accLen + n > _accumulator.Length)
                    {
                        // Cap at 256KB — if a single mux frame exceeds this, drop the buffer
                        if (_accLen + n > 256 * 1024)
                        {
                            _accLen = 0;
                        }
                        else
                        {
                            // 64 KB of headroom is added so the next few reads do not force
                            // another copy.
                            var grown = ArrayPool<byte>.Shared.Rent(_accLen + n + 65536);
                            Buffer.BlockCopy(_accumulator, 0, grown, 0, _accLen);
                            ArrayPool<byte>.Shared.Return(_accumulator);
                            _accumulator = grown;
                        }
                    }

                    Buffer.BlockCopy(readBuf, 0, _accumulator, _accLen, n);
                    _accLen += n;

                    // Process all complete frames and get consumed byte count
                    int consumed = await ProcessMuxFramesAsync(_accumulator, _accLen, cancellationToken);

                    // Shift remaining partial frame data to front
                    if (consumed > 0 && consumed < _accLen)
                    {
                        // The unconsumed tail is moved to the front so the next frame always
                        // starts at index 0.
                        Buffer.BlockCopy(_accumulator, consumed, _accumulator, 0, _accLen - consumed);
                        _accLen = _accLen - consumed;
                    }
                    else if (consumed >= _accLen)
                    {
                        _accLen = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Debug($"Mux relay ended: {ex.Message}");
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(readBuf);
                // The accumulator is swapped for an empty array so the pooled buffer cannot be
                // used or returned a second time.
                ArrayPool<byte>.Shared.Return(_accumulator);
                _accumulator = Array.Empty<byte>();
                _accLen = 0;
                // All remaining sessions are disposed when the client stream ends, which stops
                // their relay loops.
                foreach (var s in _sessions.Values)
                    s.Dispose();
                _sessions.Clear();
            }
        }

        /// <summary>
        /// Parses the complete mux frames in the buffer, dispatches them to their sessions
        /// and returns the number of bytes consumed.
        /// </summary>
        private async Task<int> ProcessMuxFramesAsync(byte[] buf, int length, CancellationToken ct)
        {
            int offset = 0;
            while (offset < length)
            {
                int frameStart = offset;

                if (offset + 2 > length)
                    break;
                int metaLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
                offset += 2;

                // A frame is [metaLen:2][sessionId:2][status:1][option:1][rest of
                // meta][dataLen:2][data], all big-endian. When the declared meta is shorter than
                // the four fixed bytes or not fully buffered yet, offset returns to frameStart so
                // the whole frame stays in the accumulator for the next read.
                if (metaLen < 4 || offset + metaLen > length)
                {
                    offset = frameStart;
                    break;
                }

                int frameEnd = offset + metaLen;

                ushort sessionId = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
                offset += 2;
                byte status = buf[offset++];
                byte option = buf[offset++];
                // Bit 0 of option marks that a data part follows the meta.
                bool hasData = (option & 0x01) != 0;

                int dataLen = 0;
                if (hasData)
                {
                    // The data part sits after the meta and is checked for completeness before any
                    // dispatch, so a frame is acted on only once all its bytes are buffered. A
                    // Keep frame with 10 data bytes needs 2 + 4 + 2 + 10 = 18 bytes.
                    if (frameEnd + 2 > length)
                    {
                        offset = frameStart;
                        break;
                    }
                    dataLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(frameEnd));
                    if (frameEnd + 2 + dataLen > length)
                    {
                        offset = frameStart;
                        break;
                    }
                }

                _logger?.Debug($"Mux frame: session={sessionId} status={status} option=0x{option:X2} metaLen={metaLen}");

                string host = string.Empty;
                ushort port = 0;
                MuxSession? newSession = null;

                switch (status)
                {
                    case 0x01: // New session
                        // A new-session frame with no meta after the fixed four bytes is skipped
                        // without creating a session.
                        if (offset >= frameEnd)
                        {
                            offset = frameEnd;
                            continue;
                        }
                        byte network = buf[offset++];
                        int remaining = frameEnd - offset;
                        // For UDP, the last 8 bytes of the new-session meta are kept out of the
                        // address parse, which reads only port, type and address.
                        if (network == 0x02 && remaining > 8) { remaining -= 8; }
                        (host, port, _) = ParsePortThenAddress(buf, offset, remaining);
                        _logger?.Info($"Mux new session {sessionId}: {(network == 0x02 ? "UDP" : "TCP")} → {host}:{port}");
                        offset = frameEnd;
                        newSession = new MuxSession(
                            sessionId, host, port, isUdp: network == 0x02,
                            resolveLocally:
                            _options?.ProxyEgress == null);
                        // A reused session id disposes whatever session held it before the new one
                        // is stored, so the id never maps to two live sessions.
                        HandleEndSession(sessionId); // dispose stale
                        _sessions[sessionId] = newSession;
                        break;

                    case 0x02: // Keep
                        break;

                    case 0x03: // End
                        offset = frameEnd;
                        // An End behind a running connect waits for it and the data queued before.
                        if (_sessions.TryGetValue(sessionId, out var ending) && !ending.Connecting.IsCompleted)
                            ending.Connecting = ending.Connecting.ContinueWith(_ => HandleEndSession(ending), TaskScheduler.Default);
                        else
                            HandleEndSession(sessionId);
                        if (hasData) SkipData(buf, ref offset, length);
                        continue;

                    case 0x04: // Keep alive
                        offset = frameEnd;
                        if (hasData) SkipData(buf, ref offset, length);
                        continue;

                    default:
                        _logger?.Debug($"Mux: unknown status 0x{status:X2}");
                        // Returning frameStart leaves the unknown frame and everything after it
                        // unconsumed in the accumulator.
                        return frameStart;
                }

                if (status == 0x01)
                {
                    var s = newSession!;
                    try
                    {
                        if (s.IsUdp && _options?.ProxyEgress == null)
                        {
                            var portal = _options?.ClientRelayPort;
                            s.UdpClient = portal != null
                                ? MySocket.GetUdpClient(portal.UserDomainGuidId, null)
                                : MySocket.GetUdpClient(null, s.RemoteEndPoint?.AddressFamily ?? AddressFamily.InterNetwork);
                            // Send the first datagram right away when the frame carries one
                            if (hasData && offset + 2 <= length)
                            {
                                // The first datagram goes out as soon as the socket exists.
                                // hasData is cleared so the shared data path below does not send
                                // it a second time.
                                int initialLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
                                if (initialLen > 0 && offset + 2 + initialLen <= length)
                                {
                                    var target = s.RemoteEndPoint;
                                    if (target != null)
                                    {
                                        await s.UdpClient.SendAsync(buf.AsMemory(offset + 2, initialLen), target, ct);
                                        RecordTraffic(initialLen, 0);
                                        _logger?.Info($"Mux session {sessionId}: sent initial UDP {initialLen}b to {target}");
                                    }
                                    offset += 2 + initialLen;
                                    hasData = false;
                                }
                            }
                            // The response loop runs without being awaited, so frame parsing
                            // continues while replies arrive. It removes the session itself when
                            // it ends.
                            _ = RelayUdpResponsesAsync(s, ct);
                        }
                        else if (!s.IsUdp)
                        {
                            // The connect runs beside the frame loop, so a slow target holds up
                            // only this session: its data and its End wait on Connecting, and the
                            // other sessions' frames go on.
                            s.Connecting = Task.Run(async () =>
                            {
                                try
                                {
                                    using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Closed);
                                    var portal = _options?.ClientRelayPort;
                                    if (_options?.ProxyEgress != null)
                                    {
                                        s.TargetStream = await _options.ProxyEgress.ConnectAsync(host, port, connect.Token).ConfigureAwait(false);
                                    }
                                    else if (portal?.UpstreamEnabled == true)
                                    {
                                        s.UpstreamProxy = UpstreamHelper.CreateUpstream(portal, null);
                                        // A literal IP is passed as an address with an empty domain.
                                        // Anything else is passed as a domain with a null address.
                                        var ip = IPAddress.TryParse(host, out var parsedIp) ? parsedIp : null;
                                        var domain = ip == null ? host : string.Empty;
                                        s.TargetStream = await s.UpstreamProxy.ConnectAsync(ip, domain, port, connect.Token);
                                    }
                                    else
                                    {
                                        s.TcpClient = portal != null
                                            ? MySocket.GetTcpClient(portal.UserDomainGuidId, null)
                                            : new TcpClient();
                                        s.TcpClient.NoDelay = true;
                                        s.TcpClient.ReceiveBufferSize = 65536;
                                        s.TcpClient.SendBufferSize = 65536;
                                        await s.TcpClient.ConnectAsync(host, port, connect.Token);
                                        s.TargetStream = s.TcpClient.GetStream();
                                    }
                                    _ = RelayTcpResponsesAsync(s, ct);
                                }
                                catch (Exception ex)
                                {
                                    _logger?.Debug($"Mux session {sessionId} connect failed: {ex.Message}");
                                    HandleEndSession(s);
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Debug($"Mux session {sessionId} connect failed: {ex.Message}");
                        HandleEndSession(sessionId);
                    }

                    if (!hasData) continue;
                    if (offset + 2 > length) { offset = frameStart; break; }
                    dataLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
                    offset += 2;
                    if (dataLen <= 0) continue;
                    if (offset + dataLen > length) { offset = frameStart; break; }
                    if (!QueueBehindConnect(s, buf, offset, dataLen, ct))
                        await ForwardDataToSession(s, buf, offset, dataLen, ct);
                    offset += dataLen;
                    continue;
                }

                // Keep: the meta may carry the UDP destination of this packet
                IPEndPoint? upstreamPreConnect = null;
                string? connectHost = null;
                ushort connectPort = 0;
                if (offset < frameEnd && buf[offset] == 0x02) // UDP
                {
                    offset++; // skip network byte
                    int udpRemaining = frameEnd - offset;
                    var (udpHost, udpPort, _) = ParsePortThenAddress(buf, offset, udpRemaining);
                    // With an egress proxy the destination stays a host string and is resolved
                    // there. Otherwise it is resolved here, synchronously, and the first address
                    // is used. A failed lookup leaves the session's own endpoint as the target.
                    if (udpPort > 0 && udpHost != "0.0.0.0" && _options?.ProxyEgress != null)
                    {
                        connectHost = udpHost;
                        connectPort = udpPort;
                    }
                    else if (udpPort > 0 && udpHost != "0.0.0.0")
                    {
                        try
                        {
                            var addrs = Dns.GetHostAddresses(udpHost);
                            if (addrs.Length > 0)
                                upstreamPreConnect = new IPEndPoint(addrs[0], udpPort);
                        }
                        catch { }
                    }
                }

                // Any meta bytes after the address are skipped, so data parsing always starts
                // right at frameEnd.
                offset = frameEnd; // skip any remaining meta

                if (!hasData) continue;
                if (offset + 2 > length) { offset = frameStart; break; }
                dataLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
                offset += 2;
                if (dataLen <= 0) continue;
                if (offset + dataLen > length) { offset = frameStart; break; }

                // Data for an unknown session id is still consumed, through offset += dataLen, so
                // the stream stays aligned.
                if (_sessions.TryGetValue(sessionId, out var session))
                {
                    try
                    {
                        if (session.IsUdp && _options?.ProxyEgress != null)
                        {
                            await SendEgressUdpAsync(session, connectHost ?? session.Address, connectHost == null ? session.Port : connectPort, buf.AsMemory(offset, dataLen), ct).ConfigureAwait(false);
                        }
                        else if (session.IsUdp && session.UdpClient != null)
                        {
                            var target = upstreamPreConnect ?? session.RemoteEndPoint;
                            if (target != null)
                            {
                                await session.UdpClient.SendAsync(buf.AsMemory(offset, dataLen), target, ct);
                                RecordTraffic(dataLen, 0);
                            }
                            else
                            {
                                _logger?.Debug($"Mux session {sessionId}: no UDP destination");
                            }
                        }
                        else if (!session.IsUdp && !QueueBehindConnect(session, buf, offset, dataLen, ct))
                        {
                            var stream = session.TargetStream ?? session.TcpClient?.GetStream();
                            if (stream != null)
                            {
                                // The stream is flushed after each write so the data reaches the
                                // target before the next frame is read.
                                await stream.WriteAsync(buf.AsMemory(offset, dataLen), ct);
                                RecordTraffic(dataLen, 0);
                                await stream.FlushAsync(ct);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Debug($"Mux session {sessionId} forward err: {ex.Message}");
                        HandleEndSession(sessionId);
                    }
                }
                offset += dataLen;
            }
            // The return value is the count of bytes fully handled. On a partial frame it equals
            // that frame's start, so the caller keeps the tail.
            return offset;
        }
        private static void SkipData(byte[] buf, ref int offset, int length)
        {
            if (offset + 2 > length) return;
            int skip = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
            // The skip is clamped to the buffered bytes, so offset never passes length even when
            // the declared length runs beyond it.
            offset += 2 + Math.Min(skip, length - offset - 2);
        }

        /// <summary>
        /// Data for a session whose connect is still running is copied and written after the
        /// connect and what was queued before it, off the frame loop. Returns false, for the
        /// caller to write it now, once the connect is done.
        /// </summary>
        private bool QueueBehindConnect(MuxSession session, byte[] buf, int offset, int dataLen, CancellationToken ct)
        {
            if (session.Connecting.IsCompleted) return false;
            var data = buf.AsSpan(offset, dataLen).ToArray();
            session.Connecting = session.Connecting.ContinueWith(_ => ForwardDataToSession(session, data, 0, data.Length, ct), TaskScheduler.Default).Unwrap();
            return true;
        }

        private async Task ForwardDataToSession(MuxSession session, byte[] buf, int offset, int dataLen,
            CancellationToken ct)
        {
            try
            {
                if (session.IsUdp && _options?.ProxyEgress != null)
                {
                    await SendEgressUdpAsync(session, session.Address, session.Port, buf.AsMemory(offset, dataLen), ct).ConfigureAwait(false);
                    return;
                }

                if (session.IsUdp && session.UdpClient != null)
                {
                    var ep = session.RemoteEndPoint;
                    if (ep != null)
                    {
                        await session.UdpClient.SendAsync(buf.AsMemory(offset, dataLen), ep, ct);
                        RecordTraffic(dataLen, 0);
                    }
                }
                else if (!session.IsUdp)
                {
                    var stream = session.TargetStream ?? session.TcpClient?.GetStream();
                    if (stream != null)
                    {
                        await stream.WriteAsync(buf.AsMemory(offset, dataLen), ct);
                        RecordTraffic(dataLen, 0);
                        await stream.FlushAsync(ct);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Debug($"Mux session {session.SessionId} data forward err: {ex.Message}");
                HandleEndSession(session.SessionId);
            }
        }

        private async Task SendEgressUdpAsync(MuxSession session, string host, ushort port, ReadOnlyMemory<byte> payload, CancellationToken token)
        {
            // These are the placeholder results ParsePortThenAddress gives on bad input, so
            // nothing is sent for an unparsable destination.
            if (port == 0 || host is "0.0.0.0" or "::")
                return;
            // The send is cancelled either by the caller's token or when the session closes.
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, session.Closed);
            var key = $"{host}|{port}";
            if (!session.EgressUdp.TryGetValue(key, out var udp))
            {
                // At most 256 distinct host|port destinations are kept per session. The exception
                // reaches the caller's catch, which ends the session.
                if (session.EgressUdp.Count >= 256)
                    throw new IOException("Too many UDP destinations in one mux session.");

                udp = await _options!.ProxyEgress!.OpenUdpAsync(host, port, operation.Token).ConfigureAwait(false);
                session.EgressUdp[key] = udp;
                // One receive loop is started per destination, when that destination is first
                // opened.
                _ = ReceiveEgressUdpAsync(session, key, udp, token);
            }
            await udp.SendAsync(payload, operation.Token).ConfigureAwait(false);
            RecordTraffic(payload.Length, 0);
        }

        private async Task ReceiveEgressUdpAsync(MuxSession session, string key, IProxyUdpSession udp, CancellationToken token)
        {
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, session.Closed);
            try
            {
                while (true)
                {
                    var datagram = await udp.ReceiveAsync(operation.Token).ConfigureAwait(false);
                    // The loop stops once the id is gone or now maps to a newer session, so
                    // replies are never framed for a replacement session.
                    if (!_sessions.TryGetValue(session.SessionId, out var current) || !ReferenceEquals(current, session))
                        break;
                    await SendUdpKeepFrameAsync(session.SessionId, datagram.RemoteEndPoint, datagram.Payload.ToArray(), 0, datagram.Payload.Length, operation.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger?.Debug($"Mux egress UDP ended: {ex.GetType().Name}");
            }
            finally
            {
                // The entry is removed only while it still maps to this exact udp instance, so a
                // newer entry under the same key survives.
                session.EgressUdp.TryRemove(new KeyValuePair<string, IProxyUdpSession>(key, udp));
                await udp.DisposeAsync().ConfigureAwait(false);
            }
        }

        // VLESS mux (v2ray-compatible): port BEFORE address
        // [port:2][addrType:1][address:N]
        private static (string host, ushort port, int bytesConsumed) ParsePortThenAddress(
            byte[] buf, int offset, int available)
        {
            if (available < 4) return ("0.0.0.0", 0, 0);
            int consumed = offset;
            ushort port = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset)); offset += 2;
            byte addrType = buf[offset++];
            string host;
            switch (addrType)
            {
                case 0x01: // IPv4
                    if (offset + 4 > consumed + available) return ("0.0.0.0", port, 0);
                    host = $"{buf[offset]}.{buf[offset+1]}.{buf[offset+2]}.{buf[offset+3]}";
                    offset += 4;
                    break;
                case 0x03: // IPv6
                    if (offset + 16 > consumed + available) return ("::", port, 0);
                    host = new IPAddress(buf.AsSpan(offset, 16)).ToString();
                    offset += 16;
                    break;
                case 0x02: // Domain
                    if (offset >= consumed + available) return ("unknown", port, 0);
                    int domainLen = buf[offset++];
                    // A zero length or a name running past the available bytes yields "unknown".
                    if (domainLen <= 0 || offset + domainLen > consumed + available)
                        return ("unknown", port, 0);
                    host = Encoding.UTF8.GetString(buf, offset, domainLen);
                    offset += domainLen;
                    break;
                default:
                    return ("0.0.0.0", 0, 0);
            }
            // Example: port 53 with an IPv4 address consumes 2 + 1 + 4 = 7 bytes.
            return (host, port, offset - consumed);
        }

        // Write port BEFORE address (VLESS mux v2ray compatible format)
        private static int WritePortThenAddress(byte[] buf, int offset, IPEndPoint ep)
        {
            int start = offset;
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(offset), (ushort)ep.Port);
            offset += 2;
            // Anything that is not IPv4 is written with the 16-byte type 0x03, matching
            // ParsePortThenAddress.
            if (ep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                buf[offset++] = 0x01;
                ep.Address.GetAddressBytes().CopyTo(buf.AsSpan(offset));
                offset += 4;
            }
            else
            {
                buf[offset++] = 0x03;
                ep.Address.GetAddressBytes().CopyTo(buf.AsSpan(offset));
                offset += 16;
            }
            return offset - start;
        }

        private void HandleEndSession(ushort sessionId)
        {
            if (_sessions.TryRemove(sessionId, out var session))
                session.Dispose();
        }

        private void HandleEndSession(MuxSession session)
        {
            // The session is removed only if the id still maps to this instance. A relay loop that
            // ends late therefore cannot dispose a newer session that reused the id.
            if (((ICollection<KeyValuePair<ushort, MuxSession>>)_sessions).Remove(new KeyValuePair<ushort, MuxSession>(session.SessionId, session)))
                session.Dispose();
        }

        // ------------------------------------------------------------------
        // Outbound response relay
        // ------------------------------------------------------------------

        private async Task RelayTcpResponsesAsync(MuxSession session, CancellationToken ct)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(32768);
            try
            {
                var stream = session.TargetStream ?? session.TcpClient!.GetStream();
                while (!ct.IsCancellationRequested)
                {
                    int n = await stream.ReadAsync(buffer.AsMemory(0, 32768), ct);
                    if (n == 0) break;
                    await SendTcpKeepFrameAsync(session.SessionId, buffer, 0, n, ct);
                }
                // The End frame is sent only after the target closes cleanly. An exception skips
                // it, and the finally still removes the session.
                await SendEndFrameAsync(session.SessionId, ct);
            }
            catch { }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
                HandleEndSession(session);
            }
        }

        private async Task RelayUdpResponsesAsync(MuxSession session, CancellationToken ct)
        {
            var socket = session.UdpClient?.Client;
            if (socket == null) { HandleEndSession(session); return; }
            var buffer = ArrayPool<byte>.Shared.Rent(65535);
            EndPoint remote = new IPEndPoint(
                socket.AddressFamily == AddressFamily.InterNetworkV6
                    ? IPAddress.IPv6Any
                    : IPAddress.Any, 0);
            try
            {
                while (!ct.IsCancellationRequested && session.UdpClient != null)
                {
                    var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, remote, ct);
                    if (result.RemoteEndPoint is IPEndPoint sourceEp)
                        await SendUdpKeepFrameAsync(session.SessionId, sourceEp, buffer, 0, result.ReceivedBytes, ct);
                }
            }
            catch (Exception ex)
            {
                _logger?.Debug($"Mux session {session.SessionId} UDP relay ended: {ex.Message}");
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
                HandleEndSession(session);
            }
        }

        // ------------------------------------------------------------------
        // Mux frame SENDING helpers (server→client responses)
        // ------------------------------------------------------------------

        private async Task SendTcpKeepFrameAsync(ushort sessionId, byte[] data, int off, int count, CancellationToken ct)
        {
            var frame = ArrayPool<byte>.Shared.Rent(2 + 4 + 2 + count);
            try
            {
                // TCP replies carry a meta length of 4, holding the session id, status and option
                // with no address. A reply of n bytes becomes an 8 + n byte frame.
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(0), 4);
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), sessionId);
                frame[4] = 0x02;  // Keep
                frame[5] = 0x01;  // hasData
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(6), (ushort)count);
                Buffer.BlockCopy(data, off, frame, 8, count);
                await WriteLocked(frame, 8 + count, ct);
                RecordTraffic(0, count);
            }
            finally { ArrayPool<byte>.Shared.Return(frame); }
        }

        // Keep frame for inbound UDP responses, carrying the source address of the datagram.
        private async Task SendUdpKeepFrameAsync(ushort sessionId, IPEndPoint source, byte[] data, int off, int count, CancellationToken ct)
        {
            // Port 2 + type 1 + address 4 or 16. For IPv4, srcAddrLen = 7 and metaLen = 2 + 1 + 1
            // + 1 + 7 = 12, so totalLen = 2 + 12 + 2 + count.
            int srcAddrLen = 2 + 1 + (source.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 4 : 16);
            int metaLen = 2 + 1 + 1 + 1 + srcAddrLen;
            int totalLen = 2 + metaLen + 2 + count;
            var frame = ArrayPool<byte>.Shared.Rent(totalLen);
            try
            {
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(0), (ushort)metaLen);
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), sessionId);
                frame[4] = 0x02; // Keep
                frame[5] = 0x01; // has data
                frame[6] = 0x02; // UDP
                // Source address of the datagram
                int srcMetaLen = WritePortThenAddress(frame, 7, source);
                int pos1 = 7 + srcMetaLen;
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(pos1), (ushort)count);
                Buffer.BlockCopy(data, off, frame, pos1 + 2, count);
                await WriteLocked(frame, pos1 + 2 + count, ct);
                RecordTraffic(0, count);
            }
            finally { ArrayPool<byte>.Shared.Return(frame); }
        }

        private async Task SendEndFrameAsync(ushort sessionId, CancellationToken ct)
        {
            // An End frame has no data, so option is 0 and the frame is just the 6 fixed bytes.
            var frame = new byte[2 + 4];
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(0), 4);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), sessionId);
            frame[4] = 0x03;
            frame[5] = 0x00;
            await WriteLocked(frame, frame.Length, ct);
        }

        private async Task WriteLocked(byte[] frame, int len, CancellationToken ct)
        {
            // Several relay tasks write to the one client stream. The lock keeps each frame's
            // bytes contiguous, and the flush runs inside the lock so one write cannot be cut into
            // by another.
            await _writeLock.WaitAsync(ct);
            try
            {
                await _wsStream.WriteAsync(frame.AsMemory(0, len), ct);
                await _wsStream.FlushAsync(ct);
            }
            finally { _writeLock.Release(); }
        }
    }
}
