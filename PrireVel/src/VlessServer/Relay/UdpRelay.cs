/*
 * Carries UDP traffic for one client over a byte stream. Every datagram in either direction is
 * framed as a two-byte big-endian length followed by the payload. RelayAsync opens either a
 * proxied egress UDP session or a local UDP socket to the resolved target. It then runs a
 * stream-to-UDP loop that reassembles frames and a UDP-to-stream loop that adds the headers. When
 * either loop ends, the other is cancelled and awaited, and the write lock is disposed, so it
 * cannot serve a second call.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using PrireVel.Helpers;
using PrireVel.Interfaces;
using PrireVel.StaticContent;
using VlessServer.Configuration;
using VlessServer.Utilities;

namespace VlessServer.Relay;

public class UdpRelay
{
    private readonly Stream _wsStream;
    private readonly string _targetAddress;
    private readonly ushort _targetPort;
    private readonly VlessServerOptions? _options;
    private readonly Logger? _logger;
    private UdpClient? _udpClient;
    /// <summary>
    /// When this is set all datagrams go through the egress session and _udpClient stays null;
    /// otherwise the reverse holds.
    /// </summary>
    private IProxyUdpSession? _egressUdp;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public UdpRelay(Stream wsStream, string targetAddress, ushort targetPort,
        VlessServerOptions? options = null, Logger? logger = null)
    {
        _wsStream = wsStream;
        _targetAddress = targetAddress;
        _targetPort = targetPort;
        _options = options;
        _logger = logger;
    }

    public async Task RelayAsync(CancellationToken cancellationToken = default)
    {
        var relayPort = _options?.ClientRelayPort;
        IPEndPoint? targetEndpoint = null;

        try
        {
            try
            {
                if (_options?.ProxyEgress is not null)
                {
                    _egressUdp = await _options.ProxyEgress
                        .OpenUdpAsync(_targetAddress, _targetPort, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Only the first resolved address is used. Without relay port settings the
                    // socket is created for that address's family. A host that fails to resolve
                    // throws, and the outer handler logs it at debug level.
                    var IPAddresses = await Dns.GetHostAddressesAsync(_targetAddress, cancellationToken);
                    if (IPAddresses.Length == 0)
                    {
                        _logger?.Warning($"UdpRelay: DNS resolution failed for {_targetAddress}");
                        return;
                    }
                    targetEndpoint = new IPEndPoint(IPAddresses[0], _targetPort);

                    _udpClient = relayPort is not null
                        ? MySocket.GetUdpClient(relayPort.UserDomainGuidId)
                        : MySocket.GetUdpClient(null, targetEndpoint.AddressFamily);
                }

                _logger?.Info($"UdpRelay started: {_targetAddress}:{_targetPort} → {targetEndpoint}");

                using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // targetEndpoint is null on the egress path, where the send loop never uses it.
                var t1 = RelayVlessToUdpAsync(targetEndpoint!, combinedCts.Token);
                var t2 = RelayUdpToVlessAsync(combinedCts.Token);

                try
                {
                    await Task.WhenAny(t1, t2);
                    // Cancelling the linked token stops the surviving loop. WhenAll then ensures
                    // neither loop still touches the socket or egress session when the finally
                    // block closes them.
                    combinedCts.Cancel();
                    await Task.WhenAll(t1, t2).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (combinedCts.IsCancellationRequested) { }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger?.Debug($"UdpRelay error: {ex.Message}"); }
        }
        finally
        {
            _udpClient?.Close();
            if (_egressUdp is not null)
                await _egressUdp.DisposeAsync().ConfigureAwait(false);
            _writeLock.Dispose();
        }
    }

    private async Task RelayVlessToUdpAsync(IPEndPoint targetEndpoint, CancellationToken cancellationToken)
    {
        var accumulator = ArrayPool<byte>.Shared.Rent(131072);
        var accLen = 0;
        var readBuf = ArrayPool<byte>.Shared.Rent(65535);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var bytesRead = await _wsStream.ReadAsync(readBuf.AsMemory(0, readBuf.Length), cancellationToken);
                if (bytesRead == 0) break;

                // If a new read would not fit in the 128 KiB accumulator, any partial frame held
                // there is discarded and accumulation restarts with this read.
                if (accLen + bytesRead > accumulator.Length)
                {
                    _logger?.Debug("UdpRelay: accumulator overflow, resetting");
                    accLen = 0;
                }

                Buffer.BlockCopy(readBuf, 0, accumulator, accLen, bytesRead);
                accLen += bytesRead;

                var offset = 0;
                // Walks complete frames. With 7 buffered bytes 00 03 61 62 63 00 05, the first
                // frame sends 3 bytes and leaves offset at 5. The next header asks for 5 bytes but
                // none follow, so the loop stops there.
                while (offset + 2 <= accLen)
                {
                    var packetLen = BinaryPrimitives.ReadUInt16BigEndian(accumulator.AsSpan(offset, 2));
                    // A zero-length frame is consumed without sending anything.
                    if (packetLen == 0) { offset += 2; continue; }
                    // A frame whose payload has not fully arrived stays for the next read, and
                    // offset still points at its header.
                    if (offset + 2 + packetLen > accLen) break;
                    offset += 2;

                    try
                    {
                        if (_egressUdp is not null)
                            await _egressUdp.SendAsync(accumulator.AsMemory(offset, packetLen), cancellationToken).ConfigureAwait(false);
                        else
                            await _udpClient!.SendAsync(accumulator.AsMemory(offset, packetLen), targetEndpoint, cancellationToken);
                        TunnelTrafficTracker.RecordBytes(_options?.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty, packetLen, 0);
                    }
                    catch (SocketException ex) { _logger?.Debug($"UdpRelay send failed: {ex.Message}"); }
                    // A SocketException drops only that datagram; the offset still moves past it
                    // and the next frame is tried.
                    offset += packetLen;
                }

                // Continuing the example, offset 5 is less than accLen 7, so the two leftover
                // header bytes move to the front and accLen becomes 2.
                if (offset > 0 && offset < accLen)
                {
                    Buffer.BlockCopy(accumulator, offset, accumulator, 0, accLen - offset);
                    accLen -= offset;
                }
                else if (offset >= accLen)
                {
                    accLen = 0;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger?.Debug($"UdpRelay ws→udp ended: {ex.Message}"); }
        finally { ArrayPool<byte>.Shared.Return(accumulator); ArrayPool<byte>.Shared.Return(readBuf); }
    }

    private async Task RelayUdpToVlessAsync(CancellationToken cancellationToken)
    {
        // 65537 bytes fit the two-byte header plus the largest payload a ushort header can
        // describe. Payloads land at index 2 so the header can be written in front and the whole
        // frame sent in one write.
        var buffer = ArrayPool<byte>.Shared.Rent(65537);
        var socket = _udpClient?.Client;
        // ReceiveFromAsync takes an endpoint of the socket's address family, so a wildcard of the
        // matching family is passed. On the egress path socket is null and this endpoint is not
        // used.
        EndPoint remote = new IPEndPoint(
            socket?.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                int packetLen;
                if (_egressUdp is not null)
                {
                    var datagram = await _egressUdp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                    packetLen = datagram.Payload.Length;
                    datagram.Payload.CopyTo(buffer.AsMemory(2));
                }
                else
                {
                    var read = await socket!.ReceiveFromAsync(buffer.AsMemory(2), SocketFlags.None, remote, cancellationToken);
                    packetLen = read.ReceivedBytes;
                }
                // Empty datagrams are not forwarded to the stream.
                if (packetLen == 0) continue;

                BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(0, 2), (ushort)packetLen);

                // The write and flush both happen under the lock, so each frame is written and
                // flushed before another locked write can begin.
                await _writeLock.WaitAsync(cancellationToken);
                try
                {
                    await _wsStream.WriteAsync(buffer.AsMemory(0, 2 + packetLen), cancellationToken);
                    TunnelTrafficTracker.RecordBytes(_options?.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty, 0, packetLen);
                    await _wsStream.FlushAsync(cancellationToken);
                }
                finally
                {
                    _writeLock.Release();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger?.Debug($"UdpRelay udp→ws ended: {ex.Message}"); }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }
}
