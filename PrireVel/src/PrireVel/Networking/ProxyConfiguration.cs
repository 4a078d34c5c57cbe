/*
 * Decides which proxy, if any, each outbound connection uses, and opens the tunnel through it.
 * ProxyConfiguration holds the routes: none, one explicit proxy, or per-scheme proxies read from
 * environment variables with a bypass list. Select picks a route per host and scheme, and
 * SourceFor gives the matching label for logs. ProxyConnector.ConnectAsync then connects the
 * socket to that proxy, adds TLS when the proxy scheme is https, and runs either a SOCKS5
 * handshake or an HTTP CONNECT. ProxyDiagnostics writes numbered, staged trace lines to one
 * optional sink shared by all threads.
 */
using System.Net.Sockets;

namespace PrireVel.Networking;

public sealed class ProxyConfiguration
{
    /// <summary>
    /// Shared instance for the no-proxy case; Select always returns null for it.
    /// </summary>
    public static ProxyConfiguration Direct { get; } = new(ProxyMode.Direct);

    /// <summary>
    /// Only set in Explicit mode; http, https and all are only set in Environment mode.
    /// </summary>
    private readonly ProxyOptions? explicitProxy;
    private readonly ProxyOptions? http;
    private readonly ProxyOptions? https;
    private readonly ProxyOptions? all;
    private readonly NoProxyMatcher bypass;
    /// <summary>
    /// Each source field holds the variable name that supplied the matching proxy, lowercase or
    /// uppercase, for diagnostics.
    /// </summary>
    private readonly string? httpSource;
    private readonly string? httpsSource;
    private readonly string? allSource;
    private readonly string bypassSource;

    public ProxyMode Mode { get; }

    public bool HasCredentials =>
        explicitProxy?.HasCredentials == true || http?.HasCredentials == true ||
        https?.HasCredentials == true || all?.HasCredentials == true;

    private ProxyConfiguration(ProxyMode mode, ProxyOptions? explicitProxy = null,
        ProxyOptions? http = null, ProxyOptions? https = null, ProxyOptions? all = null,
        NoProxyMatcher? bypass = null, string? httpSource = null, string? httpsSource = null,
        string? allSource = null, string bypassSource = "NO_PROXY")
    {
        Mode = mode;
        this.explicitProxy = explicitProxy;
        this.http = http;
        this.https = https;
        this.all = all;
        // A missing matcher becomes the empty one, so later bypass.Matches calls never see null.
        this.bypass = bypass ?? NoProxyMatcher.Empty;
        this.httpSource = httpSource;
        this.httpsSource = httpsSource;
        this.allSource = allSource;
        this.bypassSource = bypassSource;
    }

    public static ProxyConfiguration Explicit(ProxyOptions proxy) => new(ProxyMode.Explicit, proxy);

    /// <summary>
    /// The lookup function is injected, so callers and tests can supply any variable source. Fails
    /// unless at least one of the three proxy variables, in either case, holds a value; a value
    /// that does not parse fails at once rather than being skipped.
    /// </summary>
    public static ProxyConfiguration FromEnvironment(Func<string, string?> environment)
    {
        var http = ReadEnvironment("http_proxy", environment);
        var https = ReadEnvironment("https_proxy", environment);
        var all = ReadEnvironment("all_proxy", environment);
        if (http.Value is null && https.Value is null && all.Value is null)
            throw new ArgumentException("--proxy env requires a usable http_proxy, https_proxy or all_proxy (or uppercase equivalent).");
        // Only null makes the lookup fall back to NO_PROXY, so a no_proxy that is set but empty
        // still wins over NO_PROXY.
        var bypass = environment("no_proxy");
        return new(ProxyMode.Environment,
            http: http.Value, https: https.Value, all: all.Value,
            bypass: NoProxyMatcher.Parse(bypass ?? environment("NO_PROXY")),
            httpSource: http.Source, httpsSource: https.Source, allSource: all.Source,
            bypassSource: bypass != null ? "no_proxy" : "NO_PROXY");
    }

