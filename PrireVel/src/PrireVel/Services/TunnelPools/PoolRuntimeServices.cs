/*
 * Runs pool tunnel backends on the client side and keeps their shared network and display state.
 * RuntimeBackendSession checks each control command against its session and the backend's epoch.
 * It keeps one entry per backend id under a semaphore and, for a start command, creates the
 * adapter and link client and registers a row in PoolBackendDisplay's static, lock-guarded table.
 * PoolNetworkScope puts a tunnel's network settings in an AsyncLocal so socket creation can pick a
 * bind address and destinations can be checked against the access list. PoolProxyEgress wraps an
 * egress so that, inside a Flow, UDP datagrams reuse one session per destination and replies are
 * pumped back to the client.
 */
using Localtonet.ProtocolV3;
using Localtonet.TunnelPools;
using Localtonet.TunnelPools.Transport;
using PrireVel.Helpers;
using PrireVel.Interfaces;
using PrireVel.Models;
using PrireVel.StaticContent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PrireVel.Services.TunnelPools;

/// <summary>
/// Static table of display rows for running pool backends, all guarded by Gate. Register adds a
/// row, Registration.Dispose removes it, and Snapshot copies the rows out.
/// </summary>
public static class PoolBackendDisplay
{
    /// <summary>
    /// Holds the fixed row built at registration plus a mutable status string. Status updates that
    /// arrive after Dispose are ignored because the id is no longer in Entries.
    /// </summary>
    internal sealed class Registration : IDisposable
    {
        private readonly ClientRelayPort source;
        private string state;

        public Registration(ClientRelayPort display)
        {
            Id = Guid.NewGuid();
            state = "Connecting";
            source = display;
        }

        internal Guid Id { get; }

        internal void Update(string value)
        {
            lock (Gate)
            {
                if (Entries.ContainsKey(Id))
                {
                    state = value;
                }
            }
        }

        /// <summary>
        /// Builds a new row with the current status, so callers never hold the shared source
        /// object. Snapshot calls it under Gate, so the status is read consistently with the
        /// registry.
        /// </summary>
        internal ClientRelayPort Copy() => new()
        {
            UserDomainGuidId = source.UserDomainGuidId,
            UserRelayId = source.UserRelayId,
            ProtocolType = source.ProtocolType,
            Https = source.Https,
            Http = source.Http,
            ServerDomain = source.ServerDomain,
            ServerIp = source.ServerIp,
            ServerListenerPort = source.ServerListenerPort,
            LocalIp = source.LocalIp,
            Port = source.Port,
            StartedTime = source.StartedTime,
            TunnelStatus = state,
            IsPoolBackend = true,
        };

        public void Dispose()
        {
            lock (Gate)
            {
                Entries.Remove(Id);
            }
        }
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, Registration> Entries = new();

    public static IReadOnlyList<ClientRelayPort> Snapshot()
    {
        lock (Gate)
        {
            // Copies all rows inside the lock; the result is an empty list when nothing is
            // registered.
            return [.. Entries.Values.Select(static x => x.Copy())];
        }
    }

    /// <summary>
    /// The host prefers ServerDomain and falls back to ServerIp. HTTP-like types return the Https
    /// URL, else Http, else the bare host. A null or unknown ProtocolType hits the default arm, so
    /// host "h" with listener port 7000 gives "h:7000".
    /// </summary>
    public static string Endpoint(ClientRelayPort target)
    {
        var host = string.IsNullOrWhiteSpace(target.ServerDomain) ? target.ServerIp : target.ServerDomain;
        return target.ProtocolType?.ToLowerInvariant() switch
        {
            "http" or "clientrelay_http" or "fileserver" or "mcpgateway" =>
                string.IsNullOrWhiteSpace(target.Https) ? string.IsNullOrWhiteSpace(target.Http) ? host ?? "" : target.Http : target.Https,
            "tls" or "clientrelay_tls" => $"tls://{host}:443",
            "proxyvlessreality" or "proxyvlessws"
                or "clientrelay_proxyvlessreality" or "clientrelay_proxyvlessws" => $"{host}:443",
            _ => $"{host}:{target.ServerListenerPort}"
        };
    }

