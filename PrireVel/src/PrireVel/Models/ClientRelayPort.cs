using PrireVel.Networking;
using Localtonet.HttpTransport;

namespace PrireVel.Models;

/// <summary>
/// One tunnel as the server defines it. The console reads it through <c>dynamic</c>, so the type
/// and its properties stay public.
/// </summary>
public class ClientRelayPort
{
    /// <summary>Tunnel id; the key of every per-tunnel table.</summary>
    public Guid UserDomainGuidId { get; set; }

    /// <summary>Server-side relay id, reported back with traffic.</summary>
    public string? UserRelayId { get; set; }

    /// <summary>tcp, udp, http, proxyhttp, proxysocks, proxyvlessreality, clientrelay_*, ...</summary>
    public string ProtocolType { get; set; } = "";

    public string? Https { get; set; }
    public string? Http { get; set; }
    public string? ServerDomain { get; set; }
    public string? ServerIp { get; set; }

    /// <summary>Public port on the server.</summary>
    public int ServerListenerPort { get; set; }

    /// <summary>Local target host.</summary>
    public string? LocalIp { get; set; }

    /// <summary>Local target port.</summary>
    public int Port { get; set; }

    public DateTime StartedTime { get; set; }

    /// <summary>Shown in the Status column; empty means Connecting.</summary>
    public string? TunnelStatus { get; set; }

    /// <summary>Round trip to the tunnel server in milliseconds.</summary>
    public long Ping { get; set; }

    /// <summary>USB modem that carries this tunnel's traffic, if any.</summary>
    public UsbDevice? Device { get; set; }

    public bool IsPoolBackend { get; set; }

    /// <summary>"V3" multiplexed TCP, "V4" KCP, "V6" QUIC; anything else plain TCP.</summary>
    public string? TcpModel { get; set; }

    /// <summary>Where the tunnel server accepts this tunnel's relay connections.</summary>
    public ConnectionInfo ConnectionInfo { get; set; } = new();

    /// <summary>HTTPS transport gateway hint for this tunnel.</summary>
    public HttpTransportEndpoint? HttpTransport { get; set; }

    /// <summary>Upstream proxy URL that the HTTP proxy cascades through, and that UpstreamEnabled tunnels use.</summary>
    public string? CascadeUrl { get; set; }

    /// <summary>The parsed <see cref="CascadeUrl"/>, or null when none is set.</summary>
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public ProxyOptions? Cascade => string.IsNullOrWhiteSpace(CascadeUrl) ? null : ProxyOptions.Parse(CascadeUrl);

    /// <summary>REALITY settings of a proxyvlessreality tunnel; its VLESS user id is BasicAuthenticationPassword.</summary>
    public VlessServer.Configuration.RealityOptions? Reality { get; set; }

    public bool BasicAuthentication { get; set; }
    public string? BasicAuthenticationUsername { get; set; }
    public string? BasicAuthenticationPassword { get; set; }
    public string? UpstreamSeperator { get; set; }
    public bool UpstreamEnabled { get; set; }

    /// <summary>"HTTP" or, by default, "SOCKS5".</summary>
    public string? UpstreamType { get; set; }

    /// <summary>Bytes per second; 0 means unlimited.</summary>
    public long DownloadRateLimit { get; set; }

    /// <summary>Bytes per second; 0 means unlimited.</summary>
    public long UploadRateLimit { get; set; }

    public bool JustConnectWithIpv4 { get; set; }
    public string[]? PoolAccessControlAddresses { get; set; }

    /// <summary>True: the addresses are an allow list; false: a deny list.</summary>
    public bool PoolAllowAccessControl { get; set; }

    /// <summary>Per-tunnel network options, e.g. "--net eth0 --ip 192.0.2.10".</summary>
    public string? Arguments { get; set; }
}
