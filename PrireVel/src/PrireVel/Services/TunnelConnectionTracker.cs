using System.Collections.Concurrent;

namespace PrireVel.Services;

/// <summary>
/// Live public-client connections per tunnel.
/// </summary>
public static class TunnelConnectionTracker
{
    private static readonly ConcurrentDictionary<Guid, int> live = new();

    public static void Increment(Guid tunnelId) => live.AddOrUpdate(tunnelId, 1, static (_, count) => count + 1);

    public static void Decrement(Guid tunnelId) => live.AddOrUpdate(tunnelId, 0, static (_, count) => Math.Max(0, count - 1));

    /// <summary>Counts one connection until the result is disposed.</summary>
    public static IDisposable Track(Guid tunnelId)
    {
        Increment(tunnelId);
        return new Tracked(tunnelId);
    }

    private sealed class Tracked(Guid tunnelId) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) Decrement(tunnelId);
        }
    }
}
