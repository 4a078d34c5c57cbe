/*
 * Relays a connection that is sent elsewhere to destHost:destPort, either over a direct TCP
 * connection or through the optional egress. It first replays the prefixLength bytes the caller
 * already read from the client, then pumps bytes both ways until either direction stops. Errors
 * are only logged at debug level, and clientStream is never disposed here.
 */
using System.Net.Sockets;
using VlessServer.Utilities;
using PrireVel.Interfaces;

namespace VlessServer.Reality;

public static class FallbackProxy
{
    public static async Task ProxyAsync(Stream clientStream, byte[] prefixData, int prefixLength, string destHost, int destPort, Logger logger, CancellationToken cancellationToken, IProxyEgress? egress = null)
    {
        using var destClient = new TcpClient();
        try
        {
            Stream destStream;
            if (egress != null)
            {
                destStream = await egress.ConnectAsync(destHost, destPort, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await destClient.ConnectAsync(destHost, destPort, cancellationToken).ConfigureAwait(false);
                destStream = destClient.GetStream();
            }

            using (destStream)
            {
                // The bytes the caller already consumed must reach the destination before any
                // relayed data, or it would see the client's stream out of order.
                await destStream.WriteAsync(prefixData.AsMemory(0, prefixLength), cancellationToken);
                await destStream.FlushAsync(cancellationToken);

                var t1 = CopyAsync(clientStream, destStream, cancellationToken);
                var t2 = CopyAsync(destStream, clientStream, cancellationToken);
                // Returns as soon as one direction ends; leaving the using block then disposes
                // destStream, which breaks the other copy loop, whose error is swallowed.
                await Task.WhenAny(t1, t2);
            }
        }
        catch (Exception ex)
        {
            logger.Debug($"Fallback proxy error: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies in 8 KB chunks, flushing after each write, until end of stream, cancellation or any
    /// exception, which is swallowed so a closed peer ends the loop quietly.
    /// </summary>
    private static async Task CopyAsync(Stream source, Stream destination, CancellationToken ct)
    {
        var buffer = new byte[8192];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await source.ReadAsync(buffer, ct);
                if (read == 0) break;
                await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                await destination.FlushAsync(ct);
            }
        }
        catch { }
    }
}