    internal static Registration Register(StartPoolBackend start)
    {
        // The server-side fields come from the JSON in Configuration; a null result throws, and a
        // JsonException propagates to the caller.
        var target = JsonSerializer.Deserialize<ClientRelayPort>(start.Configuration, PoolRuntimeProtocol.Json)
            ?? throw new InvalidDataException("Missing tunnel display configuration.");
        // The tunnel id is taken from the command identity rather than the JSON, and a missing
        // local host or port becomes "" or 0.
        var display = new ClientRelayPort
        {
            UserDomainGuidId = start.Identity.TunnelId,
            UserRelayId = target.UserRelayId,
            ProtocolType = target.ProtocolType,
            Https = target.Https,
            Http = target.Http,
            ServerDomain = target.ServerDomain,
            ServerIp = target.ServerIp,
            ServerListenerPort = target.ServerListenerPort,
            LocalIp = start.Backend.LocalHost ?? "",
            Port = start.Backend.LocalPort ?? 0,
            StartedTime = DateTime.Now,
            IsPoolBackend = true
        };
        var registration = new Registration(display);
        // The key is a fresh Guid, so Add cannot collide with an existing row.
        lock (Gate)
        {
            Entries.Add(registration.Id, registration);
        }
        return registration;
    }
}

/// <summary>
/// Makes one tunnel's network settings ambient for an async flow through an AsyncLocal. Code that
/// runs later in that flow reads Current to bind sockets and to check destinations.
/// </summary>
internal sealed class PoolNetworkScope : IDisposable
{
    private static readonly AsyncLocal<PoolNetworkScope> current = new();
    private readonly ClientRelayPort config;
    private Guid id;
    /// <summary>
    /// nextRefresh is an Environment.TickCount64 deadline. refreshing is a 0/1 flag so that only
    /// one caller refreshes the device route at a time.
    /// </summary>
    private long nextRefresh;
    private int refreshing;

    public PoolNetworkScope(Guid id, ClientRelayPort config)
    {
        this.id = id;
        this.config = config;
    }

    internal static PoolNetworkScope Current => current.Value;
    /// <summary>
    /// True only when a scope is active and it has at least one access rule.
    /// </summary>
    internal static bool HasAccessRules => Current?.config.PoolAccessControlAddresses?.Length > 0;

    /// <summary>
    /// Returns a restorer that puts back the previous scope, so nested Enter calls unwind correctly
    /// when disposed in reverse order.
    /// </summary>
    internal IDisposable Enter()
    {
        var previous = current.Value;
        current.Value = this;
        return new Restore(previous);
    }

