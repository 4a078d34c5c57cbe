namespace VlessServer.Configuration;

/// <summary>
/// REALITY settings: listen port, server key, accepted names and short ids, and the site that
/// unauthenticated clients are passed to.
/// </summary>
public class RealityOptions
{
    public int Port { get; set; }

    /// <summary>32-byte X25519 private key, base64url without padding.</summary>
    public string PrivateKey { get; set; } = "";

    public IEnumerable<string> ServerNames { get; set; } = [];

    /// <summary>Hex short ids of up to 16 characters; "" is allowed.</summary>
    public IEnumerable<string> ShortIds { get; set; } = [];

    /// <summary>"host:port" of the fallback site.</summary>
    public string Dest { get; set; } = "";

    public (string Host, int Port) ParseDest()
    {
        var separator = Dest.LastIndexOf(':');
        if (separator <= 0 || !int.TryParse(Dest.AsSpan(separator + 1), out var port))
            throw new FormatException("Dest must be host:port.");
        return (Dest[..separator].Trim('[', ']'), port);
    }

    public static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }
}
