/*
 * Joins a local socket to an arbitrary upstream stream through a one-shot loopback listener, then
 * copies bytes both ways until either side ends. AttachAsync owns the listener and hands the
 * accepted socket and the upstream stream to PumpAsync, which runs unawaited and disposes both.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Localtonet.HttpTransport;

namespace PrireVel.Networking;

internal static class ProxySocketBridge
{
    internal static async Task AttachAsync(Socket consumer, Stream upstream, CancellationToken token)
    {
        var address = (consumer.LocalEndPoint as IPEndPoint)?.Address ??
            (consumer.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Loopback : IPAddress.Loopback);
        if (address.Equals(IPAddress.Any)) address = IPAddress.Loopback;
        if (address.Equals(IPAddress.IPv6Any)) address = IPAddress.IPv6Loopback;
        // Port 0 picks an ephemeral port; a wildcard bind address was swapped for loopback above
        // so the consumer has an address it can connect to.
        var listener = new TcpListener(address, 0);
        listener.Start(1);
        Socket? accepted = null;
        try
        {
            await consumer.ConnectAsync(listener.LocalEndpoint, token).ConfigureAwait(false);
            // Other connections may reach the listener first; each is disposed until the accepted
            // socket's remote endpoint matches the consumer's own local endpoint.
            do
            {
                accepted?.Dispose();
                accepted = await listener.AcceptSocketAsync(token).ConfigureAwait(false);
            } while (!Equals(accepted.RemoteEndPoint, consumer.LocalEndPoint));
            accepted.NoDelay = true;
            _ = PumpAsync(accepted, upstream, token);
            // Clearing the local hands ownership to PumpAsync, so the finally block only disposes
            // a socket that was never handed off.
            accepted = null;
        }
        finally
        {
            listener.Stop();
            accepted?.Dispose();
        }
    }

    private static async Task PumpAsync(Socket socket, Stream upstream, CancellationToken token)
    {
        using (socket)
        using (upstream)
        using (var local = new NetworkStream(socket, ownsSocket: false))
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            try
            {
                await Task.WhenAll(
                    CopyAndHalfCloseAsync(),
                    new Func<Task>(async () =>
                {
                    try
                    {
                        // When upstream finishes, the consumer gets a send shutdown and stop is
                        // cancelled, which ends the other copy direction too.
                        await upstream.CopyToAsync(local, stop.Token).ConfigureAwait(false);
                        socket.Shutdown(SocketShutdown.Send);
                    }
                    finally { stop.Cancel(); }
                })()).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Either direction ending terminates the bridge.
            }

            async Task CopyAndHalfCloseAsync()
            {
                try
                {
                    await local.CopyToAsync(upstream, stop.Token).ConfigureAwait(false);
                    stop.CancelAfter(TimeSpan.FromSeconds(30)); // let the server drain its reply
                    // Upstream is half-closed by whatever means its type offers; other stream
                    // types stay open until disposal.
                    if (upstream is IHttpTransportHalfClose half)
                    {
                        await half.CompleteWritesAsync(stop.Token).ConfigureAwait(false);
                    }
                    else if (upstream is SslStream tls)
                    {
                        await tls.ShutdownAsync().ConfigureAwait(false);
                    }
                    else if (upstream is NetworkStream network)
                    {
                        network.Socket.Shutdown(SocketShutdown.Send);
                    }
                }
                catch
                {
                    stop.Cancel();
                    throw;
                }
            }
        }
    }
}