    internal Socket CreateSocket(SocketType type, ProtocolType protocol, AddressFamily? family)
    {
        var binding = ResolveBinding();
        // Family order: the bind address's family first, then IPv4 when JustConnectWithIpv4 is
        // set, then the caller's family. With none of these, the two-argument Socket constructor
        // is used.
        var selectedFamily = binding?.AddressFamily ?? (config.JustConnectWithIpv4 ? AddressFamily.InterNetwork : family);
        var socket = selectedFamily.HasValue ? new Socket(selectedFamily.Value, type, protocol) : new Socket(type, protocol);
        try
        {
            if (binding is not null)
            {
                socket.Bind(binding);
            }
            if (type == SocketType.Stream)
            {
                // Stream sockets get Nagle's algorithm turned off so small tunnel writes are sent
                // at once.
                socket.NoDelay = true;
            }
            return socket;
        }
        catch
        {
            // Disposing here stops a failed Bind from leaking the socket handle; the original
            // exception is rethrown.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Picks the local bind endpoint in three ways: the device route, then the --net/--ip
    /// arguments, then the global local address.
    /// </summary>
    private IPEndPoint ResolveBinding()
    {
        if (config.Device is not null)
        {
            // Refreshes the device route at most once per 5000 ms. A caller that loses the
            // CompareExchange skips the refresh and uses the route already stored. If Get throws,
            // the deadline is not moved, so the next call retries, and the flag is still cleared
            // in finally.
            if (Environment.TickCount64 >= Interlocked.Read(ref nextRefresh)
                && Interlocked.CompareExchange(ref refreshing, 1, 0) == 0)
            {
                try
                {
                    DeviceInternetConnection.Get(id, config.Device);
                    Interlocked.Exchange(ref nextRefresh, Environment.TickCount64 + 5000);
                }
                finally
                {
                    Volatile.Write(ref refreshing, 0);
                }
            }
            // The route is read from the shared per-tunnel map. A missing entry or null endpoint
            // makes socket creation fail with IOException.
            if (!StaticValues.tunnelsNetwork.TryGetValue(id, out var route) || route.Item2 is null)
            {
                throw new IOException("The selected device network is unavailable.");
            }
            return route.Item2;
        }
        var arguments = ArgParser.Parse(config.Arguments ?? "");
        // Both --net and --ip are needed. The address must be assigned to the named interface,
        // which must be Up. Port 0 lets the OS choose an ephemeral port.
        if (arguments.TryGetValue("--net", out var network) && arguments.TryGetValue("--ip", out var value))
        {
            if (!IPAddress.TryParse(value, out var address))
            {
                throw new IOException("The configured network address is invalid.");
            }
            var selected = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x =>
                x.Name == network && x.OperationalStatus == OperationalStatus.Up);
            if (selected is null || !selected.GetIPProperties().UnicastAddresses.Any(x => x.Address.Equals(address)))
            {
                throw new IOException("The configured network interface is unavailable.");
            }
            return new IPEndPoint(address, 0);
        }
        return StaticValues.globalLocalIp;
    }

    /// <summary>
    /// Rules are combined as "any rule matches". When PoolAllowAccessControl is true the list
    /// allows only matches; when false it blocks matches. An empty list allows everything.
    /// </summary>
    internal async Task<bool> AllowsAsync(string destination)
    {
        var rules = config.PoolAccessControlAddresses ?? [];
        if (rules.Length == 0)
        {
            return true;
        }
        // Removes a trailing dot so a fully qualified "api.corp.lan." compares equal to
        // "api.corp.lan".
        var address = destination.TrimEnd('.');
        IPAddress[]? resolved = null;
        var matched = false;
        foreach (var rule in rules)
        {
            // A bare address is that one host, not the classful network IPNetwork2 would guess.
            var text = IPAddress.TryParse(rule.Trim(), out var host) ? $"{host}/{(host.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)}" : rule;
            if (IPNetwork2.TryParse(text, out var network))
            {
                // The destination is resolved only once, and only when the first CIDR rule is
                // reached, so pure domain lists never hit DNS. A DNS failure propagates as an
                // exception.
                resolved ??= IPAddress.TryParse(address, out var parsed)
                    ? [parsed] : await Dns.GetHostAddressesAsync(address).ConfigureAwait(false);
                if (resolved.Any(network.Contains)) { matched = true; break; }
                continue;
            }
            // "*.corp.lan" and "corp.lan" behave the same: each matches "corp.lan" and
            // "api.corp.lan" (through the ".corp.lan" suffix), but not "badcorp.lan".
            var domain = rule.Trim().TrimEnd('.');
            if (domain.StartsWith("*.", StringComparison.Ordinal)) domain = domain[2..];
            if (address.Equals(domain, StringComparison.OrdinalIgnoreCase)
                || address.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
            {
                matched = true;
                break;
            }
        }
        return config.PoolAllowAccessControl ? matched : !matched;
    }

    /// <summary>
    /// Removes this tunnel's route from the shared map; it does not reset the ambient scope, which
    /// the restorer from Enter does.
    /// </summary>
    public void Dispose() => StaticValues.tunnelsNetwork.TryRemove(id, out _);

    private sealed class Restore(PoolNetworkScope? previous) : IDisposable
    {
        public void Dispose() => current.Value = previous;
    }
}

/// <summary>
/// Decorator over another egress. TCP connects and explicit UDP opens pass straight through, while
/// SendUdpAsync goes through the active Flow if one exists.
/// </summary>
internal sealed class PoolProxyEgress(IProxyEgress inner) : IProxyEgress, IDisposable
{
    private readonly IProxyEgress egress = inner;
    private readonly AsyncLocal<Flow> current = new();

    /// <summary>
    /// The new flow remembers the previous one, and its DisposeAsync puts that one back, so every
    /// flow must be disposed.
    /// </summary>
    internal Flow BeginFlow(CancellationToken ct)
    {
        var value = new Flow(this, current.Value, ct);
        current.Value = value;
        return value;
    }

    public Task<Stream> ConnectAsync(string host, int port, CancellationToken ct) => inner.ConnectAsync(host, port, ct);
    public Task<IProxyUdpSession> OpenUdpAsync(string host, int port, CancellationToken ct) => inner.OpenUdpAsync(host, port, ct);

    public Task SendUdpAsync(string host, int port, ReadOnlyMemory<byte> payload, IPEndPoint client,
        Func<ProxyDatagram, IPEndPoint, CancellationToken, ValueTask> reply, CancellationToken ct)
        => current.Value is { } flow ? flow.SendAsync(host, port, payload, client, reply, ct)
        : egress.SendUdpAsync(host, port, payload, client, reply, ct);

    public void Dispose() => (inner as IDisposable)?.Dispose();

    /// <summary>
    /// UDP session table for one flow, keyed "host:port". Every session's lifetime is linked to the
    /// flow's token and cancelled when the flow is disposed.
    /// </summary>
    internal sealed class Flow(PoolProxyEgress owner, Flow? previous, CancellationToken ct) : IAsyncDisposable
    {
        private readonly CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);

        internal async Task SendAsync(string host, int port, ReadOnlyMemory<byte> payload, IPEndPoint client,
            Func<ProxyDatagram, IPEndPoint, CancellationToken, ValueTask> reply, CancellationToken ct)
        {
            // The first datagram to a destination opens the session and starts its receive loop.
            // The client endpoint and reply callback captured on that first send are used for all
            // later replies.
            var key = host + ":" + port;
            if (!sessions.TryGetValue(key, out var session))
            {
                // Once 128 destinations are open, datagrams to a new destination are dropped
                // without error.
                if (sessions.Count >= 128)
                {
                    return;
                }
                session = new Session(await owner.egress.OpenUdpAsync(host, port, lifetime.Token).ConfigureAwait(false), client, reply, lifetime.Token);
                sessions.Add(key, session);
            }
            await session.Udp.SendAsync(payload, ct).ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            // Restores the outer flow, then cancels so the receive loops stop. Each session is
            // disposed and its loop awaited, and failures are swallowed so one bad session cannot
            // stop the rest of the cleanup.
            owner.current.Value = previous;
            lifetime.Cancel();
            foreach (var session in sessions.Values)
            {
                try { await session.Udp.DisposeAsync().ConfigureAwait(false); } catch { }
                try { await session.Receive.ConfigureAwait(false); } catch { }
            }
            sessions.Clear();
            lifetime.Dispose();
        }
    }

    private sealed class Session(IProxyUdpSession udp, IPEndPoint client,
        Func<ProxyDatagram, IPEndPoint, CancellationToken, ValueTask> reply, CancellationToken ct)
    {
        internal readonly IProxyUdpSession Udp = udp;
        /// <summary>
        /// The receive loop starts as soon as the session is constructed.
        /// </summary>
        internal readonly Task Receive = ReceiveLoopAsync(udp, client, reply, ct);

        /// <summary>
        /// Forwards each received datagram to the reply callback with the original client endpoint.
        /// Any exception, including cancellation, ends the loop quietly, so Receive always
        /// completes without faulting.
        /// </summary>
        private static async Task ReceiveLoopAsync(IProxyUdpSession udp, IPEndPoint client,
            Func<ProxyDatagram, IPEndPoint, CancellationToken, ValueTask> reply, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await reply(await udp.ReceiveAsync(ct).ConfigureAwait(false), client, ct).ConfigureAwait(false);
                }
            }
            catch { }
        }
    }
}

