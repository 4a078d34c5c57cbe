using PrireVel.Interfaces;
using PrireVel.Models;

namespace PrireVel.Workers;

/// <summary>
/// Sends control messages to the server over the live control connection.
/// </summary>
public static class SocketClientToWeb
{
    /// <summary>The live control connection, or null between connections.</summary>
    internal static ISocketClient? Client { get; set; }

    /// <summary>Throws when there is no live connection, so the caller can retry.</summary>
    public static void Send(string method, string json)
    {
        var client = Client ?? throw new InvalidOperationException("The control connection is not open.");
        client.SendToServer(new MetaData { Method = method, Data = json });
    }
}
