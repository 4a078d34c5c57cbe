/*
 * Decides whether a host bypasses the proxy, using a comma-separated no_proxy-style list. Parse
 * turns the list into a wildcard flag, normalized IP addresses and lowercase ASCII domains, and
 * throws on entries it cannot represent. Matches then tests a host by exact IP, by domain
 * equality, or by a dot-bounded suffix.
 */
using System.Net;
using System.Globalization;

namespace PrireVel.Networking;

/// <summary>Curl-style bypass matcher for exact hosts, domain suffixes and IPs.</summary>
internal sealed class NoProxyMatcher
{
    /// <summary>
    /// Has no wildcard and no entries, so no host matches by entry.
    /// </summary>
    internal static NoProxyMatcher Empty { get; } = new(false, Array.Empty<string>(), Array.Empty<IPAddress>());
    private readonly bool all;
    private readonly string[] domains;
    private readonly IPAddress[] addresses;
    private NoProxyMatcher(bool all, string[] domains, IPAddress[] addresses) =>
        (this.all, this.domains, this.addresses) = (all, domains, addresses);

    internal static NoProxyMatcher Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Empty;
        var domains = new List<string>(); var addresses = new List<IPAddress>(); var all = false;
        foreach (var raw in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (raw == "*") { all = true; continue; }
            // Brackets are stripped so that "[::1]" is accepted as an IP entry.
            if (IPAddress.TryParse(raw.Trim('[', ']'), out var ip)) { addresses.Add(Normalize(ip)); continue; }
            // Outer dots are dropped, so ".Example.com." is stored like "example.com". A leading
            // ".." is still rejected below.
            var host = raw.TrimStart('.').TrimEnd('.');
            if (Uri.CheckHostName(host) != UriHostNameType.Dns || host.Contains('*') || host.Contains(':') ||
                raw.StartsWith("..", StringComparison.Ordinal))
                throw new ArgumentException("Invalid no_proxy/NO_PROXY entry. Use comma-separated hosts, domains, IP addresses or '*'; CIDR, ports and partial wildcards are not supported.");
            // Stores the punycode, lowercase form, which is the same form Matches builds for the
            // host.
            domains.Add(new IdnMapping().GetAscii(host).ToLowerInvariant());
        }
        return new NoProxyMatcher(all, domains.ToArray(), addresses.ToArray());
    }
    internal bool Matches(string host)
    {
        if (all) return true;
        if (IPAddress.TryParse(host.Trim('[', ']'), out var ip)) return addresses.Contains(Normalize(ip));
        var name = new IdnMapping().GetAscii(host.TrimEnd('.')).ToLowerInvariant();
        // The suffix needs a dot boundary. The entry "example.com" matches "a.example.com" but not
        // "badexample.com".
        return domains.Any(domain => name == domain || name.EndsWith("." + domain, StringComparison.Ordinal));
    }
    private static IPAddress Normalize(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
}
