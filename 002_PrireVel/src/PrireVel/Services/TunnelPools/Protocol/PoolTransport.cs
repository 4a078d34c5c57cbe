using System.Text.Json;
using Localtonet.TunnelPools;

namespace Localtonet.TunnelPools.Transport;

public static class PoolRuntimeProtocol
{
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>True for the pool runtime commands (not the backend preparation ones).</summary>
    public static bool IsAgentCommand(string process) => throw new NotImplementedException("issue H");
}

/// <summary>
/// Chooses native TLS or the HTTPS gateway for relay links; shared by one control session.
/// </summary>
public sealed class AdaptiveTransportClient : IAsyncDisposable
{
    public ValueTask DisposeAsync() => throw new NotImplementedException("issue H");
}

/// <summary>
/// A backend's data link to its relay.
/// </summary>
public sealed class BackendLinkClient : IAsyncDisposable
{
    public BackendLinkClient(StartPoolBackend start, Func<Stream, string, CancellationToken, Task> handler,
        Func<CancellationToken, Task<bool>> ready, CancellationToken lifetime,
        Func<string, int, CancellationToken, Task<Stream>> connectRelay, int httpPort,
        AdaptiveTransportClient adaptive, object? networkPolicy, Action<string> status)
        => throw new NotImplementedException("issue H");

    public ValueTask DisposeAsync() => throw new NotImplementedException("issue H");
}
