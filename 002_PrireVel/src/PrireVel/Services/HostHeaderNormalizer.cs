namespace PrireVel.Services;

/// <summary>
/// Host header values for forwarded HTTP requests.
/// </summary>
public static class HostHeaderNormalizer
{
    public static string NormalizeAbsolute(string hostPort, string scheme) => throw new NotImplementedException("issue D");
}
