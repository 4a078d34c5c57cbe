namespace PrireVel.Services;

/// <summary>
/// Which targets a proxy tunnel may reach.
/// </summary>
public static class AccessControlListService
{
    public static Task<bool> CanBeAccessAsync(Guid tunnelId, string targetHost) => throw new NotImplementedException("issue E");
}
