namespace PrireVel.StaticContent;

/// <summary>
/// Reports a tunnel's traffic to the server until the token is cancelled.
/// </summary>
public static class TrafficReportingLoop
{
    /// <param name="drain">Returns the bytes since the previous call and resets the counters.</param>
    public static void Start(CancellationToken token, Guid tunnelId, bool isClientRelay, string? userRelayId, Func<(long Upload, long Download)> drain)
        => throw new NotImplementedException("issue D");
}
