using System.Diagnostics;

namespace PrireVel.Services;

/// <summary>
/// Token bucket shared by all connections of one tunnel direction. It holds at most one second's
/// worth of bytes; WaitAsync may take more than is there and waits until the debt is paid.
/// </summary>
public sealed class TcpGlobalRateLimiter
{
    private readonly object gate = new();
    private readonly double rate;
    private double available;
    private long updated = Stopwatch.GetTimestamp();

    /// <param name="bytesPerSecond">Allowed rate.</param>
    public TcpGlobalRateLimiter(long bytesPerSecond)
    {
        rate = bytesPerSecond;
        available = bytesPerSecond;
    }

    private void Refill()
    {
        var now = Stopwatch.GetTimestamp();
        available = Math.Min(rate, available + Stopwatch.GetElapsedTime(updated, now).TotalSeconds * rate);
        updated = now;
    }

    /// <summary>Takes up to <paramref name="wanted"/> bytes without waiting; 0 when none are available.</summary>
    public int Reserve(int wanted)
    {
        lock (gate)
        {
            Refill();
            var granted = (int)Math.Clamp(Math.Floor(available), 0, wanted);
            available -= granted;
            return granted;
        }
    }

    /// <summary>Waits until <paramref name="bytes"/> may pass.</summary>
    public async Task WaitAsync(int bytes, CancellationToken cancellationToken)
    {
        double debt;
        lock (gate)
        {
            Refill();
            available -= bytes;
            debt = -available;
        }
        if (debt > 0)
            await Task.Delay(TimeSpan.FromSeconds(debt / rate), cancellationToken).ConfigureAwait(false);
    }
}
