using Localtonet.TunnelPools;

namespace PrireVel.Services.TunnelPools;

/// <summary>
/// Serves a pool backend's tunnel protocol on the flows its relay link hands in.
/// </summary>
public sealed class PoolBackendAdapter : IAsyncDisposable
{
    /// <summary>Protocol codes this agent can serve as a backend.</summary>
    public static int[] SupportedProtocols { get; } = [];

    public static Task<PoolBackendAdapter> CreateAsync(StartPoolBackend start, CancellationToken token) => throw new NotImplementedException("issue H");

    public int HttpPort => throw new NotImplementedException("issue H");
    public object? TransportNetworkPolicy => throw new NotImplementedException("issue H");

    public Task HandleAsync(Stream flow, string clientIp, CancellationToken token) => throw new NotImplementedException("issue H");
    public Task<bool> ReadyAsync(CancellationToken token) => throw new NotImplementedException("issue H");
    public Task<Stream> ConnectRelayAsync(string host, int port, CancellationToken token) => throw new NotImplementedException("issue H");
    public ValueTask DisposeAsync() => throw new NotImplementedException("issue H");
}