    /// <summary>
    /// Explicit mode ignores the bypass list and the scheme. In Environment mode a bypassed host
    /// goes direct; otherwise http/ws prefer http then all, https/wss prefer https then all, and
    /// any other scheme, including the default "tcp", tries all, then https, then http. For
    /// example, with only https_proxy set, an "http" request throws, while a "tcp" one uses the
    /// https proxy.
    /// </summary>
    public ProxyOptions? Select(string host, string scheme = "tcp") => Mode switch
    {
        ProxyMode.Direct => null,
        ProxyMode.Explicit => explicitProxy,
        _ when bypass.Matches(host) => null,
        _ => (scheme.ToLowerInvariant() switch { "http" or "ws" => http ?? all, "https" or "wss" => https ?? all, _ => all ?? https ?? http })
             ?? throw new InvalidOperationException("No proxy is configured for this request in --proxy env mode. Set the matching http_proxy/https_proxy or all_proxy.")
    };

    /// <summary>
    /// Returns a new instance in which every configured proxy gets the same username and password.
    /// Bypass rules and source labels carry over unchanged.
    /// </summary>
    public ProxyConfiguration WithCredentials(string username, string password)
    {
        if (Mode == ProxyMode.Direct)
            throw new ArgumentException("--proxy-user requires --proxy env or --proxy <URL>.");
        if (HasCredentials)
            throw new ArgumentException("Do not combine --proxy-user with credentials in a proxy URL.");
        return new(Mode,
            explicitProxy?.WithCredentials(username, password), http?.WithCredentials(username, password),
            https?.WithCredentials(username, password), all?.WithCredentials(username, password),
            bypass, httpSource, httpsSource, allSource, bypassSource);
    }

    /// <summary>
    /// Follows the same priority as Select, so the label names the variable whose proxy Select
    /// would pick. It falls back to "environment" when that source is null.
    /// </summary>
    internal string SourceFor(string host, string scheme = "tcp") => Mode switch
    {
        ProxyMode.Direct => "direct configuration",
        ProxyMode.Explicit => "--proxy",
        _ when bypass.Matches(host) => bypassSource + " bypass",
        _ => (scheme.ToLowerInvariant() switch
        {
            "http" or "ws" => http != null ? httpSource : allSource,
            "https" or "wss" => https != null ? httpsSource : allSource,
            _ => all != null ? allSource : https != null ? httpsSource : httpSource
        }) ?? "environment"
    };

    /// <summary>
    /// Yields only the routes that are set, in a fixed order. The non-null assertions hold because
    /// ReadEnvironment always returns a source name.
    /// </summary>
    internal IEnumerable<(string Name, ProxyOptions Proxy, string Source)> ConfiguredRoutes()
    {
        if (explicitProxy != null) yield return ("outbound", explicitProxy, "--proxy");
        if (http != null) yield return ("HTTP setting", http, httpSource!);
        if (https != null) yield return ("HTTPS setting", https, httpsSource!);
        if (all != null) yield return ("ALL setting", all, allSource!);
    }

    /// <summary>
    /// Tries the lowercase name first and switches to the uppercase name only when the value is
    /// null or whitespace. If both are blank, it returns no proxy with the uppercase name as
    /// source.
    /// </summary>
    private static (ProxyOptions? Value, string? Source) ReadEnvironment(
        string name, Func<string, string?> environment)
    {
        var source = name;
        var value = environment(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            source = name.ToUpperInvariant();
            value = environment(source);
        }
        if (string.IsNullOrWhiteSpace(value))
            return (null, source);
        // Parse errors are re-thrown with a message naming both spellings of the variable instead
        // of the original detail.
        try { return (ProxyOptions.Parse(value), source); }
        catch (ArgumentException)
        {
            throw new ArgumentException($"Invalid proxy URL in {name}/{name.ToUpperInvariant()}. Use http, https, socks5 or socks5h with a valid host and port.");
        }
    }

    /// <summary>
    /// In Explicit mode this shows the proxy itself; in the other modes it shows only the mode
    /// name.
    /// </summary>
    public override string ToString() => Mode == ProxyMode.Explicit
        ? explicitProxy!.ToString() : Mode.ToString();
}

public static class ProxyConnector
{
    /// <summary>
    /// Public entry point; it labels the route "explicit proxy" for the trace and lets the socket
    /// be owned by the returned stream.
    /// </summary>
    public static Task<Stream> ConnectAsync(Socket socket, ProxyOptions proxy,
        string host, int port, CancellationToken token)
        => ConnectAsync(socket, proxy, host, port, token, "explicit proxy");

