/*
 * Picks and opens HTTPS gateway streams for tunnel traffic, and falls back across several gateways
 * when one fails. The discovery parser adds a transport flag to server-list requests and reads the
 * reply. When that reply came back from the same HTTPS host, it files each server's gateway
 * metadata into the routing table. HttpTransportOptions turns a URL template and a hostname into a
 * checked gateway URI. HttpTransportRouting keeps static state that is shared across the process
 * and guarded by one lock: cached per-gateway clients, HTTPS-preference expiry times and the
 * registered metadata. GetAsync probes the candidates and returns a Route, and the Route's
 * OpenAsync opens streams one at a time and sticks to the first gateway that works.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Localtonet.HttpTransport;
namespace PrireVel.Networking;
internal static class HttpTransportDiscoveryParser
{
    /// <summary>
    /// Only URLs whose path contains getsocketservers (in any case) are changed; for example "?a=b"
    /// becomes "a=b&amp;transport=1" and an empty query becomes "transport=1", and every other URL
    /// is returned unchanged.
    /// </summary>
    internal static Uri RequestUri(string url)
    {
        Uri u = new(url);
        if (!u.AbsolutePath.Contains("getsocketservers", StringComparison.OrdinalIgnoreCase)) return u;
        return new UriBuilder(u) { Query = string.IsNullOrEmpty(u.Query) ? "transport=1" : u.Query.TrimStart('?') + "&transport=1" }.Uri;
    }
    /// <summary>
    /// Accepts two reply shapes. A bare JSON array of host strings is returned exactly as given,
    /// with no host checks and no routing registration. Otherwise the reply must be a version-1
    /// envelope, whose entries are filtered and may register gateway metadata.
    /// </summary>
    internal static List<string> Parse(string json, Uri requestedUri, Uri? responseUri)
    {
        using JsonDocument root = JsonDocument.Parse(json);
        if (root.RootElement.ValueKind == JsonValueKind.Array)
            return JsonSerializer.Deserialize<List<string>>(json, HttpTransportProtocol.JsonOptions) ?? new List<string>();
        HttpTransportDiscoveryResponse? envelope = JsonSerializer.Deserialize<HttpTransportDiscoveryResponse>(json, HttpTransportProtocol.JsonOptions);
        if (envelope?.Version != 1 || envelope.Servers == null) throw new JsonException("Unsupported server discovery response.");
        // Registration is allowed only when the request and the final response were both HTTPS on
        // the same IDN host. A null responseUri or a redirect to another host turns it off, but
        // the hosts are still returned.
        bool authority = requestedUri.Scheme == "https"
            && responseUri?.Scheme == "https"
            && requestedUri.IdnHost.Equals(responseUri.IdnHost, StringComparison.OrdinalIgnoreCase);
        List<string> result = new();
        foreach (HttpTransportDiscoveryServer entry in envelope.Servers)
        {
            // Blank hosts, and hosts that are still unrecognizable after stripping brackets and
            // dots, are skipped; the accepted host is added untrimmed.
            if (string.IsNullOrWhiteSpace(entry.Host) || Uri.CheckHostName(entry.Host.Trim('[', ']', '.')) == UriHostNameType.Unknown) continue;
            result.Add(entry.Host);
            // TCP discovery is metadata from the current control host, never
            // authority to change the hostname that receives the bearer token.
            if (authority) HttpTransportRouting.Register(entry.HttpTransport, entry.Host);
        }
        return result;
    }
}
/// <summary>
/// Immutable gateway configuration: a URL template in which {host} is replaced by the server
/// hostname, plus the transport mode.
/// </summary>
public sealed class HttpTransportOptions
{
    public const string EnvironmentVariable = "LOCALTONET_HTTP_TRANSPORT_URL";
    public const string ModeEnvironmentVariable = "LOCALTONET_HTTP_TRANSPORT_MODE";
    public static HttpTransportOptions Default { get; } = new();
    public HttpTransportMode Mode { get; }
    internal bool HasUrlOverride { get; }
    const string DefaultTemplate = "https://transport-{host}/.localtonet/transport/v1/";
    readonly string template;
    readonly bool allowLoopbackHttp;
    /// <summary>
    /// A null template selects the built-in template and counts as no override; any template the
    /// caller supplies counts as an override, and public callers can never allow plain-HTTP
    /// loopback.
    /// </summary>
    public HttpTransportOptions(string? template = null, HttpTransportMode mode = HttpTransportMode.Auto) : this(template ?? DefaultTemplate, false, mode, template != null) { }
    internal HttpTransportOptions(string template, bool allowLoopbackHttp, HttpTransportMode mode = HttpTransportMode.Auto, bool hasUrlOverride = true)
    {
        this.template = template; this.allowLoopbackHttp = allowLoopbackHttp; Mode = mode; HasUrlOverride = hasUrlOverride;
        // The trial build with a sample hostname runs all of Build's URI checks at construction,
        // so a bad template throws here instead of on first use.
        if (!Enum.IsDefined(mode)) throw new ArgumentException("Invalid HTTP transport mode.");
        if (string.IsNullOrWhiteSpace(template) || template.Any(char.IsWhiteSpace) || template.Contains('\\')) throw Invalid();
        if (Build("sctr1.localtonet.com") == null) throw Invalid();
    }
    public static HttpTransportOptions FromEnvironment(Func<string, string?>? environment = null)
    { environment ??= Environment.GetEnvironmentVariable; string? v = environment(EnvironmentVariable); return new(v is { Length: > 0 } ? v : null, ParseMode(environment(ModeEnvironmentVariable))); }
    /// <summary>
    /// The match ignores case, and a null or empty value means Auto.
    /// </summary>
    public static HttpTransportMode ParseMode(string? mode) => mode?.ToLowerInvariant() switch
    { null or "" or "auto" => HttpTransportMode.Auto, "https" => HttpTransportMode.Https, "raw" => HttpTransportMode.Raw, _ => throw new ArgumentException("LOCALTONET_HTTP_TRANSPORT_MODE must be auto, https or raw.") };
    /// <summary>
    /// Returns null for hostnames that cannot be recognized. It also returns null for IP literals
    /// when the template substitutes {host}, because an address cannot be joined into a hostname; a
    /// fixed template accepts IPs. It can still throw from Build.
    /// </summary>
    internal Uri? GatewayFor(string host)
    {
        host = host.Trim('[', ']', '.'); if (Uri.CheckHostName(host) == UriHostNameType.Unknown) return null;
        if (template.Contains("{host}", StringComparison.Ordinal) && IPAddress.TryParse(host, out _)) return null;
        return Build(host);
    }
    /// <summary>
    /// Treats a server-advertised URL as its own template, keeping this instance's loopback
    /// permission. The constructor throws ArgumentException if that URL fails validation, which
    /// callers catch.
    /// </summary>
    internal Uri? GatewayForEndpointUrl(string url, string host) => new HttpTransportOptions(url, allowLoopbackHttp, HttpTransportMode.Auto).GatewayFor(host);
    /// <summary>
    /// Gives a second gateway only for the built-in template. The primary gateway host must end in
    /// the built-in domain suffix, which is swapped for the alternate suffix while the subdomain
    /// labels and their dot are kept, and the path is set to the fixed alternate path. An override,
    /// an unusable host or a non-matching suffix yields null.
    /// </summary>
    internal Uri? DefaultFallbackFor(string host)
    {
        if (HasUrlOverride) return null;
        Uri? primary = GatewayFor(host);
        if (primary == null || !primary.Host.EndsWith(".localtonet.com", StringComparison.OrdinalIgnoreCase)) return null;
        UriBuilder result = new(primary); result.Host = string.Concat(primary.Host.AsSpan(0, primary.Host.Length - "localtonet.com".Length), "conltn.com"); result.Path = "/.conn/transport/v1/"; return result.Uri;
    }
    /// <summary>
    /// Throws instead of returning null when something is wrong. Leftover braces, a relative or
    /// hostless URI, user info, a query or a fragment are all rejected. Plain HTTP passes only when
    /// loopback is allowed and the host is localhost or a loopback IP.
    /// </summary>
    Uri? Build(string host)
    {
        string value = template.Replace("{host}", host, StringComparison.Ordinal);
        if (value.Contains('{', StringComparison.Ordinal) || value.Contains('}', StringComparison.Ordinal) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? u) || u.HostNameType == UriHostNameType.Unknown || string.IsNullOrEmpty(u.Host) || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0 || u.Scheme != Uri.UriSchemeHttps && (!allowLoopbackHttp || u.Scheme != Uri.UriSchemeHttp || !(u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || IPAddress.TryParse(u.Host, out IPAddress? loopback) && IPAddress.IsLoopback(loopback))))
            throw Invalid();
        // Accepting the API root keeps the SDK independent of the public base path while still
        // building a normalized endpoint that cannot change authority or carry user credentials.
        if (u.AbsolutePath == "/") return new Uri(u, "/.localtonet/transport/v1/");
        return u.AbsolutePath.EndsWith('/') ? u : new Uri(u.AbsoluteUri + "/");
    }
    static ArgumentException Invalid() => new("LOCALTONET_HTTP_TRANSPORT_URL must be an absolute HTTPS URL without credentials, query or fragment; {host} may represent the server hostname.");
}
/// <summary>
/// All members share static state guarded by gate, so configuration, metadata and preferences apply
/// across the whole process.
/// </summary>
internal static class HttpTransportRouting
{
    /// <summary>
    /// Caps each individual capability probe; callers can still cancel sooner.
    /// </summary>
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(6);
    static readonly object gate = new();
    /// <summary>
    /// One Entry, and so one HttpClient, per gateway, proxy, source, connect delegate and local
    /// address. Entries are reused across routes and disposed only by Configure.
    /// </summary>
    static readonly Dictionary<(Uri gateway, ProxyOptions proxy, string source, Func<Socket, string, int, CancellationToken, Task>? connect, IPAddress? local), Entry> entries = new();
    static HttpTransportOptions options = HttpTransportOptions.Default;
    /// <summary>
    /// Expiry times per host and proxy, set by MarkReadinessFailure; while an entry is in the
    /// future, PreferHttps returns true.
    /// </summary>
    static readonly Dictionary<(string host, ProxyOptions proxy), DateTimeOffset> httpsPreferred = new();
    // Exact destination is too narrow: a server often discovers HTTPS on a separate control IP
    // while the backend listener is a hostname or another reachable address behind the same
    // configured egress. A configured route is intent; the handshake remains the capability test.
    static readonly Dictionary<(ProxyOptions proxy, string source), DateTimeOffset> routePreferred = new();
    /// <summary>
    /// Endpoint hints keyed by normalized hostname, ignoring case, filled by Register and consulted
    /// when no explicit endpoint is passed.
    /// </summary>
    static readonly Dictionary<string, HttpTransportEndpoint> metadata = new(StringComparer.OrdinalIgnoreCase);
    // Structured by a socket, not inferred from a queue or host, so TCP and later UDP tunnels
    // can share the same gateway without relabeling ordinary server connections.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Socket, object> httpSockets = new();
    internal static HttpTransportMode Mode => options.Mode;
    internal static void Configure(HttpTransportOptions value)
    {
        // Disposes every cached HttpClient and drops all preferences and registered metadata, so
        // endpoint hints must be registered again after a reconfiguration.
        lock (gate) { foreach (Entry entry in entries.Values) entry.Dispose(); entries.Clear(); httpsPreferred.Clear(); routePreferred.Clear(); metadata.Clear(); options = value; }
    }
    /// <summary>
    /// Returns null when the mode is Raw, or when there is no proxy, direct use is not allowed and
    /// no HTTPS preference is active. Otherwise it builds the candidate list under the lock, then
    /// probes the candidates in order outside the lock. The first one that answers becomes the
    /// route's default gateway and client, and the route's capabilities are the union of those that
    /// were probed.
    /// </summary>
    internal static async Task<Route?> GetAsync(string host, CancellationToken token, bool allowDirect = false, string? gatewayHost = null, HttpTransportEndpoint? endpoint = null, Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null, IPAddress? localAddress = null)
    {
        ProxyOptions? proxy = OutboundProxy.Select(host, "tcp");
        if (ModeFor(host, gatewayHost, endpoint) == HttpTransportMode.Raw || (proxy == null && !allowDirect && !PreferHttps(host, proxy, gatewayHost, endpoint))) return null;
        Entry[] candidates;
        HttpTransportEndpoint? hint;
        lock (gate)
        {
            hint = EndpointFor(host, gatewayHost, endpoint);
            string source = OutboundProxy.Configuration.SourceFor(host, "tcp");
            // gatewayHost, when given, replaces the connection host both for metadata lookup and
            // for building the gateway URIs.
            IReadOnlyList<Uri> gateways = GatewaysFor(gatewayHost ?? host, hint);
            List<Entry> result = new();
            foreach (Uri gateway in gateways)
            {
                var key = (gateway, proxy, source, nativeConnect, localAddress);
                if (!entries.TryGetValue(key, out Entry entry)) entries.Add(key, entry = new Entry(gateway, proxy, source, nativeConnect, localAddress));
                result.Add(entry);
            }
            candidates = result.ToArray();
        }
        // Without a hint both kinds are wanted, so probing continues until TCP and UDP have each
        // been found or the candidates run out.
        bool allowTcp = hint?.Tcp ?? true, allowUdp = hint?.Udp ?? true;
        Entry? first = null;
        bool tcp = false, udp = false;
        foreach (Entry entry in candidates)
        {
            HttpTransportCapabilities? caps = await entry.ProbeAsync(token).ConfigureAwait(false);
            if (caps == null) continue;
            first ??= entry; tcp |= caps.Tcp && allowTcp; udp |= caps.Udp && allowUdp;
            // Stops once every allowed kind is covered. For example, with a hint of Tcp=true and
            // Udp=false, the first gateway reporting TCP ends the loop.
            if ((!allowTcp || tcp) && (!allowUdp || udp)) break;
        }
        // Null only if no candidate answered its probe; the capability version is always 1.
        return first == null ? null : new Route(candidates, first, new HttpTransportCapabilities(1, tcp, udp), allowTcp, allowUdp);
    }
    /// <summary>
    /// Holds the ordered gateway candidates. After the first successful open it keeps that entry
    /// and uses it for every later stream.
    /// </summary>
    internal sealed class Route
    {
        internal Uri Gateway { get; }
        internal HttpTransportCapabilities Capabilities { get; }
        internal HttpClient Http { get; }
        readonly Entry[] candidates;
        readonly bool allowTcp, allowUdp;
        readonly SemaphoreSlim opening = new(1, 1);
        Entry? established;
        internal Route(Entry[] candidates, Entry first, HttpTransportCapabilities capabilities, bool allowTcp, bool allowUdp)
        { this.candidates = candidates; this.allowTcp = allowTcp; this.allowUdp = allowUdp; Gateway = first.Gateway; Http = first.Http; Capabilities = capabilities; }
        internal async Task<Stream> OpenAsync(string transport, int port, CancellationToken token)
        {
            if (transport is not ("tcp" or "udp")) throw new ArgumentException("Invalid HTTPS transport kind.", nameof(transport));
            if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
            // A gateway challenge stores one authenticator for one nonce. Opening two copy streams at
            // once can therefore authenticate the wrong stream and burn a reusable nonce. TCP remains
            // full duplex after its session is established; only the unsafe establishment is ordered.
            await opening.WaitAsync(token).ConfigureAwait(false);
            try { return await OpenCoreAsync(transport, port, token).ConfigureAwait(false); }
            finally { opening.Release(); }
        }

        /// <summary>
        /// Runs only under the opening semaphore, which is why established can be read and written
        /// here without a lock.
        /// </summary>
        async Task<Stream> OpenCoreAsync(string transport, int port, CancellationToken token)
        {
            // The user-facing deadline covers the whole ordered gateway attempt, not each probe.
            // Reserve remaining time for fallback gateways so an unreachable authority stops cleanly.
            using CancellationTokenSource startup = CancellationTokenSource.CreateLinkedTokenSource(token);
            startup.CancelAfter(TimeSpan.FromSeconds(15));
            // Once a gateway has worked, later opens go straight to it with no probe and no
            // fallback, still within the 15-second deadline.
            if (established != null) return await OpenEntryAsync(established, transport, port, startup.Token).ConfigureAwait(false);
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            Exception? failure = null, backendNotReady = null;
            for (int index = 0; index < candidates.Length; index++)
            {
                startup.Token.ThrowIfCancellationRequested();
                Entry entry = candidates[index];
                TimeSpan remaining = TimeSpan.FromSeconds(15) - stopwatch.Elapsed;
                using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(startup.Token);
                // Splits the remaining budget evenly over the candidates still untried. For
                // example, with three candidates the first gets 5s; if it fails at 2s the second
                // gets 13/2 = 6.5s. A spent budget cancels the attempt at once. The 6-second probe
                // cap still applies inside each slice.
                attempt.CancelAfter(remaining > TimeSpan.Zero ? remaining / (candidates.Length - index) : TimeSpan.Zero);
                try
                {
                    HttpTransportCapabilities? caps = await entry.ProbeAsync(attempt.Token).ConfigureAwait(false);
                    // A gateway that did not answer, or that lacks the requested kind, or whose
                    // kind the hint forbids, is skipped without recording a failure.
                    if (caps == null || (transport == "tcp" && (!allowTcp || !caps.Tcp)) || (transport == "udp" && (!allowUdp || !caps.Udp))) continue;
                    Stream opened = await OpenEntryAsync(entry, transport, port, attempt.Token).ConfigureAwait(false);
                    established = entry;
                    return opened;
                }
                catch (Exception ex) when (!token.IsCancellationRequested && !startup.IsCancellationRequested && CanTryNextGateway(ex))
                {
                    // Cache only transport-unavailability.  A backend 502 is target-specific:
                    // the gateway itself is reachable and will answer differently once the
                    // tunnel server is ready, so the next attempt must probe it again.
                    failure = ex;
                    if (ex.Data["Localtonet.HttpTransport.StatusCode"] is int code && code == 502) backendNotReady ??= ex;
                    else entry.MarkUnavailable();
                    if (index + 1 < candidates.Length) ProxyDiagnostics.Write("HTTPS transport gateway is unavailable; trying the next advertised gateway through the same route; kind=" + transport + ".");
                }
            }
            // Prefers the first 502 error, then the last failure. If every candidate was skipped
            // it raises an IOException. Rethrowing through ExceptionDispatchInfo keeps the
            // original stack trace.
            ExceptionDispatchInfo.Capture(backendNotReady ?? failure ?? new IOException("No advertised HTTPS transport gateway is ready for this backend.")).Throw();
            // Unreachable, since Throw always throws; it only satisfies the compiler's return-path
            // check.
            throw new InvalidOperationException();
        }
        /// <summary>
        /// An exception carrying a gateway status code moves on only for 408, 429, 500, 502, 503
        /// and 504, so statuses such as 401 stop the fallback loop. Without a status code, network,
        /// I/O and cancellation exceptions move on.
        /// </summary>
        static bool CanTryNextGateway(Exception ex)
        {
            return ex.Data["Localtonet.HttpTransport.StatusCode"] is int code
                ? code is 408 or 429 or 500 or 502 or 503 or 504
                : ex is HttpRequestException or IOException or SocketException or OperationCanceledException;
        }
        /// <summary>
        /// Logs the outcome, either ready or failed with the error type, and rethrows failures so
        /// OpenCoreAsync's filter decides whether to fall back.
        /// </summary>
        static async Task<Stream> OpenEntryAsync(Entry entry, string transport, int port, CancellationToken token)
        {
            // The target is never logged: it names the destination service and is rendered
            // inside the authenticated bearer token.
            ProxyDiagnostics.Write($"HTTPS transport session opening; kind={transport}; gateway={ProxyDiagnostics.Endpoint(entry.Gateway.Host, entry.Gateway.Port)}; backend port={port}.");
            try
            {
                HttpDuplexStream stream = await HttpDuplexStream.ConnectAsync(entry.Http, entry.Gateway, transport, port, token).ConfigureAwait(false);
                ProxyDiagnostics.Write($"HTTPS {transport.ToUpperInvariant()} transport ready; gateway={ProxyDiagnostics.Endpoint(entry.Gateway.Host, entry.Gateway.Port)}; backend port={port}.");
                return stream;
            }
            catch (Exception ex)
            {
                ProxyDiagnostics.Write($"HTTPS transport session failed; kind={transport}; gateway={ProxyDiagnostics.Endpoint(entry.Gateway.Host, entry.Gateway.Port)}; backend port={port}; error type={ex.GetType().Name}; {ProxyDiagnostics.Error(ex)}.");
                throw;
            }
        }
    }
    /// <summary>
    /// Per-gateway client and cached probe result. The client has no timeout of its own because
    /// every deadline comes from cancellation tokens.
    /// </summary>
    internal sealed class Entry : IDisposable
    {
        internal Uri Gateway { get; }
        internal HttpClient Http { get; }
        readonly SemaphoreSlim probe = new(1, 1);
        readonly object state = new();
        HttpTransportCapabilities? capabilities;
        DateTimeOffset expires;
        internal Entry(Uri gateway, ProxyOptions? proxy, string? source, Func<Socket, string, int, CancellationToken, Task>? nativeConnect, IPAddress? localAddress) { Gateway = gateway; Http = new HttpClient(OutboundProxy.CreateHttpHandler(proxy, source, true, nativeConnect, localAddress)) { Timeout = Timeout.InfiniteTimeSpan }; }
        /// <summary>
        /// The semaphore makes concurrent callers wait for one network probe, after which they read
        /// its cached result. Results are cached, including a null result, until they expire: 5
        /// minutes when the gateway answered and 30 seconds when it did not.
        /// </summary>
        internal async Task<HttpTransportCapabilities?> ProbeAsync(CancellationToken token)
        {
            await probe.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // state is locked separately from the semaphore because MarkUnavailable writes the
                // cache without holding the probe semaphore.
                lock (state) if (DateTimeOffset.UtcNow < expires) return capabilities;
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(ProbeTimeout);
                HttpTransportCapabilities? result;
                try { result = await HttpDuplexStream.ProbeAsync(Http, Gateway, deadline.Token).ConfigureAwait(false); }
                // A slow cold probe is an availability result, but a caller cancellation must
                // remain cancellation instead of masquerading as an unavailable transport.
                catch (Exception) when (!token.IsCancellationRequested) { result = null; }
                // If the caller cancelled just as the probe finished, the result is thrown away,
                // so caller cancellation is never cached as unavailability.
                token.ThrowIfCancellationRequested();
                lock (state) { capabilities = result; expires = DateTimeOffset.UtcNow + (result == null ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(5)); }
                ProxyDiagnostics.Write(result == null ? "HTTPS transport capabilities unavailable at " + ProxyDiagnostics.Endpoint(Gateway.Host, Gateway.Port) + "." : $"HTTPS transport v{result.Version} available; TCP={result.Tcp}; UDP={result.Udp}; gateway={ProxyDiagnostics.Endpoint(Gateway.Host, Gateway.Port)}.");
                return result;
            }
            finally { probe.Release(); }
        }
        /// <summary>
        /// Puts the gateway in the same 30-second negative window as a failed probe, so ProbeAsync
        /// returns null during it without a network call.
        /// </summary>
        internal void MarkUnavailable()
        {
            lock (state) { capabilities = null; expires = DateTimeOffset.UtcNow.AddSeconds(30); }
        }
        public void Dispose() => Http.Dispose();
    }
    /// <summary>
    /// The order of the returned list is the order in which gateways are tried. With a URL override
    /// or no hint, it holds the options gateway, plus the default fallback only when there is no
    /// hint. With a hint, it holds the hint URL and then its fallback URLs, each used as a template
    /// for this host, with invalid URLs and duplicates silently dropped.
    /// </summary>
    static IReadOnlyList<Uri> GatewaysFor(string host, HttpTransportEndpoint? hint)
    {
        List<Uri> result = new();
        if (options.HasUrlOverride || hint == null)
        {
            Uri? pinned = options.GatewayFor(host);
            if (pinned != null) result.Add(pinned);
            if (hint == null)
            {
                Uri? fallback = options.DefaultFallbackFor(host);
                if (fallback != null && !result.Contains(fallback)) result.Add(fallback);
            }
            return result;
        }
        Add(hint.Url);
        if (hint.FallbackUrls != null) foreach (string url in hint.FallbackUrls) Add(url);
        return result;
        void Add(string? url) { if (string.IsNullOrWhiteSpace(url)) return; try { Uri? candidate = options.GatewayForEndpointUrl(url, host); if (candidate != null && !result.Contains(candidate)) result.Add(candidate); } catch (ArgumentException) { } }
    }
    /// <summary>
    /// Returns false only for an invalid endpoint. A later registration for the same host replaces
    /// the earlier one, and true is returned even if none of the hosts was acceptable.
    /// </summary>
    internal static bool Register(HttpTransportEndpoint? endpoint, params string?[] hosts)
    {
        if (!ValidEndpoint(endpoint)) return false;
        lock (gate) foreach (string? value in hosts)
        {
            if (!string.IsNullOrWhiteSpace(value) && Uri.CheckHostName(Normalize(value)) != UriHostNameType.Unknown)
                metadata[Normalize(value)] = endpoint!;
        }
        return true;
    }
    internal static HttpTransportMode ModeFor(string host, string? gatewayHost = null, HttpTransportEndpoint? endpoint = null)
    {
        // A non-Auto configured mode always wins over any hint; in Auto mode the hint's own mode
        // decides.
        if (options.Mode != HttpTransportMode.Auto) return options.Mode;
        lock (gate)
        {
            HttpTransportEndpoint? hint = EndpointFor(host, gatewayHost, endpoint);
            return hint != null ? HttpTransportOptions.ParseMode(hint.Mode) : HttpTransportMode.Auto;
        }
    }
    static bool ValidEndpoint(HttpTransportEndpoint? endpoint)
    {
        // Requires version 1, an absolute URL that builds into a gateway under the current options
        // with a sample hostname, and a mode that ParseMode accepts, so later ParseMode calls on a
        // hint do not throw.
        if (endpoint is not { Version: 1 } || string.IsNullOrWhiteSpace(endpoint.Url) || !Uri.TryCreate(endpoint.Url, UriKind.Absolute, out _)) return false;
        try { options.GatewayForEndpointUrl(endpoint.Url, "sctr1.localtonet.com"); HttpTransportOptions.ParseMode(endpoint.Mode); return true; }
        catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// A valid explicit endpoint takes priority over registered metadata; an invalid one falls
    /// through to the metadata lookup.
    /// </summary>
    static HttpTransportEndpoint? EndpointFor(string host, string? gatewayHost, HttpTransportEndpoint? endpoint) => ValidEndpoint(endpoint) ? endpoint : MetadataFor(gatewayHost ?? host);
    static string Normalize(string host) => host.Trim('[', ']', '.');
    static HttpTransportEndpoint? MetadataFor(string host) => metadata.GetValueOrDefault(Normalize(host));
    /// <summary>
    /// Raw never prefers HTTPS. Https mode, or an HTTP or HTTPS proxy, always does. Otherwise HTTPS
    /// is preferred only while an unexpired mark exists for this host and proxy, or for this proxy
    /// and source route.
    /// </summary>
    internal static bool PreferHttps(string host, ProxyOptions? proxy, string? gatewayHost = null, HttpTransportEndpoint? endpoint = null)
    {
        HttpTransportMode mode = ModeFor(host, gatewayHost, endpoint);
        if (mode == HttpTransportMode.Raw) return false;
        if (mode == HttpTransportMode.Https || proxy?.Scheme is "http" or "https") return true;
        lock (gate) return (httpsPreferred.TryGetValue((host, proxy), out DateTimeOffset minimum) && minimum > DateTimeOffset.UtcNow)
            || (routePreferred.TryGetValue((proxy, OutboundProxy.Configuration.SourceFor(host, "tcp")), out minimum) && minimum > DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Tags the socket as gateway traffic and marks its whole proxy and source route as preferring
    /// HTTPS for two minutes, so other hosts on that route also reach GetAsync.
    /// </summary>
    internal static void MarkHttpSocket(Socket socket, string host)
    {
        httpSockets.GetValue(socket, static _ => new object());
        lock (gate) routePreferred[(OutboundProxy.Select(host, "tcp"), OutboundProxy.Configuration.SourceFor(host, "tcp"))] = DateTimeOffset.UtcNow.AddMinutes(2);
    }
    internal static bool IsHttpSocket(Socket? socket) => socket != null && httpSockets.TryGetValue(socket, out _);
    /// <summary>
    /// Acts only in Auto mode and only for sockets that did not already use the gateway. The
    /// two-minute mark makes PreferHttps true for this host and proxy, so the next GetAsync returns
    /// a route even without a proxy.
    /// </summary>
    internal static void MarkReadinessFailure(string host, Socket? socket, string? gatewayHost = null, HttpTransportEndpoint? endpoint = null)
    {
        if (ModeFor(host, gatewayHost, endpoint) != HttpTransportMode.Auto || IsHttpSocket(socket)) return;
        ProxyOptions? proxy = OutboundProxy.Select(host, "tcp");
        lock (gate) httpsPreferred[(host, proxy)] = DateTimeOffset.UtcNow.AddMinutes(2);
        ProxyDiagnostics.Write("Native server protocol did not become ready; the next attempt will try the HTTPS gateway through the same route.");
    }
}