/// <summary>
/// Owns only live runtime objects; every command must match the active control session and requested epoch.
/// </summary>
internal sealed class RuntimeBackendSession(Guid sessionId, CancellationToken lifetime) : IAsyncDisposable
{
    /// <summary>
    /// Serializes backend commands and disposal so the entry table is changed by one caller at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<Guid, Entry> entries = new();
    private bool disposed;
    /// <summary>
    /// One adaptive transport client is shared by every link in this session and is disposed only
    /// after all entries.
    /// </summary>
    private readonly AdaptiveTransportClient adaptive = new();

    internal async Task<TunnelBackendStatus> ExecuteAsync(string process, byte[] body)
    {
        // A command body must be between 1 and 262144 bytes.
        if (body == null || body.Length > 262144 || body.Length == 0)
        {
            throw Invalid("Invalid pool command size.");
        }
        // Ingress commands skip the gate and the entry table; they only have to carry this session
        // id and a route whose tunnel id matches the identity.
        if (process == "SetPoolIngressV1")
        {
            SetPoolIngress? command;
            try
            {
                command = JsonSerializer.Deserialize<SetPoolIngress>(body, PoolRuntimeProtocol.Json);
            }
            catch (JsonException)
            {
                throw Invalid("Invalid ingress command.");
            }
            if (command?.Identity is null || command.Route?.Definition is null)
                throw Invalid("Invalid ingress command.");
            if (command.Identity.SessionId != sessionId || command.Identity.TunnelId != command.Route.Definition.TunnelId)
            {
                throw Invalid("Ingress control session mismatch.");
            }
            await PoolAgentIngress.ApplyAsync(command.Route, lifetime).ConfigureAwait(false);
            return Status(command.Identity, "ingress-connecting");
        }

        // Only StartTunnelBackendV1 carries a start payload. Any other process name is read as an
        // identity-only command, which ends by replacing the entry with an empty one and reporting
        // "stopped".
        StartPoolBackend? start = null;
        TunnelBackendIdentity id;
        try
        {
            if (process == "StartTunnelBackendV1")
            {
                start = JsonSerializer.Deserialize<StartPoolBackend>(body, PoolRuntimeProtocol.Json)
                    ?? throw Invalid("Missing backend.");
                id = start.Identity;
            }
            else
            {
                id = (JsonSerializer.Deserialize<TunnelBackendCommand>(body, PoolRuntimeProtocol.Json)
                    ?? throw Invalid("Missing backend identity.")).Identity;
            }
        }
        catch (JsonException)
        {
            throw Invalid("Invalid pool command JSON.");
        }
        if (id?.SessionId != sessionId || id.TunnelId == Guid.Empty || id.BackendId == Guid.Empty ||
            id.Generation == Guid.Empty || id.Epoch < 1 || id.PoolVersion < 1)
        {
            throw Invalid("Invalid or expired backend session.");
        }
        // Waiting honours the session lifetime, so a cancelled session raises
        // OperationCanceledException instead of queuing.
        await gate.WaitAsync(lifetime).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Example with a stored backend at epoch 3, version 5: epoch 2 or version 4 is
            // reported "stale". A start at epoch 3 with the same generation and target only
            // updates the identity. Epoch 4 needs a new generation and replaces the entry.
            var hadPrevious = entries.TryGetValue(id.BackendId, out var previous);
            if (hadPrevious)
            {
                if (id.TunnelId != previous!.Identity.TunnelId) throw Invalid("Backend tunnel identity cannot change.");
                if (id.Epoch < previous.Identity.Epoch || id.PoolVersion < previous.Identity.PoolVersion)
                {
                    return Status(id, "stale");
                }
                // Reads as (epochs equal) != (generations equal). It throws when the epoch is the
                // same but the generation changed, or when the epoch changed but the generation
                // stayed the same.
                if (id.Epoch == previous.Identity.Epoch != (id.Generation == previous.Identity.Generation))
                {
                    throw Invalid("A new backend epoch requires a new generation.");
                }
                if (id.Epoch == previous.Identity.Epoch && start != null)
                {
                    // If the earlier start in this epoch failed, the adapter is null and a repeat
                    // start reports "stopped" instead of retrying; a retry needs a new epoch.
                    if (previous.Adapter == null) return Status(id, "stopped");
                    if (previous.Fingerprint != Fingerprint(start))
                        throw Invalid("An existing generation cannot change its target.");
                    previous.Identity = id;
                    return Status(id, "connecting");
                }
            }
            else if (entries.Count >= 256)
            {
                throw Invalid("Backend capacity reached for this session.");
            }
            // The new entry is stored before the old one is disposed, so the stored identity moves
            // forward even if teardown throws.
            var replacement = new Entry(id);
            entries[id.BackendId] = replacement;
            if (previous != null) await previous.DisposeAsync().ConfigureAwait(false);

            if (start is null)
            {
                return Status(id, "stopped");
            }
            // The transport grant must name this backend, generation and epoch, and it must carry
            // a non-empty deployment id.
            if (start.Backend.BackendId != id.BackendId || start.Connect.BackendId != id.BackendId ||
                start.Connect.Generation != id.Generation || start.Connect.Epoch != id.Epoch ||
                start.Connect.DeploymentId == Guid.Empty ||
                !PoolSecrets.Equal(start.Connect.Secret, start.Connect.Secret))
                throw Invalid("Backend transport grant does not match the command.");
            // The display row is registered before the adapter, so a failed start is still listed
            // as "Failed to start" until the entry is disposed.
            replacement.Display = PoolBackendDisplay.Register(start);
            try
            {
                replacement.Adapter = await PoolBackendAdapter.CreateAsync(start, lifetime).ConfigureAwait(false);
                replacement.Fingerprint = Fingerprint(start);
                // The link drives the adapter through its callbacks and reports status changes
                // back to the display row.
                replacement.Link = new BackendLinkClient(start, replacement.Adapter.HandleAsync,
                    replacement.Adapter.ReadyAsync, lifetime, replacement.Adapter.ConnectRelayAsync,
                    replacement.Adapter.HttpPort, adaptive, replacement.Adapter.TransportNetworkPolicy,
                    replacement.Display.Update);
            }
            catch
            {
                // On failure the adapter is disposed and set to null but the entry stays, so
                // same-epoch repeats return "stopped".
                if (replacement.Adapter != null) await replacement.Adapter.DisposeAsync().ConfigureAwait(false);
                replacement.Adapter = null;
                replacement.Display.Update("Failed to start");
                throw;
            }
            return Status(id, "connecting");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Serializes the target-relevant parts of a start so a repeated start in the same generation
    /// can be compared with the first one by string equality.
    /// </summary>
    private static string Fingerprint(StartPoolBackend start)
    {
        var data = new
        {
            start.Connect,
            start.RelayHost,
            start.RelayPort,
            start.CertificateSha256,
            start.ProtocolType,
            start.Backend.UserTokenId,
            start.Backend.TargetKind,
            start.Backend.LocalHost,
            start.Backend.LocalPort,
            start.Configuration,
            start.ManagedServiceSettingsJson,
        };
        return JsonSerializer.Serialize(data, PoolRuntimeProtocol.Json);
    }

    /// <summary>
    /// DataPlaneReady is always false in these replies.
    /// </summary>
    private static TunnelBackendStatus Status(TunnelBackendIdentity id, string state) => new()
    {
        Identity = id,
        State = state,
        DataPlaneReady = false,
        ObservedUtc = DateTime.UtcNow
    };
    private static TunnelBackendException Invalid(string message) =>
        new("pool-invalid-command", message);

    /// <summary>
    /// Can be called more than once. It waits on the gate without cancellation, so a running
    /// command finishes first. Entries are disposed concurrently, then the shared transport; any
    /// command after this throws ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed) return;
            disposed = true;
            await Task.WhenAll(entries.Values.Select(static async x => await x.DisposeAsync().ConfigureAwait(false))).ConfigureAwait(false);
            entries.Clear();
            await adaptive.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private sealed class Entry(TunnelBackendIdentity identity) : IAsyncDisposable
    {
        /// <summary>
        /// Removes the display row first, then the link, then the adapter that the link calls into.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Display?.Dispose();
            if (Link is not null) await Link.DisposeAsync().ConfigureAwait(false);
            if (Adapter is not null) await Adapter.DisposeAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Mutable because a repeated start in the same generation replaces the identity in place.
        /// </summary>
        public TunnelBackendIdentity Identity = identity;
        public string? Fingerprint;
        public PoolBackendAdapter? Adapter;
        public BackendLinkClient? Link;
        public PoolBackendDisplay.Registration? Display;
    }
}
