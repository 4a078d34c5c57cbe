using System.Net.Sockets;

namespace PrireVel.Services;

/// <summary>
/// Socket helpers of the tunnels.
/// </summary>
public static class SocketServices
{
    /// <summary>Closes the socket hard once the token is cancelled.</summary>
    public static void HardCloseTimeoutCascade(Socket socket, CancellationToken token, Guid tunnelId) => throw new NotImplementedException("issue D");
}