    /// <summary>
    /// Order: TCP connect to the proxy, optional TLS to the proxy, then the tunnel handshake. Each
    /// step sets trace.Stage first, so a failure is reported with the step that was running.
    /// nativeConnect, when given, replaces the socket's own ConnectAsync.
    /// </summary>
    internal static async Task<Stream> ConnectAsync(Socket socket, ProxyOptions proxy,
        string host, int port, CancellationToken token, string source,
        bool ownsSocket = true,
        Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null)
    {
        var trace = ProxyDiagnostics.Begin("TCP CONNECT", host, port, proxy, source);
        Stream? stream = null;
        try
        {
            if (nativeConnect != null) await nativeConnect(socket, proxy.Host, proxy.Port, token).ConfigureAwait(false);
            else await socket.ConnectAsync(proxy.Host, proxy.Port, token).ConfigureAwait(false);
            stream = new NetworkStream(socket, ownsSocket);
            // TLS here secures only the hop to the proxy; the proxy's host name is used for
            // certificate checking.
            if (proxy.Scheme == "https")
            {
                trace.Stage = "TLS to proxy";
                var secure = new System.Net.Security.SslStream(stream, false);
                stream = secure;
                await secure.AuthenticateAsClientAsync(new() { TargetHost = proxy.Host }, token).ConfigureAwait(false);
            }
            // The SOCKS5 path is chosen by SupportsUdp; every other proxy gets an HTTP CONNECT.
            if (proxy.SupportsUdp)
            {
                trace.Stage = "SOCKS5 authentication";
                await AuthenticateSocksAsync(stream, proxy, token).ConfigureAwait(false);
                trace.Stage = "destination DNS";
                var address = await ResolveDestinationAsync(proxy, host, token).ConfigureAwait(false);
                trace.Stage = "SOCKS5 CONNECT";
                // Command 0x01 is the SOCKS5 CONNECT request. The bound address the proxy returns
                // is discarded here.
                await SocksCommandAsync(stream, 0x01, address, port, token).ConfigureAwait(false);
            }
            else
            {
                trace.Stage = "HTTP CONNECT";
                await HttpConnectAsync(stream, proxy, host, port, token).ConfigureAwait(false);
            }
            trace.Connected(socket.RemoteEndPoint);
            return stream;
        }
        catch (Exception error)
        {
            trace.Failed(error);
            stream?.Dispose();
            socket.Dispose();
            throw;
        }
    }

