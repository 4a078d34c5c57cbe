/*
 * Parses a proxy URL into scheme, host, port and optional credentials, rejecting anything beyond
 * those parts. WithCredentials derives a copy with new credentials under the same rules, and
 * ToString renders the address without them; both SOCKS5 schemes report UDP support, but only
 * socks5 reports local DNS resolution.
 */
using System;
using System.Linq;
using System.Text;

namespace PrireVel.Networking;

public sealed class ProxyOptions
{
    public string Scheme { get; }
    public string Host { get; }
    public int Port { get; }
    internal string? Username { get; }
    internal string? Password { get; }
    public bool HasCredentials => Username != null;
    public bool SupportsUdp => Scheme is "socks5" or "socks5h";
    public bool ResolveDnsLocally => Scheme == "socks5";

    private ProxyOptions(Uri uri, int port, string? username, string? password)
    {
        Scheme = uri.Scheme;
        // IdnHost gives the ASCII form of an internationalized name, and an IPv6 literal loses its
        // brackets, so "[::1]" is stored as "::1".
        Host = uri.IdnHost.Trim('[', ']');
        Port = port;
        Username = username;
        Password = password;
    }

    public static ProxyOptions Parse(string value)
    {
        ArgumentException Invalid() => new("Invalid proxy URL. Use http://, https://, socks5:// or socks5h://[user:password@]host:port; encode special characters in credentials.");
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsWhiteSpace) || value.Contains('\\') ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not "http" and not "https" and not "socks5" and not "socks5h" ||
            string.IsNullOrEmpty(uri.Host) || uri.HostNameType == UriHostNameType.Unknown ||
            uri.AbsolutePath is not ("" or "/") || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw Invalid();
        var authority = value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..].TrimEnd('/');
        if (authority.Contains('/') || authority.EndsWith(':') || authority.Count(c => c == '@') > 1)
            throw Invalid();
        // Each '%' must begin a complete two-hex-digit escape; "%4" or "%zz" anywhere in the URL
        // is rejected.
        for (int i = 0; i < value.Length; i++)
            if (value[i] == '%' && (i + 2 >= value.Length || !Uri.IsHexDigit(value[i + 1]) || !Uri.IsHexDigit(value[i + 2])))
                throw Invalid();
        // A missing port defaults to 1080 for every scheme, including http and https, although
        // Uri fills in 80 or 443 for those.
        var port = uri.Port < 0 || uri.IsDefaultPort && !authority.EndsWith(":" + uri.Port, StringComparison.Ordinal) ? 1080 : uri.Port;
        if (port is < 1 or > 65535)
            throw Invalid();
        string? username = null, password = null;
        if (uri.UserInfo.Length > 0)
        {
            // User info is split at its first raw colon before unescaping; -1 (no password) and 0
            // (empty username) are rejected, while an escaped %3A can still put a colon into the
            // decoded username.
            var separator = uri.UserInfo.IndexOf(':');
            if (separator < 1)
                throw Invalid();
            username = Uri.UnescapeDataString(uri.UserInfo[..separator]);
            password = Uri.UnescapeDataString(uri.UserInfo[(separator + 1)..]);
            // A Basic-auth username cannot hold a colon; SOCKS5 username/password authentication
            // gives each field a one-byte length, hence 1 to 255 UTF-8 bytes each.
            if (username.Any(char.IsControl) || password.Any(char.IsControl) ||
                uri.Scheme is "http" or "https" && username.Contains(':') ||
                uri.Scheme.StartsWith("socks", StringComparison.Ordinal) &&
                (Encoding.UTF8.GetByteCount(username) is < 1 or > 255 ||
                 Encoding.UTF8.GetByteCount(password) is < 1 or > 255))
                throw Invalid();
        }
        else if (value.Contains('@')) throw Invalid();
        return new ProxyOptions(uri, port, username, password);
    }

    internal ProxyOptions WithCredentials(string? username, string? password)
    {
        // Same rules as Parse, keyed on SupportsUdp: non-SOCKS schemes forbid a colon in the
        // username, SOCKS schemes bound both byte lengths, and an empty username is always
        // rejected.
        if (string.IsNullOrEmpty(username) || username.Any(char.IsControl) || password!.Any(char.IsControl) ||
            !SupportsUdp && username.Contains(':') ||
            SupportsUdp && (Encoding.UTF8.GetByteCount(username) is < 1 or > 255 ||
                            Encoding.UTF8.GetByteCount(password) is < 1 or > 255))
            throw new ArgumentException("Invalid proxy credentials. SOCKS5 requires 1-255 UTF-8 bytes each for username and password; control characters are not allowed.");
        return new ProxyOptions(new UriBuilder(Scheme, Host, Port).Uri, Port, username, password);
    }

    /// <summary>
    /// The Uri is rebuilt from scheme, host and port alone, so credentials never appear in the
    /// text.
    /// </summary>
    public override string ToString() => new UriBuilder(Scheme, Host, Port).Uri.GetLeftPart(UriPartial.Authority);
}
