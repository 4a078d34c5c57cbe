using PrireVel.Models;

namespace PrireVel.Interfaces;

/// <summary>
/// Makes the upstream proxy a tunnel forwards its traffic through.
/// </summary>
public static class UpstreamHelper
{
    public static IUpstreamProxy CreateUpstream(ClientRelayPort clientRelayPort, object? options = null) => throw new NotImplementedException("issue E");
}
