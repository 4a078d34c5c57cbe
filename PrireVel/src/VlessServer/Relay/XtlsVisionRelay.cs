using PrireVel.Helpers;
using PrireVel.Interfaces;
using PrireVel.Models;
using Org.BouncyCastle.Tls;
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using VlessServer.Configuration;
using VlessServer.Reality;
using VlessServer.Utilities;
using Stream = System.IO.Stream;

namespace VlessServer.Relay;

/// <summary>
/// XTLS Vision splice-mode relay.
///
/// Client -> dest: Vision wire frames → UUID strip + header parse → content bytes
///   forwarded to dest. cmd=0x02 switches to raw TCP reads, cmd=0x01 forwards
///   the remaining bytes unframed.
///
/// Dest -> client: response split at the first ApplicationData (type 23) record →
///   Vision frames via BC, then raw TCP (TLS 1.3) or BC (TLS 1.2).
/// </summary>
public class XtlsVisionRelay
{
    /// <summary>Suppresses usage statistics for short-lived Vision sessions (no UserDomainGuidId).</summary>
    private bool _trackTraffic = true;

    #region Vision protocol constants

    private const byte CmdContinue = 0x00;
    private const byte CmdEnd = 0x01;
    private const byte CmdDirect = 0x02;

    // TLS record type bytes (first byte of every TLS record)
    private const byte TlsHandshake = 0x16;       // 22
    private const byte TlsChangeCipher = 0x14;     // 20
    private const byte TlsApplicationData = 0x17;  // 23 — THE split point
    private const byte TlsAlert = 0x15;             // 21

    private const int BufferSize = 32768;

    #endregion

    #region Fields

    private readonly Stream _bcStream;
    private readonly Stream _rawStream;
    /// <summary>PrefixedStream inside BC — for suppressing its writes at Vision transition.</summary>
    private PrefixedStream _prefixedTransport;
    private readonly byte[] _bufferedPrefix;

    // Destination
    private readonly string _destHost;
    private readonly int _destPort;

    private readonly Logger _logger;

    // VLESS response already written
    private readonly byte[] _vlessResponse;

    // User UUID — sent as prefix in first TLS frame
    private readonly byte[] _userUuid;

    /// <summary>Optional gateway options for outgoing connection routing.</summary>
    private readonly VlessServerOptions? _options;
    private void RecordTraffic(long upload, long download)
    {
        // Mux sub-streams turn tracking off. Their traffic is not recorded here.
        if (!_trackTraffic) return;
        var guidId = _options?.ClientRelayPort?.UserDomainGuidId;
        // Without a client port, bytes are recorded under Guid.Empty.
        PrireVel.StaticContent.TunnelTrafficTracker.RecordBytes(guidId ?? Guid.Empty, upload, download);
    }

    #endregion

    #region Constructor

    public XtlsVisionRelay(
        Stream bcStream,
        Stream rawStream,
        byte[] bufferedPrefix,
        string destHost,
        int destPort,
        Logger logger,
        byte[] vlessResponse,
        byte[]? userUuid = null,
        VlessServerOptions? options = null)
    {
        _bcStream = bcStream;
        _rawStream = rawStream;
        _bufferedPrefix = bufferedPrefix;
        _destHost = destHost;
        _destPort = destPort;
        _logger = logger;
        _vlessResponse = vlessResponse;
        // An empty array means dest-to-client frames are sent without a UUID prefix.
        _userUuid = userUuid ?? Array.Empty<byte>();
        _options = options;
    }

    #endregion

    #region RelayWithDestStreamAsync (Mux)

    /// <summary>
    /// Bridges Vision direction loops with a pre-connected dest stream (TCP or upstream proxy).
    /// Used by Mux sub-streams.
    /// </summary>
    public async Task RelayWithDestStreamAsync(Stream destStream, CancellationToken ct)
    {
        // Disable usage stats for this session — UserDomainGuidId is Guid.Empty in sub-stream
        _trackTraffic = false;
        try
        {
            _logger.Debug("Vision (Mux bridge): starting relay");

            // Send VLESS response header
            await _bcStream.WriteAsync(_vlessResponse, ct);
            await _bcStream.FlushAsync(ct);

            // The dest stream is not disposed here, so the caller keeps ownership of it.
            await Task.WhenAll(
                CopyClientToDestAsync(destStream, ct),
                CopyDestToClientAsync(destStream, ct));
        }
        catch (OperationCanceledException) { _logger.Debug("Vision (Mux bridge): cancelled"); }
        catch (Exception ex) { _logger.Debug($"Vision (Mux bridge) error: {ex.Message}"); }
    }

    #endregion

    #region RelayAsync

