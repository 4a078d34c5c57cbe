namespace PrireVel.Services;

/// <summary>
/// Lists the networks that --net/--ip can choose.
/// </summary>
public static class NetworkCheckService
{
    public static void CheckNetwork() => throw new NotImplementedException("issue B");
}
