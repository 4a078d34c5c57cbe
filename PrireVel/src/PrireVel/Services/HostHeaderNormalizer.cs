namespace PrireVel.Services;

/// <summary>
/// Host header values for forwarded HTTP requests.
/// </summary>
public static class HostHeaderNormalizer
{
    /// <summary>"scheme://host[:port]" with the host lower-cased and the scheme's default port left out.</summary>
    public static string NormalizeAbsolute(string hostPort, string scheme) =>
        Uri.TryCreate($"{scheme}://{hostPort}/", UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : $"{scheme}://{hostPort}";
}