    internal static async Task HttpConnectAsync(Stream stream, ProxyOptions proxy, string host, int port,
        CancellationToken token)
    {
        ValidateTarget(host, port);
        // IPv6 literals are bracketed, for example host "::1" and port 443 become "[::1]:443".
        // Other names are converted to their ASCII (punycode) form.
        var destination = host.Contains(':') ? $"[{host.Trim('[', ']')}]:{port}"
            : $"{new System.Globalization.IdnMapping().GetAscii(host)}:{port}";
        // Basic authentication: base64 of UTF-8 "username:password". An empty string when no
        // username is set leaves the header out.
        var credentials = proxy.Username is null ? "" :
            $"Proxy-Authorization: Basic {Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(proxy.Username + ":" + proxy.Password))}\r\n";
        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
            $"CONNECT {destination} HTTP/1.1\r\nHost: {destination}\r\n{credentials}\r\n"), token).ConfigureAwait(false);
        // Reading one byte at a time stops exactly after the blank line that ends the headers, so
        // no tunneled bytes are consumed. The 16 KiB limit covers all headers read, including any
        // 1xx interim responses.
        var header = new byte[16384]; var count = 0; var headerStart = 0;
        while (count < header.Length)
        {
            await stream.ReadExactlyAsync(header.AsMemory(count, 1), token).ConfigureAwait(false);
            count++;
            if (count >= 4 && header.AsSpan(count - 4, 4).SequenceEqual("\r\n\r\n"u8))
            {
                // Only the status line of the current response is parsed; it starts at
                // headerStart, which moves past each interim response.
                var parts = System.Text.Encoding.ASCII.GetString(header, headerStart, count - headerStart)
                    .Split('\r')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Requires an HTTP/1.0 or HTTP/1.1 version and a three-digit status code.
                if (parts.Length < 2 || parts[0] is not ("HTTP/1.0" or "HTTP/1.1") || parts[1].Length != 3 || !int.TryParse(parts[1], out var status))
                    throw new ProxyProtocolException("Invalid HTTP proxy response.");
                // A 1xx interim response is skipped, and the loop then reads the next response in
                // the same buffer.
                if (status is >= 100 and < 200) { headerStart = count; continue; }
                if (status == 407) throw new ProxyProtocolException("Proxy authentication failed (HTTP 407). Check the proxy credentials and Basic authentication support.");
                if (status is < 200 or >= 300) throw new ProxyProtocolException($"HTTP proxy CONNECT failed (status {status}).");
                return;
            }
        }
        throw new ProxyProtocolException("HTTP proxy response headers exceed 16 KiB.");
    }

    internal static async Task AuthenticateSocksAsync(Stream stream, ProxyOptions proxy, CancellationToken token)
    {
        // SOCKS5 greeting offering exactly one method: 0 for no authentication or 2 for
        // username/password. The reply must echo version 5 and that same method.
        byte method = proxy.Username is null ? (byte)0 : (byte)2;
        await stream.WriteAsync(new byte[] { 5, 1, method }, token).ConfigureAwait(false);
        var reply = new byte[2]; await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
        if (reply[0] != 5 || reply[1] != method) throw new ProxyProtocolException("SOCKS5 proxy rejected the requested authentication method.");
        if (method == 0) return;
        var user = System.Text.Encoding.UTF8.GetBytes(proxy.Username!); var pass = System.Text.Encoding.UTF8.GetBytes(proxy.Password!);
        // Username/password sub-negotiation: version 1, then a length byte and bytes for the user,
        // then the same for the password. A length byte holds only the low 8 bits of a longer
        // value.
        await stream.WriteAsync(new List<byte> { 1, (byte)user.Length }.Concat(user).Concat(new[] { (byte)pass.Length }).Concat(pass).ToArray(), token).ConfigureAwait(false);
        // The two-byte reply buffer is reused; status 0 means success.
        await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
        if (reply[0] != 1 || reply[1] != 0) throw new ProxyProtocolException("SOCKS5 proxy authentication failed. Check the proxy credentials.");
    }

    /// <summary>
    /// Sends a request of version 5, command, a reserved zero and the encoded address, then parses
    /// the reply. It returns the host and port the proxy reports as bound.
    /// </summary>
    internal static async Task<(string Host, int Port)> SocksCommandAsync(Stream stream, byte command,
        string host, int port, CancellationToken token)
    {
        var address = EncodeAddress(host, port);
        await stream.WriteAsync(new byte[] { 5, command, 0 }.Concat(address).ToArray(), token).ConfigureAwait(false);
        var header = new byte[4]; await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        if (header[0] != 5 || header[2] != 0) throw new ProxyProtocolException("Invalid SOCKS5 proxy response.");
        if (header[1] != 0) throw new ProxyProtocolException($"SOCKS5 proxy {(command == 3 ? "UDP ASSOCIATE" : "CONNECT")} rejected (reply {header[1]}).{(command == 3 ? " UDP support must be enabled on the proxy." : "")}");
        // Address type 1 carries 4 bytes, type 4 carries 16, and type 3 is a name whose length
        // comes in the next byte.
        int length = header[3] switch { 1 => 4, 4 => 16, 3 => 0, _ => throw new ProxyProtocolException("Invalid SOCKS5 address type.") };
        // header is reused as a one-byte buffer for the name length; a zero length is rejected.
        if (header[3] == 3) { await stream.ReadExactlyAsync(header.AsMemory(0, 1), token).ConfigureAwait(false); length = header[0]; if (length == 0) throw new ProxyProtocolException("Empty SOCKS5 relay address."); }
        var body = new byte[length + 2]; await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        // The port is big-endian after the address. For example, trailing bytes 0x04 0x38 give (4
        // << 8) | 0x38 = 1080.
        return (header[3] == 3 ? System.Text.Encoding.ASCII.GetString(body, 0, length) : new System.Net.IPAddress(body.AsSpan(0, length)).ToString(), (body[length] << 8) | body[length + 1]);
    }

    /// <summary>
    /// IP literals are returned as normalized strings, with IPv4-mapped IPv6 reduced to IPv4. Names
    /// are passed to the proxy in ASCII form unless the proxy asks for local DNS resolution.
    /// </summary>
    internal static async Task<string> ResolveDestinationAsync(ProxyOptions proxy, string host, CancellationToken token)
    {
        if (System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var literal))
            return (literal.IsIPv4MappedToIPv6 ? literal.MapToIPv4() : literal).ToString();
        if (!proxy.ResolveDnsLocally) return new System.Globalization.IdnMapping().GetAscii(host);
        var addresses = await System.Net.Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
        // With local resolution, the first IPv4 address is preferred and the first IPv6 address is
        // used only when there is no IPv4 address.
        var chosen = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)
            ?? throw new ProxyProtocolException("SOCKS5 local DNS resolution returned no usable addresses. Use socks5h for proxy-side DNS.");
        return chosen.ToString();
    }

    internal static byte[] EncodeAddress(string host, int port)
    {
        ValidateTarget(host, port, true);
        host = host.Trim('[', ']');
        if (System.Net.IPAddress.TryParse(host, out var literal))
        {
            if (literal.IsIPv4MappedToIPv6) literal = literal.MapToIPv4();
            byte kind = literal.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4;
            var bytes = literal.GetAddressBytes();
            return new[] { kind }.Concat(bytes).Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray();
        }
        var name = System.Text.Encoding.ASCII.GetBytes(new System.Globalization.IdnMapping().GetAscii(host));
        // The one-byte length field limits names to 1 to 255 bytes.
        if (name.Length is < 1 or > 255) throw new ArgumentException("Invalid proxy destination hostname.");
        return new[] { (byte)3, (byte)name.Length }.Concat(name).Concat([(byte)(port >> 8), (byte)port]).ToArray();
    }

    private static void ValidateTarget(string host, int port, bool allowZeroPort = false)
    {
        // Rejects control and whitespace characters, so no CR or LF can reach the CONNECT request
        // line. Brackets are stripped only for the host-name check.
        if (string.IsNullOrEmpty(host) || host.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))
            || Uri.CheckHostName(host.Trim('[', ']')) == UriHostNameType.Unknown
            || port < (allowZeroPort ? 0 : 1) || port > 65535)
            throw new ArgumentException("Invalid proxy destination.");
    }
}

