namespace PrireVel.Services;

/// <summary>
/// Live public-client connections per tunnel.
/// </summary>
public static class TunnelConnectionTracker
{
    public static void Increment(Guid tunnelId) => throw new NotImplementedException("issue D");

    public static void Decrement(Guid tunnelId) => throw new NotImplementedException("issue D");

    /// <summary>Counts one connection until the result is disposed.</summary>
    public static IDisposable Track(Guid tunnelId) => throw new NotImplementedException("issue D");
}
