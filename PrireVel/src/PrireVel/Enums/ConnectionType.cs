namespace PrireVel.Enums;

/// <summary>
/// What is the connection type of the destination ip. Will be used on tcp-udp clients.
/// </summary>
public enum ConnectionType
{
    /// <summary>
    /// Ip4 ip address
    /// </summary>
    Ipv4 = 0,

    /// <summary>
    /// Ip6 ip address
    /// </summary>
    Ipv6 = 1,

    /// <summary>
    /// Domain/Hostname
    /// </summary>
    Hostname = 2,
}
