using System.Net;
using PrireVel.VPN;

namespace Jalvolor.Vpn.Shared;

/// <summary>
/// Rejects VPN settings that cannot be applied, before any state changes: everything that
/// <see cref="VpnFactory"/> would otherwise fail on halfway.
/// </summary>
public static class VpnConfigValidator
{
    public static void Validate(VpnConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (string.IsNullOrWhiteSpace(config.VpnKey))
            throw new ArgumentException("The VPN key (the group to join) is missing.");
        if (!EncryptionHelper.IsCipherText(config.VpnMasterKey) || !EncryptionHelper.IsCipherText(config.VpnMasterPassword))
            throw new ArgumentException("The VPN master key and password must be encrypted values.");
        Validate(config.Tuntap ?? throw new ArgumentException("The VPN adapter settings are missing."));
        VpnFactory.BuildFirewallPolicy(config.FirewallRules ?? []);
    }

    public static void Validate(VpnTuntap tuntap)
    {
        ArgumentNullException.ThrowIfNull(tuntap);
        if (!IPAddress.TryParse(tuntap.IP, out _))
            throw new ArgumentException($"The VPN adapter address '{tuntap.IP}' is not an IP address.");
        if (string.IsNullOrWhiteSpace(tuntap.Name))
            throw new ArgumentException("The VPN adapter name is missing.");
    }
}
