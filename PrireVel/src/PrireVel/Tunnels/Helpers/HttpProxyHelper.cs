/*
 * Serves one relay tunnel as an HTTP forward proxy, for both CONNECT tunnels and plain requests
 * addressed by an absolute URI or a Host header. HandleTCPRequestAsync reads the header block into
 * a pooled buffer. ProcessRequestAsync then checks Basic credentials and parses the target host
 * and port straight from the raw bytes. It opens the upstream through, in order of precedence, the
 * configured cascade proxy, a caller-given egress, an environment-selected proxy or a direct
 * socket. A CONNECT gets a 200 reply, while a plain request is rewritten to origin form, has its
 * hop-by-hop headers removed and is sent with Connection: close; either way two RelayAsync loops
 * then share one cancellation source, are throttled by per-instance limiters and add to byte
 * counters that the reporting loop started in the constructor drains.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrireVel.Interfaces;
using PrireVel.Models;
using PrireVel.Networking;
using PrireVel.Services;
using PrireVel.StaticContent;

namespace PrireVel.Tunnels.Helpers
{
    /// <summary>
    /// HTTP / HTTPS CONNECT proxy handler for a relay tunnel.
    /// </summary>
    public sealed class HttpProxyHelper
    {
        // ------------------------------------------------------------------ //
        // Constants
        // ------------------------------------------------------------------ //
        private static readonly TimeSpan HandshakeTimeout  = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Applies only to hostname lookups in ConnectDirectAsync. It is linked to the caller's
        /// token, so a lookup that takes longer than 10 s surfaces as a TimeoutException rather
        /// than a cancellation.
        /// </summary>
        private static readonly TimeSpan DnsResolveTimeout = TimeSpan.FromSeconds(10);

        // 16 KB header buffer — curl/Chrome send large Proxy-Authorization headers
        private const int RelayBufferSize = 65536;
        /// <summary>
        /// Used both as the size asked of the array pool and as the read cap. A header block with
        /// no blank-line terminator within 16384 bytes gets the 431 reply.
        /// </summary>
        private const int MaxHeaderBytes  = 16384;

        /// <summary>
        /// Sent only for CONNECT, once the upstream stream is open. After it the connection carries
        /// raw bytes in both directions.
        /// </summary>
        private static readonly byte[] Response200 = "HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray();
        private static readonly byte[] Response400 = "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();
        private const string ForbiddenBody = "<html><body><h1>403 Forbidden</h1><p>Access denied.</p></body></html>";
        /// <summary>
        /// Content-Length is computed from the ASCII byte count of the body, so the header always
        /// matches the body appended after the blank line.
        /// </summary>
        private static readonly byte[] Response403 = Encoding.ASCII.GetBytes(
            "HTTP/1.1 403 Forbidden\r\nContent-Type: text/html; charset=UTF-8\r\n" +
            $"Content-Length: {Encoding.ASCII.GetByteCount(ForbiddenBody)}\r\n" +
            "Connection: close\r\n\r\n" + ForbiddenBody);
        /// <summary>
        /// The Basic challenge is sent when no usable Basic credentials are found, so the client
        /// can retry with a Proxy-Authorization header.
        /// </summary>
        private static readonly byte[] Response407 = Encoding.ASCII.GetBytes(
            "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"Proxy\"\r\n" +
            "Content-Length: 0\r\nConnection: close\r\n\r\n");
        /// <summary>
        /// Written when the header reader returns -1 for the terminator position.
        /// </summary>
        private static readonly byte[] Response431 = "HTTP/1.1 431 Request Header Fields Too Large\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();
        /// <summary>
        /// Written on a best-effort basis when HandleTCPRequestAsync catches an unexpected
        /// exception.
        /// </summary>
        private static readonly byte[] Response502 = "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();
        /// <summary>
        /// Used only when a CONNECT through the cascade proxy fails to connect.
        /// </summary>
        private static readonly byte[] Response504 = "HTTP/1.1 504 Gateway Timeout\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();

        // Byte prefixes for hop-by-hop header detection
        private static readonly byte[][] s_hopByHopPrefixes = BuildHopByHopPrefixes();

        /// <summary>
        /// Prefixes are lower-case and include the colon, so "te:" matches a TE header but not a
        /// header such as "Test-Id:". Matching goes through StartsWithIgnoreCaseAscii, which folds
        /// the line's letters to lower case.
        /// </summary>
        private static byte[][] BuildHopByHopPrefixes()
        {
            var strs = new string[]
            {
                "proxy-authorization:", "proxy-connection:",
                "connection:", "keep-alive:", "te:", "transfer-encoding:", "upgrade:"
            };
            var arrays = new byte[strs.Length][];
            for (int i = 0; i < strs.Length; i++)
                arrays[i] = Encoding.ASCII.GetBytes(strs[i]);
            return arrays;
        }

        // ------------------------------------------------------------------ //
        // Fields
        // ------------------------------------------------------------------ //
        private readonly IProxyEgress? _egress;
        /// <summary>
        /// This is the agent-wide token. It is linked into both per-connection sources and handed
        /// to the traffic reporting loop.
        /// </summary>
        private readonly CancellationToken _token;
        private readonly Guid _userRelayGuidId;
        private readonly ClientRelayPort _clientRelayPort;
        /// <summary>
        /// Copied once at construction, so later changes to the port's auth settings do not reach
        /// an existing instance.
        /// </summary>
        private readonly bool _isAuth;
        private readonly bool _isClientRelay;

        /// <summary>
        /// Each limiter is shared by every connection this instance handles. The download limiter
        /// throttles server-to-client data and the upload limiter throttles client-to-server data;
        /// null means unthrottled.
        /// </summary>
        private readonly TcpGlobalRateLimiter? _dlLimiter;
        private readonly TcpGlobalRateLimiter? _ulLimiter;

        // Hoisted credential bytes — computed once at construction, reused per request
        private readonly byte[] _credUser;
        /// <summary>
        /// Compared byte for byte, using SequenceEqual, with the decoded credential halves.
        /// Matching is therefore case-sensitive on the UTF-8 bytes, and a null configured value
        /// must be matched by an empty one.
        /// </summary>
        private readonly byte[] _credPass;
        /// <summary>
        /// Null when the configured separator is null or empty.
        /// </summary>
        private readonly byte[]? _sepBytes;

        /// <summary>
        /// The relay loops add to these counters with Interlocked.Add. The reporting lambda reads
        /// and zeroes them with Interlocked.Exchange, so each report covers only the bytes since
        /// the previous one.
        /// </summary>
        private long _byteCountUp;
        private long _byteCountDown;

        // ------------------------------------------------------------------ //
        // Constructor
        // ------------------------------------------------------------------ //
        public HttpProxyHelper(ClientRelayPort clientRelayPort, CancellationToken cancellationToken, bool clientRelay = false,
            IProxyEgress? egress = null)
        {
            _egress         = egress;
            // The port is required because every later step reads its settings, including auth,
            // rate limits, cascade and the IPv4 preference.
            _clientRelayPort = clientRelayPort ?? throw new ArgumentNullException(nameof(clientRelayPort));
            _token          = cancellationToken;
            _isClientRelay  = clientRelay;
            _userRelayGuidId = clientRelayPort.UserDomainGuidId;
            _isAuth         = clientRelayPort.BasicAuthentication;

            _credUser  = Encoding.UTF8.GetBytes(clientRelayPort.BasicAuthenticationUsername ?? string.Empty);
            _credPass  = Encoding.UTF8.GetBytes(clientRelayPort.BasicAuthenticationPassword ?? string.Empty);
            var sep = clientRelayPort.UpstreamSeperator;
            _sepBytes  = !string.IsNullOrEmpty(sep) ? Encoding.UTF8.GetBytes(sep) : null;

            // A rate of zero or less creates no limiter, and RelayAsync then writes each whole
            // read at once.
            if (clientRelayPort.DownloadRateLimit > 0)
                _dlLimiter = new TcpGlobalRateLimiter(clientRelayPort.DownloadRateLimit);
            if (clientRelayPort.UploadRateLimit > 0)
                _ulLimiter = new TcpGlobalRateLimiter(clientRelayPort.UploadRateLimit);

            // For a client relay the port is stored under its domain GUID, and any earlier entry
            // under that key is replaced.
            if (clientRelay)
                StaticValues.sessionStatus.UserTunnel.AddOrUpdate(_clientRelayPort.UserDomainGuidId,
                    _clientRelayPort, (_, _) => clientRelayPort);

            // The reporting loop runs for the lifetime of _token. It gets a callback that
            // atomically swaps both counters to zero and returns the old values as (up, down).
            TrafficReportingLoop.Start(_token, _userRelayGuidId, _isClientRelay,
                _clientRelayPort.UserRelayId,
                () => (Interlocked.Exchange(ref _byteCountUp, 0), Interlocked.Exchange(ref _byteCountDown, 0)));
        }

        // ------------------------------------------------------------------ //
        // Public entry point
        // ------------------------------------------------------------------ //
        public Task HandleTCPRequestAsync(string clientIp, Stream clientStream)
            => HandleTCPRequestAsync(clientIp, clientStream, CancellationToken.None);

        /// <summary>
        /// Handles one client connection from first header byte to close. The handshake token
        /// expires 30 s after entry and covers the header read, the auth replies, the CONNECT 200
        /// and forwarding the rewritten request. The relay token has no timeout and ends only with
        /// the agent token, the connection token, the end of either relay direction or the
        /// finally block.
        /// </summary>
        public async Task HandleTCPRequestAsync(string clientIp, Stream clientStream, CancellationToken connectionToken)
        {
            // Both sources link the agent token and the connection token. Only the handshake one
            // gets a timeout, so a slow handshake is cut off while a long relay is not.
            using var ctsHandshake = CancellationTokenSource.CreateLinkedTokenSource(_token, connectionToken);
            ctsHandshake.CancelAfter(HandshakeTimeout);

            using var ctsRelay = CancellationTokenSource.CreateLinkedTokenSource(_token, connectionToken);

            // Paired with the Decrement in the finally block, so the count covers every
            // connection, including ones rejected or failing before the relay starts.
            TunnelConnectionTracker.Increment(_userRelayGuidId);
            try
            {
                ProxyDiagnostics.Write(
                    $"HTTP proxy tunnel request reached agent; tunnel={_userRelayGuidId}; stage=request headers.");
                // Read full request headers into a rented buffer
                byte[] headerBuf = ArrayPool<byte>.Shared.Rent(MaxHeaderBytes);
                int headerLen;
                int headerEndPos; // exclusive end of full header block (\r\n\r\n)
                try
                {
                    (headerLen, headerEndPos) = await ReadHttpHeadersAsync(clientStream, headerBuf, MaxHeaderBytes, ctsHandshake.Token).ConfigureAwait(false);

                    // A length of zero means the client closed before sending any byte, and the
                    // method returns without a reply.
                    if (headerLen <= 0)
                        return;

                    // The reader returns -1 both when the buffer fills and when the client closes
                    // partway through the headers, so both cases get the 431 reply.
                    if (headerEndPos < 0)
                    {
                        await WriteResponseAsync(clientStream, Response431, ctsHandshake.Token).ConfigureAwait(false);
                        return;
                    }

                    // The header buffer stays rented until this call returns, including the whole
                    // relay. The auth span and the forwarded body bytes are slices of it.
                    await ProcessRequestAsync(clientIp, clientStream, headerBuf, headerLen,
                            headerEndPos, ctsHandshake, ctsRelay)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Returned only after ProcessRequestAsync finishes, since spans over this
                    // array are used right up to the request forwarding.
                    ArrayPool<byte>.Shared.Return(headerBuf);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _ = ex;
                // Uses the relay token rather than the handshake token, so the reply is still
                // attempted after the 30 s handshake window has passed. Write failures are
                // swallowed.
                try { await WriteResponseAsync(clientStream, Response502, ctsRelay.Token).ConfigureAwait(false); }
                catch { }
            }
            finally
            {
                TunnelConnectionTracker.Decrement(_userRelayGuidId);
                // The key is the tunnel's domain GUID text followed directly by the client IP.
                StaticValues.FinishDataExhange(_clientRelayPort.UserDomainGuidId.ToString() + clientIp);
                // Cancelling the relay source ends anything still linked to it before the client
                // stream is disposed.
                try { ctsRelay.Cancel(); } catch { }
                try { clientStream.Dispose(); } catch { }
            }
        }

        // ------------------------------------------------------------------ //
        // Request processing
        // ------------------------------------------------------------------ //
        private async Task ProcessRequestAsync(string clientIp, Stream clientStream,
            byte[] headerBuf, int headerLen, int headerEndPos,
            CancellationTokenSource ctsHandshake, CancellationTokenSource ctsRelay)
        {
            // The span stops at the end of the header terminator, so any body bytes read along
            // with the headers are left out of parsing.
            var span = new ReadOnlySpan<byte>(headerBuf, 0, headerEndPos);

            // Determine CONNECT vs plain HTTP by examining first 8 ASCII bytes directly — no string alloc
            bool isConnect = headerEndPos >= 8 &&
                             (headerBuf[0] == 'C' || headerBuf[0] == 'c') &&
                             (headerBuf[1] == 'O' || headerBuf[1] == 'o') &&
                             (headerBuf[2] == 'N' || headerBuf[2] == 'n') &&
                             (headerBuf[3] == 'N' || headerBuf[3] == 'n') &&
                             (headerBuf[4] == 'E' || headerBuf[4] == 'e') &&
                             (headerBuf[5] == 'C' || headerBuf[5] == 'c') &&
                             (headerBuf[6] == 'T' || headerBuf[6] == 't') &&
                             headerBuf[7] == ' ';

            // ── Authentication gate ──────────────────────────────────────
            if (_isAuth)
            {
                // The search runs over the whole header block, and a Proxy-Authorization or
                // Authorization header with the Basic scheme is accepted.
                var authValue = FindAuthHeaderValue(span);

                // An empty value covers a missing header, a non-Basic scheme and "Basic" with
                // nothing after it. All three get the 407 challenge rather than a 403.
                if (authValue.IsEmpty)
                {
                    // No credentials at all → 407 challenge
                    await WriteResponseAsync(clientStream, Response407, ctsHandshake.Token).ConfigureAwait(false);
                    return;
                }

                // Credentials were supplied but do not match → hard 403
                var decodedBuf = new byte[Base64.GetMaxDecodedFromUtf8Length(authValue.Length)];
                // DecodeFromUtf8 reports Done only when the whole input is valid base64. Any
                // invalid character or truncated input leaves valid false and leads to the 403.
                bool valid = Base64.DecodeFromUtf8(authValue, decodedBuf, out _, out int decodedLen) == OperationStatus.Done;
                ReadOnlySpan<byte> creds = decodedBuf.AsSpan(0, decodedLen);
                // The split is at the first colon, so the password may contain colons but the
                // username cannot. For example, "user:pa:ss" is compared as user "user" and
                // password "pa:ss".
                int colon = creds.IndexOf((byte)':');
                valid = valid
                        && colon >= 0
                        && creds.Slice(0, colon).SequenceEqual(_credUser)
                        && creds.Slice(colon + 1).SequenceEqual(_credPass);

                if (!valid)
                {
                    await WriteResponseAsync(clientStream, Response403, ctsHandshake.Token).ConfigureAwait(false);
                    return;
                }
            }

            // ── Resolve target host/port ─────────────────────────────────
            string host;
            int port;

            // The target comes from the 8 bytes after "CONNECT " up to the next space. For
            // example, "CONNECT example.com:443 HTTP/1.1" gives host "example.com" and port 443.
            if (isConnect)
            {
                // Format: "CONNECT host:port HTTP/1.1"
                var rest = span.Slice(8);
                int sp = rest.IndexOf((byte)' ');
                if (sp > 0) rest = rest.Slice(0, sp);
                (host, port) = SplitHostPortBytes(rest);
            }
            else
            {
                // Absolute-form URI on the request line, otherwise the Host header; without a
                // port it is HTTP's 80.
                (host, port) = ExtractTargetFromBytes(span, isConnect);
                // A port of 0 means none was given, either in the URI authority or in the Host
                // header.
                if (port == 0) port = 80;
            }

            // ── Open upstream connection with ONE socket ──
            Stream serverStream;
            Socket? cascadeSocket = null;   // kept for a hard close when the connect fails
            try
            {
                // A configured cascade takes precedence over the egress, environment and direct
                // paths.
                if (_clientRelayPort.Cascade != null)
                {
                    // CONNECT uses "host:port". A plain request builds an http URL whose port is
                    // left out when it is 80, so host "a.com" with port 8080 passes "a.com:8080"
                    // to NormalizeAbsolute.
                    var cascadeTarget = isConnect
                        ? host + ':' + port
                        : HostHeaderNormalizer.NormalizeAbsolute(host + (port != 80 ? ":" + port : ""), "http");
                    try
                    {
                        ProxyDiagnostics.Write(
                            $"HTTP proxy tunnel upstream outbound connect starting; tunnel={_userRelayGuidId}; " +
                            $"target={ProxyDiagnostics.Endpoint(ProxyDiagnostics.SanitizeHost(host), port)}.");
                        // The socket is taken with the tunnel id, and ProxyConnector negotiates
                        // through the cascade proxy to host:port over it.
                        cascadeSocket = MySocket.GetSocket(_userRelayGuidId);
                        await ProxyConnector.ConnectAsync(cascadeSocket,
                            _clientRelayPort.Cascade, host, port, ctsRelay.Token,
                            $"tunnel upstream cascade:{_clientRelayPort.Cascade.Host}:{_clientRelayPort.Cascade.Port}",
                            true).ConfigureAwait(false);
                        // Because the stream owns the socket, disposing serverStream in the
                        // finally block below also closes the socket.
                        serverStream = new NetworkStream(cascadeSocket, ownsSocket: true);
                    }
                    catch (Exception ex)
                    {
                        ProxyDiagnostics.Exception("HTTP proxy tunnel upstream cascade connect failed", ex);
                        // Only CONNECT clients get a 504. A plain-HTTP client gets no reply, and
                        // the caller's finally block closes its stream.
                        if (isConnect)
                            try { await WriteResponseAsync(clientStream, Response504, CancellationToken.None).ConfigureAwait(false); } catch { }
                        return;
                    }
                }
                else
                {
                    // Environment proxy settings are read again for every request. A non-null
                    // selection for this host and scheme routes through
                    // ConnectEnvironmentUpstreamAsync, and everything else, including no proxy
                    // variable for it at all, dials the host directly. An egress given by the
                    // caller opens the connection instead.
                    bool environmentConnect;
                    try
                    {
                        // Only whether the selection is null matters here. CONNECT is matched
                        // under the "tcp" scheme and plain requests under "http", the same scheme
                        // ConnectEnvironmentUpstreamAsync uses.
                        environmentConnect = ProxyConfiguration.FromEnvironment(Environment.GetEnvironmentVariable)
                            .Select(host, isConnect ? "tcp" : "http") is not null;
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                    {
                        environmentConnect = false;
                    }
                    // The order is: an egress wins, then an environment proxy, then a direct
                    // connection.
                    serverStream = _egress is not null
                        ? await _egress.ConnectAsync(host, port, ctsRelay.Token).ConfigureAwait(false)
                        : environmentConnect
                        ? await ConnectEnvironmentUpstreamAsync(host, port, isConnect, ctsRelay.Token).ConfigureAwait(false)
                        : await ConnectDirectAsync(host, port, ctsRelay.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                if (cascadeSocket != null)
                    SocketServices.HardCloseTimeoutCascade(cascadeSocket, _token, _userRelayGuidId);
                // Any connect failure closes the client without an HTTP reply, because the
                // caller's finally block disposes the client stream.
                ProxyDiagnostics.Exception("HTTP proxy tunnel destination connection failed", ex);
                return;
            }

            try
            {
                // The 200 is written under the handshake token, so it still has to complete within
                // the 30 s window.
                if (isConnect)
                {
                    await WriteResponseAsync(clientStream, Response200, ctsHandshake.Token).ConfigureAwait(false);

                    // Both directions share ctsRelay, and the first to end cancels the other.
                    // The call returns only when both loops have exited.
                    await Task.WhenAll(
                        RelayAsync(serverStream, clientStream, _dlLimiter, ctsRelay, false),
                        RelayAsync(clientStream, serverStream, _ulLimiter, ctsRelay, true)
                    ).ConfigureAwait(false);
                }
                else
                {
                    // Plain requests reuse the handshake source for forwarding the rewritten
                    // request and the relay source for the data pipe.
                    await HandlePlainHttpAsync(clientStream, serverStream,
                            headerBuf, headerLen, headerEndPos, ctsHandshake, ctsRelay)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // The upstream is disposed after both relay loops end or after forwarding throws.
                // Either way the exception or return then reaches the caller's cleanup.
                try { serverStream.Dispose(); } catch { }
            }
        }

        /// <summary>Environment HTTP_PROXY/ALL_PROXY/NO_PROXY tunnel upstream selection — AGENT dials the next proxy/origin.</summary>
        private async Task<Stream> ConnectEnvironmentUpstreamAsync(string host, int port, bool isConnect, CancellationToken ct)
        {
            // The configuration is read again rather than reusing the caller's result, so the
            // selection is repeated with the same host and scheme.
            var env = ProxyConfiguration.FromEnvironment(Environment.GetEnvironmentVariable);
            var scheme = isConnect ? "tcp" : "http";
            var chosen = env.Select(host, scheme);
            // The source is used only in the diagnostic line and in the connector's label.
            var src = env.SourceFor(host, scheme);
            ProxyDiagnostics.Write(
                $"HTTP proxy tunnel environment upstream selected; tunnel={_userRelayGuidId}; " +
                $"target={ProxyDiagnostics.Endpoint(host, port)}; source={src}; " +
                $"route={(chosen is null ? "DIRECT (NO_PROXY bypass)" : chosen.ToString())}.");
            // A null selection here means the host is bypassed and is dialed directly.
            if (chosen is null)
                return await ConnectDirectAsync(host, port, ct).ConfigureAwait(false);

            // Unlike the direct and cascade paths, this socket is taken without the tunnel id. It
            // is disposed here only if the proxy connect throws.
            var socket = MySocket.GetSocket();
            try
            {
                return await ProxyConnector.ConnectAsync(socket, chosen, host, port, ct,
                    "tunnel upstream environment: " + src, true).ConfigureAwait(false);
            }
            catch { socket.Dispose(); throw; }
        }

        // ------------------------------------------------------------------ //
        // Plain HTTP (non-CONNECT) — forward buffered request then relay
        // ------------------------------------------------------------------ //
        private async Task HandlePlainHttpAsync(
            Stream clientStream, Stream serverStream,
            byte[] headerBuf, int headerLen, int headerEndPos,
            CancellationTokenSource ctsHandshake, CancellationTokenSource ctsRelay)
        {
            // Rewrite the request line to strip scheme+host (absolute URI form)
            // and forward all other headers unchanged. We forward only the portion
            // of headerBuf[0..headerEndPos].
            await ForwardRequestBytesAsync(serverStream, headerBuf, headerLen,
                headerEndPos, ctsHandshake.Token).ConfigureAwait(false);

            // From here on it is a tunnel — relay bidirectionally. The forwarded request asks the
            // origin to close after its response, so a later request of this client, which may
            // name another host, comes on a new connection.
            await Task.WhenAll(
                RelayAsync(serverStream, clientStream, _dlLimiter, ctsRelay, false),
                RelayAsync(clientStream, serverStream, _ulLimiter, ctsRelay, true)
            ).ConfigureAwait(false);
        }

        // ------------------------------------------------------------------ //
        // Forward buffered client request bytes to upstream,
        // rewriting the absolute-form request line on the fly with zero string allocs
        // ------------------------------------------------------------------ //
        private static async Task ForwardRequestBytesAsync(
            Stream serverStream, byte[] headerBuf, int headerLen,
            int headerEndPos, CancellationToken ct)
        {
            // We rewrite lines on a per-header basis into a write buffer
            var outBuf = ArrayPool<byte>.Shared.Rent(headerLen + 64);
            try
            {
                // The output buffer is the header length plus 64 bytes. That leaves room for the
                // '/' that a rewritten request line can gain and for the 19-byte Connection: close
                // line plus its CRLF, while dropped headers only shrink the output.
                int outPos = 0;
                // Because headerEndPos comes from the reader, this span ends in CRLFCRLF. The
                // final empty line is what reaches the blank-line branch and ends the loop.
                var span = new ReadOnlySpan<byte>(headerBuf, 0, headerEndPos);

                // Scan line by line
                int lineStart = 0;
                bool firstLine = true;

                while (lineStart < span.Length)
                {
                    int lfPos = FindCrLf(span, lineStart);
                    // With no CRLF left, the rest is copied verbatim and the scan stops.
                    if (lfPos < 0)
                    {
                        // Partial — write remainder as-is
                        int rem = span.Length - lineStart;
                        span.Slice(lineStart, rem).CopyTo(outBuf.AsSpan(outPos));
                        outPos += rem;
                        break;
                    }

                    // The line excludes its CRLF, so every branch that keeps a line writes its own
                    // CRLF after it.
                    var line = span.Slice(lineStart, lfPos - lineStart);

                    if (firstLine)
                    {
                        // Only the first line is rewritten from absolute form to origin form. All
                        // later lines are header fields.
                        outPos = RewriteRequestLine(line, outBuf, outPos);
                        outBuf[outPos++] = (byte)'\r';
                        outBuf[outPos++] = (byte)'\n';
                        firstLine = false;
                    }
                    else
                    {
                        // Blank line → end of headers
                        if (line.IsEmpty)
                        {
                            "Connection: close\r\n"u8.CopyTo(outBuf.AsSpan(outPos));
                            // 19 is the byte length of "Connection: close\r\n". The CRLF that
                            // follows ends the header block, and the origin then closes after one
                            // response.
                            outPos += 19;
                            outBuf[outPos++] = (byte)'\r';
                            outBuf[outPos++] = (byte)'\n';
                            break;
                        }

                        // Strip hop-by-hop proxy headers
                        if (!IsHopByHopHeader(line))
                        {
                            // Kept headers are copied unchanged. Proxy-Authorization is among the
                            // stripped prefixes, so this proxy's credentials are not passed
                            // upstream.
                            line.CopyTo(outBuf.AsSpan(outPos));
                            outPos += line.Length;
                            outBuf[outPos++] = (byte)'\r';
                            outBuf[outPos++] = (byte)'\n';
                        }
                        // else skip (discard)
                    }

                    // Skips the CRLF found at lfPos to reach the start of the next line.
                    lineStart = lfPos + 2;
                }

                // The rewritten headers go out in one write. Body bytes that arrived in the same
                // reads as the headers follow unchanged from the original buffer.
                if (outPos > 0)
                    await serverStream.WriteAsync(outBuf.AsMemory(0, outPos), ct).ConfigureAwait(false);

                // Forward any body bytes that came after the header terminator in the read buffer
                if (headerLen > headerEndPos)
                    await serverStream.WriteAsync(
                        headerBuf.AsMemory(headerEndPos, headerLen - headerEndPos), ct)
                        .ConfigureAwait(false);
            }
            finally { ArrayPool<byte>.Shared.Return(outBuf); }
        }

        /// <summary>
        /// Rewrites "GET http://host:port/path HTTP/1.1\r\n" →
        ///          "GET /path HTTP/1.1\r\n" — zero heap alloc.
        /// </summary>
        private static int RewriteRequestLine(ReadOnlySpan<byte> line, byte[] outBuf, int outPos)
        {
            // The method is everything before the first space. A line with no space, or one that
            // starts with a space, is copied unchanged.
            int sp1 = line.IndexOf((byte)' ');
            if (sp1 <= 0)
            {
                // Malformed — pass through
                line.CopyTo(outBuf.AsSpan(outPos));
                return outPos + line.Length;
            }

            var method = line.Slice(0, sp1); // e.g. "GET"
            var rest = line.Slice(sp1 + 1);   // "http://host:port/path HTTP/1.1"

            // Find scheme://
            var http = "http://"u8;
            var https = "https://"u8;
            int schemeLen = 0;

            if (StartsWithIgnoreCaseAscii(rest, http)) schemeLen = http.Length;
            else if (StartsWithIgnoreCaseAscii(rest, https)) schemeLen = https.Length;

            // An origin-form line such as "GET /x HTTP/1.1" is forwarded as it is.
            if (schemeLen == 0)
            {
                // Not absolute form — pass through unchanged
                line.CopyTo(outBuf.AsSpan(outPos));
                return outPos + line.Length;
            }

            var afterScheme = rest.Slice(schemeLen);  // "host:port/path HTTP/1.1"

            // Find '/' after host:port; a '?' there starts the query of the root path
            int slashPos = -1;
            int spacePos = -1;
            // The scan stops at the first '/', '?' or space, which marks the end of the authority.
            for (int i = 0; i < afterScheme.Length; i++)
            {
                byte b = afterScheme[i];
                if ((b == (byte)'/' || b == (byte)'?') && slashPos < 0) { slashPos = i; break; }
                if (b == (byte)' ' && spacePos < 0) { spacePos = i; break; }
            }

            // Write: method + ' ' + path + ' ' + HTTP/1.1
            method.CopyTo(outBuf.AsSpan(outPos)); outPos += method.Length;
            // Everything from the found character onward, including " HTTP/1.1", is copied, so
            // only the scheme and authority are dropped.
            outBuf[outPos++] = (byte)' ';

            if (slashPos >= 0)
            {
                if (afterScheme[slashPos] == (byte)'?') outBuf[outPos++] = (byte)'/';
                var path = afterScheme.Slice(slashPos);
                path.CopyTo(outBuf.AsSpan(outPos)); outPos += path.Length;
            }
            else if (spacePos >= 0)
            {
                // No path — use '/'
                outBuf[outPos++] = (byte)'/';
                var after = afterScheme.Slice(spacePos);
                after.CopyTo(outBuf.AsSpan(outPos)); outPos += after.Length;
            }
            else
            {
                // With nothing after the authority, the output is just the method followed by "
                // /".
                outBuf[outPos++] = (byte)'/';
            }

            // The return value is the new write position in outBuf, which the caller uses to
            // append the CRLF.
            return outPos;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsHopByHopHeader(ReadOnlySpan<byte> line)
        {
            // Returns on the first matching prefix. A line that matches none is kept by the
            // caller.
            foreach (var prefix in s_hopByHopPrefixes)
            {
                if (line.Length >= prefix.Length &&
                    StartsWithIgnoreCaseAscii(line, prefix))
                    return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool StartsWithIgnoreCaseAscii(ReadOnlySpan<byte> span, ReadOnlySpan<byte> prefix)
        {
            // A span shorter than the prefix can never match.
            if (span.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                byte a = span[i], b = prefix[i];
                // ASCII lower-case normalization for A–Z
                if (a is >= 65 and <= 90) a += 32;
                if (b is >= 65 and <= 90) b += 32;
                if (a != b) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------ //
        // Connect helpers
        // ------------------------------------------------------------------ //
        private async Task<Stream> ConnectDirectAsync(string host, int port, CancellationToken ct)
        {
            // With the IPv4-only setting the socket is created for InterNetwork; otherwise the
            // default socket family is used.
            var socket = _clientRelayPort.JustConnectWithIpv4
                ? MySocket.GetSocket(_userRelayGuidId, AddressFamily.InterNetwork)
                : MySocket.GetSocket(_userRelayGuidId);
            // NoDelay stops Nagle batching from holding back small writes such as the forwarded
            // headers and interactive tunnel traffic.
            socket.NoDelay = true;
            // Buffer and keep-alive settings are best effort, and the connect goes ahead even if
            // they fail.
            TrySetSocketBuffers(socket);

            try
            {
                // Fast-path: literal IP → skip DNS resolve entirely (saves ~10-50ms).
                if (!IPAddress.TryParse(host, out var ip))
                {
                    // The DNS timeout is linked to the relay token, so either the 10 s limit or
                    // the connection ending stops the lookup.
                    using var dnsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    dnsCts.CancelAfter(DnsResolveTimeout);

                    try
                    {
                        // An empty address list is turned into a HostNotFound SocketException, so
                        // the catch below disposes the socket.
                        var addrs = await Dns.GetHostAddressesAsync(host, dnsCts.Token).ConfigureAwait(false);
                        if (addrs.Length == 0) throw new SocketException((int)SocketError.HostNotFound);

                        // By default the first resolved address is used, whatever its family.
                        ip = addrs[0];

                        // With the IPv4-only setting, the first IPv4 address in the list replaces
                        // it. If there is none, the first address is kept.
                        if (_clientRelayPort.JustConnectWithIpv4)
                        {
                            // Prefer IPv4 only when explicitly requested
                            foreach (var addr in addrs)
                            {
                                if (addr.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    ip = addr;
                                    break;
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // This is reached only when the DNS timer fired and the outer token did
                        // not. Outer cancellation still surfaces as an OperationCanceledException.
                        throw new TimeoutException($"DNS resolve timeout for {host}");
                    }
                }

                // The connect uses the outer token, so the 10 s DNS limit does not apply to the
                // TCP handshake itself.
                await socket.ConnectAsync(ip, port, ct).ConfigureAwait(false);
            }
            catch
            {
                // The socket is disposed on any failure before rethrowing, since no stream owns it
                // yet.
                try { socket.Dispose(); } catch { }
                throw;
            }
            // Once the stream is returned, it owns the socket, and disposing the stream closes the
            // socket.
            return new NetworkStream(socket, ownsSocket: true);
        }

        // ------------------------------------------------------------------ //
        // Low-level helpers
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Reads until "\r\n\r\n" is found. Returns (totalBytesRead, headerEndPos).
        /// headerEndPos = -1 if buffer full without finding terminator.
        /// Zero string allocations.
        /// </summary>
        private static async ValueTask<(int headerLen, int headerEndPos)> ReadHttpHeadersAsync(
            Stream stream, byte[] buf, int maxBytes, CancellationToken ct)
        {
            // The total number of bytes read so far. It may end past the terminator when body
            // bytes arrive in the same read.
            int total = 0;

            while (total < maxBytes)
            {
                // Each read fills only the space left under maxBytes, so total can never exceed
                // the buffer.
                int read = await stream.ReadAsync(buf.AsMemory(total, maxBytes - total), ct).ConfigureAwait(false);
                // End of stream with nothing read returns (0, 0); with some bytes read it returns
                // (total, -1), the same result as a full buffer.
                if (read == 0) return (total, total > 0 ? -1 : 0);

                // The search backs up 3 bytes to catch a terminator split across reads. For
                // example, with 100 bytes ending in "\r\n\r" and a next read starting with "\n",
                // the search starts at 97 and returns 101.
                int prevTotal = Math.Max(0, total - 3);
                total += read;

                // Search for \r\n\r\n only in the newly arrived region (backed up 3 bytes)
                int end = FindDoubleCrLf(buf, prevTotal, total);
                // A found terminator returns at once. The returned end position is exclusive and
                // points just past the final LF.
                if (end >= 0) return (total, end);
            }

            return (total, -1); // buffer full, terminator not found
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int FindDoubleCrLf(byte[] buf, int start, int end)
        {
            // Find index of \r\n\r\n; returns index IMMEDIATELY AFTER the terminator
            for (int i = start; i <= end - 4; i++)
            {
                // The loop bound i <= end - 4 keeps all four compared bytes inside [start, end).
                if (buf[i] == (byte)'\r' && buf[i + 1] == (byte)'\n' &&
                    buf[i + 2] == (byte)'\r' && buf[i + 3] == (byte)'\n')
                    return i + 4;
            }
            return -1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int FindCrLf(ReadOnlySpan<byte> span, int from)
        {
            // Stopping at Length - 1 keeps span[i + 1] in range. The result is the index of the
            // CR, so callers skip 2 bytes to reach the next line.
            for (int i = from; i < span.Length - 1; i++)
            {
                if (span[i] == (byte)'\r' && span[i + 1] == (byte)'\n')
                    return i;
            }
            return -1;
        }



        // ------------------------------------------------------------------ //
        // RelayAsync — streaming pipe between two streams
        // ------------------------------------------------------------------ //
        private async Task RelayAsync(Stream src, Stream dst, TcpGlobalRateLimiter? limiter,
            CancellationTokenSource ctsRelay, bool isUpload)
        {
            // Each direction rents its own 64 KB buffer and returns it in the finally block.
            var buf = ArrayPool<byte>.Shared.Rent(RelayBufferSize);
            try
            {
                // The loop stops once either direction, or the linked tokens, has cancelled the
                // shared source.
                while (!ctsRelay.IsCancellationRequested)
                {
                    int read;
                    try
                    {
                        // Read errors and cancellation both just end this direction. The finally
                        // block then cancels the other direction.
                        read = await src.ReadAsync(buf.AsMemory(0, RelayBufferSize), ctsRelay.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { break; }
                    catch
                    {
                        break;
                    }

                    // A zero-byte read means the source closed its side, which also ends the
                    // relay.
                    if (read == 0) break;

                    int written = 0;
                    try
                    {
                        // The limiter's Reserve returns how many bytes may be written now, and
                        // exactly that many are written. A grant of 0 yields and asks again, so
                        // one read can go out in several writes.
                        if (limiter != null)
                        {
                            while (written < read)
                            {
                                int chunk = limiter.Reserve(read - written);
                                dst.Write(buf, written, chunk);
                                written += chunk;
                                if (chunk == 0) await Task.Yield();
                            }
                        }
                        else
                        {
                            // Without a limiter, the whole read is written in one synchronous
                            // call.
                            dst.Write(buf, 0, read);
                            written = read;
                        }
                    }
                    catch { break; }

                    // Only bytes counted after a completed write are added. A failed write breaks
                    // out first, so its bytes are not counted.
                    if (isUpload)
                        Interlocked.Add(ref _byteCountUp, written);
                    else
                        Interlocked.Add(ref _byteCountDown, written);
                }
            }
            finally
            {
                // Either side's end ends the relay, so a client that closes leaves no idle
                // upstream open, and an upstream that closes is passed on to the client.
                try { ctsRelay.Cancel(); } catch { }
                ArrayPool<byte>.Shared.Return(buf);
            }
        }

        // ------------------------------------------------------------------ //
        // Auth byte-level extractor — allocation-free Basic creds extraction
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Searches the header span for Proxy-Authorization or Authorization
        /// and returns the raw base64 credential bytes span (aliased
        /// over the header buffer — no allocation).
        /// Returns empty span if not present or not Basic scheme.
        /// </summary>
        private static ReadOnlySpan<byte> FindAuthHeaderValue(ReadOnlySpan<byte> header)
        {
            // Case-insensitive search: we need to find "\r\nProxy-Authorization:" or "\r\nAuthorization:"
            // We compare lower-cased manually for the two header name candidates.

            // curl and most HTTP clients send Proxy-Authorization: Basic base64==
            // We find the first occurrence of "proxy-authorization:" or "authorization:"
            var needle1 = "proxy-authorization:"u8;
            // "authorization:" is checked only when "proxy-authorization:" did not match, so a
            // Proxy-Authorization line is never taken as a plain Authorization line.
            var needle2 = "authorization:"u8;
            var basicPrefix = "basic "u8;

            // Scanning starts at offset 0, so the request line is checked too. It simply never
            // matches either header name.
            int pos = 0;
            while (pos < header.Length)
            {
                // Find next CRLF
                int lf = FindCrLf(header, pos);
                // The last line with no CRLF is taken up to the end of the span.
                ReadOnlySpan<byte> line = lf < 0 ? header[pos..] : header[pos..lf];

                // An empty line is the end-of-headers marker, and the search stops there.
                if (line.IsEmpty) break;

                // Case-insensitive comparison
                ReadOnlySpan<byte> afterColon = default;
                // A header that matches but uses a scheme other than Basic leaves afterColon
                // examined without a return. The scan goes on to later lines, so the first Basic
                // header wins.
                if (StartsWithIgnoreCaseAscii(line, needle1))
                    afterColon = line[needle1.Length..];
                else if (StartsWithIgnoreCaseAscii(line, needle2))
                    afterColon = line[needle2.Length..];

                if (!afterColon.IsEmpty)
                {
                    // Skip optional whitespace
                    while (afterColon.Length > 0 && afterColon[0] == (byte)' ')
                        afterColon = afterColon[1..];

                    // The "basic " prefix is matched without regard to case, so "Basic", "BASIC"
                    // and "basic" are all accepted.
                    if (StartsWithIgnoreCaseAscii(afterColon, basicPrefix))
                    {
                        var b64 = afterColon[basicPrefix.Length..];
                        // Trim trailing whitespace
                        while (b64.Length > 0 && b64[b64.Length - 1] == (byte)' ')
                            b64 = b64[..^1];

                        // The returned span is a slice of the caller's header buffer, so it is
                        // valid only while that buffer stays rented.
                        return b64; // aliased; decoding is handled by the caller
                    }
                }

                if (lf < 0) break;
                pos = lf + 2;
            }

            return default;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool SpanStartsWithAscii(ReadOnlySpan<byte> span, string prefix)
        {
            // This is the same ASCII case folding as StartsWithIgnoreCaseAscii, but with a string
            // prefix whose chars are each cast to a byte.
            if (span.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                byte a = span[i];
                // The cast keeps only the low 8 bits of each char, so the comparison is meaningful
                // only for ASCII prefixes.
                byte b = (byte)prefix[i];
                if (a >= 65 && a <= 90) a += 32; // ASCII lower-case
                if (b >= 65 && b <= 90) b += 32;
                if (a != b) return false;
            }
            return true;
        }

        /// <summary>
        /// Extracts (host,port) from the request line without creating full intermediate strings.
        /// Only allocates the final host string (required by Dns.GetHostAddressesAsync).
        /// </summary>
        private static (string host, int port) ExtractTargetFromBytes(ReadOnlySpan<byte> header, bool isConnect)
        {
            // Locate first line
            int firstCrLf = FindCrLf(header, 0);
            // Without a CRLF there is no complete request line, so the result is the empty host
            // with port 0.
            if (firstCrLf < 0) return (string.Empty, 0);

            var requestLine = header.Slice(0, firstCrLf);

            // The CONNECT branch parses exactly as ProcessRequestAsync does: the authority runs
            // from byte 8 up to the next space.
            if (isConnect)
            {
                // "CONNECT host:port HTTP/1.1"
                if (requestLine.Length <= 8) return (string.Empty, 0);
                var rest = requestLine.Slice(8); // skip "CONNECT "
                int sp = rest.IndexOf((byte)' ');
                if (sp > 0) rest = rest.Slice(0, sp);
                return SplitHostPortBytes(rest);
            }
            else
            {
                // First try absolute URI on request line ("GET http://host:port/path HTTP/1.1")
                int firstSp = requestLine.IndexOf((byte)' ');
                // An absolute URI on the request line takes priority over the Host header.
                if (firstSp > 0)
                {
                    var rest = requestLine.Slice(firstSp + 1);
                    var http = "http://"u8;
                    var https = "https://"u8;
                    int schemeLen = 0;
                    if (StartsWithIgnoreCaseAscii(rest, http)) schemeLen = http.Length;
                    else if (StartsWithIgnoreCaseAscii(rest, https)) schemeLen = https.Length;

                    if (schemeLen > 0)
                    {
                        var afterScheme = rest[schemeLen..];
                        int end = -1;
                        for (int i = 0; i < afterScheme.Length; i++)
                        {
                            byte b = afterScheme[i];
                            if (b == (byte)'/' || b == (byte)' ' || b == (byte)'?') { end = i; break; }
                        }
                        var hostPort = end >= 0 ? afterScheme.Slice(0, end) : afterScheme;
                        if (!hostPort.IsEmpty)
                        {
                            var result = SplitHostPortBytes(hostPort);
                            // An empty host falls through to the Host header search.
                            if (!string.IsNullOrEmpty(result.host)) return result;
                        }
                    }
                }

                // Origin-form request (GET / HTTP/1.1) — fall back to Host header
                var hostHeader = "host:"u8;
                // The header scan starts on the line after the request line and stops at the blank
                // line that ends the headers.
                int lineStart = firstCrLf + 2;
                while (lineStart < header.Length)
                {
                    int lf = FindCrLf(header, lineStart);
                    var line = lf < 0 ? header.Slice(lineStart) : header.Slice(lineStart, lf - lineStart);
                    if (line.IsEmpty) break;
                    if (StartsWithIgnoreCaseAscii(line, hostHeader))
                    {
                        var val = line.Slice(hostHeader.Length);
                        // Trim leading spaces
                        while (val.Length > 0 && val[0] == (byte)' ') val = val.Slice(1);
                        // Trim trailing spaces
                        while (val.Length > 0 && val[val.Length - 1] == (byte)' ') val = val.Slice(0, val.Length - 1);
                        if (!val.IsEmpty)
                        {
                            var result = SplitHostPortBytes(val);
                            if (!string.IsNullOrEmpty(result.host) && result.host != "0.0.0.0") return result;
                        }
                    }
                    if (lf < 0) break;
                    lineStart = lf + 2;
                }
            }

            return (string.Empty, 0);
        }

        /// <summary>Splits "host:port" or "host" into (string host, int port).</summary>
        private static (string host, int port) SplitHostPortBytes(ReadOnlySpan<byte> hp)
        {
            // Empty input gives the empty host with port 0.
            if (hp.IsEmpty) return (string.Empty, 0);

            // IPv6 [addr]:port
            if (hp[0] == (byte)'[')
            {
                // Without a closing bracket after position 0, parsing falls through to the colon
                // count below.
                int closingBracket = hp.IndexOf((byte)']');
                if (closingBracket > 0)
                {
                    var host = Encoding.ASCII.GetString(hp.Slice(1, closingBracket - 1));
                    var rest = hp[(closingBracket + 1)..];
                    // A port is parsed only when a colon and at least one byte follow the bracket.
                    // Otherwise, or when the port is invalid, the bracketed host comes back with
                    // port 0.
                    if (rest.Length > 1 && rest[0] == (byte)':')
                    {
                        if (TryParsePortBytes(rest[1..], out int p))
                            return (host, p);
                    }
                    return (host, 0);
                }
            }

            // IPv4/hostname with port — only when exactly one colon is present
            int firstColon = -1;
            int colonCount = 0;
            // Every colon is counted, so a bare IPv6 address such as "::1" has several colons and
            // is returned whole as the host with port 0.
            for (int i = 0; i < hp.Length; i++)
            {
                if (hp[i] == (byte)':') { firstColon = i; colonCount++; }
            }

            // A colon at index 0 means there is no host part, and the whole span is kept as the
            // host.
            if (colonCount == 1 && firstColon > 0)
            {
                var portSpan = hp[(firstColon + 1)..];
                if (TryParsePortBytes(portSpan, out int p))
                {
                    var hostSlice = hp[..firstColon];
                    return (Encoding.ASCII.GetString(hostSlice), p);
                }
            }

            // An invalid port keeps the colon in the host: "host:abc" gives ("host:abc", 0).
            return (Encoding.ASCII.GetString(hp), 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool TryParsePortBytes(ReadOnlySpan<byte> bytes, out int port)
        {
            port = 0;
            // At most 5 digits are allowed, so the accumulated value stays well below int overflow
            // before the range check.
            if (bytes.IsEmpty || bytes.Length > 5) return false;
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                if (b < (byte)'0' || b > (byte)'9') return false;
                port = port * 10 + (b - (byte)'0');
            }
            // Port 0 and values above 65535, such as "99999", are rejected.
            return port > 0 && port <= 65535;
        }

        private static async ValueTask WriteResponseAsync(Stream stream, byte[] response, CancellationToken ct)
        {
            // Write failures are swallowed, so sending a status reply never throws into the
            // request flow.
            try { await stream.WriteAsync(response.AsMemory(), ct).ConfigureAwait(false); }
            catch { }
        }

        private static void TrySetSocketBuffers(Socket socket)
        {
            try
            {
                // Sets 1 MiB send and receive buffers and TCP keep-alive. Any option the platform
                // rejects is ignored, and the socket is used as it is.
                socket.SendBufferSize = 1024 * 1024;
                socket.ReceiveBufferSize = 1024 * 1024;
                // Long-lived tunnel — OS TCP keepalive detects half-open connections
                // dropped silently by NAT/firewalls.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
            catch { }
        }
    } // class HttpProxyHelper
} // namespace PrireVel.Tunnels.Helpers
