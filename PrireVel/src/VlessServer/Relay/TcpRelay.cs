/*
 * Bridges one client stream to a TCP target and copies bytes both ways until either direction
 * ends. RelayAsync picks the first available route to the target: a configured egress, then an
 * upstream proxy, then a direct socket. It then starts optional traffic reporting and runs the two
 * copy loops side by side. Both loops share the up and down byte counters, which the reporting
 * callback drains. Each direction may be throttled by its own limiter, built from the client relay
 * port settings.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using PrireVel.Helpers;
using PrireVel.Interfaces;
using PrireVel.StaticContent;
using VlessServer.Configuration;

namespace VlessServer.Relay;

public class TcpRelay
{
    private readonly Stream _wsStream;
    private readonly string _targetAddress;
    private readonly ushort _targetPort;
    private TcpClient? _targetClient;
    private readonly VlessServerOptions? _options;

    private readonly global::PrireVel.Services.TcpGlobalRateLimiter? _rateLimiterForDownload;
    private readonly global::PrireVel.Services.TcpGlobalRateLimiter? _rateLimiterForUpload;
    /// <summary>
    /// Bytes moved since the last report. The copy loops add to these with Interlocked because they
    /// run concurrently, and the reporting callback swaps them back to zero.
    /// </summary>
    private long _byteCountUp;
    private long _byteCountDown;

    private const int BufferSize = 32768;

    public TcpRelay(Stream wsStream, string targetAddress, ushort targetPort, VlessServerOptions? options = null)
    {
        _wsStream = wsStream;
        _targetAddress = targetAddress;
        _targetPort = targetPort;
        _options = options;

        var relayPort = options?.ClientRelayPort;
        if (relayPort is not null)
        {
            // A limiter is created only for a positive limit, so zero or a negative value leaves
            // that direction unthrottled.
            if (relayPort.DownloadRateLimit > 0)
                _rateLimiterForDownload = new global::PrireVel.Services.TcpGlobalRateLimiter(relayPort.DownloadRateLimit);
            if (relayPort.UploadRateLimit > 0)
                _rateLimiterForUpload = new global::PrireVel.Services.TcpGlobalRateLimiter(relayPort.UploadRateLimit);
        }
    }

    public async Task RelayAsync(CancellationToken cancellationToken = default)
    {
        var relayPort = _options?.ClientRelayPort;
        Stream? targetStream = null;
        IUpstreamProxy? upstreamProxy = null;
        CancellationTokenSource? reportingCts = null;

        try
        {
            if (_options?.ProxyEgress is not null)
            {
                targetStream = await _options.ProxyEgress
                    .ConnectAsync(_targetAddress, _targetPort, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (relayPort?.UpstreamEnabled == true)
            {
                // The upstream proxy gets a parsed IP with an empty host name, or, when the target
                // is not an IP literal, a null IP with the host name.
                upstreamProxy = UpstreamHelper.CreateUpstream(relayPort);
                var isIp = IPAddress.TryParse(_targetAddress, out var ip);
                targetStream = await upstreamProxy.ConnectAsync(isIp ? ip : null, isIp ? string.Empty : _targetAddress, _targetPort, cancellationToken);
            }
            else
            {
                if (relayPort is not null)
                {
                    // With relay port settings the socket comes from MySocket, keyed by the user
                    // GUID and restricted to IPv4 when JustConnectWithIpv4 is set. Without those
                    // settings a plain TcpClient is used.
                    _targetClient = relayPort.JustConnectWithIpv4
                        ? MySocket.GetTcpClient(relayPort.UserDomainGuidId, AddressFamily.InterNetwork)
                        : MySocket.GetTcpClient(relayPort.UserDomainGuidId);
                }
                else
                {
                    _targetClient = new TcpClient();
                }

                // Disables Nagle so small relayed writes go out at once, and sets 64 KiB socket
                // buffers, twice the copy buffer size.
                _targetClient.NoDelay = true;
                _targetClient.ReceiveBufferSize = 65536;
                _targetClient.SendBufferSize = 65536;

                await _targetClient.ConnectAsync(_targetAddress, _targetPort, cancellationToken);
                targetStream = _targetClient.GetStream();
            }

            if (_options?.ClientRelayPort is not null)
            {
                var clientPort = _options.ClientRelayPort;
                // The linked source lets the finally block stop reporting without cancelling the
                // caller's token. Each report gets only the bytes counted since the previous one,
                // for example 500 up and 1200 down, after which both counters restart at zero.
                reportingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                TrafficReportingLoop.Start(reportingCts.Token, clientPort.UserDomainGuidId, _options.IsClientRelay, clientPort.UserRelayId, () => (
                    Interlocked.Exchange(ref _byteCountUp, 0),
                    Interlocked.Exchange(ref _byteCountDown, 0)
                ));
            }

            var clientToTarget = RelayClientToTargetAsync(targetStream, cancellationToken);
            var targetToClient = RelayTargetToClientAsync(targetStream, cancellationToken);

            // Returns as soon as either direction finishes. The other copy task is not awaited,
            // and the finally block then releases the target.
            await Task.WhenAny(clientToTarget, targetToClient);
        }
        finally
        {
            // Reporting stops before the target stream is closed, and the upstream proxy, if any,
            // is disposed last.
            if (reportingCts is not null)
            {
                await reportingCts.CancelAsync();
                reportingCts.Dispose();
            }
            targetStream?.Dispose();
            _targetClient?.Close();
            if (upstreamProxy is not null)
                await upstreamProxy.DisposeAsync();
        }
    }

    private async Task RelayClientToTargetAsync(Stream targetStream, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        // Cancellation of the caller's token ends the loop quietly. An OperationCanceledException
        // while that token is not cancelled falls to the general handler and is logged as an
        // error. Stream and socket errors are logged only when telemetry is enabled.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Reads at most BufferSize bytes even if the pool hands back a larger array. A
                // zero-byte read means the client closed its side, which ends this direction.
                var bytesRead = await _wsStream.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken);
                if (bytesRead == 0)
                    break;

                // Throttling sits between the read and the write, so data already read waits until
                // the limiter admits bytesRead bytes.
                if (_rateLimiterForUpload is not null)
                    await _rateLimiterForUpload.WaitAsync(bytesRead, cancellationToken);

                // The counter is bumped before the write, so these bytes are reported even if the
                // write then fails.
                Interlocked.Add(ref _byteCountUp, bytesRead);
                await targetStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                
                TunnelTrafficTracker.RecordBytes(_options?.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty, bytesRead, 0);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // normal shutdown path
        }
        catch (IOException ex)
        {
            if (StaticValues.IsTelemetryEnabled)
                PrireVel.Diagnostics.AppLog.Debug("TcpRelay", "Client-to-target stream closed: " + ex.Message);
        }
        catch (SocketException ex)
        {
            if (StaticValues.IsTelemetryEnabled)
                PrireVel.Diagnostics.AppLog.Debug("TcpRelay", $"Client-to-target socket closed: {ex.SocketErrorCode}");
        }
        catch (Exception ex)
        {
            PrireVel.Diagnostics.AppLog.Error("TcpRelay", ex, "Unexpected client-to-target relay failure");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Mirrors the client-to-target loop, using the download limiter and down counter, with the
    /// same exception handling.
    /// </summary>
    private async Task RelayTargetToClientAsync(Stream targetStream, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var bytesRead = await targetStream.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken);
                if (bytesRead == 0)
                    break;

                if (_rateLimiterForDownload is not null)
                    await _rateLimiterForDownload.WaitAsync(bytesRead, cancellationToken);

                Interlocked.Add(ref _byteCountDown, bytesRead);
                await _wsStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                
                TunnelTrafficTracker.RecordBytes(_options?.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty, 0, bytesRead);

                // Each chunk is flushed right after it is written, so target data is not held back
                // in the client stream's buffer.
                await _wsStream.FlushAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // normal shutdown path
        }
        catch (IOException ex)
        {
            if (StaticValues.IsTelemetryEnabled)
                PrireVel.Diagnostics.AppLog.Debug("TcpRelay", "Target-to-client stream closed: " + ex.Message);
        }
        catch (SocketException ex)
        {
            if (StaticValues.IsTelemetryEnabled)
                PrireVel.Diagnostics.AppLog.Debug("TcpRelay", $"Target-to-client socket closed: {ex.SocketErrorCode}");
        }
        catch (Exception ex)
        {
            PrireVel.Diagnostics.AppLog.Error("TcpRelay", ex, "Unexpected target-to-client relay failure");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