    public async Task RelayAsync(CancellationToken ct)
    {
        TcpClient? destTcp = null;
        IUpstreamProxy? upstreamProxy = null;
        Stream? destStream = null;

        try
        {
            _logger.Debug($"Vision: connecting to {_destHost}:{_destPort}");

            // ── Step 1: Connect to destination ─────────────────────
            var clientPort = _options?.ClientRelayPort;

            if (_options?.ProxyEgress != null)
            {
                // IProxyEgress override — outbound goes through the configured egress
                destStream = await _options.ProxyEgress.ConnectAsync(_destHost, _destPort, ct).ConfigureAwait(false);
            }
            else if (clientPort?.UpstreamEnabled == true)
            {
                // Route through configured upstream proxy.
                upstreamProxy = UpstreamHelper.CreateUpstream(clientPort, null);
                // An IP literal is passed as an address with an empty host name. Anything else is
                // passed as a host name with a null address.
                var destIp = IPAddress.TryParse(_destHost, out var parsedIp) ? parsedIp : null;
                var destH = destIp == null ? _destHost : string.Empty;
                destStream = await upstreamProxy.ConnectAsync(destIp, destH, (ushort)_destPort, ct);
            }
            else
            {
                // Direct TCP connection
                if (clientPort != null)
                {
                    destTcp = clientPort.JustConnectWithIpv4
                        ? MySocket.GetTcpClient(clientPort.UserDomainGuidId, AddressFamily.InterNetwork)
                        : MySocket.GetTcpClient(clientPort.UserDomainGuidId);
                }
                else
                {
                    destTcp = new TcpClient();
                }
                // Nagle is disabled so that small handshake records reach the destination without
                // delay.
                destTcp.NoDelay = true;
                destTcp.ReceiveBufferSize = 64 * 1024;
                destTcp.SendBufferSize = 64 * 1024;

                await destTcp.ConnectAsync(_destHost, _destPort, ct);
                destStream = destTcp.GetStream();
            }

            _logger.Debug($"Vision: connected to {_destHost}:{_destPort}");

            // ── Step 2: Write VLESS response header via BC TLS ─────────
            await _bcStream.WriteAsync(_vlessResponse, ct);
            await _bcStream.FlushAsync(ct);

            // ── Step 3: Bidirectional Vision relay ────────────────────
            await Task.WhenAll(
                CopyClientToDestAsync(destStream, ct),
                CopyDestToClientAsync(destStream, ct));
        }
        catch (OperationCanceledException) { _logger.Debug("Vision: cancelled"); }
        catch (Exception ex) { _logger.Debug($"Vision error: {ex.Message}"); }
        finally
        {
            // Disposed in the finally block, whichever connect path was taken or failed. Any of
            // these may still be null.
            destStream?.Dispose();
            destTcp?.Dispose();
            if (upstreamProxy != null)
                await upstreamProxy.DisposeAsync();
        }
    }

    #endregion

    #region TLS record helpers

    /// <summary>
    /// Finds the position of the first TLS record with type 23 (0x17) in the buffer.
    /// This is where outer TLS handshake ends and encrypted data begins.
    ///
    /// TLS record header: [type(1)][version(2)][length(2)] = 5 bytes total
    /// Then [length] bytes of record data.
    ///
    /// We scan through records until we find type 23 (application data).
    /// </summary>
    /// <returns>Byte offset of the first type-23 record relative to <paramref name="offset"/>, or -1 if not found.</returns>
    private static int FindFirstAppDataOffset(byte[] buf, int offset, int length)
    {
        int pos = offset;
        int end = offset + length;

        // A record header is 5 bytes. A trailing fragment shorter than that ends the scan.
        while (pos + 5 <= end)
        {
            byte recordType = buf[pos];

            // Sanity check: TLS record types must be valid
            if (recordType is not (TlsHandshake or TlsChangeCipher or TlsApplicationData or TlsAlert))
                break;

            // TLS version bytes: major 0x03, minor 0x00..0x04
            if (buf[pos + 1] is not (0x03) || buf[pos + 2] is not (0x00 or 0x01 or 0x02 or 0x03 or 0x04))
                break;

            // Returns before the length is checked, so the ApplicationData record itself may
            // extend past the end of the buffer. Only the records before it must be complete.
            if (recordType == TlsApplicationData)
                return pos - offset; // Found first V2ray/XTLS splice boundary!

            // Validations passed — skip to next record
            int recordPayloadLen = (buf[pos + 3] << 8) | buf[pos + 4];

            // A record that is cut off at the end of the buffer ends the scan with -1. The scan
            // does not wait for more bytes.
            if (pos + 5 + recordPayloadLen > end)
                break; // Record extends past our buffer

            // For example, a 5-byte header with length 0x0100 advances pos by 261.
            pos += 5 + recordPayloadLen;
        }

        // No type-23 record found in this buffer
        return -1;
    }