public static partial class ProxyDiagnostics
{
    /// <summary>
    /// One sink for the whole process; null turns tracing off. It is read and written through
    /// Volatile, so Configure may be called from any thread.
    /// </summary>
    private static Action<string>? sink;
    private static readonly object Gate = new();
    private static long sequence;
    /// <summary>
    /// Returned by Begin while tracing is off. Its id stays 0, which turns every method on it into
    /// a no-op.
    /// </summary>
    private static readonly ConnectionTrace Disabled = new();

    public static bool Enabled => Volatile.Read(ref sink) != null;

    public static void Configure(Action<string>? writeLine)
        => Volatile.Write(ref sink, writeLine);

    internal static void Configuration(ProxyConfiguration configuration)
    {
        if (!Enabled) return;
        // Prints the mode and then one line per configured route. In Direct mode only a note that
        // environment variables are ignored follows.
        Write($"mode={configuration.Mode}; local service targets connect directly.");
        if (configuration.Mode == ProxyMode.Direct)
        {
            Write("Proxy environment variables are ignored (default / --proxy none).");
            return;
        }
        foreach (var item in configuration.ConfiguredRoutes())
            Write($"{item.Name}: source={item.Source}; proxy={item.Proxy}; {Details(item.Proxy)}");
        Write(configuration.Mode == ProxyMode.Environment
            ? "NO_PROXY bypasses are reported per connection. Proxy failure never falls back to direct."
            : "Proxy failure never falls back to direct; NO_PROXY is ignored in explicit mode.");
    }

    /// <summary>
    /// Brackets IPv6 literals and replaces hosts that Uri.CheckHostName cannot classify with a
    /// placeholder instead of echoing them.
    /// </summary>
    internal static string Endpoint(string host, int port)
    {
        host = host.Trim('[', ']');
        return Uri.CheckHostName(host) == UriHostNameType.Unknown
            ? "<invalid-host>"
            : !host.Contains(':') ? $"{host}:{port}" : $"[{host}]:{port}";
    }

    /// <summary>
    /// The auth label depends on the proxy kind: "username/password" for the SOCKS5 path and
    /// "Basic" for HTTP proxies.
    /// </summary>
    private static string Details(ProxyOptions proxy)
        => $"auth={(proxy.HasCredentials ? proxy.SupportsUdp ? "username/password" : "Basic" : "none")}; " +
           $"destination-DNS={(proxy.ResolveDnsLocally ? "local" : "proxy")}; " +
           (proxy.SupportsUdp ? "UDP=requires successful UDP ASSOCIATE" : "UDP=unsupported (TCP only)");

