namespace PrireVel.Services;

/// <summary>
/// Which public clients may use a tunnel's public port. The program keeps no list of public
/// clients (the server's relay admits them), so every client is allowed.
/// </summary>
public static class AllowedBlockedIpAdresses
{
    public static bool GetIpIsAllowed(int serverListenerPort, string clientIp) => true;
}