    /// <summary>
    /// Returns the number of leading bytes made up of short ChangeCipherSpec / Alert
    /// records (payload of at most 64 bytes) that precede the raw data in the first
    /// raw read, so they can be skipped before forwarding to dest.
    /// </summary>
    private static int StripOuterTlsTeardown(byte[] buf, int length)
    {
        int pos = 0;
        while (pos + 5 <= length)
        {
            byte t = buf[pos];
            if (t is not (TlsChangeCipher or TlsAlert)) break;
            if (buf[pos + 1] != 0x03 || buf[pos + 2] > 0x04) break;
            int ll = (buf[pos + 3] << 8) | buf[pos + 4];
            // Only short records are treated as teardown. At most 64 payload bytes are allowed,
            // which is enough for ChangeCipherSpec or an Alert; a longer or truncated record stops
            // stripping, and the rest is forwarded as is.
            if (ll > 64 || pos + 5 + ll > length) break;
            pos += 5 + ll;
        }
        // This is the count of bytes to skip from the start. It is 0 when the first record is
        // anything other than ChangeCipherSpec or Alert.
        return pos;
    }

    /// <summary>
    /// Client -> dest thread. Implements XTLS Vision frame parsing + BC→raw transition.
    ///   Phase 1: UUID prefix → command byte → 4-byte header (content_len + padding_len)
    ///   Phase 2: ExtractContent — collect content bytes into TlsOut
    ///   Phase 3: Forward TlsOut to dest.
    ///   Phase 4: After DIRECT cmd=2 → raw TCP phase.
    /// </summary>
    private async Task CopyClientToDestAsync(Stream to, CancellationToken ct)
    {
        _logger.Debug("Vision c→d: BUILD=2026-03-03-v14.2");

        // ── State machine state ────────────────────────────────────
        var ds = new C2dState();

        // The pool may return a larger array. All reads are limited to BufferSize.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            // Process buffered prefix bytes from VlessProtocolParser first
            if (_bufferedPrefix.Length > 0)
            {
                _logger.Debug($"Vision c→d: prefix {_bufferedPrefix.Length}b");
                _logger.Debug($"Vision c→d: buffered prefix ready ({_bufferedPrefix.Length}b)");
                await ProcessC2dChunk(_bufferedPrefix, 0, _bufferedPrefix.Length, to, ct, ds);
                _logger.Debug($"Vision c→d: after prefix — phase={ds.Phase} direct={ds.Direct}");
            }

            bool switchedByCmd = false;
            while (!ds.Direct)
            {
                int n;
                try { n = await _bcStream.ReadAsync(buffer, 0, BufferSize, ct); }
                catch (Exception ex)
                {
                    _logger.Debug($"Vision c→d: BC closed ({ex.Message}) → switching to raw TCP");
                    SuppressBcWrites();
                    ds.Direct = true;
                    break;
                }

                if (n == 0)
                {
                    _logger.Debug("Vision c→d: BC EOF → switching to raw TCP");
                    SuppressBcWrites();
                    ds.Direct = true;
                    break;
                }

                // Process this chunk — may set Direct=true if cmd=2 found
                await ProcessC2dChunk(buffer, 0, n, to, ct, ds);
                // Records whether the switch came from a DIRECT command rather than an EOF or read
                // error. Only that case runs the continue loop below.
                if (ds.Direct) switchedByCmd = true;
            }

            if (!ds.Direct)
            {
                _logger.Debug("Vision c→d: exited loop without DIRECT");
                return;
            }

            byte[]? recoveredBytes = null;

            // ── BC-continue loop ────────────────────────────────────
            // After cmd=0x02 the client may still send outer-TLS records.
            // Read these with BC-continue to correctly decrypt them. When BC hits RawTransition,
            // it throws an exception—we must catch it and check FailedRecordBytes for a dropped raw byte.
            if (switchedByCmd)
            {
                _logger.Debug("Vision c→d: BC-continue loop with timeout — processing remaining frames");
                int bcContinueCount = 0;

                bool bcHitRawTransition = false;
                while (!bcHitRawTransition)
                {
                    int n;
                    try
                    {
                        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        // Each continue read waits at most 2 seconds. A timeout is taken to mean
                        // no more outer-TLS frames and moves on to the raw phase. Cancellation of
                        // ct itself is not caught here.
                        readCts.CancelAfter(TimeSpan.FromSeconds(2));
                        n = await _bcStream.ReadAsync(buffer, 0, BufferSize, readCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        _logger.Debug("Vision c→d: BC-continue read timed out (2s) — no more outer-TLS frames");
                        bcHitRawTransition = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug($"Vision c→d: BC-continue threw ({ex.GetType().Name}: {ex.Message}) — checking FailedRecordBytes");
                        // A failed read may have consumed raw bytes as a bad TLS record. Those
                        // bytes are recovered here so they are forwarded first and are not lost.
                        recoveredBytes = GetFailedRecordBytes();
                        if (recoveredBytes != null)
                            _logger.Debug($"Vision c→d: recovered {recoveredBytes.Length}b from BC FailedRecordBytes");
                        else
                            _logger.Debug("Vision c→d: no FailedRecordBytes via exception path");
                        bcHitRawTransition = true;
                        break;
                    }

                    if (n == 0)
                    {
                        // EOF from BC. Check FailedRecordBytes in case BC captured
                        // the raw bytes as a failed record before returning EOF.
                        _logger.Debug("Vision c→d: BC-continue EOF — checking FailedRecordBytes");
                        recoveredBytes = GetFailedRecordBytes();
                        if (recoveredBytes != null)
                        {
                            _logger.Debug($"Vision c→d: recovered {recoveredBytes.Length}b from BC FailedRecordBytes (EOF path)");
                            bcHitRawTransition = true;
                        }
                        else
                        {
                            _logger.Debug("Vision c→d: BC-continue EOF (clean close_notify, no lost bytes)");
                        }
                        // Whether or not bytes were recovered, EOF ends this loop and the raw
                        // phase still runs.
                        break;
                    }

                    bcContinueCount++;
                    _logger.Debug($"Vision c→d: BC-continue#{bcContinueCount} read {n}b");
                    // The state machine loop exits while Direct is true, so Direct is cleared to
                    // let extra outer-TLS frames be parsed. The phase and partial-frame state
                    // carry over from before.
                    ds.Direct = false; // reset so ProcessC2dChunk works via state machine
                    await ProcessC2dChunk(buffer, 0, n, to, ct, ds);
                    if (ds.Direct) break;
                }
                _logger.Debug($"Vision c→d: BC-continue done ({bcContinueCount} extra reads, rawTransition={bcHitRawTransition}) — entering raw phase");
            }

            // ── Raw TCP phase ─────────────────────────────────────
            // Forward everything from raw TCP directly to dest.
            _logger.Debug("Vision c→d: DIRECT → raw TCP");
            int rawCount = 0;
            // The raw phase starts by stripping teardown records from the first raw read. When
            // recovered bytes were already sent, firstRaw is cleared so that stripping is skipped.
            bool firstRaw = true;
            Stream rawStream = _rawStream;

            // Forward recovered bytes first if any
            if (recoveredBytes != null && recoveredBytes.Length > 0)
            {
                rawCount++;
                _logger.Debug($"Vision c→d: raw#{rawCount} (recovered) {recoveredBytes.Length}b → dest");
                await to.WriteAsync(recoveredBytes, ct);
                RecordTraffic(recoveredBytes.Length, 0);
                await to.FlushAsync(ct);
                firstRaw = false;
            }

            while (true)
            {
                int n;
                try { n = await rawStream.ReadAsync(buffer, 0, BufferSize, ct); }
                catch (Exception ex)
                {
                    _logger.Debug($"Vision c→d: raw read error: {ex.Message}");
                    break;
                }
                if (n == 0) break;

                int startOffset = 0;
                if (firstRaw)
                {
                    firstRaw = false;
                    // Stripping applies to the first raw read only. Later reads are forwarded
                    // unchanged.
                    startOffset = StripOuterTlsTeardown(buffer, n);
                    if (startOffset > 0)
                        _logger.Debug($"Vision c→d: stripped {startOffset}b outer-TLS teardown from first raw read");
                }

                int forwardLen = n - startOffset;
                if (forwardLen > 0)
                {
                    rawCount++;
                    _logger.Debug($"Vision c→d: raw#{rawCount} {forwardLen}b → dest");
                    await to.WriteAsync(buffer.AsMemory(startOffset, forwardLen), ct);
                    RecordTraffic(forwardLen, 0);
                    await to.FlushAsync(ct);
                }
            }
            _logger.Debug("Vision c→d: EOF");
        }
        catch (OperationCanceledException) { return; }
        catch (IOException ioEx) { _logger.Debug($"Vision c→d: {ioEx.Message}"); }
        catch (Exception ex) { _logger.Debug($"Vision c→d: unexpected: {ex.Message}"); }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // TlsOut lives for the whole session across all chunks and is disposed only here.
            ds.TlsOut.Dispose();
        }
    }

    /// <summary>
    /// State for one C->D Vision parsing session.
    /// </summary>
    private sealed class C2dState
    {
        public C2dPhase Phase;
        public bool Direct;

        /// <summary>Command byte of the current in-flight frame.</summary>
        public byte PendingCmd;

        /// <summary>Bytes remaining in the current content section of the frame.</summary>
        public int ContentRemain;

        /// <summary>Bytes remaining in the current padding section of the frame.</summary>
        public int PaddingRemain;

        /// <summary>How many bytes of the 16-byte UUID have been consumed so far.</summary>
        public int UuidBytesSkipped;

        /// <summary>How many header bytes (len+padlen) have been accumulated.</summary>
        public int HeaderBytesRead;
        public readonly byte[] HeaderBuf = new byte[4];

        /// <summary>Stream collecting content bytes of the current chunk to forward to dest.</summary>
        public readonly MemoryStream TlsOut = new(65536);
    }

    /// <summary>
    /// Processes one chunk from the client through the XTLS Vision frame state machine,
    /// forwarding the extracted content bytes and any raw remainder to dest.
    /// </summary>
    private async Task ProcessC2dChunk(byte[] chunk, int offset, int length, Stream to, CancellationToken ct, C2dState ds)
    {
        int pos = offset;
        int end = offset + length;

        // Reset TlsOut accumulator for this chunk round
        ds.TlsOut.SetLength(0);

        while (pos < end && !ds.Direct)
        {
            switch (ds.Phase)
            {
                case C2dPhase.SkipUuid:
                {
                    // The UUID may arrive split across chunks. For example, a 10-byte first chunk
                    // skips 10, and the next chunk skips the remaining 6 before the command byte.
                    int toSkip = Math.Min(16 - ds.UuidBytesSkipped, end - pos);
                    pos += toSkip;
                    ds.UuidBytesSkipped += toSkip;
                    if (ds.UuidBytesSkipped >= 16)
                    {
                        _logger.Debug("Vision c→d: UUID prefix skipped");
                        ds.Phase = C2dPhase.ReadCmd;
                    }
                    break;
                }

                case C2dPhase.ReadCmd:
                {
                    ds.PendingCmd = chunk[pos++];
                    ds.HeaderBytesRead = 0;
                    ds.Phase = C2dPhase.ReadFrameHeader;
                    break;
                }

                case C2dPhase.ReadFrameHeader:
                {
                    // Header bytes are collected one at a time into HeaderBuf, so a header split
                    // across chunks is still assembled correctly.
                    ds.HeaderBuf[ds.HeaderBytesRead++] = chunk[pos++];
                    if (ds.HeaderBytesRead >= 4)
                    {
                        // Big-endian 16-bit lengths. For example, header bytes 01 00 00 20 give
                        // content 256 and padding 32.
                        int contentLen = (ds.HeaderBuf[0] << 8) | ds.HeaderBuf[1];
                        int padLen = (ds.HeaderBuf[2] << 8) | ds.HeaderBuf[3];
                        ds.ContentRemain = contentLen;
                        ds.PaddingRemain = padLen;
                        _logger.Debug($"Vision c→d: frame cmd=0x{ds.PendingCmd:X2} content={contentLen} padding={padLen}");
                        if (ds.ContentRemain > 0) ds.Phase = C2dPhase.ExtractContent;
                        else if (ds.PaddingRemain > 0) ds.Phase = C2dPhase.SkipPadding;
                        else AfterC2dFrame(ds);
                    }
                    break;
                }

                case C2dPhase.ExtractContent:
                {
                    int toRead = Math.Min(ds.ContentRemain, end - pos);
                    // Content is copied at most up to the end of the chunk. The rest of the
                    // frame's content is taken from the next chunk.
                    ds.TlsOut.Write(chunk, pos, toRead);
                    pos += toRead;
                    ds.ContentRemain -= toRead;
                    if (ds.ContentRemain <= 0)
                    {
                        if (ds.PaddingRemain > 0) ds.Phase = C2dPhase.SkipPadding;
                        else AfterC2dFrame(ds);
                    }
                    break;
                }

                case C2dPhase.SkipPadding:
                {
                    int toSkip = Math.Min(ds.PaddingRemain, end - pos);
                    pos += toSkip;
                    ds.PaddingRemain -= toSkip;
                    // The command is acted on only after the frame's content and padding have both
                    // been consumed.
                    if (ds.PaddingRemain <= 0) AfterC2dFrame(ds);
                    break;
                }

                case C2dPhase.Fallback:
                {
                    // After cmd=0x01, the remaining bytes are forwarded unframed
                    int rem = end - pos;
                    if (rem > 0)
                    {
                        ds.TlsOut.Write(chunk, pos, rem);
                        pos = end;
                    }
                    break;
                }
            }
        }

        // Forward accumulated bytes (ExtractContent data + post-cmd=0x01 bytes) to dest
        int tlsLen = (int)ds.TlsOut.Length;
        if (tlsLen > 0)
        {
            // GetBuffer returns the whole backing array, which can be longer than the data, so
            // only the first tlsLen bytes are written.
            byte[] tlsBuf = ds.TlsOut.GetBuffer();
            _logger.Debug($"Vision c→d: flushing {tlsLen}b to dest");
            await to.WriteAsync(tlsBuf.AsMemory(0, tlsLen), ct);
            RecordTraffic(tlsLen, 0);
            await to.FlushAsync(ct);
        }

        // If Direct=true gets set mid-chunk, the rest of the chunk
        // must be forwarded raw to dest immediately
        if (ds.Direct && pos < end)
        {
            _logger.Debug($"Vision c→d: mid-chunk direct passthrough {end - pos}b");
            await to.WriteAsync(chunk.AsMemory(pos, end - pos), ct);
            RecordTraffic(end - pos, 0);
            await to.FlushAsync(ct);
        }
    }

    /// <summary>
    /// Try to retrieve the first record that BC could not decrypt.
    /// This is needed for the Vision protocol because when cmd=0x02 is received,
    /// the very next byte is raw TCP, but BC might have already attempted to read it
    /// as an encrypted TLS record, failed, and buffered/dropped the raw bytes.
    /// </summary>
    private byte[]? GetFailedRecordBytes()
    {
        // BouncyCastleTlsStream (our custom TLS shim) exposes FailedRecordBytes directly.
        // The BufferedNetworkStream wraps it but does NOT forward this property.
        try
        {
            // The failed-record bytes are read from the TLS stream under the buffering wrapper,
            // since the wrapper does not expose them itself. Any other stream layout returns null.
            if (_bcStream is BufferedNetworkStream bns &&
                bns.InnerStream is BouncyCastleTlsStream bcs)
            {
                return bcs.GetFailedRecordBytes();
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Sets PrefixedStream.SuppressWrites=true on the transport under BC so that
    /// further BC writes are not sent to the client once the raw phase begins.
    /// The PrefixedStream reference is cached for later calls.
    /// </summary>
    private void SuppressBcWrites()
    {
        try
        {
            // Cache the reference so we don't need BC's stream to be intact later
            if (_prefixedTransport != null)
            {
                _prefixedTransport.SuppressWrites = true;
                return; // already done
            }

            if (_bcStream is BufferedNetworkStream bns &&
                bns.InnerStream is BouncyCastleTlsStream bcs)
            {
                if (bcs.TransportStream is PrefixedStream ps)
                {
                    ps.SuppressWrites = true;
                    _prefixedTransport = ps;
                    _logger.Debug("Vision: BC write suppressed (PrefixedStream.SuppressWrites=true)");
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// After a Vision frame component finishes, dispatch based on the pending command byte.
    /// DIRECT (0x02): transition to raw TCP mode, bypass BC.
    /// CONTINUE (0x00): keep reading frames from BC.
    /// End (0x01): TLS 1.2 Fallback.
    /// </summary>
    private void AfterC2dFrame(C2dState ds)
    {
        if (ds.PendingCmd == CmdDirect) // cmd=2
        {
            _logger.Debug("Vision c→d: cmd=0x02 → DIRECT (Raw TCP)");
            ds.Direct = true;
            SuppressBcWrites();
        }
        else if (ds.PendingCmd == CmdEnd) // cmd=1
        {
            _logger.Debug("Vision c→d: cmd=0x01 → FALLBACK (Standard TLS 1.2 proxying)");
            ds.Phase = C2dPhase.Fallback;
        }
        else
        {
            ds.Phase = C2dPhase.ReadCmd;
        }
    }

    /// <summary>
    /// Phase of the client → dest XTLS Vision frame state machine.
    /// </summary>
    private enum C2dPhase
    {
        /// <summary>Skipping the 16-byte user UUID prefix.</summary>
        SkipUuid,
        /// <summary>Waiting to read the command byte.</summary>
        ReadCmd,
        /// <summary>Reading the 4-byte frame header.</summary>
        ReadFrameHeader,
        /// <summary>Accumulating content bytes in TlsOut.</summary>
        ExtractContent,
        /// <summary>Skipping padding bytes.</summary>
        SkipPadding,
        /// <summary>TLS 1.2 fallback: forwarding the remaining bytes unframed.</summary>
        Fallback
    }


    /// <summary>
    /// Checks if the buffer contains a complete ServerHello whose supported_versions extension
    /// advertises TLS 1.3 (0x0304).
    /// When ServerHello negotiated TLS 1.2, supported_versions is absent or not 0x0304.
    /// </summary>
    private static bool IsTls13ServerHello(byte[] buf, int length)
    {
        int pos = 0;
        while (pos + 5 <= length)
        {
            byte recordType = buf[pos];
            // Only handshake records are walked. The ServerHello must sit among the leading
            // handshake records of the buffer, and the first other record type stops the search.
            if (recordType != TlsHandshake || buf[pos + 1] != 0x03) break;
            int rLen = (buf[pos + 3] << 8) | buf[pos + 4];
            if (pos + 5 + rLen > length) break;

            int p = pos + 5, rEnd = pos + 5 + rLen;
            while (p + 4 <= rEnd)
            {
                byte htype = buf[p];
                // Handshake message length is a 24-bit big-endian value following the 1-byte
                // message type.
                int hLen = (buf[p+1] << 16) | (buf[p+2] << 8) | buf[p+3];
                if (p + 4 + hLen > rEnd) break;

                if (htype == 0x02) // ServerHello
                {
                    int b1 = p + 4;
                    int end1 = p + 4 + hLen;
                    // 34 bytes = 2-byte legacy version + 32-byte random. A body shorter than that
                    // ends the search.
                    if (b1 + 34 > end1) break;
                    b1 += 34; // version + random

                    int sidLen = buf[b1++];
                    b1 += sidLen; // session_id

                    if (b1 + 3 > end1) break;
                    // 3 bytes = 2-byte cipher suite + 1-byte compression method.
                    b1 += 3; // cipher_suite + compression

                    if (b1 + 2 <= end1)
                    {
                        int extLen = (buf[b1] << 8) | buf[b1 + 1];
                        b1 += 2;
                        // The extension block is clamped to the message body, so a declared length
                        // that is too large cannot read past the ServerHello.
                        int extEnd = Math.Min(b1 + extLen, end1);
                        while (b1 + 4 <= extEnd)
                        {
                            int extType = (buf[b1] << 8) | buf[b1 + 1];
                            int eLen = (buf[b1+2] << 8) | buf[b1+3];
                            b1 += 4;
                            // supported_versions (0x002b): if it contains TLS 1.3, Direct is safe
                            if (extType == 0x2b && eLen >= 2)
                            {
                                // In a ServerHello this extension holds the single selected
                                // version, so only its first two bytes are compared.
                                if (buf[b1] == 0x03 && buf[b1+1] == 0x04) return true;
                            }
                            b1 += eLen;
                        }
                    }
                    // The answer is decided by the first ServerHello found. A ServerHello without
                    // a TLS 1.3 supported_versions entry yields false.
                    return false;
                }
                p += 4 + hLen;
            }
            pos += 5 + rLen;
        }
        return false;
    }

    /// <summary>
    /// Dest -> client thread.
    /// Split dest response at Application-Data record boundary.
    /// - Until the first ApplicationData record, data is sent as Vision frames via BC;
    ///   the very first frame carries the UUID prefix.
    /// - TLS 1.3 ServerHello → cmd=2 and raw TCP afterwards; otherwise cmd=1 and BC afterwards.
    /// </summary>
    private async Task CopyDestToClientAsync(Stream from, CancellationToken ct)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        // Sized for the largest frame: 16 UUID bytes + 1 command + 2 content length + 2 padding
        // length = 21 header bytes, plus at most BufferSize (32768) content bytes from one read.
        byte[] frameBuffer = ArrayPool<byte>.Shared.Rent(BufferSize + 21);
        bool d2cIsTls = false;
        bool d2cTransitionPassed = false;

        // Declare d2cIsRaw outside so all read paths can use it
        bool d2cIsRaw = false;

        // Send UUID prefix once with the very first vision frame back to client
        bool d2cFirstFrame = true;

        try
        {
            int d2cReadCount = 0;

            async ValueTask WriteDestFrame(byte cmd, int start, int len)
            {
                int hdr = 0;
                // The UUID prefix is added only when exactly 16 bytes were supplied. With any
                // other length, no frame ever carries it and the flag stays set.
                if (d2cFirstFrame && _userUuid.Length == 16)
                {
                    Buffer.BlockCopy(_userUuid, 0, frameBuffer, 0, 16);
                    hdr = 16;
                    d2cFirstFrame = false;
                    _logger.Debug("Vision d→c: first frame — UUID prefix added");
                }

                frameBuffer[hdr] = cmd;
                // The content length is written big-endian in 16 bits. A full read of 32768 bytes
                // is 0x8000 and still fits. Padding length is always written as zero, so these
                // frames carry no padding.
                frameBuffer[hdr + 1] = (byte)(len >> 8);
                frameBuffer[hdr + 2] = (byte)(len & 0xFF);
                frameBuffer[hdr + 3] = 0;
                frameBuffer[hdr + 4] = 0;
                Buffer.BlockCopy(buffer, start, frameBuffer, hdr + 5, len);
                // Total written is header (5) plus content plus the optional 16-byte prefix. For
                // example, 1000 content bytes on the first frame give 1021 bytes.
                await _bcStream.WriteAsync(frameBuffer.AsMemory(0, 5 + len + hdr), ct);
                await _bcStream.FlushAsync(ct);
            }

            while (true)
            {
                int read = await from.ReadAsync(buffer, 0, BufferSize, ct);
                // A zero-length read means dest closed. The loop ends without sending a final
                // frame.
                if (read <= 0) break;
                // Every byte read from dest is counted once as download, before framing or
                // forwarding. Frame headers and the UUID prefix are not counted.
                RecordTraffic(0, read); // download bytes from destination
                d2cReadCount++;
                _logger.Debug($"Vision d→c: read#{d2cReadCount} {read}b from dest");

                if (d2cTransitionPassed)
                {
                    if (d2cIsRaw)
                    {
                        await _rawStream.WriteAsync(buffer.AsMemory(0, read), ct);
                        await _rawStream.FlushAsync(ct);
                    }
                    else
                    {
                        await _bcStream.WriteAsync(buffer.AsMemory(0, read), ct);
                        await _bcStream.FlushAsync(ct);
                    }
                }
                else
                {
                    // TLS is detected only from the first bytes of a read. Once set, it stays set.
                    // Non-TLS destinations never look for a split, so every read is sent as a
                    // CONTINUE frame.
                    if (!d2cIsTls && read >= 3)
                    {
                        // Detect TLS via pattern: types 20/21/22/23 + version 0x03
                        var b0 = buffer[0];
                        if ((b0 == TlsHandshake || b0 == TlsAlert || b0 == TlsChangeCipher || b0 == TlsApplicationData)
                            && buffer[1] == 0x03)
                            d2cIsTls = true;
                    }
                    // Returns -1 for non-TLS traffic, and also when the scan stops on an
                    // unrecognised or incomplete record. In both cases the whole read goes out as
                    // a CONTINUE frame.
                    int appDataPos = d2cIsTls ? FindFirstAppDataOffset(buffer, 0, read) : -1;

                    // VISION CMD FRAME RULES:
                    // appDataPos >= 0 → ApplicationData found:
                    //   - TLS 1.3 ServerHello (supported_versions=0x0304) → cmd=2 Direct
                    //   - otherwise → cmd=1 Fallback
                    // appDataPos < 0  → No split → cmd=0 Continue frame.
                    if (appDataPos >= 0)
                    {
                        // The ServerHello is looked for from offset 0 of this same read. It
                        // decides the command only when it arrives in the read that also contains
                        // the first ApplicationData record.
                        bool isTls13 = IsTls13ServerHello(buffer, read);
                        byte nextCmd = isTls13 ? CmdDirect : CmdEnd;

                        // When handshake records precede the ApplicationData record, the read goes
                        // out as two frames. The handshake part is sent as CONTINUE and everything
                        // from the split point on carries the switching command, so the client
                        // sees the command exactly at the boundary.
                        if (appDataPos > 0)
                        {
                            // Split: outer-TLS → CONTINUE, encrypted section → Direct/Fallback command
                            await WriteDestFrame(CmdContinue, 0, appDataPos);
                            await WriteDestFrame(nextCmd, appDataPos, read - appDataPos);
                            _logger.Debug($"Vision d→c: split — cmd=0 + cmd={nextCmd}");
                        }
                        else
                        {
                            // No outer-TLS prefix: entire buffer gets the command
                            await WriteDestFrame(nextCmd, 0, read);
                            _logger.Debug($"Vision d→c: cmd={nextCmd}");
                        }

                        // Decide Direct vs Fallback:
                        // TLS 1.3 → Direct (raw TCP), TLS 1.2 → Fallback (stay BC)
                        if (isTls13)
                        {
                            _logger.Debug("Vision d→c: TLS 1.3 detected → switching to RAW TCP");
                            // Writes through the TLS layer are muted before raw mode starts, so no
                            // further encrypted records are interleaved with the raw bytes on the
                            // client connection.
                            SuppressBcWrites();
                            d2cIsRaw = true;
                        }
                        else
                        {
                            _logger.Debug("Vision d→c: TLS 1.2 detected → FALLBACK (Standard VLESS via BC)");
                            d2cIsRaw = false; // Fallback mode
                        }

                        // From here on every read is forwarded unframed, over raw TCP or through
                        // the TLS stream, and frames are never sent again.
                        d2cTransitionPassed = true;
                    }
                    else
                    {
                        // Continuation or non-TLS — keep Vision wire frame
                        await WriteDestFrame(CmdContinue, 0, read);
                    }
                }
            }
            _logger.Debug("Vision d→c: EOF");
        }
        catch (OperationCanceledException) { return; }
        catch (IOException ioEx) { _logger.Debug($"Vision d→c: {ioEx.Message}"); }
        catch (Exception ex) { _logger.Debug($"Vision d→c: unexpected: {ex.Message}"); }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            ArrayPool<byte>.Shared.Return(frameBuffer);
        }
    }

    #endregion
}
