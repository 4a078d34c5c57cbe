using System.Net;
using PrireVel.Services.TunnelPools;
using PrireVel.StaticContent;

namespace PrireVel.Services;

/// <summary>
/// Which targets a proxy tunnel may reach: a pool backend by its pool's rules, any other tunnel by
/// the networks listed under "{tunnel id}-true" (only these) and "{tunnel id}-false" (not these)
/// in <see cref="StaticValues.accessControlListDic"/>.
/// </summary>
public static class AccessControlListService
{
    public static async Task<bool> CanBeAccessAsync(Guid tunnelId, string targetHost)
    {
        if (PoolNetworkScope.HasAccessRules)
            return await PoolNetworkScope.Current.AllowsAsync(targetHost).ConfigureAwait(false);
        var allowed = StaticValues.accessControlListDic.GetValueOrDefault($"{tunnelId}-true");
        var denied = StaticValues.accessControlListDic.GetValueOrDefault($"{tunnelId}-false");
        if (allowed is null && denied is null) return true;
        var addresses = IPAddress.TryParse(targetHost, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(targetHost).ConfigureAwait(false);
        return (allowed is null || addresses.Any(a => allowed.Any(n => n.Contains(a))))
            && (denied is null || !addresses.Any(a => denied.Any(n => n.Contains(a))));
    }
}
