using PrireVel.Interfaces;
using PrireVel.Models;

namespace VlessServer.Configuration;

/// <summary>
/// Settings of one VLESS server instance.
/// </summary>
public class VlessServerOptions
{
    public RealityOptions? Reality { get; set; }

    /// <summary>The VLESS user id that requests must carry.</summary>
    public Guid UserId { get; set; }

    /// <summary>Address to listen on.</summary>
    public string ListenInterface { get; set; } = "0.0.0.0";

    /// <summary>0 or less: no limit.</summary>
    public int MaxConcurrentConnections { get; set; }

    /// <summary>The tunnel this server serves.</summary>
    public ClientRelayPort? ClientRelayPort { get; set; }

    /// <summary>When set, every outbound leg goes through it.</summary>
    public IProxyEgress? ProxyEgress { get; set; }

    public bool IsClientRelay { get; set; }
}
