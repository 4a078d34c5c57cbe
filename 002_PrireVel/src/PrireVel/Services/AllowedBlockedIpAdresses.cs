namespace PrireVel.Services;

/// <summary>
/// Which public clients may use a tunnel's public port.
/// </summary>
public static class AllowedBlockedIpAdresses
{
    public static bool GetIpIsAllowed(int serverListenerPort, string clientIp) => throw new NotImplementedException("issue E");
}
