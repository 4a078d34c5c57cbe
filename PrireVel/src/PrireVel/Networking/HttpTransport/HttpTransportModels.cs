using System.Text.Json;

namespace Localtonet.HttpTransport;

/// <summary>
/// The HTTPS transport gateway that the server advertises for a host or a tunnel.
/// </summary>
public class HttpTransportEndpoint
{
    /// <summary>Protocol version; only 1 is understood.</summary>
    public int Version { get; set; }

    /// <summary>Absolute https URL; may contain {host}.</summary>
    public string? Url { get; set; }

    /// <summary>Further gateways, tried in order.</summary>
    public List<string?>? FallbackUrls { get; set; }

    /// <summary>auto, https or raw.</summary>
    public string? Mode { get; set; }

    /// <summary>TCP sessions allowed; absent means allowed.</summary>
    public bool? Tcp { get; set; }

    /// <summary>UDP sessions allowed; absent means allowed.</summary>
    public bool? Udp { get; set; }
}

/// <summary>
/// What a gateway answers to the capabilities probe.
/// </summary>
internal sealed record HttpTransportCapabilities(int Version, bool Tcp, bool Udp);

/// <summary>
/// The versioned server-list answer of the control API.
/// </summary>
internal sealed class HttpTransportDiscoveryResponse
{
    public int Version { get; set; }
    public List<HttpTransportDiscoveryServer>? Servers { get; set; }
}

internal sealed class HttpTransportDiscoveryServer
{
    public string? Host { get; set; }
    public HttpTransportEndpoint? HttpTransport { get; set; }
}

internal static class HttpTransportProtocol
{
    /// <summary>camelCase names, read case-insensitively.</summary>
    internal static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);
}