    internal static ConnectionTrace Begin(string transport, string host, int port, ProxyOptions? proxy, string source)
        => Enabled ? new(transport, host, port, proxy, source) : Disabled;

    /// <summary>
    /// The lock keeps lines from concurrent connections whole. Exceptions from the sink are
    /// swallowed so logging cannot break a connection.
    /// </summary>
    internal static void Write(string message)
    {
        lock (Gate)
        {
            try { sink?.Invoke($"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff} UTC][debug][proxy] {message}"); }
            catch { }
        }
    }

    /// <summary>
    /// Order matters: ProxyProtocolException and EndOfStreamException derive from IOException, so
    /// they must be matched before the general IOException arm.
    /// </summary>
    internal static string Error(Exception error) => error switch
    {
        ProxyProtocolException e => e.Message,
        OperationCanceledException => "canceled or timed out",
        System.Net.Sockets.SocketException e => $"socket error: {e.SocketErrorCode}",
        System.Security.Authentication.AuthenticationException => "TLS certificate validation or handshake failed",
        EndOfStreamException => "connection closed before the handshake completed",
        TimeoutException => "timed out",
        System.Net.Http.HttpRequestException { StatusCode: { } status } => $"HTTP request failed: HTTP {(int)status}",
        IOException e => HttpTransportError(e),
        ArgumentException => "invalid connection configuration",
        _ => "connection failed"
    };

    /// <summary>
    /// Uses a status only when the exception's Data carries one of the four listed operations and
    /// an int status from 100 to 599. Anything else becomes a generic I/O message.
    /// </summary>
    private static string HttpTransportError(IOException error)
    {
        var operation = error.Data["Localtonet.HttpTransport.Operation"] as string;
        if (operation is "open" or "download" or "upload" or "half-close" &&
            error.Data["Localtonet.HttpTransport.StatusCode"] is int status &&
            status is >= 100 and <= 599)
            return $"HTTPS transport {operation} failed: HTTP {status}";
        return "I/O failure";
    }

    internal sealed class ConnectionTrace
    {
        private readonly long id;
        private readonly long started;
        private readonly bool proxied;

        internal string Stage
        {
            get => stage;
            // Each stage change is logged immediately; a disabled trace only ignores it.
            set { if (id == 0) return; stage = value; Write($"#{id} stage={value}"); }
        }

        private string stage = "socket connect";
        internal ConnectionTrace() { }

        internal ConnectionTrace(string transport, string host, int port, ProxyOptions? proxy, string source)
        {
            // Rechecks Enabled, because the sink can be removed after Begin has chosen to trace.
            // Ids start at 1, since Increment returns the new value.
            if (!Enabled) return;
            id = Interlocked.Increment(ref sequence);
            started = System.Diagnostics.Stopwatch.GetTimestamp();
            proxied = proxy != null;
            Write($"#{id} {transport} target={Endpoint(host, port)}; route={(proxy == null ? "DIRECT" : proxy.ToString())}; source={source}; stage=socket connect" +
                  (proxy == null ? "" : "; " + Details(proxy)));
        }

        internal void Connected(System.Net.EndPoint? peer)
        {
            if (id == 0) return;
            var remote = peer is System.Net.IPEndPoint ip ? Endpoint(ip.Address.ToString(), ip.Port) : "unavailable";
            // elapsed counts from the trace's creation and so includes the proxy connect, TLS and
            // handshake steps.
            Write($"#{id} {(proxied ? "proxy tunnel established" : "direct connection established")}; peer={remote}; " +
                  $"elapsed={System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0}ms" +
                  (proxied ? "; application session readiness is reported separately" : ""));
        }

        internal void Failed(Exception error)
        {
            // Reports the stage that was current when the error occurred, together with the
            // shortened error text from Error.
            if (id != 0) Write($"#{id} failed during {Stage}: {Error(error)}" + (proxied ? "; no direct fallback" : ""));
        }
    }
}

/// <summary>
/// Derives from IOException, so callers that handle I/O errors also receive proxy protocol
/// failures.
/// </summary>
internal sealed class ProxyProtocolException(string message) : IOException(message);
