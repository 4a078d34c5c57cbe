/*
 * Keeps, per control session, a table of backend entries keyed by BackendId. Each entry holds the
 * server-issued identity and either a prepare request or a null stopped marker. Negotiate sets the
 * capabilities once; ExecuteAsync then routes pool runtime commands to RuntimeBackendSession and
 * parses prepare, stop and probe commands from JSON. IsStale orders competing identities, so older
 * ones are answered stale and newer ones replace and stop the old entry. Table changes happen
 * under _sync, while entry stops and network probes run outside it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Localtonet.ProtocolV3;

namespace PrireVel.Services.TunnelPools;

    /// <summary>
    /// Prepares backend connections through an already authenticated control session.
    /// Backend identity and generation are issued by the server, never by the agent.
    /// </summary>
internal sealed class TunnelBackendSession : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Stopped markers count too, since Stop stores an entry even for an unknown backend.
    /// </summary>
    private const int MaxBackends = 256;
    private readonly CancellationTokenSource _lifetime; private readonly CancellationToken _token;
    private readonly object _sync = new();
    private readonly Dictionary<Guid, Entry> _entries = [];
    /// <summary>
    /// At most 8 probes run at once per session, and a ninth is refused immediately rather than
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _probeSlots = new(8, 8);
    private bool _negotiated, _enabled, _disposed;
    private readonly RuntimeBackendSession _runtime;

    /// <summary>
    /// Fresh per instance. ValidateIdentity rejects any identity carrying another SessionId, so
    /// identities cannot cross sessions.
    /// </summary>
    internal Guid SessionId { get; } = Guid.NewGuid();
    internal bool RuntimeEnabled { get; private set; }
    internal int[] RuntimeProtocols => PoolBackendAdapter.SupportedProtocols;

    internal TunnelBackendSession(CancellationToken sessionToken)
    {
        // Linked, so cancelling the control session cancels every probe, while Dispose can cancel
        // this session without touching the caller's token.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        _token = _lifetime.Token;
        _runtime = new RuntimeBackendSession(SessionId, _token);
    }

    /// <summary>
    /// Later calls return the first outcome whatever they pass, and a null list enables neither
    /// feature.
    /// </summary>
    internal bool Negotiate(string[]? serverCapabilities)
    {
        lock (_sync)
        {
            EnsureAlive();
            if (_negotiated) return _enabled;
            _negotiated = true;
            _enabled = serverCapabilities?.Contains("tunnel-backend-prepare-v1",
                StringComparer.Ordinal) == true;
            RuntimeEnabled = serverCapabilities?.Contains("tunnel-pool-data-v1", StringComparer.Ordinal) == true; return _enabled;
        }
    }

    internal async Task<TunnelBackendStatus> ExecuteAsync(string process, byte[] body)
    {
        // Pool runtime commands skip the size limit and the prepare capability, needing only the
        // pool data capability.
        if (Localtonet.TunnelPools.Transport.PoolRuntimeProtocol.IsAgentCommand(process))
        {
            EnsureAlive();
            if (!RuntimeEnabled) throw Invalid("The pool data capability was not negotiated.");
            return await _runtime.ExecuteAsync(process, body).ConfigureAwait(false);
        }
        lock (_sync)
        {
            EnsureAlive();
            if (!_enabled) throw new TunnelBackendException("backend-not-negotiated",
                "Backend preparation was not negotiated for this session.");
        }
        if (body is null || body.Length == 0 || body.Length > 16384)
            throw Invalid("Invalid backend command size.");
        if (process == "PrepareTunnelBackendV1")
        {
            var request = Read<PrepareTunnelBackend>(body);
            ValidateIdentity(request.ContractVersion, request.Identity); ValidateTarget(request);
            return Prepare(request);
        }
        var command = Read<TunnelBackendCommand>(body);
        ValidateIdentity(command.ContractVersion, command.Identity);
        // Stop and probe share one command shape, so an unknown name is rejected only after its
        // body parses and its identity validates.
        return process switch
        {
            "StopTunnelBackendV1" => Stop(command.Identity),
            "ProbeTunnelBackendV1" => await ProbeAsync(command.Identity).ConfigureAwait(false),
            _ => throw Invalid("Unknown backend command.")
        };
    }

    /// <summary>
    /// Against an existing entry, an older identity answers stale. A same-epoch repeat answers
    /// stopped for a marker, prepared for an equal request, and throws for a changed one. A newer
    /// epoch replaces the entry: epoch 2 at pool version 5 gives way to epoch 3 at pool version 5
    /// with a new generation.
    /// </summary>
    private TunnelBackendStatus Prepare(PrepareTunnelBackend request)
    {
        Entry? replaced = null;
        lock (_sync)
        {
            EnsureAlive();
            if (_entries.TryGetValue(request.Identity.BackendId, out replaced))
            {
                if (IsStale(request.Identity, replaced.Identity)) return Status(request.Identity, "stale");
                if (request.Identity.Epoch == replaced.Identity.Epoch)
                {
                    if (replaced.Request is null) return Status(request.Identity, "stopped");
                    if (request != replaced.Request)
                        throw Invalid("A backend generation cannot change its target or configuration.");
                    return Status(request.Identity, "prepared");
                }
            }
            EnsureCapacity(request.Identity.BackendId);
            _entries[request.Identity.BackendId] = new Entry(request.Identity, request);
        }
        // replaced still holds the displaced entry, so its stop token is cancelled here, outside
        // the lock, ending any probe on it.
        replaced?.Stop();
        return Status(request.Identity, "prepared");
    }

    /// <summary>
    /// A stop always leaves a marker, so a later prepare of the same epoch answers stopped and
    /// older epochs answer stale.
    /// </summary>
    private TunnelBackendStatus Stop(TunnelBackendIdentity identity)
    {
        Entry? replaced = null;
        lock (_sync)
        {
            EnsureAlive();
            if (_entries.TryGetValue(identity.BackendId, out replaced) && IsStale(identity, replaced.Identity))
                return Status(identity, "stale");
            EnsureCapacity(identity.BackendId);
            _entries[identity.BackendId] = new Entry(identity, null);
        }
        replaced?.Stop();
        return Status(identity, "stopped");
    }

    private async Task<TunnelBackendStatus> ProbeAsync(TunnelBackendIdentity identity)
    {
        Entry entry; CancellationTokenSource probe;
        lock (_sync)
        {
            EnsureAlive();
            // Only an exact identity match is probed; any other epoch, generation or version
            // answers stale.
            if (!_entries.TryGetValue(identity.BackendId, out entry!) || entry.Identity != identity)
                return Status(identity, "stale");
            if (entry.Request is null) return Status(identity, "stopped");
            if (entry.Request.Transport == TunnelBackendTransport.QuicUdp)
                return Status(identity, "prepared") with { ProbeError = "udp-application-probe-required" };
            var nowTicks = Environment.TickCount64;
            // Probes of one entry never overlap and start at least 5000 ms apart, measured from
            // the previous probe's start.
            if (entry.ProbeRunning || (entry.LastProbeTicks.HasValue &&
                nowTicks - entry.LastProbeTicks.Value < 5000))
                throw new TunnelBackendException("backend-probe-throttled",
                    "Wait before probing this backend again.");
            if (!_probeSlots.Wait(0)) throw new TunnelBackendException("backend-probe-busy",
                "The backend probe budget is in use.");
            entry.ProbeRunning = true;
            entry.LastProbeTicks = nowTicks;
            // The probe ends on session cancellation, when the entry is stopped or replaced, or
            // after 3 seconds.
            probe = CancellationTokenSource.CreateLinkedTokenSource(_token, entry.StopToken);
            probe.CancelAfter(TimeSpan.FromSeconds(3));
        }
        bool reachable = false;
        string? error = null;
        try
        {
            var request = entry.Request!;
            // An IP literal skips DNS. At most 8 addresses are tried, and the first accepted TCP
            // connection marks the target reachable without sending data.
            var addresses = IPAddress.TryParse(request.LocalHost, out var literal) ? [literal]
                : await Dns.GetHostAddressesAsync(request.LocalHost, probe.Token).ConfigureAwait(false);
            foreach (var address in addresses.Take(8))
            {
                probe.Token.ThrowIfCancellationRequested();
                using var client = new TcpClient(address.AddressFamily);
                try { await client.ConnectAsync(address, request.LocalPort, probe.Token).ConfigureAwait(false); reachable = true; break; }
                catch (SocketException) { }
            }
            if (!reachable) error = "local-tcp-unreachable";
        }
        catch (OperationCanceledException) when (!_token.IsCancellationRequested)
        {
            error = "local-probe-timeout-or-stopped";
        }
        catch (SocketException)
        {
            error = "local-dns-failed";
        }
        finally
        {
            // Runs on every path, so the slot and the running flag are freed even when
            // cancellation escapes.
            probe.Dispose();
            lock (_sync) entry.ProbeRunning = false;
            _probeSlots.Release();
        }
        lock (_sync)
        {
            EnsureAlive();
            // A stop of the same identity during the probe stores a new Entry object, so reference
            // comparison answers stale although the identity still matches.
            if (!_entries.TryGetValue(identity.BackendId, out var current) || !ReferenceEquals(current, entry))
                return Status(identity, "stale");
            return Status(identity, "prepared") with { LocalTcpReachable = reachable, ProbeError = error };
        }
    }

    /// <summary>
    /// The rules apply in order. A tunnel change throws, and a lower epoch or lower pool version is
    /// stale. A same epoch must match exactly or it throws, and a higher epoch needs a new
    /// generation. For example, current epoch 4 and pool version 10 against incoming epoch 5 and
    /// pool version 9 is stale.
    /// </summary>
    private static bool IsStale(TunnelBackendIdentity incoming, TunnelBackendIdentity current)
    {
        if (incoming.TunnelId != current.TunnelId)
            throw Invalid("A backend cannot move to another public tunnel.");
        if (incoming.Epoch < current.Epoch || incoming.PoolVersion < current.PoolVersion) return true;
        if (incoming.Epoch == current.Epoch && incoming != current)
            throw Invalid("Conflicting backend generation or revision.");
        if (incoming.Epoch > current.Epoch && incoming.Generation == current.Generation)
            throw Invalid("A new epoch requires a new generation.");
        return false;
    }

    private void ValidateIdentity(int version, TunnelBackendIdentity? identity)
    {
        if (version != 1 || identity is null ||
            identity.SessionId != SessionId || identity.TunnelId == Guid.Empty ||
            identity.BackendId == Guid.Empty || identity.Generation == Guid.Empty ||
            identity.Epoch <= 0 || identity.PoolVersion <= 0)
            throw Invalid("Invalid backend identity, version or control session.");
    }

    private static void ValidateTarget(PrepareTunnelBackend request)
    {
        // The host must be trimmed, at most 253 characters long and accepted by Uri.CheckHostName;
        // " localhost" fails the trim test.
        if (!Enum.IsDefined(request.Transport) || request.LocalPort is < 1 or > 65535 ||
            string.IsNullOrWhiteSpace(request.LocalHost) || request.LocalHost.Length > 253 ||
            request.LocalHost != request.LocalHost.Trim() ||
            Uri.CheckHostName(request.LocalHost) == UriHostNameType.Unknown)
            throw Invalid("A supported local transport, bare hostname/IP and valid port are required.");
        if (IPAddress.TryParse(request.LocalHost, out var literal) &&
            (Equals(literal, IPAddress.Any) || Equals(literal, IPAddress.IPv6Any)))
            throw Invalid("A wildcard bind address is not a local service target.");
    }

    private void EnsureCapacity(Guid backendId)
    {
        // Overwriting an existing BackendId works at capacity; only a new key past 256 fails.
        if (!_entries.ContainsKey(backendId) && _entries.Count >= MaxBackends)
            throw new TunnelBackendException("backend-capacity",
                "Backend preparation capacity reached for this session.");
    }
    private void EnsureAlive() { _token.ThrowIfCancellationRequested(); ObjectDisposedException.ThrowIf(_disposed, this); }
    private static T Read<T>(byte[] body)
    {
        // A JSON null literal reports an empty command. The exception from Invalid is not a
        // JsonException, so it passes the catch unchanged.
        try { return JsonSerializer.Deserialize<T>(body, V3Protocol.JsonOptions) ?? throw Invalid("Empty backend command."); }
        catch (JsonException) { throw Invalid("Invalid backend command JSON."); }
    }
    /// <summary>
    /// DataPlaneReady is always false; probe results are added with a with-expression.
    /// </summary>
    private static TunnelBackendStatus Status(TunnelBackendIdentity identity, string state) =>
        new()
        {
            Identity = identity,
            State = state,
            DataPlaneReady = false,
            ObservedUtc = DateTime.UtcNow
        };
    private static TunnelBackendException Invalid(string message) => new("backend-invalid-command", message);

    public void Dispose()
    {
        Entry[] entries;
        // The table is snapshotted and cleared under the lock and entries are stopped after it; a
        // second call returns at once.
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            entries = [.. _entries.Values];
            _entries.Clear();
        }
        _lifetime.Cancel();
        foreach (var entry in entries) entry.Stop();
        _lifetime.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // Dispose leaves the runtime session alone; it is disposed only here.
        Dispose();
        await _runtime.DisposeAsync().ConfigureAwait(false);
    }
    private sealed class Entry(TunnelBackendIdentity identity, PrepareTunnelBackend? request)
    {
        private readonly CancellationTokenSource _stop = new();
        internal TunnelBackendIdentity Identity { get; } = identity;
        internal PrepareTunnelBackend? Request { get; } = request;
        internal CancellationToken StopToken => _stop.Token;
        /// <summary>
        /// Both probe fields are read and written under the session's _sync.
        /// </summary>
        internal bool ProbeRunning { get; set; }
        internal long? LastProbeTicks { get; set; }
        internal void Stop() { _stop.Cancel(); _stop.Dispose(); }
    }
}

/// <summary>Typed control failure sent without exposing internal agent details.</summary>
internal sealed class TunnelBackendException(string code, string message) : Exception(message)
{
    /// <summary>
    /// A short machine-readable code such as backend-probe-throttled, kept apart from the
    /// human-readable message.
    /// </summary>
    internal string Code { get; } = code;
}
