using System.Net.Sockets;
using PrireVel.Diagnostics;

namespace PrireVel.Services;

/// <summary>
/// Socket helpers of the tunnels.
/// </summary>
public static class SocketServices
{
    /// <summary>
    /// Closes a cascade socket whose connection failed with a reset (linger 0), so that no
    /// half-open connection to the upstream proxy stays behind.
    /// </summary>
    public static void HardCloseTimeoutCascade(Socket socket, CancellationToken token, Guid tunnelId)
    {
        try { socket.LingerState = new LingerOption(true, 0); }
        catch (Exception) { }
        socket.Dispose();
        AppLog.Debug("SocketServices", $"Cascade socket of tunnel {tunnelId} closed.");
    }
}
