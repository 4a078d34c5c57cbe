namespace PrireVel.Workers;

/// <summary>
/// Sends control messages to the server over the live control connection.
/// </summary>
public static class SocketClientToWeb
{
    /// <summary>Throws when there is no live connection, so the caller can retry.</summary>
    public static void Send(string method, string json) => throw new NotImplementedException("issue C");
}
