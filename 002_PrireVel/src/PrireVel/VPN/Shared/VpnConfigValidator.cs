namespace Jalvolor.Vpn.Shared;

/// <summary>
/// Rejects VPN settings that cannot be applied, before any state changes.
/// </summary>
public static class VpnConfigValidator
{
    public static void Validate(VpnConfig config) => throw new NotImplementedException("issue J");

    public static void Validate(VpnTuntap tuntap) => throw new NotImplementedException("issue J");
}
