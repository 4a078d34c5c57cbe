using System.Text.Json;
using System.Text.Json.Serialization;

namespace Localtonet.ProtocolV3;

/// <summary>
/// JSON of the V3 control elements: camelCase, case-insensitive, enums as strings.
/// </summary>
public static class V3Protocol
{
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}

/// <summary>
/// Who a backend command is for. Issued by the server; compared by value.
/// </summary>
public sealed record TunnelBackendIdentity
{
    public Guid SessionId { get; init; }
    public Guid TunnelId { get; init; }
    public Guid BackendId { get; init; }
    public Guid Generation { get; init; }
    public long Epoch { get; init; }
    public long PoolVersion { get; init; }
}

public enum TunnelBackendTransport
{
    Tcp = 0,
    QuicUdp = 1
}

/// <summary>
/// Declares a local service that a backend will serve.
/// </summary>
public sealed record PrepareTunnelBackend
{
    public int ContractVersion { get; init; }
    public TunnelBackendIdentity Identity { get; init; } = new();
    public TunnelBackendTransport Transport { get; init; }
    public string LocalHost { get; init; } = "";
    public int LocalPort { get; init; }
}

/// <summary>
/// A stop or probe of a prepared backend.
/// </summary>
public sealed record TunnelBackendCommand
{
    public int ContractVersion { get; init; }
    public TunnelBackendIdentity Identity { get; init; } = new();
}

/// <summary>
/// The answer to a backend command.
/// </summary>
public sealed record TunnelBackendStatus
{
    public TunnelBackendIdentity Identity { get; init; } = new();
    public string State { get; init; } = "";
    public bool DataPlaneReady { get; init; }
    public DateTime ObservedUtc { get; init; }
    public bool? LocalTcpReachable { get; init; }
    public string? ProbeError { get; init; }
}
