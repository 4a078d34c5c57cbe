using linker.nat;

namespace Jalvolor.Vpn.Shared;

/// <summary>
/// VPN settings as the server sends them.
/// </summary>
public class VpnConfig
{
    public string Name { get; set; } = "";
    public Guid UserId { get; set; }

    /// <summary>Signalling server hosts.</summary>
    public string Host { get; set; } = "";
    public string Host1 { get; set; } = "";

    /// <summary>Encrypted with <see cref="Jalvolor.EncryptionHelper"/>.</summary>
    public string VpnMasterKey { get; set; } = "";

    /// <summary>Encrypted with <see cref="Jalvolor.EncryptionHelper"/>.</summary>
    public string VpnMasterPassword { get; set; } = "";

    /// <summary>The VPN group this client joins.</summary>
    public string VpnKey { get; set; } = "";
    public string VpnPassword { get; set; } = "";
    public VpnTuntap Tuntap { get; set; } = new();
    public List<VpnFirewallRule>? FirewallRules { get; set; }
}

/// <summary>
/// The virtual adapter's settings.
/// </summary>
public class VpnTuntap
{
    public string IP { get; set; } = "";
    public byte PrefixLength { get; set; }
    public string Name { get; set; } = "";
    public List<VpnLanInfo>? TuntapLanInfo { get; set; }
    public Guid UserId { get; set; }
}

/// <summary>
/// A LAN published behind this node.
/// </summary>
public class VpnLanInfo
{
    public string? IP { get; set; }
    public byte PrefixLength { get; set; }
    public string? MapIP { get; set; }
    public byte MapPrefixLength { get; set; }
    public bool Disabled { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// One VPN firewall rule.
/// </summary>
public class VpnFirewallRule
{
    public string Id { get; set; } = "";
    public string? SrcId { get; set; }
    public string? DstCIDR { get; set; }
    public string? Port { get; set; }
    public LinkerFirewallProtocolType ProtocolType { get; set; }
    public VpnFirewallAction Action { get; set; }
    public bool Disabled { get; set; }
}
