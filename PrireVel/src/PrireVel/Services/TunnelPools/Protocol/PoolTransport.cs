using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Localtonet.HttpTransport;
using PrireVel.Connections;
using PrireVel.Diagnostics;
using PrireVel.Networking;

namespace Localtonet.TunnelPools.Transport;

public static class PoolRuntimeProtocol
{
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>True for the pool runtime commands (not the backend preparation ones).</summary>
    public static bool IsAgentCommand(string process) => process is "StartTunnelBackendV1" or "SetPoolIngressV1" or "StopPoolBackendV1";
}

/// <summary>
/// One client flow on a relay link: a TCP byte stream, or UDP datagrams, one per Data frame.
/// </summary>
public sealed class PoolFlow(string kind, string clientIp, Stream stream)
{
    public string Kind { get; } = kind;
    public string ClientIp { get; } = clientIp;
    public Stream Stream { get; } = stream;

    /// <summary>The next datagram of a udp flow; null at its end.</summary>
    public ValueTask<byte[]?> ReceiveAsync(CancellationToken token) => FrameMultiplexer.ReceiveDatagramAsync(Stream, token);

    /// <summary>One datagram back to the client.</summary>
    public ValueTask SendAsync(ReadOnlyMemory<byte> datagram, CancellationToken token) => Stream.WriteAsync(datagram, token);
}

/// <summary>
/// Chooses native TLS or the HTTPS gateway for relay links; shared by one control session. A
/// native connection is tried first; once one fails, links go through the gateway for two minutes.
/// </summary>
public sealed class AdaptiveTransportClient : IAsyncDisposable
{
    private static readonly TimeSpan GatewayTime = TimeSpan.FromMinutes(2);
    private DateTimeOffset gatewayUntil;

    internal async Task<Stream> ConnectAsync(string host, int port, Func<string, int, CancellationToken, Task<Stream>> native,
        int gatewayPort, HttpTransportEndpoint? endpoint, CancellationToken token)
    {
        if (DateTimeOffset.UtcNow >= gatewayUntil)
        {
            try { return await native(host, port, token).ConfigureAwait(false); }
            catch (Exception) when (!token.IsCancellationRequested) { gatewayUntil = DateTimeOffset.UtcNow + GatewayTime; }
        }
        var route = await HttpTransportRouting.GetAsync(host, token, allowDirect: true, endpoint: endpoint).ConfigureAwait(false)
            ?? throw new IOException("The relay is not reachable natively and no HTTPS transport gateway answers.");
        return await route.OpenAsync("tcp", gatewayPort, token).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        gatewayUntil = default;
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// A link to a pool relay: TLS whose certificate's SHA-256 must be the pinned one, then the grant
/// as one JSON line, answered OK or DENIED; then the frames of <see cref="FrameMultiplexer"/>.
/// </summary>
internal static class PoolRelayLink
{
    internal static async Task<Stream> OpenAsync(string host, int port, string certificateSha256, PoolTransportGrant grant,
        Func<CancellationToken, Task<Stream>> connect, CancellationToken token)
    {
        var transport = await connect(token).ConfigureAwait(false);
        var tls = new SslStream(transport, false, (_, certificate, _, _) =>
            certificate != null && Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())).Equals(certificateSha256, StringComparison.OrdinalIgnoreCase));
        try
        {
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, token).ConfigureAwait(false);
            await tls.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(grant, PoolRuntimeProtocol.Json) + "\n"), token).ConfigureAwait(false);
            var answer = await RelayLink.ReadLineAsync(tls, token).ConfigureAwait(false);
            if (answer != "OK") throw new UnauthorizedAccessException(answer == "DENIED" ? "The relay refused the grant." : "The relay closed the link.");
            return tls;
        }
        catch
        {
            await tls.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}

/// <summary>
/// A backend's data link to its relay: kept open until the backend stops, re-established after a
/// failure, each flow the relay opens handed to the backend. Its state goes to the display.
/// </summary>
public sealed class BackendLinkClient : IAsyncDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    private readonly CancellationTokenSource stopping;
    private readonly Task running;

    public BackendLinkClient(StartPoolBackend start, Func<PoolFlow, CancellationToken, Task> handler,
        Func<CancellationToken, Task<bool>> ready, CancellationToken lifetime,
        Func<string, int, CancellationToken, Task<Stream>> connectRelay, int httpPort,
        AdaptiveTransportClient adaptive, HttpTransportEndpoint? networkPolicy, Action<string> status)
    {
        stopping = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        var token = stopping.Token;
        running = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!await ready(token).ConfigureAwait(false))
                    {
                        status("Local service unreachable");
                    }
                    else
                    {
                        await using var link = await PoolRelayLink.OpenAsync(start.RelayHost, start.RelayPort, start.CertificateSha256, start.Connect,
                            t => adaptive.ConnectAsync(start.RelayHost, start.RelayPort, connectRelay, httpPort, networkPolicy, t), token).ConfigureAwait(false);
                        status("Online");
                        await new FrameMultiplexer(link, (open, channel) => _ = ServeAsync(open, channel)).RunAsync(token).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    status("Relay: " + ex.Message);
                    AppLog.Warning("BackendLinkClient", $"Pool backend {start.Identity.BackendId}: {ex.Message}");
                }
                catch (Exception)
                {
                    return;
                }
                try { await Task.Delay(RetryDelay, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }

            async Task ServeAsync(string open, Stream channel)
            {
                await using (channel)
                {
                    try
                    {
                        using var flow = JsonDocument.Parse(open);
                        await handler(new PoolFlow(flow.RootElement.GetProperty("Kind").GetString() ?? "tcp",
                            flow.RootElement.GetProperty("ClientIp").GetString() ?? "", channel), token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
                    {
                        AppLog.Warning("BackendLinkClient", "The relay opened a flow without its kind and client.");
                    }
                }
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        try { await running.ConfigureAwait(false); }
        catch (Exception) { }
        stopping.Dispose();
    }
}
