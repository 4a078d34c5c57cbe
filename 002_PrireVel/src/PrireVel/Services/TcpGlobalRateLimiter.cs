namespace PrireVel.Services;

/// <summary>
/// Token bucket shared by all connections of one tunnel direction.
/// </summary>
public sealed class TcpGlobalRateLimiter
{
    /// <param name="bytesPerSecond">Allowed rate.</param>
    public TcpGlobalRateLimiter(long bytesPerSecond) => throw new NotImplementedException("issue D");

    /// <summary>Takes up to <paramref name="wanted"/> bytes without waiting; 0 when none are available.</summary>
    public int Reserve(int wanted) => throw new NotImplementedException("issue D");

    /// <summary>Waits until <paramref name="bytes"/> may pass.</summary>
    public Task WaitAsync(int bytes, CancellationToken cancellationToken) => throw new NotImplementedException("issue D");
}
